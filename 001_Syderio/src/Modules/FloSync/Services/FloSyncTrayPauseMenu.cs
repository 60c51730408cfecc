using System.Linq;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// One entry in the tray's Pause submenu.
/// </summary>
/// <remarks>
/// Length is null on the entry that ends a pause NOW, Text is its label and Enabled is
/// false while a pause cannot be taken at all or none is being taken.
/// </remarks>
public sealed record FloSyncTrayPauseItem(
    string Text, FloSyncPauseLength? Length, bool Enabled, string? Tip = null)
{
    /// <summary>The entry that ends a pause now.</summary>
    public bool IsResume => !Length.HasValue;
}

/// <summary>
/// Builds the Pause submenu: one entry per allowed length plus a Resume entry.
/// </summary>
public static class FloSyncTrayPauseMenu
{
    /// <summary>The submenu item's text while no pause is being taken.</summary>
    public const string PauseTitle = "Pause syncing";
    /// <summary>The entry that ends a pause now.</summary>
    public const string ResumeTitle = "Resume now";

    /// <summary>The pause options, disabled with the reason as tip while a pause cannot be taken.</summary>
    public static IReadOnlyList<FloSyncTrayPauseItem> Choices(FloSyncPauseAbility ability) =>
        FloSyncPauseRules.Choices
            .Select(l => new FloSyncTrayPauseItem(FloSyncPauseText.Choice(l), l,
                Enabled: ability.CanPause, Tip: ability.CanPause ? null : ability.Reason))
            .ToList();

    /// <summary>The entry that ends a pause now, enabled only while one is being taken.</summary>
    public static FloSyncTrayPauseItem Resume(FloSyncPause? current) =>
        new FloSyncTrayPauseItem(ResumeTitle, null, Enabled: current is not null);

    /// <summary>The submenu item's own text: while a pause is being taken it says until when.</summary>
    public static string Title(FloSyncPause? current, DateTime? nowUtc = null) =>
        current is null ? PauseTitle : PauseTitle + " (" + FloSyncPauseText.PausedUntil(current.UntilUtc, nowUtc) + ")";
}
