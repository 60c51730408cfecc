/*
 * Describes who is using the app and turns sharing states, link dates, received-file notices and
 * access-log events into the plain sentences the app shows. ShareActor holds the signed-in
 * identity, tenant and role flags, and it answers whether the company is known and whether the
 * user may manage sharing. ShareText holds fixed messages plus small formatters. Every date
 * formatter converts a UTC value to local time and formats it with the invariant culture, so month
 * names stay English whatever the machine's language.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Syderio.Modules.FloSync.Services;

/// <summary>Who is using Syderio right now.</summary>
public sealed record ShareActor(
    bool SignedIn,
    Guid? TenantId,
    Guid? UserId,
    string Name,
    bool IsOwner,
    bool IsAdmin,
    string Machine)
{
    /// <summary>
    /// Every identity field is empty or false, but Machine still carries this computer's name, so a
    /// signed-out actor can still say where it runs.
    /// </summary>
    public static ShareActor SignedOut { get; } = new(false, null, null, "", false, false, Environment.MachineName);

    /// <summary>
    /// A tenant counts as known only when it has a value and that value is not Guid.Empty.
    /// </summary>
    public bool CompanyKnown => TenantId.HasValue && TenantId.Value != Guid.Empty;

    /// <summary>
    /// Both role flags go to FloSyncManagers.CanManage, and the decision is made there rather than
    /// here.
    /// </summary>
    public bool IsManager => FloSyncManagers.CanManage(IsOwner, IsAdmin);
}

/// <summary>The words the app speaks. Plain language, never jargon.</summary>
public static class ShareText
{
    public const string NotSetUp = "Your main PC / server is not set up for sharing yet";
    public const string NotSetUpMore =
        "The link is served by the company's main PC (the server). " +
        "Once it is set up for sharing, try again. Nothing was shared.";

    public const string NotSignedIn = "Sign in to Syderio first, then try again.";
    public const string CompanyUnknown = "Syderio does not know your company yet. Wait a minute and try again.";

    public const string SharingOff = "Sharing outside the company is switched off for your company. The owner can switch it on in Company settings.";
    public const string NotAllowed = "Only the owner or an admin can share files outside the company.";

    public const string NotOnDrive = "This is not in FloDrive. Only files and folders on {0} can be shared outside.";
    /// <summary>
    /// Fills the {0} in NotOnDrive with the drive root. For example, "F:\" gives "...Only files and
    /// folders on F:\ can be shared outside."
    /// </summary>
    public static string NotOnDriveFor(string driveRoot) =>
        string.Format(System.Globalization.CultureInfo.InvariantCulture, NotOnDrive, driveRoot);
    public const string WholeDrive = "The whole drive cannot be shared. Choose a folder or a file inside it.";
    public const string TooLong = "This path is too long to share.";
    public const string OddName = "This name cannot be shared outside.";
    public const string OwnFiles = "FloDrive's own files are never shared outside.";

    /// <summary>
    /// The {0} in these two messages stands for the item's name and is shown inside quotes, so it
    /// has to be filled with string.Format before display.
    /// </summary>
    public const string NeverShared = "\"{0}\" is never shared outside the company.";
    public const string NeverSharedByOwner = "The owner chose never to share \"{0}\" outside the company.";
    public const string PersonalStorage = "This is your personal storage. It is never shared outside the company.";

    public const string NotACompanyFolder =
        "This is not in a company folder that this computer gets, so it cannot be shared outside.";
    public const string FloDriveNotRunning =
        "FloDrive is not running on this computer yet, so nothing can be shared. Try again in a minute.";
    public const string Missing = "This file or folder is not there any more.";
    public const string Hidden = "Hidden and system files are never shared outside.";
    public const string Link = "A shortcut or a link to another place cannot be shared outside. Share the real file or folder.";

    public const string CouldNotRead = "The sharing settings could not be read. Check the internet connection and try again.";
    public const string NotAvailable = "Sharing outside the company is not available for your company yet.";
    public const string CloudRefused = "The cloud did not allow this link. Only the people your company allows can share outside, and your sign-in may have run out.";
    public const string CloudUnreachable = "The link could not be made because the cloud could not be reached. Check the internet connection and try again.";

    /// <summary>
    /// Any status other than Stopped or Expired reads as "Live", including values added to the enum
    /// later.
    /// </summary>
    public static string StatusWord(ShareLinkStatus s) => s switch
    {
        ShareLinkStatus.Stopped => "Stopped",
        ShareLinkStatus.Expired => "Ended",
        _ => "Live",
    };

    /// <summary>
    /// A null expiry gives "no end date". Otherwise the shape is day, short month, year and 24-hour
    /// time, such as "3 Feb 2025 14:05" in local time.
    /// </summary>
    public static string ExpiryText(DateTime? expiresUtc) =>
        expiresUtc is { } e ? e.ToLocalTime().ToString("d MMM yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture) : "no end date";

    public static string ExpiryLine(DateTime? expiresUtc, DateTime nowUtc)
    {
        if (expiresUtc is not { } e) return "This link has no end date. It works until you stop it. Only the link ends, never the files.";
        var until = e.ToLocalTime().ToString("d MMM yyyy 'at' HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        // The comparison runs on the UTC values before any local conversion, and a link whose end
        // equals nowUtc already reads as ended.
        return e <= nowUtc ? $"This link ended on {until}." : $"This link works until {until}.";
    }

    /// <summary>
    /// Only the exact lowercase "folder" gives "Folder". Any other value, null included, gives
    /// "File".
    /// </summary>
    public static string KindWord(string kind) => kind == "folder" ? "Folder" : "File";

    /// <summary>The toast a company member sees when an outside person sends a file in.</summary>
    public static string ReceivedNotice(string fileName, string uploaderName, string folder)
    {
        // Each blank or whitespace-only part falls back to a generic phrase, so ("", "Lab team",
        // null) gives "Received a file from Lab team in a shared folder".
        var name = string.IsNullOrWhiteSpace(fileName) ? "a file" : fileName.Trim();
        var who = string.IsNullOrWhiteSpace(uploaderName) ? "someone outside" : uploaderName.Trim();
        var where = string.IsNullOrWhiteSpace(folder) ? "a shared folder" : folder.Trim();
        return $"Received {name} from {who} in {where}";
    }

    /// <summary>One line of the access log, in plain words.</summary>
    public static string EventLine(ShareEvent e)
    {
        // Unknown actions fall through unchanged, so new cloud action names still show up, just as
        // raw text.
        var verb = e.Action switch
        {
            "open" => "Opened",
            "password_ok" => "Password right",
            "password_fail" => "Wrong password",
            "download" => "Downloaded",
            "upload_received" => "Upload received",
            "upload_filed" => "Upload filed",
            "upload_blocked" => "Upload refused (blocked type or a virus)",
            "upload_scan_error" => "Upload could not be checked",
            "refused" => "Refused",
            "expired" => "Link ended",
            "stopped" => "Link stopped",
            _ => e.Action,
        };
        // The local time always comes first and the verb second. The optional parts follow in this
        // order: file, uploader, client address.
        var bits = new List<string>
        {
            e.AtUtc.ToLocalTime().ToString("d MMM HH:mm", System.Globalization.CultureInfo.InvariantCulture),
            verb,
        };
        if (!string.IsNullOrWhiteSpace(e.FileName)) bits.Add(e.FileName.Trim());
        if (!string.IsNullOrWhiteSpace(e.UploaderName)) bits.Add("by " + e.UploaderName.Trim());
        if (!string.IsNullOrWhiteSpace(e.ClientIp)) bits.Add("from " + e.ClientIp.Trim());
        return string.Join("  ", bits);
    }
}
