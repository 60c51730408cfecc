/*
 * Immutable result of inspecting one drive letter for mapping.
 */
namespace Syderio.Modules.FloDrive.Services;

public sealed record FloDriveDriveStatus(
    char Letter,
    bool IsAvailable,
    string Status,
    string Detail,
    string RootPath);
