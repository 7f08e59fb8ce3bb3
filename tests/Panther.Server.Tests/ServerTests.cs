/*
 * End-to-end server tests. They cover the HTTPS certificate served by default and from PEM files,
 * CORS on the hub's negotiate request, the limit of one client and the freeing of its slot,
 * relaying of lines before login, and login building menus from the device and logout locking them
 * again. Each test runs its own Rig.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Panther.Server.Tests;

public class ServerTests
{
    /// <summary>
    /// Opens a raw TLS connection that accepts any certificate, sends "localhost" as the server
    /// name, and returns the subject the server presented.
    /// </summary>
    private static async Task<string> ServedCertificateSubjectAsync(string url)
    {
        var uri = new Uri(url);
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(uri.Host, uri.Port);
        await using var ssl = new SslStream(tcp.GetStream(), false, (_, _, _, _) => true);
        await ssl.AuthenticateAsClientAsync("localhost");
        return ssl.RemoteCertificate!.Subject;
    }

    [Fact]
    public async Task Start_ServesHttpsWithSelfSignedOrConfiguredPemCertificate()
    {
        await using var rig = await Rig.StartAsync();
        // The default certificate is self-signed, recognised by an organisation field in its
        // subject.
        Assert.Contains("O=pelbeTo", await ServedCertificateSubjectAsync(rig.Url));

        using var rsa = RSA.Create(2048);
        // Validity runs from one day back to one day ahead, so small clock differences do not make
        // the certificate not yet valid.
        var request = new CertificateRequest("CN=panther-test", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        File.WriteAllText(rig.PathOf("cert.pem"), cert.ExportCertificatePem());
        File.WriteAllText(rig.PathOf("key.pem"), rsa.ExportPkcs8PrivateKeyPem());
        // The certificate is chosen at startup, so the server restarts with the PEM paths; the
        // Rig's folder and files stay.
        await rig.StopServerAsync();
        await rig.StartServerAsync("--Device:HTTPSCert=" + rig.PathOf("cert.pem"), "--Device:HTTPSKey=" + rig.PathOf("key.pem"));
        Assert.Equal("CN=panther-test", await ServedCertificateSubjectAsync(rig.Url));
    }

    [Fact]
    public async Task Connect_AcceptsOneClientRejectsASecondAndFreesTheSlotOnDisconnect()
    {
        await using var rig = await Rig.StartAsync();
        // A page in a sandboxed frame or a local file sends the null origin and must not be let in.
        using var http = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true });
        using var negotiate = new HttpRequestMessage(HttpMethod.Post, rig.Url + "/sr/cli/negotiate?negotiateVersion=1") { Headers = { { "Origin", "null" } } };
        // A missing Access-Control-Allow-Origin header means a browser would refuse the response
        // for the null origin.
        Assert.False((await http.SendAsync(negotiate)).Headers.Contains("Access-Control-Allow-Origin"));

        var first = await rig.ConnectAsync();
        await first.Accepted.Task.WaitAsync(Rig.Timeout);
        // Accepting a client opens the server's WebSocket to the device.
        Assert.Equal(WebSocketState.Open, rig.Service.Connection.State);

        await using var second = await rig.ConnectAsync();
        // The second client gets ConnectionRejected with code -12 and this message, and the server
        // then closes its connection.
        Assert.Equal((-12, "Client connection limit reached"), await second.Rejected.Task.WaitAsync(Rig.Timeout));
        await second.Closed.Task.WaitAsync(Rig.Timeout);

        await first.DisposeAsync();
        while (!rig.Service.CanConnect) await Task.Delay(50).WaitAsync(Rig.Timeout);
        Assert.NotEqual(WebSocketState.Open, rig.Service.Connection.State);
        await using var third = await rig.ConnectAsync();
        await third.Accepted.Task.WaitAsync(Rig.Timeout);
        Assert.Equal(WebSocketState.Open, rig.Service.Connection.State);
    }

    [Fact]
    public async Task Relay_SendsClientLinesToTheDeviceAndItsLinesBack()
    {
        await using var rig = await Rig.StartAsync();
        // MessagePack protocol and no login: lines pass to the device unchanged and its replies
        // come back, here stored and read back by the device.
        await using var client = await rig.ConnectAsync(messagePack: true);
        await client.OpenAsync();

        Assert.Equal(["Device.Model = Relayed\r\n", "!Done Device.Model = Relayed\r\n"], await client.ExchangeAsync("Device.Model = Relayed"));
        Assert.Equal(["Device.Model = Relayed\r\n", "!Done Device.Model\r\n"], await client.ExchangeAsync("Device.Model"));
    }

    [Fact]
    public async Task Login_BuildsMenusFromTheDeviceAndLogoutLocksThem()
    {
        await using var rig = await Rig.StartAsync();
        await using var client = await rig.LoginAsync();
        // The serial number is read from the device during login.
        Assert.Equal("PX-0042-7731", rig.Service.DeviceContext.SerialNumber);

        Assert.Equal(
            ["Resources.Markers.MaxMarkers = 500\r\n", "Resources.Markers.ClearMarkers()\r\n", "!Done Resources.Markers\r\n"],
            await client.ExchangeAsync("Resources.Markers"));
        // MaxMarkers is 500, so Marker500 is the highest marker the server answers.
        Assert.Equal(["Marker500.FullName = Marker500\r\n", "!Done Marker500.FullName\r\n"], await client.ExchangeAsync("Marker500.FullName"));
        Assert.Equal(["GuideLine500.Value = 0\r\n", "!Done GuideLine500.Value\r\n"], await client.ExchangeAsync("GuideLine500.Value"));
        // Slots, outputs and MaxMapsPerOutput (4) come from the device; anything beyond goes to it and fails there.
        Assert.Equal("!Done Slots.Slot2.Out1.Maps.Map4.IsVisible\r\n", (await client.ExchangeAsync("Slots.Slot2.Out1.Maps.Map4.IsVisible"))[^1]);
        // Map5 is past MaxMapsPerOutput of 4, so the line goes to the device, which answers
        // !Failed.
        Assert.Equal("!Failed Slot1.Out1.Maps.Map5.IsVisible\r\n", (await client.ExchangeAsync("Slot1.Out1.Maps.Map5.IsVisible"))[^1]);
        Assert.Equal("!Done Slot1.Out2.IsLocked\r\n", (await client.ExchangeAsync("Slot1.Out2.IsLocked"))[^1]);
        Assert.Equal("!Failed Slot2.Out2.IsLocked\r\n", (await client.ExchangeAsync("Slot2.Out2.IsLocked"))[^1]);
        Assert.Equal("!Done Routing.Windows.Window2.IsVisible\r\n", (await client.ExchangeAsync("Routing.Windows.Window2.IsVisible"))[^1]);

        await client.ExchangeAsync("Logout()", "!Info");
        // After logout the server answers the menu itself, with error -129 and !Failed.
        Assert.Equal(
            ["!Error - 129 : UNAUTHORISED - Not Logged In\r\n", "!Failed Resources.Markers\r\n"],
            await client.ExchangeAsync("Resources.Markers"));
    }
}
