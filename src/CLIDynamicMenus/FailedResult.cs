/*
 * Result that reports failure by sending "!Failed " followed by the stored payload to the device
 * service's client output channel; AssignPropertyAction and ExecuteCommandAction return it when an
 * operation is rejected or throws.
 */
using Panther.Server.Helpers;

namespace Panther.Server.CLIDynamicMenus;

public readonly struct FailedResult : ICLIResult
{
    #region Fields

    private readonly string _payload;
    #endregion Fields

    #region Constructors

    public FailedResult(string payload)
    {
        _payload = payload;
    }

    #endregion Constructors
    public async Task ExecuteAsync(DeviceService deviceService, ILogger logger)
    {
        await deviceService.OutputChannel.SendToClient($"!Failed {_payload}", logger);
    }
}
