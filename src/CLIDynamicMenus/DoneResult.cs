/*
 * Result that reports success by sending "!Done " followed by the stored payload to the device
 * service's client output channel.
 */
using Panther.Server.Helpers;

namespace Panther.Server.CLIDynamicMenus;

public readonly struct DoneResult : ICLIResult
{
    private readonly string _payload;

    public DoneResult(string payload)
    {
        _payload = payload;
    }


    public async Task ExecuteAsync(DeviceService deviceService, ILogger logger)
    {
        await deviceService.OutputChannel.SendToClient($"!Done {_payload}", logger);
    }
}
