using System.IO;
using Clocky10.Core;

namespace Clocky10.Support;

/// <summary>
/// A plain text log of what went wrong (and a few things that went right), one time-stamped line
/// per call, in <c>activity.log</c> of the support directory.
/// </summary>
internal static class ActivityLog
{
    public const string FileName = "activity.log";

    private static readonly object Gate = new();

    /// <summary>
    /// Appends <paramref name="message"/> with the local time in front. Safe from any thread, and
    /// never throws: it is called from error handlers, where a failing log must not add a second
    /// failure.
    /// </summary>
    public static void Write(string message)
    {
        var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz}  {message}{Environment.NewLine}";
        try
        {
            // The lock keeps lines from two threads from interleaving or colliding on the file.
            lock (Gate)
            {
                File.AppendAllText(Path.Combine(AppPaths.SupportDirectory, FileName), line);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                       or System.Security.SecurityException or NotSupportedException)
        {
            // A full disk, a locked file or a missing folder leaves the line unwritten; the app goes on.
        }
    }
}
