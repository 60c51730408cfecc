/*
 * Reports whether a session was preserved, its folder, and any error.
 */
using System.Text.Json;

namespace Syderio.Modules.AiAssistant.Services;

internal sealed record RecordingControlFailureRecoveryResult(
    bool Preserved,
    string? SessionDirectory,
    string? Error);
