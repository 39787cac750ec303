using System.ComponentModel;
using System.Diagnostics;
using Clocky10.Core;

namespace Clocky10.Support;

/// <summary>Opens a task's page (in ClickUp, or wherever its link points) in the default browser.</summary>
internal static class ClickUpLinks
{
    /// <summary>True when the task has an http or https link to open.</summary>
    public static bool CanOpen(TaskRef task) => WebUri(task) is not null;

    /// <summary>
    /// Opens the task's link in the default browser. A task without a link is ignored; a failure
    /// to launch is written to the <see cref="ActivityLog"/>.
    /// </summary>
    public static void Open(TaskRef task)
    {
        if (WebUri(task) is not { } uri)
        {
            return;
        }

        try
        {
            // UseShellExecute hands the address to the shell, which opens the user's browser.
            using var _ = Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            ActivityLog.Write($"abrir {task.Id} ({uri.AbsoluteUri}) → ERROR {ex.Message}");
        }
    }

    /// <summary>
    /// The task's link as an absolute http(s) address, or null. Other schemes (file:, custom
    /// protocols) are refused so a stored link can't launch arbitrary programs.
    /// </summary>
    private static Uri? WebUri(TaskRef task)
        => Uri.TryCreate(task.Url, UriKind.Absolute, out var uri)
           && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
            ? uri
            : null;
}
