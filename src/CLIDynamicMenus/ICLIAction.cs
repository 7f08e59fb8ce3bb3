/*
 * Defines an action that is invoked with an output channel, object path, payload and logger, and
 * yields a result.
 */
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Panther.Server.CLIDynamicMenus
{
    public interface ICLIAction
    {
        ValueTask<ICLIResult> Invoke(ChannelWriter<string> outputChannel, string objectPath, string payload, ILogger logger);
    }
}
