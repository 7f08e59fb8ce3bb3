/*
 * Tests the snapshot hub methods. Download streams the save file followed by the server's metadata
 * and its own setting lines. Upload applies the lines the server holds and writes the rest to the
 * load file. Other tests cover streaming of the device's response file, deletion of files after a
 * finished upload, and refusal of every call before login. ReadStreamAsync joins streamed byte[]
 * chunks, and UploadAsync sends text in 7-byte chunks and waits for both the invocation and the
 * SnapshotUploadCompletedV1 event.
 */
using System.Text;
using System.Threading.Channels;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;

namespace Panther.Server.Tests;

public class SnapshotTests
{
    /// <summary>
    /// The metadata block the server puts at the start of a snapshot, listing the alias and
    /// namespace names for the marker and guide-line menus.
    /// </summary>
    private const string Metadata = "// Metadata start\r\nAliases.Markers = Resources.Markers\r\nAliases.GuideLines = Resources.GuideLines\r\n" +
                                    "Namespaces.Namespace1000 = Resources.Markers\r\nNamespaces.Namespace1001 = Resources.GuideLines\r\n";

    private static async Task<string> ReadStreamAsync(Client client, string method, params object[] args)
    {
        // The chunks are joined before decoding, so a UTF-8 character split between two chunks
        // still decodes correctly.
        var reader = await client.Hub.StreamAsChannelCoreAsync(method, typeof(byte[]), args);
        var bytes = new List<byte>();
        // The token cancels after Rig.Timeout, so a stream that never ends fails the test.
        await foreach (var chunk in reader.ReadAllAsync().WithCancellation(new CancellationTokenSource(Rig.Timeout).Token)) bytes.AddRange((byte[])chunk!);
        return Encoding.UTF8.GetString(bytes.ToArray());
    }

    private static async Task UploadAsync(Client client, string text, bool keepFiles, Exception? abort = null)
    {
        var completed = new TaskCompletionSource();
        // The handler is registered before the invocation so the completion event cannot be
        // missed; disposing the returned registration removes it.
        using var handler = client.Hub.On("SnapshotUploadCompletedV1", () => { completed.TrySetResult(); });
        var channel = Channel.CreateUnbounded<byte[]>();
        // The invocation starts before any bytes are written, with the channel reader passed as
        // the streamed argument.
        var upload = client.Hub.InvokeAsync("SnapshotUploadV1", channel.Reader, keepFiles);
        // Chunks of 7 bytes split lines, which the server must join again.
        var bytes = Encoding.UTF8.GetBytes(text);
        // For 20 bytes, the chunks are 0..7, 7..14 and 14..20.
        for (var i = 0; i < bytes.Length; i += 7) await channel.Writer.WriteAsync(bytes[i..Math.Min(i + 7, bytes.Length)]);
        // Completing with an exception ends the stream with an error, which the test expects to
        // surface as HubException.
        channel.Writer.Complete(abort);
        await upload.WaitAsync(Rig.Timeout);
        await completed.Task.WaitAsync(Rig.Timeout);
    }

    [Fact]
    public async Task SnapshotGetVersion_IsOne()
    {
        await using var rig = await Rig.StartAsync();
        await using var client = await rig.LoginAsync();
        // Only version 1 is reported.
        Assert.Equal(new[] { 1 }, await client.Hub.InvokeAsync<int[]>("SnapshotGetVersion"));
    }

    [Fact]
    public async Task SnapshotDownload_StreamsTheSnapshotThenTheMetadataAndDeletesBothUnlessKept()
    {
        await using var rig = await Rig.StartAsync();
        await using var client = await rig.LoginAsync();
        await client.ExchangeAsync("Marker1.X = 120");
        // The expected stream is the save file's content, then Metadata, then the server's own
        // non-default line.
        var expected = "Device.Model = Saved\r\n" + Metadata + "Resources.Markers.Marker1.X = 120\r\n";

        File.WriteAllText(rig.PathOf("save.txt"), "Device.Model = Saved\r\n");
        Assert.Equal(expected, await ReadStreamAsync(client, "SnapshotDownloadV1", true));
        // With keep set to true, both the save file and its .metadata file remain.
        Assert.True(File.Exists(rig.PathOf("save.txt")) && File.Exists(rig.PathOf("save.txt.metadata")));

        Assert.Equal(expected, await ReadStreamAsync(client, "SnapshotDownloadV1", false));
        Assert.False(File.Exists(rig.PathOf("save.txt")) || File.Exists(rig.PathOf("save.txt.metadata")));
    }

    [Fact]
    public async Task SnapshotUpload_AppliesServerLinesAndWritesTheRestToTheLoadFile()
    {
        await using var rig = await Rig.StartAsync();
        await using var client = await rig.LoginAsync();

        await UploadAsync(client, Metadata + "Resources.Markers.Marker3.Canvas = Canvas2\r\nSlots.Slot1.Name = Cam\r\nMarker3.Alias = Door\r\n", true);
        // The load file receives the metadata and the device's lines; the server-held Marker3
        // lines are applied and left out.
        Assert.Equal(Metadata + "Slots.Slot1.Name = Cam\r\n", File.ReadAllText(rig.PathOf("load.txt")));
        Assert.Equal("Marker3.Canvas = Canvas2\r\n", (await client.ExchangeAsync("Marker3.Canvas"))[0]);
        Assert.Equal("Marker3.Alias = Door\r\n", (await client.ExchangeAsync("Marker3.Alias"))[0]);
    }

    [Fact]
    public async Task SnapshotUpload_ThatIsAborted_FailsAndTheNextKeepsItsUnterminatedLastLine()
    {
        await using var rig = await Rig.StartAsync();
        await using var client = await rig.LoginAsync();

        // The aborted upload ends with "Slots.Sl". The next upload's last line has no CR LF, yet
        // it is still applied, and the load file holds only that upload's device line.
        await Assert.ThrowsAsync<HubException>(() => UploadAsync(client, "Slots.Slot1.Name = Cam\r\nSlots.Sl", true, new OperationCanceledException()));
        await UploadAsync(client, "Device.Model = Loaded\r\nMarker3.Alias = Door", true);
        Assert.Equal("Device.Model = Loaded\r\n", File.ReadAllText(rig.PathOf("load.txt")));
        Assert.Equal("Marker3.Alias = Door\r\n", (await client.ExchangeAsync("Marker3.Alias"))[0]);
    }

    [Fact]
    public async Task SnapshotUploadResponse_StreamsTheDevicesResponseFile()
    {
        await using var rig = await Rig.StartAsync();
        await using var client = await rig.LoginAsync();
        File.WriteAllText(rig.PathOf("response.txt"), "Slots.Slot1.Name = Cam\r\n!Done Slots.Slot1.Name = Cam\r\n");
        Assert.Equal(File.ReadAllText(rig.PathOf("response.txt")), await ReadStreamAsync(client, "SnapshotUploadResponseV1"));
    }

    [Fact]
    public async Task SnapshotUploadFinished_DeletesTheLoadAndResponseFilesUnlessKept()
    {
        await using var rig = await Rig.StartAsync();
        await using var client = await rig.LoginAsync();
        // Both keepFiles values run in order on one Rig, true first, so the files left by the
        // first pass are then deleted.
        foreach (var keepFiles in new[] { true, false })
        {
            await UploadAsync(client, "Device.Model = Loaded\r\n", keepFiles);
            // The response file is written after the upload, in the place of the device's answer
            // to the load.
            File.WriteAllText(rig.PathOf("response.txt"), "!Done\r\n");
            await client.Hub.InvokeAsync("SnapshotUploadFinishedV1").WaitAsync(Rig.Timeout);
            Assert.Equal(keepFiles, File.Exists(rig.PathOf("load.txt")));
            Assert.Equal(keepFiles, File.Exists(rig.PathOf("response.txt")));
        }
    }

    [Fact]
    public async Task Snapshot_BeforeLogin_IsRefusedWithAnError()
    {
        await using var rig = await Rig.StartAsync();
        await using var client = await rig.ConnectAsync();
        // The client is accepted but never logs in.
        await client.Accepted.Task.WaitAsync(Rig.Timeout);
        File.WriteAllText(rig.PathOf("save.txt"), "");
        File.WriteAllText(rig.PathOf("response.txt"), "");

        await Assert.ThrowsAsync<HubException>(() => ReadStreamAsync(client, "SnapshotDownloadV1", false));
        await Assert.ThrowsAsync<HubException>(() => ReadStreamAsync(client, "SnapshotUploadResponseV1"));
        await Assert.ThrowsAsync<HubException>(() => UploadAsync(client, "Marker1.X = 5\r\n", false));
        await Assert.ThrowsAsync<HubException>(() => client.Hub.InvokeAsync("SnapshotUploadFinishedV1"));
        // The refused calls leave the save and response files in place.
        Assert.True(File.Exists(rig.PathOf("save.txt")) && File.Exists(rig.PathOf("response.txt")));
    }
}
