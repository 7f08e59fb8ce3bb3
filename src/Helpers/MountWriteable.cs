/*
 * Keeps a path remounted read-write for the object's lifetime. The constructor runs "mount <path>
 * -o remount,rw" and Dispose remounts it read-only, each with retries and throwing
 * InvalidOperationException on failure. On Windows both steps return at once.
 */
using System;
using Microsoft.Extensions.Logging;

namespace Panther.Server.Helpers;

public class MountWriteable : IDisposable 
{
    string MountPath { get; set; }
    ILogger Logger { get; }
    public MountWriteable(string mountPath, ILogger logger) {
        MountPath = mountPath;
        Logger = logger;
        if (OperatingSystem.IsWindows()) return;
        logger.LogInformation("Remounting '{path}' as writeable", mountPath);
        if( !new System.Diagnostics.Process().TryRunWithRetries("mount", $"{QuotedMountPath()} -o remount,rw", 0,
            out string message, logger))
                throw new InvalidOperationException($"Failed to remount '{MountPath}' as writeable: {message}");
    }

    public void Dispose() {
        if (OperatingSystem.IsWindows()) return;
        Logger.LogInformation("Remounting '{path}' as read-only", MountPath);
        if(!new System.Diagnostics.Process().TryRunWithRetries("mount", $"{QuotedMountPath()} -o remount,ro", 0,out string message, Logger))
            throw new InvalidOperationException($"Failed to remount '{MountPath}' as read-only: {message}");
    }

    string QuotedMountPath() {
        // Wraps the path in double quotes after doubling backslashes and escaping quotes, e.g. a\b
        // becomes "a\\b"; a null path gives "".
        return "\"" + (MountPath ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }
}
