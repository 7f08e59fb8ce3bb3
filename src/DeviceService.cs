/*
 * Bridges one client at a time to a device's command-line interface over a WebSocket connection,
 * relaying text lines both ways through channels. Each line is parsed against a menu tree rooted
 * in _root. Lines that name a known menu path become local actions: show a group, list, item or
 * property, run a command, or assign a property. All other lines are forwarded unchanged. A device
 * "!Info : User ... Logged In" line marks the session logged in and, once per instance, pauses
 * reading while device info is fetched, the dynamic menus are built and saved settings are loaded.
 * Changed property values are kept in a settings file with backup and restore, and snapshot files
 * are streamed to and from the client in chunks.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Channels;
using Microsoft.AspNetCore.SignalR;
using Panther.Core.Networking;
using Panther.Server.CLIDynamicMenus;
using Panther.Server.Helpers;
using static Panther.Server.CLIDynamicMenus.CLITokenType;

namespace Panther.Server;

public class DeviceService
{
    public ILogger<DeviceService> Logger { get; }
    /// <summary>
    /// Created under the category "&lt;&gt;" and passed to every action and SendToClient call, so
    /// traffic to and from the client is logged under it.
    /// </summary>
    public ILogger SendToClientLogger { get; }
    /// <summary>
    /// Used for settings, setup and SendMessageAsync traffic rather than client relay.
    /// </summary>
    public ILogger InternalLogger { get; }
    /// <summary>
    /// Created once in the constructor and reused by every client session; ConnectAsync and
    /// DisconnectAsync open and close it.
    /// </summary>
    public WebSocketConnection Connection { get; }
    /// <summary>
    /// Awaited by ReadLineAsync while ShouldForwardToClient is false. It is only created in
    /// PauseForwardToClient, so each ResumeForwardToClient call must follow exactly one Pause,
    /// since SetResult on a completed task throws.
    /// </summary>
    private TaskCompletionSource<bool> _pausedForwarding;
    /// <summary>
    /// Set when a client's output stream opens and cleared when forwarding ends; while it is null
    /// PreProcessRequest returns a DoNothingResult.
    /// </summary>
    public ChannelWriter<string>? OutputChannel { get; set; }
    public TimeSpan ConnectOneAtATimeTimeout = TimeSpan.FromSeconds(20);
    public SemaphoreSlim ConnectOneAtATimeLocker = new(1, 1);

    public string Username { get; private set; } = "";
    public bool IsLoggedIn { get; private set; }
    public bool ShouldForwardToClient { get; private set; } = true;
    /// <summary>
    /// Holds ConnectionID, which is null while no client owns the service, and the SerialNumber
    /// read after login.
    /// </summary>
    public DeviceContext DeviceContext { get; private set; } = new DeviceContext();
    /// <summary>
    /// Root of the menu tree that both parsers walk; it is filled by CLIMenuBuilder during the
    /// first setup after login.
    /// </summary>
    private readonly GroupMenuItem _root = new("root", null, true);
    public string Host { get; }
    public IWebHostEnvironment HostEnvironment { get; }
    /// <summary>
    /// Set only after setup succeeds, so a setup that throws is attempted again at the next login.
    /// </summary>
    private bool _hasSetupCompleted;
    /// <summary>
    /// Accumulates uploaded bytes between chunks; its initial capacity of 30 * 1024 matches the
    /// chunk size used for downloads.
    /// </summary>
    private readonly List<byte> _buffer = new(30 * 1024);
    /// <summary>
    /// CR LF as bytes; uploaded data is split into lines at this pair.
    /// </summary>
    private readonly byte[] _eol = { 13, 10 };

    /// <summary>
    /// A fresh task is created on each pause, so ReadLineAsync waits on the new gate until
    /// ResumeForwardToClient completes it.
    /// </summary>
    public void PauseForwardToClient()
    {
        ShouldForwardToClient = false;
        _pausedForwarding = new TaskCompletionSource<bool>();
    }

    /// <summary>
    /// Completing the task releases any ReadLineAsync call waiting on it, then forwarding is marked
    /// active again.
    /// </summary>
    public void ResumeForwardToClient()
    {
        _pausedForwarding.SetResult(true);
        ShouldForwardToClient = true;
    }

    /// <summary>
    /// On Windows the host argument is replaced by a fixed value and appended to the console title.
    /// The settings folder is prepared with autoDispose and rethrow false, so a failure there is
    /// only logged and construction continues.
    /// </summary>
    public DeviceService(string host, string settingsPath, string backupPath, string dataPath, string snapshotSaveFilePath, string snapshotLoadFilePath, string snapshotLoadResponseFilePath, ILogger<DeviceService> logger, ILoggerFactory loggerFactory, IWebHostEnvironment env)
    {
        HostEnvironment = env;
        SendToClientLogger = loggerFactory.CreateLogger("<>");
        InternalLogger = loggerFactory.CreateLogger("INTERNAL");
        Logger = logger;
        // GetCallingAssembly reports the assembly that called this constructor, so the logged
        // version is that assembly's.
        Logger.LogInformation("Version: {version}", Assembly.GetCallingAssembly()?.GetName()?.Version);
        Logger.LogInformation("Server will connect to {host}", host);
        if (OperatingSystem.IsWindows())
        {
            host = "172.16.22.110";
            Console.Title += " " + host;
        }

        Host = host;
        Connection = new WebSocketConnection(loggerFactory.CreateLogger<WebSocketConnection>(), host, false);
        SettingsFolderPath = settingsPath;
        BackupFolderPath = backupPath;
        DataFolderPath = dataPath;
        SnapshotSaveFilePath = snapshotSaveFilePath;
        SnapshotLoadFilePath = snapshotLoadFilePath;
        SnapshotLoadResponseFilePath = snapshotLoadResponseFilePath;
        PrepareSettingsFolderForWriting(autoDispose: true, rethrow: false);
    }

    /// <summary>
    /// Reads the device IP and the storage paths from the Device section; any missing key becomes
    /// an empty string.
    /// </summary>
    public DeviceService(IConfiguration configuration, ILogger<DeviceService> logger, ILoggerFactory loggerFactory, IWebHostEnvironment env) : this(
        configuration["Device:IP"] ?? "",
        configuration["Device:Storage:SettingsPath"] ?? "",
        configuration["Device:Storage:BackupPath"] ?? "",
        configuration["Device:Storage:DataPath"] ?? "",
        configuration["Device:Storage:SnapshotSave"] ?? "",
        configuration["Device:Storage:SnapshotLoad"] ?? "",
        configuration["Device:Storage:SnapshotLoadResponse"] ?? "",
        logger,
        loggerFactory,
        env)
    {
    }

    private string GetLogPrefix()
    {
        return GetLogPrefix(DeviceContext.ConnectionID);
    }

    private string GetLogPrefix(string connectionID)
    {
        // Only the Development environment adds the connection id, for example "abc: ", so other
        // environments log without it.
        return HostEnvironment?.IsDevelopment() == true ? connectionID + ": " : "";
    }

    /// <summary>
    /// True only while no connection id is held; ConnectAsync sets it, and a failed ConnectAsync or
    /// DisconnectAsync clears it.
    /// </summary>
    public bool CanConnect => DeviceContext.ConnectionID is null;

    /// <summary>
    /// The connection id is claimed before connecting. On failure it is released and the socket is
    /// closed before the exception is rethrown, so the service can be claimed again.
    /// </summary>
    public async Task ConnectAsync(string connectionID)
    {
        var cid = GetLogPrefix(connectionID);
        try
        {
            DeviceContext.ConnectionID = connectionID;
            Logger.LogInformation("{cid}--------CX1 Connecting to main app", cid);
            await Connection.ConnectAsync();
            Logger.LogInformation("{cid}--------CX2 Connected to main app", cid);
        }
        catch (Exception e)
        {
            Logger.LogError(e, "{cid}--------CX2 Failed to connect to main app", cid);
            DeviceContext.ConnectionID = null;
            await Connection.DisconnectAsync();
            throw;
        }
    }

    public async Task DisconnectAsync(string connectionID)
    {
        // Calls from a connection other than the current owner are ignored. For example, with
        // owner "B" a call with "A" returns at once, while a call with no owner continues.
        if (DeviceContext.ConnectionID is not null && DeviceContext.ConnectionID != connectionID) return;
        // Completing the output channel ends the client's reading side before the socket is
        // closed.
        OutputChannel?.TryComplete(null);
        DeviceContext.ConnectionID = null;
        // A socket that was never opened has nothing to close.
        if (Connection.State == WebSocketState.None) return;
        var cid = GetLogPrefix(connectionID);
        Logger.LogInformation("{cid}--------DX1 Disconnecting from main app", cid);

        try
        {
            await Connection.DisconnectAsync();
            Logger.LogInformation("{cid}--------DX2 Disconnected from main app", cid);
        }
        catch (Exception e)
        {
            // Errors while closing are logged and not rethrown, because the connection id has
            // already been released.
            Logger.LogError(e, "{cid}--------DX2 Failed to disconnect from main app", cid);
        }
    }

    public Task ClientOutputStreamOpenedAsync(ChannelWriter<string> outputChannel)
    {
        OutputChannel = outputChannel;
        return Task.CompletedTask;
    }

    public Task WriteLineAsync(string payload, string delimiter)
    {
        return Connection.WriteLineAsync(payload, delimiter: delimiter);
    }

    public async Task<string> ReadLineAsync(CancellationToken ct)
    {
        // While setup has paused forwarding, reading waits here until the gate is completed, then
        // one CR LF delimited line is read.
        if (!ShouldForwardToClient) await _pausedForwarding.Task;
        return await Connection.ReadLineAsync(ct, "\r\n");
    }

    /// <summary>
    /// Runs for the client's lifetime: each device line is read, passed through
    /// PreProcessDoneResponse and the resulting action is executed. The loop has no exit condition,
    /// so it ends only through an exception.
    /// </summary>
    public async Task ForwardCLIToClientAsync(ChannelWriter<string> outputChannel, IPAddress clientIpAddress)
    {
        var cid = GetLogPrefix();
        Logger.LogInformation("{cid}{clientIpAddress} <<<<<<<<R1 Starting output channel for client", cid, clientIpAddress);
        await ClientOutputStreamOpenedAsync(outputChannel);
        Exception? e = null;
        try
        {
            while (true)
            {
                var payload = await ReadLineAsync(CancellationToken.None);
                // Waits until the client channel can take data before the line is processed.
                await outputChannel.WaitToWriteAsync();
                var action = await PreProcessDoneResponse(payload);
                await action.ExecuteAsync(this, SendToClientLogger);
            }
        }
        catch (ChannelClosedException ex)
        {
            Logger.LogWarning("{cid}{clientIpAddress} <<<<<<<<R2 Forward CLI to client channel closed ({HResult})", cid, clientIpAddress, ex.HResult);
            e = ex;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "{cid}{clientIpAddress} <<<<<<<<R2 Error while forwarding CLI to client", cid, clientIpAddress);
            e = ex;
        }
        finally
        {
            // Completing with the caught exception lets the client's reader see the fault, and
            // clearing OutputChannel makes later requests return DoNothingResult.
            outputChannel.TryComplete(e);
            OutputChannel = null;
        }
    }

    /// <summary>
    /// Drains every queued payload on each wake-up and ends normally when the client completes its
    /// input channel. Each payload is logged, mapped by PreProcessRequest and executed; errors are
    /// logged and rethrown to the caller.
    /// </summary>
    public async Task ForwardCLIToDeviceAsync(ChannelReader<string> inputChannel, IPAddress clientIpAddress)
    {
        var cid = GetLogPrefix();
        try
        {
            Logger.LogInformation("{cid}{clientIpAddress} >>>>>>>>W1 Starting input channel for client", cid, clientIpAddress);
            while (await inputChannel.WaitToReadAsync())
            {
                while (inputChannel.TryRead(out var payload))
                {
                    SendToClientLogger.LogInformation("{payload}", payload);
                    var action = await PreProcessRequest(payload);
                    await action.ExecuteAsync(this, SendToClientLogger);
                }
            }
        }
        catch (OperationCanceledException ex)
        {
            Logger.LogWarning("{cid}{clientIpAddress} >>>>>>>>W2 Input channel closed ({code}) from client", cid, clientIpAddress, ex.HResult);
            throw;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "{cid}{clientIpAddress} >>>>>>>>W2 Error while streaming input channel from client", cid, clientIpAddress);
            throw;
        }
    }

    /// <summary>
    /// Device lines keep their trailing CR LF, which is why the login checks match "Logged In\r\n".
    /// A "!Done " reply whose path maps to a local menu is answered by that menu's action. Login
    /// lines update login state and are still forwarded to the client.
    /// </summary>
    public async Task<ICLIResult> PreProcessDoneResponse(string payload)
    {
        if (payload.StartsWith("!Done ", SC.ICIC))
        {
            // GetActionForDone skips the six characters of "!Done " and parses the path that
            // follows.
            var (action, objectPath) = GetActionForDone(ref payload);
            if (action is null) return new ForwardToClientResult(payload);
            await OutputChannel.WaitToWriteAsync();
            return await action.Invoke(OutputChannel, objectPath, payload, SendToClientLogger);
        }

        if (payload.StartsWith("!Info : User", SC.ICIC))
        {
            if (payload.EndsWith("Logged In\r\n", SC.ICIC))
            {
                if (payload.TryExtractUserNameFromLogin(out var username))
                {
                    // The first login also runs device setup, so this await can take several
                    // device round trips before the login line is forwarded.
                    await LoginAsync(username);
                }
            }
            else if (payload.EndsWith("Logged Out\r\n", SC.ICIC))
            {
                await LogoutAsync();
            }
        }

        return new ForwardToClientResult(payload);
    }

    /// <summary>
    /// Requests whose path is not in the menu tree go to the device unchanged. Requests handled
    /// locally need a login: otherwise an error line is sent to the client and a FailedResult is
    /// returned.
    /// </summary>
    public async Task<ICLIResult> PreProcessRequest(string payload)
    {
        if (OutputChannel is null) return default(DoNothingResult);
        var (action, objectPath) = GetActionRequest(ref payload);
        if (action is null) return new ForwardToDeviceResult(payload);
        if (!IsLoggedIn)
        {
            await OutputChannel.SendToClient("!Error - 129 : UNAUTHORISED - Not Logged In\r\n", SendToClientLogger);
            return new FailedResult(payload);
        }

        return await action.Invoke(OutputChannel, objectPath, payload, SendToClientLogger);
    }

    /// <summary>
    /// Walks the tokens: each identifier descends one level in the menu tree and dots are skipped.
    /// The first unknown name returns nulls, so the line is forwarded as is. For tokens Foo, dot,
    /// Bar, end of line, the walk reaches Bar and objectPath is "Foo.Bar".
    /// </summary>
    public (ICLIAction? action, string? objectPath) GetActionForDone(ref string payload)
    {
        Logger.LogDebug("payload = {payload}", payload);
        var done = payload.AsSpan(6);
        var tokenizer = new CLITokenizer(done);
        CLIMenu parent = _root;
        var first = tokenizer.NextToken();
        var start = first;
        Token previous = default;

        while (start.TokenType is Dot or Identifier)
        {
            if (start.TokenType is Identifier)
            {
                var (name, _) = DeviceServiceExtensions.ExtractNameInfo(ref done, start);
                if (!parent.TryGetOrFail(name, out var child))
                {
                    return (action: null, objectPath: null);
                }

                parent = child;
                previous = start;
            }

            start = tokenizer.NextToken();
        }

        if (parent is null)
        {
            return (action: null, objectPath: null);
        }

        // objectPath spans from the first token to the end of the last matched identifier, so
        // trailing whitespace or brackets are left out.
        var objectPath = done[first.Start..previous.End].ToString();

        var hasValue = start.TokenType is WhiteSpace or EOL;
        // Unlike requests, a done reply maps a command menu to ExecuteCommandAction only when it
        // is followed by an open bracket, and an assignment is not recognised.
        ICLIAction? action = hasValue switch
        {
            true => parent switch
            {
                GroupMenuItem gmi => new ShowGroupItemsAction(gmi),
                ListMenu lm => new ShowListItemsAction(lm),
                ListItemMenu lim => new ShowListItemAction(lim),
                PropertyMenu pm => new ShowPropertyAction(pm),
                _ => null
            },
            _ when start.TokenType is OpenBracket => parent switch
            {
                CommandMenu cm => new ExecuteCommandAction(cm),
                _ => null
            },
            _ => null
        };
        return (action, objectPath);
    }

    public (ICLIAction? action, string? objectPath) GetActionRequest(ref string payload)
    {
        Logger.LogDebug("payload = {payload}", payload);
        var commandRequest = payload.AsSpan();
        var tokenizer = new CLITokenizer(commandRequest);
        CLIMenu parent = _root;
        var first = tokenizer.NextToken();
        var start = first;
        Token previous = default;

        while (start.TokenType is Dot or Identifier)
        {
            if (start.TokenType is Identifier)
            {
                var (name, _) = DeviceServiceExtensions.ExtractNameInfo(ref commandRequest, start);
                if (!parent.TryGetOrFail(name, out var child))
                {
                    return (action: null, objectPath: null);
                }

                parent = child;
                previous = start;
            }

            start = tokenizer.NextToken();
        }

        // A matched menu marked Existing yields no action, so such requests go to the device
        // unchanged and such settings lines are skipped.
        if (parent is null || parent.Existing)
        {
            return (action: null, objectPath: null);
        }

        var objectPath = commandRequest[first.Start..previous.End].ToString();
        // For requests, a bare command name also runs the command. For example, "Foo.Bar = 5" with
        // Bar a PropertyMenu gives AssignPropertyAction with the value that tokenizer.NextValue()
        // reads after the "=".
        ICLIAction? action = start.TokenType switch
        {
            WhiteSpace or EOL => parent switch
            {
                GroupMenuItem gmi => new ShowGroupItemsAction(gmi),
                ListMenu lm => new ShowListItemsAction(lm),
                ListItemMenu lim => new ShowListItemAction(lim),
                PropertyMenu pm => new ShowPropertyAction(pm),
                CommandMenu cm => new ExecuteCommandAction(cm),
                _ => null
            },
            OpenBracket => parent switch
            {
                CommandMenu cm => new ExecuteCommandAction(cm),
                _ => null
            },
            Assignment => parent switch
            {
                PropertyMenu pm => new AssignPropertyAction(pm, tokenizer.NextValue()),
                _ => null
            },
            _ => null
        };
        return (action, objectPath);
    }

    public string SettingsFolderPath { get; private set; }
    public string DataFolderPath { get; private set; }
    private string LiveConfigSettingsFileName => "LiveConfigSettings.txt";
    private string LiveConfigSettingsFilePath => Path.Combine(SettingsFolderPath, LiveConfigSettingsFileName);

    /// <summary>
    /// Opens a MountWriteable on the data folder and makes sure the settings folder exists. With
    /// autoDispose false the caller owns the returned object and must dispose it, usually with
    /// using. With autoDispose true, or after a logged failure with rethrow false, an
    /// EmptyIDisposable is returned so using blocks still work.
    /// </summary>
    private IDisposable PrepareSettingsFolderForWriting(bool clearFolder = false, bool autoDispose = false, bool rethrow = true)
    {
        try
        {
            var mountWriteable = new MountWriteable(DataFolderPath, InternalLogger);
            // clearFolder deletes the files of the settings folder but not its subfolders, where the
            // backup may lie; only restore from backup uses it.
            if (clearFolder && Directory.Exists(SettingsFolderPath)) foreach (var file in Directory.GetFiles(SettingsFolderPath)) File.Delete(file);
            Directory.CreateDirectory(SettingsFolderPath);
            if (autoDispose)
            {
                mountWriteable.Dispose();
            }
            else
            {
                return mountWriteable;
            }
        }
        catch (Exception e)
        {
            InternalLogger.LogError(e, "Error preparing settings folder");
            if (rethrow) throw;
        }

        return new EmptyIDisposable();
    }

    private void PrepareBackupFolderForWriting()
    {
        // The backup folder is deleted with all its contents and recreated, so a backup holds only
        // the files from the latest run.
        if (Directory.Exists(BackupFolderPath)) Directory.Delete(BackupFolderPath, true);
        Directory.CreateDirectory(BackupFolderPath);
    }

    /// <summary>
    /// Rewrites the live settings file in full inside the writable mount scope. Only children of
    /// _root whose Parent is _root start a walk; any other entries are skipped. On failure the
    /// client is told and the exception is rethrown.
    /// </summary>
    public async Task SaveMenuSettingsAsync()
    {
        try
        {
            InternalLogger.LogInformation("Settings saving");
            using (PrepareSettingsFolderForWriting())
            {
                using var sw = File.CreateText(LiveConfigSettingsFilePath);
                foreach (var variable in _root.Children.Values)
                {
                    if (variable.Parent == _root)
                    {
                        await WriteMenuRecursiveAsync(variable, sw, "");
                    }
                }

                await sw.FlushAsync();
                sw.Close();
            }

            InternalLogger.LogInformation("Settings saved");
        }
        catch (Exception e)
        {
            InternalLogger.LogError(e, "Error saving settings");
            await OutputChannel.SendToClient("// Metadata save settings failed.\r\n", SendToClientLogger);
            throw;
        }
    }

    /// <summary>
    /// Builds dotted paths and writes each writable property whose value differs from its default.
    /// For example, Display holding Brightness with value 7 and default 5 gives "Display.Brightness
    /// = 7". Read-only or default-valued properties are not written, but their children are still
    /// walked. Lines in this form are parsed back by the Assignment branch of GetActionRequest.
    /// </summary>
    private async Task WriteMenuRecursiveAsync(CLIMenu menu, StreamWriter sw, string path)
    {
        path += (path == "" ? "" : ".") + menu.Name;
        if (menu is PropertyMenu { IsReadOnly: false } pm && pm.Value != pm.DefaultValue)
        {
            sw.Write(path + " = " + pm.Value + "\r\n");
        }
        else
        {
            foreach (var variable in menu.Children.Values)
            {
                await WriteMenuRecursiveAsync(variable, sw, path);
            }
        }
    }

    public async Task LoadMenuSettingsAsync(bool rethrow = false)
    {
        InternalLogger.LogInformation("Settings loading");
        try
        {
            // Action output goes to this local channel, which is never read, so replayed settings
            // send nothing to the client.
            var channel = Channel.CreateUnbounded<string>();
            foreach (var line in File.ReadLines(LiveConfigSettingsFilePath))
            {
                // CR LF is added back because File.ReadLines strips it and the request parser
                // expects it.
                await LoadPropertyAsync(channel.Writer, line + "\r\n");
            }

            InternalLogger.LogInformation("Settings loaded");
        }
        catch (FileNotFoundException)
        {
            // A missing settings file is normal before anything is saved and leaves the current
            // values unchanged.
            InternalLogger.LogInformation("Settings not found");
        }
        catch (Exception e)
        {
            InternalLogger.LogError(e, "Error loading settings");
            if (rethrow) throw;
        }
    }

    /// <summary>
    /// Lines that map to no action are skipped silently, and no login check applies here.
    /// </summary>
    private async ValueTask LoadPropertyAsync(ChannelWriter<string> writer, string line)
    {
        var (action, objectPath) = GetActionRequest(ref line);
        if (action is null) return;
        await action.Invoke(writer, objectPath, line, SendToClientLogger);
    }

    /// <summary>
    /// Deletes every top-level file in the settings folder, leaving subfolders, then resets the
    /// whole tree to defaults.
    /// </summary>
    public async Task ClearMenuSettingsAsync()
    {
        InternalLogger.LogInformation("Settings clearing");
        try
        {
            using (PrepareSettingsFolderForWriting())
            {
                var files = Directory.GetFiles(SettingsFolderPath);
                foreach (var file in files)
                {
                    File.Delete(file);
                }
            }

            _root.ResetToDefault();
            InternalLogger.LogInformation("Settings cleared");
        }
        catch (Exception e)
        {
            InternalLogger.LogError(e, "Error clearing settings");
            await OutputChannel.SendToClient("// Metadata clear settings failed.\r\n", SendToClientLogger);
            throw;
        }
    }

    public async Task ClearLiveSettingsAsync()
    {
        InternalLogger.LogInformation("Live settings clearing");
        try
        {
            using (PrepareSettingsFolderForWriting())
            {
                // Only the live settings file is removed; File.Delete does not throw when the file
                // is absent.
                File.Delete(LiveConfigSettingsFilePath);
            }

            _root.ResetToDefault();
            InternalLogger.LogInformation("Live settings cleared");
        }
        catch (Exception e)
        {
            InternalLogger.LogError(e, "Error clearing live settings");
            await OutputChannel.SendToClient("// Metadata clear live settings failed.\r\n", SendToClientLogger);
            throw;
        }
    }

    /// <summary>
    /// Resets the tree to defaults and reloads the live file. rethrow: true lets load errors reach
    /// this catch so the client is told; a missing file still leaves the defaults.
    /// </summary>
    public async Task RestoreAllAsync()
    {
        InternalLogger.LogInformation("All settings restoring");
        try
        {
            PrepareSettingsFolderForWriting(autoDispose: true);
            _root.ResetToDefault();
            await LoadMenuSettingsAsync(rethrow: true);
            InternalLogger.LogInformation("All settings restored");
        }
        catch (Exception e)
        {
            InternalLogger.LogError(e, "Error restoring all settings");
            await OutputChannel.SendToClient("// Metadata restore all settings failed.\r\n", SendToClientLogger);
            throw;
        }
    }

    public string BackupFolderPath { get; private set; }

    /// <summary>
    /// The backup folder is wiped first, then the settings folder is made to exist. Each top-level
    /// file is copied, overwriting. On Windows the backup folder sits inside the settings folder,
    /// but GetFiles lists only top-level files, so it is never copied into itself.
    /// </summary>
    public async Task BackupSettingsAsync()
    {
        try
        {
            InternalLogger.LogInformation("Backing up settings");
            PrepareBackupFolderForWriting();
            PrepareSettingsFolderForWriting(autoDispose: true, rethrow: true);
            var files = Directory.GetFiles(SettingsFolderPath);
            if (files.Any()) // We have settings to backup
            {
                foreach (var file in files)
                {
                    var fileName = Path.GetFileName(file);
                    InternalLogger.LogInformation("Backing up file: {fileName}", fileName);
                    await OutputChannel.SendToClient("// Backup: File metadata copy: " + fileName + "\r\n", SendToClientLogger);
                    File.Copy(file, Path.Combine(BackupFolderPath, fileName), true);
                }
            }
            else
            {
                InternalLogger.LogInformation("No settings to backup");
                await OutputChannel.SendToClient("// Backup: No metadata settings to backup.\r\n", SendToClientLogger);
            }

            InternalLogger.LogInformation("Backing up settings completed");
        }
        catch (Exception e)
        {
            InternalLogger.LogError(e, "Error backing up settings");
            await OutputChannel.SendToClient("// Backup: Error backing up metadata settings.\r\n", SendToClientLogger);
            throw;
        }
    }

    /// <summary>
    /// clearFolder removes the current top-level settings files first, so files absent from the
    /// backup do not remain. Only files are copied; menu values in memory stay as they are until
    /// settings are loaded again, for example by RestoreAllAsync.
    /// </summary>
    public async Task RestoreSettingsAsync()
    {
        try
        {
            InternalLogger.LogInformation("Restoring settings");
            if (Directory.Exists(BackupFolderPath))
            {
                using (PrepareSettingsFolderForWriting(clearFolder: true))
                {
                    var files = Directory.GetFiles(BackupFolderPath);
                    foreach (var file in files)
                    {
                        var fileName = Path.GetFileName(file);
                        File.Copy(file, Path.Combine(SettingsFolderPath, fileName), true);
                        InternalLogger.LogInformation("Restoring metadata file: {fileName}", fileName);
                        await OutputChannel.SendToClient("// Restore: File metadata copy: " + fileName + "\r\n", SendToClientLogger);
                    }
                }
            }
            else
            {
                InternalLogger.LogInformation("No settings to restore");
                await OutputChannel.SendToClient("// Restore: No metadata settings to restore.\r\n", SendToClientLogger);
            }

            InternalLogger.LogInformation("Restore settings completed");
        }
        catch (Exception e)
        {
            InternalLogger.LogError(e, "Error restoring settings");
            await OutputChannel.SendToClient("// Restore: Error restoring metadata settings.\r\n", SendToClientLogger);
            throw;
        }
    }

    private Task LogoutAsync()
    {
        // _hasSetupCompleted stays set, so a later login skips setup.
        IsLoggedIn = false;
        Username = "";
        return Task.CompletedTask;
    }

    private Task LoginAsync(string username)
    {
        IsLoggedIn = true;
        Username = username;
        return SetupAfterLoginAsync();
    }

    /// <summary>
    /// Runs once per instance. The serial number comes first because on Windows it chooses the
    /// settings folder. The menus must exist before settings load, because loading resolves paths
    /// against the tree. The finally block resumes forwarding even when a step throws; the
    /// exception then propagates to PreProcessDoneResponse.
    /// </summary>
    private async Task SetupAfterLoginAsync()
    {
        if (_hasSetupCompleted) return;
        try
        {
            PauseForwardToClient();
            await GetDeviceInfo();
            await SetupDynamicMenus();
            await LoadMenuSettingsAsync(false);
            _hasSetupCompleted = true;
        }
        finally
        {
            ResumeForwardToClient();
        }

        InternalLogger.LogInformation("READY");
    }

    private async Task GetDeviceInfo()
    {
        const string serialNumberPath = "Device.SerialNumber";
        var serialNumberResult = await SendMessageAsync(serialNumberPath);
        if (serialNumberResult.TryGetValue(nameof(DeviceContext.SerialNumber), out var serialNumber, true))
        {
            DeviceContext.SerialNumber = serialNumber;
            if (OperatingSystem.IsWindows())
            {
                // On Windows the settings move under the user's Documents folder in Panther.Server
                // and a folder per serial number, with backups in its "Backup" subfolder.
                SettingsFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Panther.Server", DeviceContext.SerialNumber);
                BackupFolderPath = Path.Combine(SettingsFolderPath, "Backup");
            }
        }
    }

    /// <summary>
    /// Sends one line, then collects reply lines until one starting with "!Done " plus the message,
    /// or "!Failed". The end line is not included. For "Device.SerialNumber" it reads until "!Done
    /// Device.SerialNumber". It reads the connection directly, not through the pause gate. Errors
    /// are logged and the lines gathered so far are returned.
    /// </summary>
    public async Task<List<string>> SendMessageAsync(string message)
    {
        var lines = new List<string>();
        try
        {
            InternalLogger.LogInformation("{message}", message);
            await Connection.WriteLineAsync(message, delimiter: "\r\n");

            while (true)
            {
                var line = await Connection.ReadLineAsync(CancellationToken.None, "\r\n");
                InternalLogger.LogInformation("{line}", line);
                if (line.StartsWith($"!Done {message}") || line.StartsWith("!Failed")) break;
                lines.Add(line);
            }
        }
        catch (Exception ex)
        {
            InternalLogger.LogError(ex, "Error sending message: {message} : {lines}", message, lines);
        }

        return lines;
    }

    public async Task SetupDynamicMenus()
    {
        // The builder fills _root and receives this service as well.
        await new CLIMenuBuilder(_root, this).Build();
    }

    public string SnapshotSaveFilePath { get; private set; }
    public string SnapshotLoadFilePath { get; private set; }
    public string SnapshotLoadResponseFilePath { get; private set; }
    /// <summary>
    /// Set by each download and upload. When true, SnapshotClean keeps files and
    /// SnapshotUploadFinished returns early.
    /// </summary>
    public bool DebugSnapshotKeepFiles { get; private set; }

    /// <summary>
    /// Needs a login. Streams the snapshot file and then a generated metadata file into one
    /// channel, so the client gets them as a single stream. An error completes the channel with
    /// that exception. The later TryComplete in finally then does nothing, because a channel
    /// completes only once.
    /// </summary>
    public async Task SnapshotDownload(ChannelWriter<byte[]> downloadChannel, IPAddress clientIpAddress, string cid, bool keepFiles)
    {
        // GetTotalMemory(true) forces a collection first. Bytes divided by 1024 twice give
        // megabytes, for example 10485760 gives 10.
        var memoryStart = GC.GetTotalMemory(true) / 1024d / 1024d;
        try
        {
            if (!IsLoggedIn) throw new UnauthorizedAccessException("You must be logged in.");
            DebugSnapshotKeepFiles = keepFiles;
            Logger.LogInformation("{cid}{clientIpAddress} --------SD1 {memory} MB Requested to send snapshot file", cid, clientIpAddress, memoryStart);
            await AppendSnapshot(downloadChannel);
            await AppendMetadata(downloadChannel);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("{cid}{clientIpAddress} --------SD1.5 Error sending snapshot file: {HResult}", cid, clientIpAddress, ex.HResult);
            downloadChannel.TryComplete(ex);
        }
        finally
        {
            downloadChannel.TryComplete();
            var memoryEnd = GC.GetTotalMemory(true) / 1024d / 1024d;
            var memoryDiff = memoryEnd - memoryStart;
            Logger.LogInformation("{cid}{clientIpAddress} --------SD2 {memory} MB {difference} MB Finished snapshot sending file", cid, clientIpAddress, memoryEnd, memoryDiff);
        }
    }

    private async ValueTask AppendSnapshot(ChannelWriter<byte[]> downloadChannel)
    {
        // The snapshot file at SnapshotSaveFilePath is read as it stands; File.OpenRead throws if
        // it is absent, and the caller reports this on the channel.
        var filename = SnapshotSaveFilePath;
        await AppendSnapshotFile(filename, downloadChannel);
        SnapshotClean(filename);
    }

    /// <summary>
    /// Writes fixed alias and namespace lines, then the same changed-property lines as the settings
    /// file, to SnapshotSaveFilePath with ".metadata" appended. The file is closed by the using
    /// block before it is streamed.
    /// </summary>
    private async ValueTask AppendMetadata(ChannelWriter<byte[]> downloadChannel)
    {
        var filename = SnapshotSaveFilePath + ".metadata";
        using (var sw = File.CreateText(filename))
        {
            sw.Write("// Metadata start\r\n");
            sw.Write("Aliases.Markers = Resources.Markers\r\n");
            sw.Write("Aliases.GuideLines = Resources.GuideLines\r\n");
            sw.Write("Namespaces.Namespace1000 = Resources.Markers\r\n");
            sw.Write("Namespaces.Namespace1001 = Resources.GuideLines\r\n");
            foreach (var variable in _root.Children.Values)
            {
                if (variable.Parent == _root)
                {
                    await WriteMenuRecursiveAsync(variable, sw, "");
                }
            }
        }

        await AppendSnapshotFile(filename, downloadChannel);
        SnapshotClean(filename);
    }

    /// <summary>
    /// Reads 30 KiB blocks into one reused buffer, so each block is copied into a new array of
    /// exact length before it is queued. A 70 KiB file gives chunks of 30, 30 and 10 KiB.
    /// </summary>
    public async ValueTask AppendSnapshotFile(string filename, ChannelWriter<byte[]> downloadChannel)
    {
        using var streamReader = File.OpenRead(filename);
        var buffer = new byte[30 * 1024];
        int readBytes;
        while ((readBytes = streamReader.Read(buffer)) > 0)
        {
            var chunk = new byte[readBytes];
            Array.Copy(buffer, 0, chunk, 0, readBytes);
            // On a bounded channel this waits until the client has taken enough chunks to make
            // room.
            await downloadChannel.WaitToWriteAsync();
            await downloadChannel.WriteAsync(chunk);
        }
    }

    /// <summary>
    /// Files are never deleted on Windows or when DebugSnapshotKeepFiles is set, and delete errors
    /// are ignored.
    /// </summary>
    private void SnapshotClean(string filename)
    {
        if (OperatingSystem.IsWindows()) return;
        if (DebugSnapshotKeepFiles) return;
        try
        {
            File.Delete(filename);
        }
        catch
        {
            // ignored
        }
    }

    public async Task SnapshotUpload(IPAddress clientIpAddress, string cid, ChannelReader<byte[]> reader, bool keepFiles)
    {
        // The login check is outside the try, so this exception is not logged as an upload error.
        if (!IsLoggedIn) throw new UnauthorizedAccessException("You must be logged in.");
        DebugSnapshotKeepFiles = keepFiles;
        var channel = Channel.CreateUnbounded<string>();
        try
        {
            Logger.LogInformation("{cid}{clientIpAddress} --------U1 Requested to upload snapshot file", cid, clientIpAddress);
            // Uploaded lines that are not applied as settings are written here to form the load
            // file.
            using var fileWriter = File.CreateText(SnapshotLoadFilePath);
            while (true)
            {
                // Queued chunks are drained before waiting; WaitToReadAsync returns false once the
                // writer has completed, which ends the upload.
                while (reader.TryRead(out var receivedBytes))
                {
                    await ProcessReceivedBytes(receivedBytes, fileWriter, channel.Writer);
                }

                if (!await reader.WaitToReadAsync()) break;
            }

            // A last line without CR LF gets one, as the request parser expects.
            if (_buffer.Count > 0) await ProcessLine(Encoding.UTF8.GetString(CollectionsMarshal.AsSpan(_buffer)) + "\r\n", fileWriter, channel.Writer);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("{cid}{clientIpAddress} --------U1.5 Error uploading snapshot file: {HResult}", cid, clientIpAddress, ex.HResult);
            throw;
        }
        finally
        {
            // Clearing here lets the next upload start with an empty buffer, even after an error.
            _buffer.Clear();
            // Action output was written to this local channel, which is never read, so it is
            // discarded.
            channel.Writer.Complete();
            Logger.LogInformation("{cid}{clientIpAddress} --------U2 Finished uploading snapshot file", cid, clientIpAddress);
        }
    }

    /// <summary>
    /// _buffer is shared across calls, so a line split across chunks is finished by the next chunk.
    /// Bytes after the last CR LF stay in the buffer until the upload ends.
    /// </summary>
    private async ValueTask ProcessReceivedBytes(byte[] receivedBytes, StreamWriter fileWriter, ChannelWriter<string> writer)
    {
        _buffer.AddRange(receivedBytes);
        while (FastReadLine(_buffer) is { } line)
        {
            // IndexOf finds the same first CR LF that FastReadLine used, so exactly that line is
            // removed. For a buffer holding "A=1\r\nB", five bytes go and "B" waits for the next
            // chunk.
            _buffer.RemoveRange(0, CollectionsMarshal.AsSpan(_buffer).IndexOf(_eol) + _eol.Length);
            await ProcessLine(line, fileWriter, writer);
        }
    }

    /// <summary>
    /// Returns the text up to and including the first CR LF, or null if there is none. A UTF-8
    /// sequence never contains the bytes 13 or 10, so cutting at CR LF does not split a character.
    /// </summary>
    private string? FastReadLine(List<byte> buffer)
    {
        var span = CollectionsMarshal.AsSpan(buffer);
        var eolPos = span.IndexOf(_eol);
        if (eolPos == -1) return null;
        var endPos = eolPos + _eol.Length;
        return Encoding.UTF8.GetString(span[..endPos]);
    }

    /// <summary>
    /// Any line GetActionRequest maps to an action, not only assignments, is applied to the menu
    /// tree and left out of the file. All other lines, with their CR LF, are logged and written to
    /// the load file.
    /// </summary>
    public async ValueTask ProcessLine(string line, StreamWriter fileWriter, ChannelWriter<string> writer)
    {
        if (await TryLoadProperty(writer, line))
        {
            return;
        }

        SendToClientLogger.LogInformation("++ {line}", line);
        await fileWriter.WriteAsync(line);
    }

    private async ValueTask<bool> TryLoadProperty(ChannelWriter<string> writer, string line)
    {
        var (action, objectPath) = GetActionRequest(ref line);
        if (action is null) return false;
        await action.Invoke(writer, objectPath, line, SendToClientLogger);
        return true;
    }

    /// <summary>
    /// Needs a login. Streams the upload response file to the client with the same error and
    /// completion handling as SnapshotDownload.
    /// </summary>
    public async Task SnapshotUploadResponse(ChannelWriter<byte[]> downloadChannel, IPAddress clientIpAddress, string cid)
    {
        var memoryStart = GC.GetTotalMemory(true) / 1024d / 1024d;
        try
        {
            if (!IsLoggedIn) throw new UnauthorizedAccessException("You must be logged in.");
            Logger.LogInformation("{cid}{clientIpAddress} --------SD1 {memory} MB Requested to send snapshot upload response file", cid, clientIpAddress, memoryStart);
            await AppendSnapshotFile(SnapshotLoadResponseFilePath, downloadChannel);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("{cid}{clientIpAddress} --------SD1.5 Error sending snapshot upload response file: {HResult}", cid, clientIpAddress, ex.HResult);
            downloadChannel.TryComplete(ex);
        }
        finally
        {
            downloadChannel.TryComplete();
            var memoryEnd = GC.GetTotalMemory(true) / 1024d / 1024d;
            var memoryDiff = memoryEnd - memoryStart;
            Logger.LogInformation("{cid}{clientIpAddress} --------SD2 {memory} MB {difference} MB Finished sending snapshot upload response file", cid, clientIpAddress, memoryEnd, memoryDiff);
        }
    }

    /// <summary>
    /// Needs a login. Removes the upload and response files unless files are being kept;
    /// SnapshotClean also keeps them on Windows.
    /// </summary>
    public async Task SnapshotUploadFinished(IPAddress clientIpAddress, string cid)
    {
        if (!IsLoggedIn) throw new UnauthorizedAccessException("You must be logged in.");
        if (DebugSnapshotKeepFiles) return;
        try
        {
            Logger.LogInformation("{cid}{clientIpAddress} --------UF1 Requested upload snapshot clean up", cid, clientIpAddress);
            SnapshotClean(SnapshotLoadFilePath);
            SnapshotClean(SnapshotLoadResponseFilePath);
        }
        catch (Exception ex)
        {
            Logger.LogWarning("{cid}{clientIpAddress} --------UF1.5 Error upload snapshot clean up: {HResult}", cid, clientIpAddress, ex.HResult);
        }
        finally
        {
            Logger.LogInformation("{cid}{clientIpAddress} --------UF2 Finished upload snapshot clean up", cid, clientIpAddress);
        }
    }
}
