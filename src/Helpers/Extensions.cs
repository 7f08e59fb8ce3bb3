/*
 * Holds extension helpers. One logs each outgoing client line at information level and writes it
 * to a channel. The other two run an external process with a five-second limit: the retry wrapper
 * calls TryRun up to three times and hands back its status message.
 */
using System;
using System.Diagnostics;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Panther.Server.Helpers;

public static class Extensions
{
    public static ValueTask SendToClient(this ChannelWriter<string> outputChannel, string payload,ILogger logger)
    {
        logger.LogInformation("{payload}",payload);
        return outputChannel.WriteAsync(payload);
    }
    
    public static bool TryRun(this Process process,ProcessStartInfo startInfo,int successExitCode,out string message) {
        try {
            process.StartInfo = startInfo;
            process.Start();
            // The message starts as "pid:" and gets the exit code and outcome appended, e.g.
            // "1234:0: Completed successfully" when the exit code matches successExitCode.
            message = $"{process.Id}:";
            if (!process.WaitForExit(5000)) {
                // Kill(true) also ends the process's descendants, and the timeout case returns
                // false without reading ExitCode.
                process.Kill(true);
                message += " Process did not exit";
                return false;
            }
            else if (process.ExitCode == successExitCode) {
                message += $"{process.ExitCode}: Completed successfully";
                return true;
            } else {
                message += $"{process.ExitCode}: Completed with errors";
                return false;
            }
        }
        finally {
            // Close runs even when Start or Kill throws, so the exception still reaches the caller
            // after the process handle is released.
            process.Close();
        }
    }
    
    public static bool TryRunWithRetries(this Process process, string command,string args,int successExitCode,out string message,ILogger logger)
    {
        ProcessStartInfo startInfo = new ProcessStartInfo() {
            FileName = command, Arguments = args, RedirectStandardOutput = true,
            RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true
        };
        int retries = 3;
        int tries = 0;
        message = "";
        // Pre-increment gives attempts 1, 2 and 3; an exception from TryRun is logged and counted
        // as a failed attempt rather than ending the loop.
        while (++tries <= retries) {
            try
            {
                if (process.TryRun(startInfo, successExitCode, out message)) {

                    return true;
                }
            }
            catch (Exception e) {
                logger.LogError(e,"Failed to run process");
            }
            logger.LogWarning("Attempt {tries}/{retries} to run '{command} {args}' failed",tries, retries, command, args);

        }
        return false;
    }
   
}
