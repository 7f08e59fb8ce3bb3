/*
 * Checks, through one logged-in client, the marker and guide-line menus that the server answers
 * itself. Assignments echo the line and a !Done line, queries list entries, and the Clear calls
 * reset values. It also checks that a read-only property refuses an assignment, and that a menu
 * the device also answers gets the server's entries before the device's !Done. Each test starts
 * its own Rig, so no state carries over between tests.
 */
namespace Panther.Server.Tests;

public class MenuTests
{
    [Fact]
    public async Task Menus_ShowAssignAndClearTheServersOwnEntries()
    {
        await using var rig = await Rig.StartAsync();
        await using var client = await rig.LoginAsync();

        Assert.Equal(
            ["Resources.Markers.Marker1.Canvas = Canvas1\r\n", "!Done Resources.Markers.Marker1.Canvas = Canvas1\r\n"],
            await client.ExchangeAsync("Resources.Markers.Marker1.Canvas = Canvas1"));
        // The short path Marker1.X reaches Resources.Markers.Marker1.X, and the reply echoes the
        // path exactly as it was sent.
        Assert.Equal(["Marker1.X = 120\r\n", "!Done Marker1.X = 120\r\n"], await client.ExchangeAsync("Marker1.X = 120"));
        // Marker1 appears in the listing only after the assignments above; the fresh listing in
        // Login_BuildsMenusFromTheDeviceAndLogoutLocksThem has just MaxMarkers and ClearMarkers().
        Assert.Equal(
            ["Resources.Markers.MaxMarkers = 500\r\n", "Resources.Markers.ClearMarkers()\r\n", "Resources.Markers.Marker1 = <...>\r\n", "!Done Resources.Markers\r\n"],
            await client.ExchangeAsync("Resources.Markers"));
        var marker = await client.ExchangeAsync("Resources.Markers.Marker1");
        // 21 reply lines are the marker's 20 property lines plus the terminating !Done, which
        // ExchangeAsync includes.
        Assert.Equal(21, marker.Count);
        Assert.Contains("Resources.Markers.Marker1.X = 120\r\n", marker);
        Assert.Equal(["Marker1.X = 120\r\n", "!Done Marker1.X\r\n"], await client.ExchangeAsync("Marker1.X"));

        // A slot output value is set here so the final assertion can show that the Clear calls
        // leave it untouched.
        Assert.Equal(
            ["Slots.Slot1.Out1.Maps.Map2.IsVisible = False\r\n", "!Done Slots.Slot1.Out1.Maps.Map2.IsVisible = False\r\n"],
            await client.ExchangeAsync("Slots.Slot1.Out1.Maps.Map2.IsVisible = False"));
        Assert.Equal(["GuideLine3.Value = 7\r\n", "!Done GuideLine3.Value = 7\r\n"], await client.ExchangeAsync("GuideLine3.Value = 7"));

        Assert.Equal(["!Done Resources.Markers.ClearMarkers()\r\n"], await client.ExchangeAsync("Resources.Markers.ClearMarkers()"));
        Assert.Equal(["!Done Resources.GuideLines.ClearGuideLines()\r\n"], await client.ExchangeAsync("Resources.GuideLines.ClearGuideLines()"));
        // After the clears, the numeric properties read 0 again and Canvas reads NULL.
        Assert.Equal("Marker1.X = 0\r\n", (await client.ExchangeAsync("Marker1.X"))[0]);
        Assert.Equal("Marker1.Canvas = NULL\r\n", (await client.ExchangeAsync("Marker1.Canvas"))[0]);
        Assert.Equal("GuideLine3.Value = 0\r\n", (await client.ExchangeAsync("GuideLine3.Value"))[0]);
        // Clearing markers and guide lines leaves slot outputs alone.
        Assert.Equal("Slot1.Out1.Maps.Map2.IsVisible = False\r\n", (await client.ExchangeAsync("Slot1.Out1.Maps.Map2.IsVisible"))[0]);
    }

    [Fact]
    public async Task ReadOnlyProperty_RefusesAnAssignmentAndKeepsItsValue()
    {
        await using var rig = await Rig.StartAsync();
        await using var client = await rig.LoginAsync();

        // A refused assignment yields three lines: the error, the unchanged current value, and
        // !Failed with the attempted assignment.
        Assert.Equal(
            ["!Error -121 : Field is Read - Only\r\n", "Resources.Markers.MaxMarkers = 500\r\n", "!Failed Resources.Markers.MaxMarkers = 9\r\n"],
            await client.ExchangeAsync("Resources.Markers.MaxMarkers = 9"));
    }

    [Fact]
    public async Task DeviceDone_ForAMenuTheServerAlsoHolds_GetsTheServersEntriesBeforeIt()
    {
        await using var rig = await Rig.StartAsync();
        await using var client = await rig.LoginAsync();

        // The merged reply has a single !Done at the end: the server's entries are placed before
        // the device's terminating line, not after it.
        Assert.Equal(
            ["Resources.Canvases = <...>\r\n", "Resources.Markers = <...>\r\n", "Resources.GuideLines = <...>\r\n", "!Done Resources\r\n"],
            await client.ExchangeAsync("Resources"));
        Assert.Equal(
            ["Slot1.Out1.Resolution = 1920x1080\r\n", "Slot1.Out1.IsLocked = False\r\n", "Slot1.Out1.IsVisible = True\r\n", "Slot1.Out1.IncludeInPreview = True\r\n", "!Done Slot1.Out1\r\n"],
            await client.ExchangeAsync("Slot1.Out1"));
    }
}
