/*
 * Lists the children of a group menu to the client, one "path.name" line each. It then returns
 * DoneResult or ForwardToClientResult, carrying the unchanged payload.
 */
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Panther.Server.Helpers;

namespace Panther.Server.CLIDynamicMenus;

public readonly struct ShowGroupItemsAction : ICLIAction
{
    public GroupMenuItem Menu { get; }

    public ShowGroupItemsAction(GroupMenuItem menu)
    {
        Menu = menu;
    }

    public async ValueTask<ICLIResult> Invoke(
        ChannelWriter<string> outputChannel,
        string objectPath,
        string payload,
        ILogger logger)
    {
        foreach (var cliMenu in Menu.Children.Values)
        {
            await outputChannel.SendToClient(objectPath + "." + cliMenu.Name + "\r\n", logger);
        }

        // Only a menu marked Existing gets ForwardToClientResult; any other menu ends with
        // DoneResult.
        if (!Menu.Existing)
        {
            return new DoneResult(payload);
        }

        return new ForwardToClientResult(payload);
    }
}
