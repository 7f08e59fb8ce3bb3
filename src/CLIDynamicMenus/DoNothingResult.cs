/*
 * Result whose execution does nothing, sending nothing to the client or device.
 */
namespace Panther.Server.CLIDynamicMenus;

public readonly struct DoNothingResult : ICLIResult
{
    public async Task ExecuteAsync(DeviceService deviceService, ILogger logger)
    {
    }
}
