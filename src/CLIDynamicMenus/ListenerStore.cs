using System.Threading.Channels;

namespace Panther.Server.CLIDynamicMenus;

/// <summary>
/// Operation on a menu; returns the result that will later be executed against the device service.
/// </summary>
public interface ICLIAction
{
    ValueTask<ICLIResult> Invoke(ChannelWriter<string> outputChannel, string objectPath, string payload, ILogger logger);
}

/// <summary>
/// Tracks the current position in the tree; Down and Up return the new context.
/// </summary>
public interface ICLIContext
{
    string Path { get; }

    CLIMenu Menu { get; }

    ICLIContext Down(string path, CLIMenu menu);

    ICLIContext Up();
}

public interface ICLIResult
{
    Task ExecuteAsync(DeviceService deviceService, ILogger logger);
}
