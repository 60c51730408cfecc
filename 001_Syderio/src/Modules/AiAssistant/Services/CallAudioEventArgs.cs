/*
 * Immutable event data for one process's observed audio peak, with UTC timestamp.
 */
using System;

namespace Syderio.Modules.AiAssistant.Services;

public sealed record CallAudioEventArgs(int ProcessId, string ProcessName, float Peak, DateTime ObservedUtc, bool Heuristic);
