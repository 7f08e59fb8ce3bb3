// Stand-in for the device's main app, which is hardware and not rebuilt here. It accepts the
// server's WebSocket and answers the CR LF line protocol from the "Path = value" lines of
// device.txt: queries list children or values, assignments are stored, calls are acknowledged,
// and Login(NAME) / Logout() end with the device's login and logout notices.
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;

namespace DeviceStandIn;

public class Program
{
    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        // Only the command line counts, so the server's appsettings.json beside a test is not read.
        builder.Configuration.Sources.Clear();
        builder.Configuration.AddCommandLine(args);
        builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:5080");
        var app = builder.Build();
        var device = new Device(File.ReadLines(Path.Combine(AppContext.BaseDirectory, "device.txt")));
        app.UseWebSockets();
        app.Run(async context =>
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = 400;
                return;
            }

            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            await device.ServeAsync(socket);
        });
        return app;
    }
}

public class Device
{
    private readonly Dictionary<string, string> _values = new(StringComparer.OrdinalIgnoreCase);

    public Device(IEnumerable<string> lines)
    {
        foreach (var line in lines)
        {
            var parts = line.Split(" = ", 2);
            if (parts.Length == 2) _values[parts[0].Trim()] = parts[1].Trim();
        }
    }

    public async Task ServeAsync(WebSocket socket)
    {
        var user = "";
        var received = new StringBuilder();
        var decoder = Encoding.UTF8.GetDecoder();
        var buffer = new byte[4096];
        try
        {
            while (true)
            {
                var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                    return;
                }

                var chars = new char[decoder.GetCharCount(buffer, 0, result.Count)];
                decoder.GetChars(buffer, 0, result.Count, chars, 0);
                received.Append(chars);
                int end;
                while ((end = received.ToString().IndexOf("\r\n", StringComparison.Ordinal)) >= 0)
                {
                    var line = received.ToString(0, end).Trim();
                    received.Remove(0, end + 2);
                    if (line.Length == 0) continue;
                    var reply = string.Concat(Answer(line, ref user).Select(l => l + "\r\n"));
                    await socket.SendAsync(Encoding.UTF8.GetBytes(reply), WebSocketMessageType.Text, true, CancellationToken.None);
                }
            }
        }
        catch (WebSocketException)
        {
            // The server went away without a close handshake.
        }
    }

    public List<string> Answer(string line, ref string user)
    {
        var call = Regex.Match(line, @"^(\S+?)\((.*)\)$");
        if (call.Success)
        {
            var reply = new List<string> { "!Done " + line };
            if (call.Groups[1].Value == "Login")
            {
                user = call.Groups[2].Value;
                reply.Add($"!Info : User {user} Logged In");
            }
            else if (call.Groups[1].Value == "Logout")
            {
                reply.Add($"!Info : User {user} Logged Out");
            }

            return reply;
        }

        lock (_values)
        {
            var assignment = Regex.Match(line, @"^(\S+)\s*=\s*(.*)$");
            if (assignment.Success)
            {
                var (path, value) = (assignment.Groups[1].Value, assignment.Groups[2].Value);
                _values[Resolve(path) ?? path] = value;
                return [$"{path} = {value}", $"!Done {path} = {value}"];
            }

            var full = Resolve(line);
            if (full is null) return ["!Failed " + line];
            var answer = new List<string>();
            if (_values.TryGetValue(full, out var leaf))
            {
                answer.Add($"{line} = {leaf}");
            }
            else
            {
                var children = _values.Keys.Where(k => k.StartsWith(full + ".", StringComparison.OrdinalIgnoreCase))
                    .Select(k => k[(full.Length + 1)..].Split('.')[0]).Distinct();
                foreach (var child in children)
                {
                    answer.Add($"{line}.{child} = {_values.GetValueOrDefault(full + "." + child, "<...>")}");
                }
            }

            answer.Add("!Done " + line);
            return answer;
        }
    }

    /// <summary>
    /// A path that is not found from the top is tried under each top-level node, so "Slot1" stands
    /// for "Slots.Slot1" as it does on the device.
    /// </summary>
    private string? Resolve(string path)
    {
        if (Exists(path)) return path;
        return _values.Keys.Select(k => k.Split('.')[0] + "." + path).FirstOrDefault(Exists);
    }

    private bool Exists(string path) =>
        _values.Keys.Any(k => k.Equals(path, StringComparison.OrdinalIgnoreCase) || k.StartsWith(path + ".", StringComparison.OrdinalIgnoreCase));
}
