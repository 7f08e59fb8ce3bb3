/*
 * Declares connection states, error kinds and a line-based asynchronous connection contract, plus
 * a web socket variant that adds host and secure-connection settings.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Panther.Core.Networking
{
    public enum ConnectionState
    {
        Closed,
        Opening,
        Open,
        InUse
    }

    public enum ConnectionError
    {
        General,
        HostNotFound,
        AccessDenined,
        HostUnreachable,
        Timeout,
        ConnectionRefused
    }

    public interface IConnection
    {
        string Name { get; set; }
        ConnectionState State { get; set; }

        Task ConnectAsync();
        Task DisconnectAsync();

        /// <summary>
        /// Both reading and writing default to a carriage return plus line feed as the line
        /// delimiter.
        /// </summary>
        Task<string> ReadLineAsync(CancellationToken ct, string delimiter = "\r\n");
        Task WriteLineAsync(string line, CancellationToken ct, string delimiter = "\r\n");
        Task ClearBuffers();
    }

    public interface IWebSocketConnection : IConnection
    {
        string Host { get; set; }
        bool IsSecureConnection { get; set; }
    }
}
