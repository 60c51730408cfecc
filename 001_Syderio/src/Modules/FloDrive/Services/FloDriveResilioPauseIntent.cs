using System;
using System.Text.Json;

namespace Syderio.Modules.FloDrive.Services;

/// <summary>
/// A record of a deliberate Resilio pause: the install path, when it was
/// paused, and on which machine by which user.
/// </summary>
internal sealed record FloDriveResilioPauseIntent(
    string InstallPath,
    DateTimeOffset PausedAtUtc,
    string Machine,
    string User);
