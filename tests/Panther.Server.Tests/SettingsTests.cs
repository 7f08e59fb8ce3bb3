/*
 * Tests the System.* commands that save, clear, restore and back up live settings as files under
 * the Rig's settings and backup folders, with only non-default values written. It also checks that
 * saved values come back after a server restart and next login, and that a write that cannot
 * happen answers !Failed. Each test runs its own Rig and logs in first.
 */
namespace Panther.Server.Tests;

public class SettingsTests
{
    [Fact]
    public async Task SettingsCommands_SaveClearRestoreAndBackUpTheNonDefaultValues()
    {
        await using var rig = await Rig.StartAsync();
        await using var client = await rig.LoginAsync();
        var file = rig.PathOf("settings/LiveConfigSettings.txt");
        await client.ExchangeAsync("Marker1.X = 120");
        // This assignment is refused as read-only, so MaxMarkers does not appear in the saved
        // file.
        await client.ExchangeAsync("Resources.Markers.MaxMarkers = 9");

        Assert.Equal(["!Done System.SaveLiveConfig()\r\n"], await client.ExchangeAsync("System.SaveLiveConfig()"));
        // Only the changed value is saved, under its full path, one line per value.
        Assert.Equal("Resources.Markers.Marker1.X = 120\r\n", File.ReadAllText(file));
        Assert.Equal(
            ["// Backup: File metadata copy: LiveConfigSettings.txt\r\n", "!Done System.BackupToSDCard()\r\n"],
            await client.ExchangeAsync("System.BackupToSDCard()"));

        // Clearing deletes the live settings file and resets the live values to defaults.
        await client.ExchangeAsync("System.ClearLiveConfig()");
        Assert.False(File.Exists(file));
        Assert.Equal("Marker1.X = 0\r\n", (await client.ExchangeAsync("Marker1.X"))[0]);

        // Y is set after the backup was taken and never saved. RestoreBackup brings the file back
        // but leaves live Y at 5, and only RestoreAll loads the file, giving X 120 and Y 0.
        await client.ExchangeAsync("Marker1.Y = 5");
        await client.ExchangeAsync("System.RestoreBackup()");
        Assert.True(File.Exists(file));
        Assert.Equal("Marker1.Y = 5\r\n", (await client.ExchangeAsync("Marker1.Y"))[0]);
        await client.ExchangeAsync("System.RestoreAll()");
        Assert.Equal("Marker1.X = 120\r\n", (await client.ExchangeAsync("Marker1.X"))[0]);
        Assert.Equal("Marker1.Y = 0\r\n", (await client.ExchangeAsync("Marker1.Y"))[0]);

        // This extra file shows that ClearSavedSettings empties the whole settings folder, not
        // just LiveConfigSettings.txt.
        File.WriteAllText(rig.PathOf("settings/Other.txt"), "");
        await client.ExchangeAsync("System.ClearSavedSettings()");
        Assert.Empty(Directory.GetFiles(rig.PathOf("settings")));
        Assert.Equal("Marker1.X = 0\r\n", (await client.ExchangeAsync("Marker1.X"))[0]);
        Assert.Equal(
            ["// Backup: No metadata settings to backup.\r\n", "!Done System.BackupToSDCard()\r\n"],
            await client.ExchangeAsync("System.BackupToSDCard()"));
        // By the end the backup folder holds no files.
        Assert.Empty(Directory.GetFiles(rig.PathOf("backup")));
    }

    [Fact]
    public async Task RestoreBackup_FromABackupFolderInsideTheSettingsFolder_KeepsTheBackup()
    {
        await using var rig = await Rig.StartAsync();
        await rig.StopServerAsync();
        // The backup folder is placed inside the settings folder, and the test checks that
        // restoring from it does not lose the backup copy.
        await rig.StartServerAsync("--Device:Storage:BackupPath=" + rig.PathOf("settings/Backup"));
        await using var client = await rig.LoginAsync();
        await client.ExchangeAsync("Marker1.X = 120");
        await client.ExchangeAsync("System.SaveLiveConfig()");
        await client.ExchangeAsync("System.BackupToSDCard()");
        await client.ExchangeAsync("Marker1.X = 7");
        // The saved file now holds 7 while the backup still holds 120, so the restore below
        // visibly changes the file.
        await client.ExchangeAsync("System.SaveLiveConfig()");

        Assert.Equal(
            ["// Restore: File metadata copy: LiveConfigSettings.txt\r\n", "!Done System.RestoreBackup()\r\n"],
            await client.ExchangeAsync("System.RestoreBackup()"));
        Assert.Equal("Resources.Markers.Marker1.X = 120\r\n", File.ReadAllText(rig.PathOf("settings/LiveConfigSettings.txt")));
        Assert.True(File.Exists(rig.PathOf("settings/Backup/LiveConfigSettings.txt")));
    }

    [Fact]
    public async Task SavedSettings_ComeBackAtTheNextLoginAfterARestart()
    {
        await using var rig = await Rig.StartAsync();
        // The inner scope disposes the first client before the restart, freeing the single client
        // slot for the next login.
        await using (var client = await rig.LoginAsync())
        {
            await client.ExchangeAsync("Marker2.Canvas = Canvas2");
            await client.ExchangeAsync("System.SaveAllSettings()");
        }

        await rig.StopServerAsync();
        await rig.StartServerAsync();
        await using var again = await rig.LoginAsync();
        Assert.Equal("Marker2.Canvas = Canvas2\r\n", (await again.ExchangeAsync("Marker2.Canvas"))[0]);
    }

    [Fact]
    public async Task SettingsCommand_ThatCannotWrite_AnswersFailed()
    {
        // The later DataPath argument overrides the Rig's own. Saving there fails, and the reply
        // is a comment line followed by !Failed.
        await using var rig = await Rig.StartAsync("--Device:Storage:DataPath=/nonexistent/panther");
        await using var client = await rig.LoginAsync();

        Assert.Equal(
            ["// Metadata save settings failed.\r\n", "!Failed System.SaveLiveConfig()\r\n"],
            await client.ExchangeAsync("System.SaveLiveConfig()"));
    }
}
