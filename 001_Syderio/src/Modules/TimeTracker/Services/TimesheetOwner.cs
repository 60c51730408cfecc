using System;
using System.Collections.Generic;
using System.IO;

namespace Syderio.Modules.TimeTracker.Services;

/// <summary>Whom the timesheet on a computer belongs to, on a machine shared by several people.
/// The timesheet lives on the computer, not with the person, so without this a second person's rows used
/// to be re-filed as the first person's work and then uploaded under them.</summary>
internal static class TimesheetOwner
{
    /// <summary>Settings key for the explicit override. A computer can be handed to someone else without
    /// the folder changing, so the stored answer has to be able to win over the folder.</summary>
    public const string SettingKey = "TimesheetOwnerUserId";

    /// <summary>Where each person's timesheet sits: a folder named by their user id under the local
    /// queue root.</summary>
    public static string QueueRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Syderio", "TimesheetCloudQueue");

    public enum Source { Stored, QueueFolder, SignedInUser, NotYetKnown }

    /// <summary>Who this computer's timesheet belongs to, and where the answer came from. Order:
    /// the stored answer (the person confirmed it), then the queue folder, then the signed-in user.
    /// The sign-in is last because it is not an answer about the computer, only about who signed in
    /// most recently.</summary>
    public static (string? OwnerId, Source Source) Resolve(string? stored, string queueRoot, string? signedInId)
    {
        if (TryNormalise(stored, out var s)) return (s, Source.Stored);

        var folders = new List<string>();
        try
        {
            // Only folders named as 32-digit GUIDs without hyphens count; they are stored in
            // hyphenated form so they compare with other ids.
            if (Directory.Exists(queueRoot))
                foreach (var dir in Directory.EnumerateDirectories(queueRoot))
                    if (Guid.TryParseExact(Path.GetFileName(dir), "N", out var id))
                        folders.Add(id.ToString("D"));
        }
        catch (IOException) { folders.Clear(); }
        catch (UnauthorizedAccessException) { folders.Clear(); }

        // Exactly one folder names the owner; zero or several give no answer, because picking one
        // of several people could file work under the wrong person.
        if (folders.Count == 1) return (folders[0], Source.QueueFolder);
        // Resolve can therefore name the signed-in user as owner; Source tells the caller this
        // answer concerns only the latest sign-in.
        if (TryNormalise(signedInId, out var u)) return (u, Source.SignedInUser);
        return (null, Source.NotYetKnown);
    }

    /// <summary>True when the signed-in user is the person whose timesheet this computer keeps.
    /// An unknown owner is never an owner, so the work is held rather than posted to the wrong place.</summary>
    public static bool IsOwner(string? ownerId, string? signedInId)
        => TryNormalise(ownerId, out var o) && TryNormalise(signedInId, out var u) && o == u;

    /// <summary>Words for the screen. Null when there is nothing to say: no owner resolved yet, or the owner
    /// is also the person signed in. An unknown name falls back to a generic phrase rather than printing
    /// an empty one.</summary>
    public static string? BannerText(string? ownerId, string? signedInId,
        string? ownerName, string? signedInName)
    {
        // With no owner there is nothing to compare against, so no banner is shown.
        if (!TryNormalise(ownerId, out _) || IsOwner(ownerId, signedInId)) return null;
        var owner = string.IsNullOrWhiteSpace(ownerName) ? "another person" : ownerName.Trim();
        var who = string.IsNullOrWhiteSpace(signedInName) ? "someone else" : signedInName.Trim();
        return $"This computer's timesheet belongs to {owner}. You're signed in as {who}, so time on this computer " +
               $"is not uploaded for you. Sign in as {owner} to upload it.";
    }

    private static bool TryNormalise(string? id, out string normalised)
    {
        normalised = "";
        // An all-zero GUID is rejected as if it were blank, and parsing accepts any GUID format,
        // so "D" output lets ids written differently still compare equal.
        if (!Guid.TryParse(id?.Trim(), out var g) || g == Guid.Empty) return false;
        normalised = g.ToString("D");
        return true;
    }
}

/// <summary>Where a signed-in session's timesheet is kept, for whom, and whether the resolved owner
/// is saved.</summary>
internal sealed record TimesheetSessionDecision(
    TimesheetStoreKind Store,
    string? PersonId,
    string? OwnerId,
    bool SaveOwner,
    string Reason)
{
    public bool IsVisitor => Store == TimesheetStoreKind.Person;
}
