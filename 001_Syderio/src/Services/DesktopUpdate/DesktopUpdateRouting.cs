using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace Syderio.Services.DesktopUpdate;

/// <summary>Whether the silent update service takes a newer build, and why, for the log.</summary>
public sealed record DesktopUpdateDecision(DesktopUpdateRoute Route, string Health);

/// <summary>
/// Decides between the silent update service and the Windows prompt, from whether the scheduled
/// task is there and how recently the updater last wrote its heartbeat (<c>last-run.json</c>).
/// </summary>
public static class DesktopUpdateRouting
{
    /// <summary>
    /// The task runs every 15 minutes and at boot. A heartbeat older than this means the service
    /// has stopped working on this PC, so the desktop prompts itself.
    /// </summary>
    public static readonly TimeSpan HeartbeatStale = TimeSpan.FromDays(1);

    public static DesktopUpdateDecision Decide(TaskProbe task, DateTime? lastRunUtc, DateTime nowUtc)
    {
        if (task == TaskProbe.Missing)
            return new(DesktopUpdateRoute.UacFallback, "the update task is not installed");
        if (task == TaskProbe.Unknown)
            return new(DesktopUpdateRoute.UacFallback, "Windows could not say whether the update task is installed");
        if (lastRunUtc is not { } last)
            return new(DesktopUpdateRoute.UacFallback, "the update task has not reported yet");
        var age = nowUtc - last;
        if (age > HeartbeatStale)
            return new(DesktopUpdateRoute.UacFallback, $"the update task last reported {age.TotalHours:0} hours ago");
        return new(DesktopUpdateRoute.WaitForService, $"the update task reported {Math.Max(0, age.TotalMinutes):0} minutes ago");
    }

    /// <summary>The heartbeat the updater writes at the end of every run.</summary>
    public static string BuildLastRunJson(DateTime utc, string result, string? installed, string? offered) =>
        JsonSerializer.Serialize(new
        {
            utc = utc.ToUniversalTime().ToString("o", System.Globalization.CultureInfo.InvariantCulture),
            result,
            installed,
            offered,
        });

    /// <summary>When the updater last ran, or null when there is no readable heartbeat.</summary>
    public static DateTime? ReadLastRunUtc(DesktopUpdatePaths paths)
    {
        try
        {
            if (!File.Exists(paths.LastRunFile)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(paths.LastRunFile));
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("utc", out var utc)
                && utc.ValueKind == JsonValueKind.String
                && DateTime.TryParse(utc.GetString(), System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var when))
                return when;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
        }
        return null;
    }
}

/// <summary>Asks Windows whether the updater's scheduled task is registered.</summary>
public static class DesktopUpdateTaskProbe
{
    public static TaskProbe Probe(string taskName, string folder)
    {
        try
        {
            var start = new ProcessStartInfo("schtasks.exe")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.ArgumentList.Add("/Query");
            start.ArgumentList.Add("/TN");
            start.ArgumentList.Add(folder.TrimEnd('\\') + "\\" + taskName);
            using var process = Process.Start(start);
            if (process == null) return TaskProbe.Unknown;
            process.StandardOutput.ReadToEnd();
            process.StandardError.ReadToEnd();
            if (!process.WaitForExit(15000)) return TaskProbe.Unknown;
            return process.ExitCode == 0 ? TaskProbe.Present : TaskProbe.Missing;
        }
        catch
        {
            return TaskProbe.Unknown;
        }
    }
}
