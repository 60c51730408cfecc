/*
 * Immutable record of installed and running flags, status text, detail and an optional install
 * path.
 */
namespace Syderio.Modules.FloDrive.Services;

public sealed record FloDriveResilioStatus(
bool IsInstalled,
bool IsRunning,
string Status,
string Detail,
string? InstallPath);
