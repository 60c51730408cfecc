using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Syderio.Modules.FloDrive.Services;

/// <summary>
/// Decides whether a DWG lock marker (.dwl / .dwl2) belongs to a live drawing tool on THIS machine.
///
/// A marker is a *live local editor* only when ALL three hold:
///   (a) a drawing tool is running now,
///   (b) the marker was written at or after that tool's process start (with a small tolerance), and
///   (c) the marker's recorded machine name equals the given machine name.
/// </summary>
internal static class CadEditMarkerPolicy
{
    /// <summary>
    /// A marker written up to 2 minutes before the tool's start time still counts, allowing for
    /// clock and file-time rounding.
    /// </summary>
    private static readonly TimeSpan ProcessStartTolerance = TimeSpan.FromMinutes(2);

    // Process names of the drawing tools that count.
    private static readonly HashSet<string> CadProcesses = new(StringComparer.OrdinalIgnoreCase)
    {
        "acad", "acadlt", "bricscad", "zwcad",
    };

    /// <summary>
    /// Serialises the cached scan so concurrent callers neither enumerate processes twice nor see
    /// the cache half updated.
    /// </summary>
    private static readonly object ProcessGate = new();
    private static DateTime _lastProcessCheck;
    private static DateTime? _cachedProcessStart;

    internal static bool IsLiveLocalMarker(string drawingPath, string machineName, DateTime? cadProcessStartedAt)
    {
        // No running tool or no machine name means no marker can be live, so the files are not
        // read at all.
        if (cadProcessStartedAt is not { } tool || string.IsNullOrWhiteSpace(machineName)) return false;

        foreach (var markerPath in new[]
        {
            Path.ChangeExtension(drawingPath, ".dwl2"),
            Path.ChangeExtension(drawingPath, ".dwl"),
        })
        {
            if (!File.Exists(markerPath)) continue;
            try
            {
                // A marker older than the running tool is left over from an earlier session.
                if (File.GetLastWriteTime(markerPath) < tool - ProcessStartTolerance) continue;
                if (string.Equals(ReadMarkerMachine(markerPath)?.Trim(), machineName.Trim(), StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            catch { }
        }

        return false;
    }

    /// <summary>Earliest StartTime of any running CAD process admitted by <see cref="CadProcesses"/>, cached for 5 seconds.</summary>
    internal static DateTime? GetLocalCadProcessStart()
    {
        lock (ProcessGate)
        {
            // Enumerating all processes is costly; results younger than 5 seconds are reused,
            // including a cached null meaning no tool was running.
            if (DateTime.Now - _lastProcessCheck < TimeSpan.FromSeconds(5)) return _cachedProcessStart;

            DateTime? earliest = null;
            foreach (var process in Process.GetProcesses())
            {
                try
                {
                    if (!CadProcesses.Contains(process.ProcessName)) continue;
                    // StartTime throws for processes this user cannot inspect; those are skipped
                    // by the catch.
                    var started = process.StartTime;
                    if (earliest is null || started < earliest.Value) earliest = started;
                }
                catch { }
                finally { process.Dispose(); }
            }

            _cachedProcessStart = earliest;
            _lastProcessCheck = DateTime.Now;
            return earliest;
        }
    }

    // .dwl2 is XML with a machinename element; .dwl holds the machine name on its second line.
    private static string? ReadMarkerMachine(string markerPath)
    {
        if (Path.GetExtension(markerPath).Equals(".dwl2", StringComparison.OrdinalIgnoreCase))
        {
            var doc = XDocument.Load(markerPath, LoadOptions.None);
            return doc.Descendants()
                      .FirstOrDefault(e => e.Name.LocalName.Equals("machinename", StringComparison.OrdinalIgnoreCase))
                      ?.Value;
        }
        // Returns null when the file has fewer than two lines, which never matches a machine name.
        return File.ReadLines(markerPath).Skip(1).FirstOrDefault();
    }
}
