/*
 * Runs a command menu's delegate and turns the outcome into a result: failure on any exception,
 * otherwise the payload forwarded as is for existing menus or wrapped in a done reply.
 */
using Panther.Server.Helpers;
using System.Threading.Channels;

namespace Panther.Server.CLIDynamicMenus;

public readonly struct ExecuteCommandAction : ICLIAction
{
    public CommandMenu Menu { get; }

    public ExecuteCommandAction(CommandMenu menu)
    {
        Menu = menu;
    }

    public async ValueTask<ICLIResult> Invoke(ChannelWriter<string> outputChannel, string objectPath, string payload, ILogger logger)
    {
        try
        {
            await Menu.Command();
        }
        catch
        {
            // The prefix is stripped so FailedResult does not stack "!Failed " onto an existing
            // "!Done " or "!Failed " marker.
            return new FailedResult(payload.CleanPrefix());
        }

        return Menu.Existing ? new ForwardToClientResult(payload) : new DoneResult(payload);
    }
}
