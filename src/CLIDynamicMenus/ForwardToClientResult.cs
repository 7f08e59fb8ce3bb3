/*
 * Result that sends its payload unchanged to the client output channel, adding no status prefix,
 * unlike DoneResult and FailedResult.
 */
using Panther.Server.Helpers;

namespace Panther.Server.CLIDynamicMenus;

public readonly struct ForwardToClientResult : ICLIResult
{
    private readonly string _payload;

    public ForwardToClientResult(string payload)
    {
        _payload = payload;
    }
    public async Task ExecuteAsync(DeviceService deviceService, ILogger logger)
    {
        await deviceService.OutputChannel.SendToClient(_payload, logger);
    }
}
