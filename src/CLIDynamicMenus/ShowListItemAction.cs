/*
 * Prints each visible child of a list item to the client as "path.name = value". It then picks
 * DoneResult or ForwardToClientResult from the item's Existing flag and passes the payload through
 * unchanged.
 */
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Panther.Server.Helpers;

namespace Panther.Server.CLIDynamicMenus;

public readonly struct ShowListItemAction : ICLIAction
{
    public ListItemMenu Menu { get; }

    public ShowListItemAction(ListItemMenu menu)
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
            // Children that are Existing, or whose ShouldShow is false, are skipped, so an item
            // with no other children prints nothing before returning.
            if (!cliMenu.Existing && cliMenu.ShouldShow)
            {
                await outputChannel.SendToClient($"{objectPath}.{cliMenu.Name} = {cliMenu.Value}\r\n", logger);
            }
        }
        
        if (!Menu.Existing)
        {
            return new DoneResult(payload);
        }
        
        return new ForwardToClientResult(payload);
    }
}
