/*
 * Immutable record of one interval between two UTC times, holding optional CPU, RAM, free-memory
 * and per-minute disk figures for several process groups and the machine.
 */
using System;

namespace Syderio.Modules.FloSync.Services;

public sealed record LoadSample(
    DateTime StartUtc,
    DateTime EndUtc,
    double? CpuSyderio,
    double? CpuSync,
    double? CpuCloud,
    double? CpuResilio,
    double? CpuMachine,
    double? RamSyderioMb,
    double? RamSyncMb,
    double? RamResilioMb,
    double? FreeRamMb,
    double? DiskSyderioMbPerMin,
    double? DiskSyncMbPerMin,
    double? DiskResilioMbPerMin)
{
    /// <summary>
    /// Clamped at zero, so an EndUtc earlier than StartUtc gives 0 instead of a negative duration.
    /// </summary>
    public double Seconds => Math.Max(0, (EndUtc - StartUtc).TotalSeconds);
}
