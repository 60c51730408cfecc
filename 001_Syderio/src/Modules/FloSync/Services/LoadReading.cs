/*
 * Immutable snapshot of a UTC timestamp with per-process readings, optional machine-wide counters,
 * free RAM and a core count.
 */
using System;
using System.Collections.Generic;

namespace Syderio.Modules.FloSync.Services;

public sealed record LoadReading(
    DateTime Utc,
    IReadOnlyList<LoadProcessReading> Processes,
    long? MachineIdle,
    long? MachineKernel,
    long? MachineUser,
    long? FreeRamBytes,
    int Cores);
