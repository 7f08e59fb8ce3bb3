/*
 * Writes a preset value into a property menu, echoes the path and current value to the client, and
 * returns a done result, or a failed one when the property is read-only and left unchanged.
 */
using Panther.Server.Helpers;
using System.Threading.Channels;

namespace Panther.Server.CLIDynamicMenus;

public readonly struct AssignPropertyAction : ICLIAction
{
    public PropertyMenu Menu { get; }

    public string Value { get; }

    public AssignPropertyAction(PropertyMenu menu, string value)
    {
        Menu = menu;
        Value = value;
    }

    public async ValueTask<ICLIResult> Invoke(ChannelWriter<string> outputChannel, string objectPath, string payload, ILogger logger)
    {
        if (Menu.IsReadOnly)
        {
            await outputChannel.SendToClient("!Error -121 : Field is Read - Only\r\n", logger);
        }
        else
        {
            Menu.Value = Value;
        }

        // Runs in both branches, so a rejected write still echoes the unchanged current value.
        await outputChannel.SendToClient(objectPath + " = " + Menu.Value + "\r\n", logger);

        return Menu.IsReadOnly ? new FailedResult(payload) : new DoneResult(payload);
    }
}
