using System;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Panther.Core.Networking
{
    /// <summary>
    /// Text lines over a WebSocket to the device's main app. Each connect opens a fresh socket, and
    /// a read returns one line with its delimiter still on it.
    /// </summary>
    public class WebSocketConnection : IWebSocketConnection
    {
        private readonly ILogger<WebSocketConnection> _logger;
        /// <summary>
        /// Decoded text not yet returned. It can hold part of a line or several lines, and it lasts
        /// across reads until ClearBuffers runs.
        /// </summary>
        private readonly StringBuilder _received = new();
        private readonly byte[] _buffer = new byte[4096];
        /// <summary>
        /// A Decoder keeps the bytes of a multibyte character that is split across two receives,
        /// where decoding each buffer on its own would break the character.
        /// </summary>
        private readonly Decoder _decoder = Encoding.UTF8.GetDecoder();
        private readonly SemaphoreSlim _writeLock = new(1, 1);
        private ClientWebSocket? _socket;

        public string Name { get; set; }
        public string Host { get; set; }
        public bool IsSecureConnection { get; set; }

        /// <summary>
        /// Only Open maps to Open; Connecting, CloseSent, CloseReceived and the other states report
        /// Closed. The setter ignores writes, so the value always follows the socket.
        /// </summary>
        ConnectionState IConnection.State
        {
            get => State == WebSocketState.Open ? ConnectionState.Open : ConnectionState.Closed;
            set { }
        }

        /// <summary>
        /// None until the first connect.
        /// </summary>
        public WebSocketState State => _socket?.State ?? WebSocketState.None;

        public WebSocketConnection(ILogger<WebSocketConnection> logger, string host, bool isSecureConnection)
        {
            _logger = logger;
            Host = host;
            Name = host;
            IsSecureConnection = isSecureConnection;
        }

        public async Task ConnectAsync()
        {
            _socket?.Dispose();
            // Clearing here keeps a partial line or pending decoder bytes from the previous socket
            // from being put in front of the first line of the new one.
            await ClearBuffers();
            _socket = new ClientWebSocket();
            var uri = new Uri((IsSecureConnection ? "wss://" : "ws://") + Host);
            _logger.LogInformation("Connecting to {uri}", uri);
            await _socket.ConnectAsync(uri, CancellationToken.None);
        }

        public async Task DisconnectAsync()
        {
            // A close frame can be sent only from Open or CloseReceived. A null socket, or one in
            // any other state, makes this a no-op. CloseOutputAsync does not wait for the peer's
            // close frame.
            if (_socket is not { State: WebSocketState.Open or WebSocketState.CloseReceived }) return;
            await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        }

        public async Task<string> ReadLineAsync(CancellationToken ct, string delimiter = "\r\n")
        {
            while (true)
            {
                var text = _received.ToString();
                // Ordinal search. For buffered "a\r\nb", end is 1, three chars are removed,
                // "a\r\n" is returned and "b" waits for more data.
                var end = text.IndexOf(delimiter, StringComparison.Ordinal);
                if (end >= 0)
                {
                    _received.Remove(0, end + delimiter.Length);
                    return text[..(end + delimiter.Length)];
                }

                var socket = _socket ?? throw new InvalidOperationException("Not connected");
                // WebSocket message boundaries are ignored: one line may span several messages,
                // and one message may carry several lines.
                var result = await socket.ReceiveAsync(_buffer, ct);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    // Text already buffered without a delimiter stays in _received; only
                    // ClearBuffers or ConnectAsync discards it.
                    throw new WebSocketException(WebSocketError.ConnectionClosedPrematurely, "Connection closed by " + Host);
                }

                // Chars are counted first so the array fits exactly. A trailing incomplete byte
                // sequence yields no chars yet and stays in the decoder for the next receive.
                var chars = new char[_decoder.GetCharCount(_buffer, 0, result.Count)];
                _decoder.GetChars(_buffer, 0, result.Count, chars, 0);
                _received.Append(chars);
            }
        }

        public async Task WriteLineAsync(string line, CancellationToken ct = default, string delimiter = "\r\n")
        {
            var socket = _socket ?? throw new InvalidOperationException("Not connected");
            // The wait comes before the try block, so a cancelled wait never releases a slot it
            // did not take.
            await _writeLock.WaitAsync(ct);
            try
            {
                // Line and delimiter go out as one complete text message (endOfMessage is true).
                await socket.SendAsync(Encoding.UTF8.GetBytes(line + delimiter), WebSocketMessageType.Text, true, ct);
            }
            finally
            {
                _writeLock.Release();
            }
        }

        public Task ClearBuffers()
        {
            _received.Clear();
            // Resetting the decoder drops any half-received multibyte character.
            _decoder.Reset();
            return Task.CompletedTask;
        }
    }
}
