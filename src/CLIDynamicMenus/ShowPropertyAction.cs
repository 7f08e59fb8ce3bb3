/*
 * Sends one "path = value" line for a property menu to the client, ending in CR LF like the other
 * show actions, and always returns DoneResult with the unchanged payload.
 */
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Panther.Server.Helpers;

namespace Panther.Server.CLIDynamicMenus;

public readonly struct ShowPropertyAction : ICLIAction
{
    public PropertyMenu Menu { get; }

    public ShowPropertyAction(PropertyMenu menu)
    {
        Menu = menu;
    }

    public async ValueTask<ICLIResult> Invoke(
        ChannelWriter<string> outputChannel,
        string objectPath,
        string payload,
        ILogger logger
    )
    {
        await outputChannel.SendToClient($"{objectPath} = {Menu.Value}\r\n",logger);

        return new DoneResult(payload);
    }
}
