using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Tells the companies of the cloud folder apart. Every company keeps its own folder under the
/// user's account, and every PC of a company must point at the same one. The folder itself
/// carries a small marker file with a random identifier, written in the first upload.
/// </summary>
public static class CloudCompanyMarker
{
    /// <summary>
    /// Exactly 32 lower-case hex digits, the shape NewId produces; upper-case or braced GUIDs do
    /// not match, so readers lower-case before checking.
    /// </summary>
    private static readonly Regex IdPattern = new("^[0-9a-f]{32}$", RegexOptions.CultureInvariant);

    /// <summary>What to show when the company marker was replaced by a build with another key.</summary>
    public const string KeyChangedText =
        "Google Drive is now used with Syderio's own key. Google keeps files made with the old " +
        "key apart, so Syderio starts a new copy and uploads everything once. Your older copy " +
        "stays in Google Drive (a second folder named FloDrive) until you delete it.";

    /// <summary>
    /// The sign-in's account as plain JSON: <c>user.emailAddress</c>.
    /// </summary>
    public const string AboutUrl = "https://www.googleapis.com/drive/v3/about?fields=user(emailAddress)";

    public static bool IsValidId(string? id) => id is not null && IdPattern.IsMatch(id);

    /// <summary>A new identifier for a folder that has none yet.</summary>
    public static string NewId() => Guid.NewGuid().ToString("N");

    /// <summary>What a run has to do about the company marker.</summary>
    /// <param name="keyChanged">
    /// True when the PC's recorded key is not the one the application carries now.
    /// </param>
    public static CompanyDecision Decide(string? localId, string? cloudId, bool keyChanged = false)
    {
        // No local identifier means this PC has never joined a company, so a cloud marker is
        // adopted and no marker means this PC starts the company.
        if (localId is null)
        {
            if (cloudId is not null) // a PC that joined an existing company
            {
                return CompanyDecision.AdoptCloudId;
            }

            return CompanyDecision.CreateMarker;
        }

        // The folder keeps the identity it already has, and a new one goes under it. If the
        // folder was lost or emptied, the copy is re-uploaded under the same identity rather
        // than turning into a second company of the same PC.
        if (cloudId is null && keyChanged)
        {
            // Only reached with a local identifier, so the new marker reuses it and the PC stays
            // in the same company.
            return CompanyDecision.NewKeyMarker;
        }

        // Ordinal-ignore-case keeps markers written in upper case by older data equal to the
        // lower-cased local copy.
        return string.Equals(localId, cloudId, StringComparison.OrdinalIgnoreCase)
            ? CompanyDecision.Ok // every marker written from here on is lower case
            : CompanyDecision.Mismatch;
    }

    /// <summary>True when the sign-in's key is not the one the PC's data was built with.</summary>
    public static bool KeyChanged(string? recordedClientId, string? signInClientId) =>
        !string.Equals(Clean(recordedClientId) ?? "", Clean(signInClientId) ?? "", StringComparison.Ordinal);

    /// <summary>
    /// Blank and whitespace-only identifiers count as none, so null, "" and "  " compare equal in
    /// KeyChanged.
    /// </summary>
    private static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>The sign-in does not carry the address, or not the one the company recorded.</summary>
    public static string EmailMismatchMessage(string recordedEmail, string signInEmail) =>
        "This is a different Google account (" + signInEmail + ") from the one the company uses (" +
        recordedEmail + "). Sign in with " + recordedEmail + ".";

    /// <summary>
    /// What to say when the address is not the one the company has <b>when the key changed</b>.
    /// </summary>
    public static string? CheckEmail(bool keyChanged, string? recordedEmail, string? signInEmail) =>
        keyChanged && !string.IsNullOrWhiteSpace(recordedEmail)
            ? string.Equals(recordedEmail.Trim(), (signInEmail ?? "").Trim(), StringComparison.OrdinalIgnoreCase)
                ? null
                : EmailMismatchMessage(recordedEmail.Trim(), (signInEmail ?? "").Trim())
            : null;

    /// <summary>Turns the answer to the account information call (<see cref="AboutUrl"/>) into the address.</summary>
    public static string? ParseAboutEmail(string? body)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(body) ||
                JsonNode.Parse(body!) is not JsonObject root)
            {
                return null;
            }

            // Any missing level, a non-string value or a non-object root yields null rather than
            // an exception.
            var e = (((root["user"] as JsonObject)?["emailAddress"] as JsonValue)?
                    .TryGetValue<string>(out var value) == true)
                ? value!.Trim()
                : null;
            // A value without '@' is not taken as an address, so an empty or odd answer reads as
            // no address.
            return string.IsNullOrEmpty(e) || !e.Contains('@') ? null : e;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>What the account of a cloud is called when it is missing.</summary>
    public static string AccountWord(CloudProvider provider) => provider switch
    {
        CloudProvider.Nas => "network storage",
        CloudProvider.GoogleDrive => "Google",
        _ => "Microsoft",
    };

    /// <summary>
    /// What to tell a PC that signs in with another account than the company's.
    /// </summary>
    public static string MismatchMessage(CloudProvider provider, string? otherMachine)
    {
        if (provider == CloudProvider.Nas)
        {
            return "This is a different network storage from the one the company already uses. " +
                   "Enter the details of that one.";
        }

        var other = AccountWord(provider) + " account";
        var who = string.IsNullOrWhiteSpace(otherMachine) ? "the other PCs use" : otherMachine + " uses";
        return $"This is a different {other} from the one {who}. Sign in with that account.";
    }

    /// <summary>The identifier this PC has recorded for its local folder.</summary>
    public static string? ReadLocalId(string memberFolder)
    {
        try
        {
            var path = CloudMemberStore.CompanyFile(memberFolder);
            if (!File.Exists(path))
            {
                return null;
            }

            // GetValue throws when companyId is not a string; the catch below turns that, and
            // broken JSON, into null.
            var id = ((JsonNode.Parse(File.ReadAllText(path)) as JsonObject)?["companyId"])
                ?.GetValue<string>()?.Trim().ToLowerInvariant();
            // An identifier of the wrong shape reads as none, which makes Decide treat this PC as
            // new.
            return IsValidId(id) ? id : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Records the identifier on this PC.</summary>
    public static void WriteLocalId(string memberFolder, CloudProvider provider, string id, string createdBy)
    {
        // Only well-formed identifiers are recorded, so ReadLocalId can always read back what was
        // written.
        if (!IsValidId(id))
        {
            throw new ArgumentException("not a company id");
        }

        CloudCompanyFile.Update(memberFolder, provider, o =>
        {
            o["companyId"] = id;
            o["createdBy"] = createdBy;
            o["createdUtc"] = DateTime.UtcNow.ToString("o");
        });
    }

    /// <summary>The identifier this PC has recorded for its key.</summary>
    public static string? ReadLocalClientId(string memberFolder) => ReadText(memberFolder, "clientId");

    /// <summary>The address of the account the folder was created with.</summary>
    public static string? ReadLocalEmail(string memberFolder) => ReadText(memberFolder, "accountEmail");

    private static string? ReadText(string memberFolder, string field)
    {
        try
        {
            var v = CloudCompanyFile.ReadObject(memberFolder)[field] as JsonValue;
            var s = v is not null && v.TryGetValue<string>(out var x) ? x.Trim() : null;
            return string.IsNullOrEmpty(s) ? null : s;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Records the key and, when there is an address, the account with it.
    /// </summary>
    public static void WriteLocalKey(string memberFolder, CloudProvider provider, string? clientId,
        string? email)
    {
        var id = Clean(clientId);
        var mail = Clean(email);
        // Skips the write when nothing would change; a null address never clears a recorded one.
        if (ReadLocalClientId(memberFolder) == id
            && (mail is null || ReadLocalEmail(memberFolder) == mail))
        {
            return;
        }

        CloudCompanyFile.Update(memberFolder, provider, o =>
        {
            // A blank key removes the field, so the PC later reads as having no recorded key.
            if (id is null)
            {
                o.Remove("clientId");
            }
            else
            {
                o["clientId"] = id;
            }

            if (mail is not null)
            {
                o["accountEmail"] = mail;
            }
        });
    }

    /// <summary>
    /// Checks that this PC opens the same company as the other PCs. The folder hiding from another
    /// account is not told apart from a folder that was never there, and the two need different
    /// answers: offering to create a replacement next to the other company is a way to overwrite
    /// it.
    /// </summary>
    /// <param name="keyChanged">See <see cref="KeyChanged"/>.</param>
    public static async Task<CloudAccountResult> EnsureAsync(
        string rcloneExe, IReadOnlyDictionary<string, string>? env, KillOnCloseJob? job,
        string cloudRoot, string? localId, string tempFolder, CancellationToken ct,
        bool keyChanged = false)
    {
        // A read failure stops the run before any marker is written, since an unreadable folder is
        // not an empty one.
        var (cloudId, error) = await ReadCloudIdAsync(rcloneExe, env, job, cloudRoot, ct).ConfigureAwait(false);
        if (error is not null)
        {
            return new CloudAccountResult(CloudAccountOutcome.Error, null, error);
        }

        var decision = Decide(localId, cloudId, keyChanged);
        if (decision == CompanyDecision.Ok)
        {
            return new CloudAccountResult(CloudAccountOutcome.Ok, localId, null);
        }

        if (decision == CompanyDecision.Mismatch)
        {
            return new CloudAccountResult(CloudAccountOutcome.Mismatch, cloudId, null);
        }

        if (decision == CompanyDecision.AdoptCloudId)
        {
            return new CloudAccountResult(CloudAccountOutcome.Adopted, cloudId, null);
        }

        // Only CreateMarker and NewKeyMarker get here; both write a marker.
        var newKey = decision == CompanyDecision.NewKeyMarker;
        var mine = newKey ? localId! : NewId();
        Directory.CreateDirectory(tempFolder);
        // A unique name lets parallel runs share the temp folder without overwriting each other's
        // file.
        var tmp = Path.Combine(tempFolder, "company-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            File.WriteAllText(tmp, mine);
            var put = await RcloneRunner.RunAsync(rcloneExe, RcloneCommands.PutMarkerArgs(tmp, cloudRoot),
                env, TimeSpan.FromMinutes(5), job, ct).ConfigureAwait(false);
            if (put.Cancelled)
            {
                throw new OperationCanceledException();
            }

            if (!put.Success)
            {
                return new CloudAccountResult(CloudAccountOutcome.Error, null,
                    "could not write the company marker: " + RcloneCommands.SummarizeError(put.StdErr, 300));
            }
        }
        finally
        {
            // The temp file is removed on success, failure and cancellation; a failed delete is
            // ignored so it cannot hide the result.
            try { File.Delete(tmp); }
            catch { }
        }

        // Reads back after writing so that a marker written at the same time by another PC wins
        // over this one.
        var confirmed = await ReadCloudIdAsync(rcloneExe, env, job, cloudRoot, ct).ConfigureAwait(false);
        if (confirmed.Error is not null || confirmed.Id is null)
        {
            return new CloudAccountResult(CloudAccountOutcome.Error, null,
                confirmed.Error ?? "the company marker was not found after writing it");
        }

        if (newKey)
        {
            // The folder was lost in the meantime and another marker is there: keep that.
            return confirmed.Id == mine
                ? new CloudAccountResult(CloudAccountOutcome.KeyChanged, mine, null)
                : new CloudAccountResult(CloudAccountOutcome.Mismatch, confirmed.Id, null);
        }

        // Another PC's marker read back here means this PC joins that company instead of creating
        // one.
        return new CloudAccountResult(
            confirmed.Id == mine ? CloudAccountOutcome.Created : CloudAccountOutcome.Adopted,
            confirmed.Id, null);
    }

    /// <summary>
    /// The identifier in the cloud folder. A missing folder and an empty answer both mean that the
    /// folder has not been used yet; a bad answer is a failure.
    /// </summary>
    public static async Task<(string? Id, string? Error)> ReadCloudIdAsync(
        string rcloneExe, IReadOnlyDictionary<string, string>? env, KillOnCloseJob? job,
        string cloudRoot, CancellationToken ct)
    {
        var result = await RcloneRunner.RunAsync(rcloneExe, RcloneCommands.CatMarkerArgs(cloudRoot),
            env, TimeSpan.FromMinutes(5), job, ct).ConfigureAwait(false);
        if (result.Cancelled)
        {
            throw new OperationCanceledException();
        }

        if (result.TimedOut)
        {
            return (null, "the cloud did not answer within 5 minutes");
        }

        // Exit code 3 is taken as a missing directory; either way the folder counts as unused
        // rather than failed.
        if (result.ExitCode == 3 || (!result.Success && RcloneCommands.IsDirectoryNotFound(result.StdErr)))
        {
            return (null, null);
        }

        if (!result.Success)
        {
            return (null, RcloneCommands.SummarizeError(result.StdErr, 300));
        }

        // Lower-cased so a marker written in upper case still compares equal and passes IsValidId.
        var id = result.StdOut.Trim().ToLowerInvariant();
        return IsValidId(id) ? (id, null) : (null, "the company marker in the cloud is not readable");
    }
}
