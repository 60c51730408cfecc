using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

/// <summary>One process at one reading: its group, its id, its CPU time so far, its memory and its disk bytes so far (null when Windows would not say).</summary>
public sealed record LoadProcessReading(LoadGroup Group, int Id, TimeSpan Cpu, long WorkingSetBytes, long? IoBytes);

/// <summary>
/// How much this computer and the programs FloSync cares about (Syderio, the sync engine, the
/// cloud link and Resilio) use of it, over the last minutes. A reading is taken each minute in
/// the background; <see cref="Current"/> hands out the summary of the window.
/// </summary>
public sealed class MachineLoadReport : IDisposable
{
    public static readonly TimeSpan Every = TimeSpan.FromMinutes(1);
    public const int WindowMinutes = 15;

    private readonly Func<LoadReading> _read;
    private readonly Func<DateTime> _now;
    private readonly object _lock = new();
    private readonly List<LoadSample> _samples = new();
    private LoadReading? _last;
    private Timer? _timer;

    public MachineLoadReport(Func<LoadReading>? read = null, Func<DateTime>? now = null, bool start = true)
    {
        _now = now ?? (() => DateTime.UtcNow);
        _read = read ?? (() => ReadNow(_now()));
        if (start) _timer = new Timer(_ => Step(), null, TimeSpan.Zero, Every);
    }

    /// <summary>The report for a site's computer; the programs are found by their process names.</summary>
    public static MachineLoadReport ForSite(FloSyncSite site) => new();

    /// <summary>Takes one reading and adds the sample since the one before.</summary>
    public void Step()
    {
        try
        {
            var reading = _read();
            lock (_lock)
            {
                if (_last is not null && reading.Utc > _last.Utc)
                    _samples.Add(SampleOf(_last, reading));
                _last = reading;
                var oldest = reading.Utc - TimeSpan.FromMinutes(WindowMinutes);
                _samples.RemoveAll(s => s.EndUtc < oldest);
            }
        }
        catch
        {
            // A reading that fails leaves the window as it was.
        }
    }

    /// <summary>The window's averages and peaks, or null before two readings were taken.</summary>
    public MachineLoad? Current()
    {
        lock (_lock)
        {
            if (_samples.Count == 0) return null;
            var s = _samples.ToList();
            double? Avg(Func<LoadSample, double?> f)
            {
                var v = s.Where(x => f(x).HasValue && x.Seconds > 0).ToList();
                if (v.Count == 0) return null;
                return Math.Round(v.Sum(x => f(x)!.Value * x.Seconds) / v.Sum(x => x.Seconds), 1);
            }
            double? Peak(Func<LoadSample, double?> f)
            {
                var v = s.Select(f).Where(x => x.HasValue).ToList();
                return v.Count == 0 ? null : Math.Round(v.Max()!.Value, 1);
            }
            var minutes = (int)Math.Round((s[^1].EndUtc - s[0].StartUtc).TotalMinutes);
            return new MachineLoad(s[^1].EndUtc, Math.Max(1, minutes),
                Avg(x => x.CpuSyderio), Avg(x => x.CpuSync), Avg(x => x.CpuCloud), Avg(x => x.CpuResilio), Avg(x => x.CpuMachine),
                Avg(x => x.RamSyderioMb), Avg(x => x.RamSyncMb), Avg(x => x.RamResilioMb), Avg(x => x.FreeRamMb),
                Avg(x => x.DiskSyderioMbPerMin), Avg(x => x.DiskSyncMbPerMin), Avg(x => x.DiskResilioMbPerMin),
                Peak(x => x.CpuSyderio), Peak(x => x.CpuSync), Peak(x => x.CpuResilio), Peak(x => x.CpuMachine), Peak(x => x.DiskSyncMbPerMin));
        }
    }

    /// <summary>
    /// The sample between two readings: CPU in percent of the whole machine, memory in MB at the
    /// later reading, disk in MB per minute. A process present in only one reading adds no CPU or
    /// disk to the sample.
    /// </summary>
    public static LoadSample SampleOf(LoadReading a, LoadReading b)
    {
        var seconds = (b.Utc - a.Utc).TotalSeconds;
        var cores = Math.Max(1, b.Cores);
        double? Cpu(LoadGroup g)
        {
            if (seconds <= 0) return null;
            var before = a.Processes.Where(p => p.Group == g).ToDictionary(p => p.Id);
            var used = b.Processes.Where(p => p.Group == g && before.ContainsKey(p.Id))
                .Sum(p => Math.Max(0, (p.Cpu - before[p.Id].Cpu).TotalSeconds));
            return Math.Round(used / (seconds * cores) * 100, 1);
        }
        double? Ram(LoadGroup g)
        {
            var now = b.Processes.Where(p => p.Group == g).ToList();
            return now.Count == 0 ? null : Math.Round(now.Sum(p => p.WorkingSetBytes) / 1048576.0, 1);
        }
        double? Disk(LoadGroup g)
        {
            if (seconds <= 0) return null;
            var before = a.Processes.Where(p => p.Group == g && p.IoBytes.HasValue).ToDictionary(p => p.Id);
            var now = b.Processes.Where(p => p.Group == g && p.IoBytes.HasValue && before.ContainsKey(p.Id)).ToList();
            if (now.Count == 0) return null;
            var bytes = now.Sum(p => Math.Max(0, p.IoBytes!.Value - before[p.Id].IoBytes!.Value));
            return Math.Round(bytes / 1048576.0 / (seconds / 60), 1);
        }
        double? machine = null;
        if (a.MachineIdle is { } i0 && a.MachineKernel is { } k0 && a.MachineUser is { } u0
            && b.MachineIdle is { } i1 && b.MachineKernel is { } k1 && b.MachineUser is { } u1)
        {
            // Kernel time includes idle time, as Windows counts it.
            var total = (k1 - k0) + (u1 - u0);
            if (total > 0) machine = Math.Round((total - (i1 - i0)) * 100.0 / total, 1);
        }
        return new LoadSample(a.Utc, b.Utc, Cpu(LoadGroup.Syderio), Cpu(LoadGroup.Sync), Cpu(LoadGroup.Cloud), Cpu(LoadGroup.Resilio), machine,
            Ram(LoadGroup.Syderio), Ram(LoadGroup.Sync), Ram(LoadGroup.Resilio),
            b.FreeRamBytes is { } free ? Math.Round(free / 1048576.0, 1) : null,
            Disk(LoadGroup.Syderio), Disk(LoadGroup.Sync), Disk(LoadGroup.Resilio));
    }

    /// <summary>The group a process name belongs to, or null for every other program.</summary>
    public static LoadGroup? GroupOf(string processName, bool isThisProcess)
    {
        if (isThisProcess) return LoadGroup.Syderio;
        var n = processName.ToLowerInvariant();
        if (n.StartsWith("syderio", StringComparison.Ordinal)) return LoadGroup.Syderio;
        if (n.StartsWith("syncthing", StringComparison.Ordinal)) return LoadGroup.Sync;
        if (n.StartsWith("rclone", StringComparison.Ordinal)) return LoadGroup.Cloud;
        if (n.StartsWith("resilio", StringComparison.Ordinal)) return LoadGroup.Resilio;
        return null;
    }

    /// <summary>One reading of the machine and of the programs of the four groups.</summary>
    public static LoadReading ReadNow(DateTime nowUtc)
    {
        var list = new List<LoadProcessReading>();
        var self = Environment.ProcessId;
        foreach (var p in Process.GetProcesses())
        {
            using (p)
            {
                try
                {
                    var group = GroupOf(p.ProcessName, p.Id == self);
                    if (group is null) continue;
                    list.Add(new LoadProcessReading(group.Value, p.Id, p.TotalProcessorTime, p.WorkingSet64, IoBytesOf(p)));
                }
                catch
                {
                    // A process that ended or may not be read is left out of this reading.
                }
            }
        }
        long? idle = null, kernel = null, user = null, free = null;
        if (OperatingSystem.IsWindows())
        {
            try
            {
                if (GetSystemTimes(out var i, out var k, out var u)) { idle = i; kernel = k; user = u; }
                var mem = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
                if (GlobalMemoryStatusEx(ref mem)) free = (long)mem.AvailPhys;
            }
            catch
            {
                // Without the machine counters the reading still carries the programs.
            }
        }
        return new LoadReading(nowUtc, list, idle, kernel, user, free, Environment.ProcessorCount);
    }

    private static long? IoBytesOf(Process p)
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            return GetProcessIoCounters(p.Handle, out var io) ? (long)(io.ReadTransferCount + io.WriteTransferCount) : null;
        }
        catch { return null; }
    }

    public void Dispose()
    {
        _timer?.Dispose();
        _timer = null;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct IoCounters
    {
        public ulong ReadOperationCount, WriteOperationCount, OtherOperationCount;
        public ulong ReadTransferCount, WriteTransferCount, OtherTransferCount;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint Length, MemoryLoad;
        public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetProcessIoCounters(IntPtr process, out IoCounters counters);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out long idle, out long kernel, out long user);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);
}

/// <summary>The load block of a registry card: every value that is known, under a short name.</summary>
public static class MachineLoadJson
{
    public static JsonObject ToJson(MachineLoad l)
    {
        var o = new JsonObject
        {
            ["sampledUtc"] = l.SampledUtc.ToUniversalTime().ToString("o"),
            ["minutes"] = l.Minutes,
        };
        void Put(string name, double? v) { if (v.HasValue) o[name] = v.Value; }
        Put("cpuSyderio", l.CpuSyderio); Put("cpuSync", l.CpuSync); Put("cpuCloud", l.CpuCloud);
        Put("cpuResilio", l.CpuResilio); Put("cpuMachine", l.CpuMachine);
        Put("ramSyderioMb", l.RamSyderioMb); Put("ramSyncMb", l.RamSyncMb); Put("ramResilioMb", l.RamResilioMb);
        Put("freeRamMb", l.FreeRamMb);
        Put("diskSyderioMbPerMin", l.DiskSyderioMbPerMin); Put("diskSyncMbPerMin", l.DiskSyncMbPerMin);
        Put("diskResilioMbPerMin", l.DiskResilioMbPerMin);
        Put("peakCpuSyderio", l.PeakCpuSyderio); Put("peakCpuSync", l.PeakCpuSync); Put("peakCpuResilio", l.PeakCpuResilio);
        Put("peakCpuMachine", l.PeakCpuMachine); Put("peakDiskSyncMbPerMin", l.PeakDiskSyncMbPerMin);
        return o;
    }

    /// <summary>Null when the node is no load block or has no usable time; a value of the wrong type reads as unknown.</summary>
    public static MachineLoad? FromJson(JsonNode? node)
    {
        try
        {
            if (node is not JsonObject o) return null;
            if (!DateTime.TryParse(o["sampledUtc"]?.GetValue<string>(), System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var at))
                return null;
            int minutes = 0;
            try { minutes = o["minutes"]?.GetValue<int>() ?? 0; } catch { }
            double? D(string name)
            {
                try { return o[name]?.GetValue<double>(); } catch { return null; }
            }
            return new MachineLoad(DateTime.SpecifyKind(at, DateTimeKind.Utc), minutes,
                D("cpuSyderio"), D("cpuSync"), D("cpuCloud"), D("cpuResilio"), D("cpuMachine"),
                D("ramSyderioMb"), D("ramSyncMb"), D("ramResilioMb"), D("freeRamMb"),
                D("diskSyderioMbPerMin"), D("diskSyncMbPerMin"), D("diskResilioMbPerMin"),
                D("peakCpuSyderio"), D("peakCpuSync"), D("peakCpuResilio"), D("peakCpuMachine"), D("peakDiskSyncMbPerMin"));
        }
        catch { return null; }
    }
}
