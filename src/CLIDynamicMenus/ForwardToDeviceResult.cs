/*
 * Result that passes its payload on to the device through the device service's WriteLineAsync,
 * with an empty second argument.
 */
namespace Panther.Server.CLIDynamicMenus;

public readonly struct ForwardToDeviceResult : ICLIResult
{
    private readonly string _payload;

    public ForwardToDeviceResult(string payload)
    {
        _payload = payload;
    }

    public async Task ExecuteAsync(DeviceService deviceService, ILogger logger)
    {
        await deviceService.WriteLineAsync(_payload, "");
    }
}
