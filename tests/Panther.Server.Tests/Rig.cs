/*
 * Starts the device app from DeviceStandIn.Program.Build on an OS-chosen port. It then starts the
 * server from Program.CreateHostBuilder, pointed at that device, with every storage path in one
 * fresh temporary folder. The device must start first, because the server's Device:IP comes from
 * the device's bound URL. Client wraps a SignalR HubConnection to /sr/cli. Its OpenAsync must run
 * before ExchangeAsync, because it sets the reader that ExchangeAsync uses. Disposal stops the
 * server, then the device, and then deletes the folder.
 */
using System.Threading.Channels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Panther.Server.Tests;

/// <summary>
/// The device stand-in and the server as Program builds it, on free loopback ports, with storage
/// in a fresh temporary folder.
/// </summary>
public sealed class Rig : IAsyncDisposable
{
    /// <summary>
    /// Every wait in the tests uses this timeout, so a hung server fails the test instead of
    /// blocking it.
    /// </summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);
    public WebApplication Device { get; private init; } = null!;
    public IHost Server { get; private set; } = null!;
    public string Data { get; private init; } = "";
    public string Url { get; private set; } = "";
    public DeviceService Service => Server.Services.GetRequiredService<DeviceService>();

    public static async Task<Rig> StartAsync(params string[] extra)
    {
        // Port 0 lets Kestrel pick a free port; the real address is read back from Device.Urls
        // after StartAsync.
        var device = DeviceStandIn.Program.Build(["--urls", "http://127.0.0.1:0"]);
        await device.StartAsync();
        // Data is fixed for the Rig's lifetime, so StopServerAsync followed by StartServerAsync
        // keeps saved files across a restart.
        var rig = new Rig { Device = device, Data = Directory.CreateTempSubdirectory("panther").FullName };
        await rig.StartServerAsync(extra);
        return rig;
    }

    public string PathOf(string name) => Path.Combine(Data, name);

    public async Task StartServerAsync(params string[] extra)
    {
        // The extra arguments come last; the command-line configuration provider keeps the last
        // value for a repeated key, so tests can override DataPath or BackupPath.
        string[] args =
        [
            "--Kestrel:Endpoints:Https:Url=https://127.0.0.1:0",
            "--Device:IP=" + new Uri(Device.Urls.First()).Authority,
            "--Device:Storage:DataPath=" + Data,
            "--Device:Storage:SettingsPath=" + PathOf("settings"),
            "--Device:Storage:BackupPath=" + PathOf("backup"),
            "--Device:Storage:SnapshotSave=" + PathOf("save.txt"),
            "--Device:Storage:SnapshotLoad=" + PathOf("load.txt"),
            "--Device:Storage:SnapshotLoadResponse=" + PathOf("response.txt"),
            .. extra
        ];
        Server = Program.CreateHostBuilder(args).Build();
        await Server.StartAsync();
        // The HTTPS port is known only after binding, so it is read from the server addresses
        // feature once the host has started.
        Url = Server.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
    }

    public async Task StopServerAsync()
    {
        await Server.StopAsync();
        // Disposing the stopped host lets StartServerAsync build a new one on the same Rig.
        Server.Dispose();
    }

    public async Task<Client> ConnectAsync(bool messagePack = false)
    {
        var client = new Client(Url + "/sr/cli", messagePack);
        await client.Hub.StartAsync();
        return client;
    }

    /// <summary>
    /// A connected client that is logged in on the device stand-in, with the server's menus built.
    /// </summary>
    public async Task<Client> LoginAsync()
    {
        var client = await ConnectAsync();
        // The client must be accepted before its streams are opened.
        await client.Accepted.Task.WaitAsync(Timeout);
        await client.OpenAsync();
        // The login reply ends with an !Info notice rather than !Done, so reading stops at the
        // first line starting with "!Info".
        await client.ExchangeAsync("Login(admin)", "!Info");
        return client;
    }

    public async ValueTask DisposeAsync()
    {
        await StopServerAsync();
        await Device.StopAsync();
        Directory.Delete(Data, true);
    }
}

public sealed class Client : IAsyncDisposable
{
    public HubConnection Hub { get; }
    /// <summary>
    /// TrySetResult is used, so a repeated hub event does not throw.
    /// </summary>
    public TaskCompletionSource Accepted { get; } = new();
    public TaskCompletionSource<(int, string)> Rejected { get; } = new();
    public TaskCompletionSource Closed { get; } = new();
    /// <summary>
    /// Its reader is streamed to the server as the W argument, so each line written here is sent on
    /// to the server.
    /// </summary>
    private readonly Channel<string> _w = Channel.CreateUnbounded<string>();
    private ChannelReader<string> _r = null!;

    public Client(string url, bool messagePack)
    {
        var builder = new HubConnectionBuilder().WithUrl(url, o =>
        {
            o.HttpMessageHandlerFactory = h =>
            {
                ((HttpClientHandler)h).ServerCertificateCustomValidationCallback = (_, _, _, _) => true;
                return h;
            };
            o.WebSocketConfiguration = w => w.RemoteCertificateValidationCallback = (_, _, _, _) => true;
        });
        if (messagePack) builder.AddMessagePackProtocol();
        Hub = builder.Build();
        Hub.On("ConnectionAccepted", () => { Accepted.TrySetResult(); });
        Hub.On<int, string>("ConnectionRejected", (code, message) => { Rejected.TrySetResult((code, message)); });
        Hub.Closed += _ =>
        {
            Closed.TrySetResult();
            return Task.CompletedTask;
        };
    }

    /// <summary>
    /// Opens R() first, then W(stream), as a client must.
    /// </summary>
    public async Task OpenAsync()
    {
        // R is opened before W, and the resulting reader is what ExchangeAsync later reads replies
        // from.
        _r = await Hub.StreamAsChannelAsync<string>("R");
        // SendAsync returns without waiting for the streamed argument to end, which only happens
        // when DisposeAsync completes the writer.
        await Hub.SendAsync("W", _w.Reader);
    }

    /// <summary>
    /// Sends one line and returns the lines that come back, up to the first one that starts with
    /// <paramref name="last"/>, or with "!Done " or "!Failed " when none is given.
    /// </summary>
    public async Task<List<string>> ExchangeAsync(string line, string? last = null)
    {
        await _w.Writer.WriteAsync(line + "\r\n");
        var lines = new List<string>();
        while (true)
        {
            // Each reply item is one line with its CR LF. A missing terminating line fails after
            // Rig.Timeout instead of waiting forever.
            var reply = await _r.ReadAsync().AsTask().WaitAsync(Rig.Timeout);
            lines.Add(reply);
            // With no last given, an "!Info" or value line is collected and reading continues
            // until a "!Done " or "!Failed " line arrives.
            if (last is null ? reply.StartsWith("!Done ") || reply.StartsWith("!Failed ") : reply.StartsWith(last)) return lines;
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Completing the writer ends the W stream before the hub connection is disposed.
        _w.Writer.TryComplete();
        await Hub.DisposeAsync();
    }
}
