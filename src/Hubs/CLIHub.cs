/*
 * SignalR hub for device CLI and snapshot traffic. Connects and disconnects are serialized through
 * DeviceService's semaphore with a timeout, and a connection is kept only while
 * DeviceService.CanConnect allows it. CLI text streams in through W and out through R. Snapshot
 * data moves through bounded byte-array channels that DeviceService reads or writes. Each method
 * passes the remote IP address and a log prefix on to DeviceService.
 */
using System;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Panther.Server;

namespace Panther.Server.Hubs;




public class CLIHub : Hub
{
    public DeviceService DeviceService { get; }
    public ILogger<CLIHub> Logger { get; }
    public IWebHostEnvironment? HostEnvironment { get; }

    /// <summary>
    /// Returned by SnapshotGetVersion; the hub's snapshot methods are all the V1 set.
    /// </summary>
    public int[] SnapshotSupportedVersions { get; } = [1];
    /// <summary>
    /// Each snapshot channel holds at most 3 arrays, so a writer 3 chunks ahead of the reader
    /// waits, bounding memory used for snapshot data.
    /// </summary>
    public int CapacityOfSnapshotChannel { get; } = 3;
    public CLIHub(DeviceService deviceService, ILogger<CLIHub> logger, IWebHostEnvironment env)
    {
        DeviceService = deviceService;
        Logger = logger;
        HostEnvironment = env;
    }

    /// <summary>
    /// In development, log lines start with "&lt;connection id&gt;: "; in any other environment the
    /// prefix is empty.
    /// </summary>
    string GetLogPrefix()
    {
        if (HostEnvironment?.IsDevelopment()??false)
        {
            return Context.ConnectionId + ": ";

        }
        return "";

    }

    public override async Task OnConnectedAsync()
    {
    
        var clientIpAddress = Context.GetHttpContext()?.Connection.RemoteIpAddress;
        var cid = GetLogPrefix();

        Logger.LogInformation("{cid}{clientIpAddress} ++++++++C1 Requested connection from client", cid, clientIpAddress);

        // Waits up to ConnectOneAtATimeTimeout, so the CanConnect check and ConnectAsync run
        // without another connect or disconnect in between.
        var locked = await DeviceService.ConnectOneAtATimeLocker.WaitAsync(DeviceService.ConnectOneAtATimeTimeout);
        if (locked)
        {
            try
            {
                if (!DeviceService.CanConnect)
                {
                    Logger.LogWarning("{cid}{clientIpAddress} ++++++++C2 Rejected connection from client", cid, clientIpAddress);

                    // The client gets code -12 and a reason before the connection is aborted.
                    await Clients.Caller.SendAsync("ConnectionRejected", -12,"Client connection limit reached");
                    Context.Abort();
                    return;
                }
                Logger.LogInformation("{cid}{clientIpAddress} ++++++++C2 Accepting connection from client",cid, clientIpAddress);
                await DeviceService.ConnectAsync(Context.ConnectionId);
                Logger.LogInformation("{cid}{clientIpAddress} ++++++++C3 Accepted connection from client",cid, clientIpAddress);

                await Clients.Caller.SendAsync("ConnectionAccepted");

                await base.OnConnectedAsync();
            }
            finally
            {
                // Runs on every path after a successful wait, including the rejected early return,
                // so the semaphore is not left held.
                DeviceService.ConnectOneAtATimeLocker.Release();
            }
        }
        else
        {
            // On timeout the connection is aborted without ConnectAsync being called.
            Logger.LogError("{cid}{clientIpAddress} ++++++++C2 Connection one at a time lock timed out while waiting for client",cid, clientIpAddress);
            Context.Abort();
        }
    }

    public override async Task OnDisconnectedAsync(Exception exception)
    {
        var clientIpAddress = Context.GetHttpContext()?.Connection.RemoteIpAddress;
        var cid = GetLogPrefix();

        Logger.LogInformation("{cid}{clientIpAddress} --------D1 Requested disconnection from client", cid, clientIpAddress);
        var locked = await DeviceService.ConnectOneAtATimeLocker.WaitAsync(DeviceService.ConnectOneAtATimeTimeout);

        // Unlike connecting, a lock timeout does not stop disconnection: DisconnectAsync still
        // runs without the lock, and Release is skipped so the semaphore count is not raised above
        // what was taken.
        if (!locked)
        {
            Logger.LogWarning("{cid}{clientIpAddress} --------D1.1 Disconnection one at a time lock timed out from client",cid, clientIpAddress);
        }
        try
        {
            Logger.LogInformation("{cid}{clientIpAddress} --------D2 Disconnecting from client",cid, clientIpAddress);
            await DeviceService.DisconnectAsync(Context.ConnectionId);
            await base.OnDisconnectedAsync(exception);
            Logger.LogInformation("{cid}{clientIpAddress} --------D3 Disconnected from client",cid, clientIpAddress);
        }
        finally
        {
            if (locked)
            {
                DeviceService.ConnectOneAtATimeLocker.Release();
            }
        }
    }

    /// <summary>
    /// Passes client input lines to DeviceService; any exception from that forwarding aborts the
    /// whole connection instead of reaching the client.
    /// </summary>
    public async Task W(ChannelReader<string> inputChannel)
    {
        try
        {
            var clientIpAddress = Context.GetHttpContext()?.Connection.RemoteIpAddress;
            await DeviceService.ForwardCLIToDeviceAsync(inputChannel, clientIpAddress);
            
        }
        catch (Exception)
        {
            Context.Abort();
        }

    }

    public ChannelReader<string> R()
    {
        var clientIpAddress = Context.GetHttpContext()?.Connection.RemoteIpAddress;

        var outputChannel = Channel.CreateUnbounded<string>();
        // Not awaited: the reader is returned at once and SignalR streams whatever DeviceService
        // writes in the background.
        DeviceService.ForwardCLIToClientAsync(outputChannel.Writer, clientIpAddress);
        return outputChannel.Reader;
    }

    public Task<int[]> SnapshotGetVersion()
    {
        return Task.FromResult(SnapshotSupportedVersions);
    }
    public ChannelReader<byte[]> SnapshotDownloadV1(bool keepFiles)
    {
        var clientIpAddress = Context.GetHttpContext()?.Connection.RemoteIpAddress;
        var cid = GetLogPrefix();

        var snapshotChannel = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(CapacityOfSnapshotChannel)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = true, SingleWriter = true, AllowSynchronousContinuations = true
        });

        // The reader is returned after this call, and SignalR streams each chunk DeviceService
        // writes to the bounded writer.
        DeviceService.SnapshotDownload(snapshotChannel.Writer, clientIpAddress, cid, keepFiles);
        return snapshotChannel.Reader;
    }



    public async Task SnapshotUploadV1(ChannelReader<byte[]> reader, bool keepFiles)
    {
        var clientIpAddress = Context.GetHttpContext()?.Connection.RemoteIpAddress;
        var cid = GetLogPrefix();

        await DeviceService.SnapshotUpload(clientIpAddress, cid, reader, keepFiles);
        // Sent only after SnapshotUpload returns without throwing.
        await Clients.Caller.SendAsync("SnapshotUploadCompletedV1");
    }

    public ChannelReader<byte[]> SnapshotUploadResponseV1()
    {
        var clientIpAddress = Context.GetHttpContext()?.Connection.RemoteIpAddress;
        var cid = GetLogPrefix();

        var snapshotChannel = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(CapacityOfSnapshotChannel)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = true, SingleWriter = true, AllowSynchronousContinuations = true
        });

        
        DeviceService.SnapshotUploadResponse(snapshotChannel.Writer, clientIpAddress, cid);

        return snapshotChannel.Reader;

        
    }

    public async Task SnapshotUploadFinishedV1()
    {

        var clientIpAddress = Context.GetHttpContext()?.Connection.RemoteIpAddress;
        var cid = GetLogPrefix();

        await DeviceService.SnapshotUploadFinished(clientIpAddress, cid);


    }
}
