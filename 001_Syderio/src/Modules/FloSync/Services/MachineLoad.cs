using System;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Rolling Syderio / Sync / machine resource usage over a window (avg + peaks).
/// </summary>
public sealed record MachineLoad(
    DateTime SampledUtc, int Minutes,
    // CPU
    double? CpuSyderio, double? CpuSync, double? CpuCloud, double? CpuResilio, double? CpuMachine,
    // RAM
    double? RamSyderioMb, double? RamSyncMb, double? RamResilioMb, double? FreeRamMb,
    // Disk I/O rate (MB/min)
    double? DiskSyderioMbPerMin, double? DiskSyncMbPerMin, double? DiskResilioMbPerMin,
    // Peaks over the window
    double? PeakCpuSyderio, double? PeakCpuSync, double? PeakCpuResilio, double? PeakCpuMachine, double? PeakDiskSyncMbPerMin);
