/*
 * Defines a result that runs asynchronously against a DeviceService with a logger.
 */
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Panther.Server.CLIDynamicMenus
{
    public interface ICLIResult
    {
        Task ExecuteAsync(DeviceService deviceService, ILogger logger);
    }
}
