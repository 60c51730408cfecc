/*
 * Declares one remote-session row as a positional record with value-based equality.
 */
using System;

namespace Syderio.Modules.TimeTracker.Services;

/// <summary>
/// Only Id, ProcessName and WindowTitle are nullable.
/// </summary>
public sealed record RemoteSessionCloudRow(
    string? Id, string HostMachine, string ClientMachine, string SessionUser, int SessionId,
    DateTimeOffset CapturedAt, string? ProcessName, string? WindowTitle, string Detail, DateTimeOffset CreatedAt);
