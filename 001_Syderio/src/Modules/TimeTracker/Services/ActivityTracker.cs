using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Syderio.Helpers;
using Syderio.Models;
using Syderio.Services;

namespace Syderio.Modules.TimeTracker.Services;

/// <summary>
/// The activity capture: what is in the foreground right now, as one activity row resolved to a
/// project. An open document's path, when its process holds it, stands in for the window title
/// as the detail.
/// </summary>
public sealed class ActivityTracker
{
    public ProjectResolver Resolver { get; }

    public ActivityTracker(ProjectResolver resolver)
    {
        Resolver = resolver;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int max);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);

    /// <summary>The foreground window as an activity; null when no window has the focus.</summary>
    public ActivityRecord? Capture(DateTime now)
    {
        var hwnd = (IntPtr)Win32.GetForegroundWindow();
        if (hwnd == IntPtr.Zero) return null;
        var sb = new StringBuilder(512);
        GetWindowText(hwnd, sb, sb.Capacity);
        var title = sb.ToString().Trim();
        GetWindowThreadProcessId(hwnd, out uint pid);
        string process;
        try
        {
            using var p = Process.GetProcessById((int)pid);
            process = p.ProcessName;
        }
        catch (ArgumentException)
        {
            return null;
        }
        return Resolve(now, process, title, OpenDocumentPath((int)pid, title) ?? title);
    }

    /// <summary>One activity row for what was captured, with the project the resolver gives it.</summary>
    public ActivityRecord Resolve(DateTime now, string processName, string windowTitle, string detail)
    {
        var date = now.ToString("yyyy-MM-dd");
        var (project, confidence) = Resolver.Resolve(processName, windowTitle, detail, date);
        return new ActivityRecord
        {
            Timestamp = now,
            Date = date,
            ProcessName = processName,
            WindowTitle = windowTitle,
            Detail = detail,
            ProjectName = project,
            Confidence = confidence,
        };
    }

    /// <summary>A moment the person was away from the PC.</summary>
    public static ActivityRecord IdleRecord(DateTime now) => new()
    {
        Timestamp = now,
        Date = now.ToString("yyyy-MM-dd"),
        ProcessName = "Idle",
        IsIdle = true,
    };

    /// <summary>
    /// The path of the document a window shows, when its title starts with a file name ("Report.docx
    /// - Word") and the process holds that file open.
    /// </summary>
    private static string? OpenDocumentPath(int pid, string title)
    {
        int dash = title.LastIndexOf(" - ", StringComparison.Ordinal);
        var name = (dash > 0 ? title[..dash] : title).Trim();
        if (name.IndexOf('.') <= 0) return null;
        return OpenFileResolver.TryGetOpenFilePath(pid, name);
    }
}
