using System;
using System.Security.Principal;

namespace Syderio.Services;

/// <summary>
/// When an update may put up the administrator prompt. A check at launch (or the first find of a
/// run) always may; a later periodic check only prompts a user who can elevate, so an ordinary
/// user is not asked every few hours and gets the update at the next launch instead.
/// </summary>
public static class UpdateElevation
{
    /// <summary>The first periodic look for a newer build, after start-up has settled.</summary>
    public static readonly TimeSpan FirstPeriodicCheckDelay = TimeSpan.FromMinutes(10);

    /// <summary>How often the periodic look runs after that.</summary>
    public static readonly TimeSpan UpdateCheckEvery = TimeSpan.FromHours(1);

    public static bool ShouldPromptNow(bool firstTime, bool canElevate) => firstTime || canElevate;

    /// <summary>Whether the signed-in Windows user is an administrator. Any failure answers no.</summary>
    public static bool CurrentUserCanElevate()
    {
        try
        {
            if (!OperatingSystem.IsWindows()) return false;
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }
}
