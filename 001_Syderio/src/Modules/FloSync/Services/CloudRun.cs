/*
 * Models a cloud sync run and turns its state into status text. Pick chooses an OAuth client from
 * table rows for a provider, preferring one tied to the given tenant over a general one. Phase
 * decides whether a run is idle, checking or transferring from a run flag and a progress snapshot,
 * whose freshness windows decide if it still counts, and the Text overloads build the matching
 * line with byte amounts and an optional folder prefix.
 */
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;


public sealed record CloudRunFolder(string Name, bool FirstRun);

public sealed record CloudOAuthClient(string ClientId, string ClientSecret)
{
    /// <summary>
    /// Prints only ClientId, so the secret never appears in the record's default text.
    /// </summary>
    public override string ToString() => "CloudOAuthClient(" + ClientId + ")";
}

public static class CloudOAuthClients
{
    public const string Table = "cloud_oauth_clients";

    /// <summary>
    /// Skips rows that are not objects, belong to another provider (trimmed, case-insensitive),
    /// have active explicitly false or have an empty client_id; a missing active counts as active.
    /// The first matching row of each kind wins, and null rows or no match give null.
    /// </summary>
    public static CloudOAuthClient? Pick(JsonArray? rows,
        CloudProvider p, Guid? tenant)
    {
        if (rows is null) return null;
        CloudOAuthClient? forTenant = null, general = null;
        foreach (var r in rows)
        {
            if (r is not JsonObject o) continue;
            if (!string.Equals(SupabaseRow.StrOrNull(o, "provider")?.Trim(),
                    CloudProviderInfo.Key(p), StringComparison.OrdinalIgnoreCase))
                continue;
            if (o["active"] is JsonValue av && av.TryGetValue<bool>(out var a) && !a)
                continue;
            var id = SupabaseRow.Str(o, "client_id").Trim();
            if (id.Length == 0) continue;
            var client = new CloudOAuthClient(id, SupabaseRow.Str(o, "client_secret").Trim());
            // Absent or JSON-null tenant_id makes the row general; any other value makes it
            // tenant-bound, so such a row is never the general fallback even when it matches no
            // tenant.
            var named = o["tenant_id"] is JsonValue;
            var t = SupabaseRow.Uuid(o, "tenant_id");
            if (!named) general ??= client;
            else if (t.HasValue && tenant.HasValue && t == tenant) forTenant ??= client;
        }
        return forTenant ?? general;
    }
}

public sealed record CloudRunProgress(double BytesPerSec, int TransferringFiles,
    long BytesDone, long BytesTotal, DateTime AtUtc,
    long FilesDone = 0, long FilesTotal = 0,
    IReadOnlyList<string>? Names = null)
{
    public const int MaxNames = 10;
    public static readonly TimeSpan FreshFor = TimeSpan.FromSeconds(45);

    public static readonly TimeSpan WriteEvery = TimeSpan.FromSeconds(5);

    public static readonly TimeSpan MemberWriteEvery = TimeSpan.FromSeconds(60);

    public static readonly TimeSpan MemberStatusStaleAfter = TimeSpan.FromMinutes(5);

    public static readonly TimeSpan RemoteFreshFor = MemberStatusStaleAfter;

    /// <summary>
    /// Also due when the clock moved backwards; with a last write at 12:00:00, 12:00:59 is not due
    /// and 12:01:00 is.
    /// </summary>
    public static bool MemberWriteDue(DateTime lastWriteUtc, DateTime nowUtc) =>
        nowUtc - lastWriteUtc >= MemberWriteEvery || nowUtc < lastWriteUtc;

    public static TimeSpan RemoteRunFreshFor => CloudMemberStore.LongRunningFresh;

    /// <summary>
    /// Age within the window (45 s by default) and AtUtc at most 5 minutes ahead of now; a stamp 10
    /// s in the future has negative age and still passes.
    /// </summary>
    public bool IsFresh(DateTime nowUtc, TimeSpan? within = null)
    {
        var age = nowUtc - AtUtc;
        return age <= (within ?? FreshFor)
               && AtUtc - nowUtc <= TimeSpan.FromMinutes(5);
    }

    public bool IsTransferring(DateTime nowUtc, TimeSpan? within = null) =>
        TransferringFiles > 0 && FloSyncLinks.IsActive(BytesPerSec) && IsFresh(nowUtc, within);

    public string AmountText() =>
        CloudRunText.Amount(BytesDone, BytesTotal);

    public string TransferText()
    {
        // Clamped to 1 so the text never reads "0 files".
        var files = Math.Max(1, TransferringFiles);
        return "Syncing " + files + (files == 1 ? " file" : " files")
            + " (" + FloSyncText.Speed(BytesPerSec) + ")";
    }
}

public static class CloudRunText
{
    public const string CheckingText = "Checking...";

    public static CloudRunPhase Phase(bool runInProgress,
        CloudRunProgress? progress, DateTime nowUtc, TimeSpan? within = null)
    {
        if (!runInProgress) return CloudRunPhase.Idle;
        return progress is not null && progress.IsTransferring(nowUtc, within)
            ? CloudRunPhase.Transferring : CloudRunPhase.Checking;
    }

    public static string Bytes(long bytes)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        double b = Math.Max(0, bytes);
        // Below 1 MiB shows whole KB: 1536 bytes is 1.5, rounded to "2 KB"; negative input clamps
        // to "0 KB".
        if (b < 1024.0 * 1024) return Math.Round(b / 1024).ToString("0", inv) + " KB";
        if (b < 1024.0 * 1024 * 1024) return (b / 1024 / 1024).ToString("0.0", inv) + " MB";
        return (b / 1024 / 1024 / 1024).ToString("0.0", inv) + " GB";
    }

    public static string Amount(long done, long total)
    {
        if (done <= 0 && total <= 0) return "";
        // Unknown total or done above total falls back to done alone.
        if (total <= 0 || total < done) return Bytes(done);
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        double t = total;
        double scale; string unit;
        // The unit comes from total so both numbers share it: 512 MiB of 2 GiB gives "0.5 of 2.0
        // GB".
        if (t < 1024.0 * 1024) { scale = 1024; unit = "KB"; }
        else if (t < 1024.0 * 1024 * 1024) { scale = 1024.0 * 1024; unit = "MB"; }
        else { scale = 1024.0 * 1024 * 1024; unit = "GB"; }
        string f = unit == "KB" ? "0" : "0.0";
        return (done / scale).ToString(f, inv) + " of " + (t / scale).ToString(f, inv) + " " + unit;
    }

    public static string FolderPrefix(CloudRunFolder folder) =>
        folder.FirstRun ? CloudFirstUpload.NotSafeText(folder.Name) : "Syncing " + folder.Name;

    public static string Text(CloudRunPhase phase, CloudRunProgress? progress, CloudRunFolder? folder)
    {
        // Transferring with progress shows byte amounts when known, else the file count and speed;
        // any other non-idle case reads "checking...".
        if (folder is null || phase == CloudRunPhase.Idle) return Text(phase, progress);
        if (phase == CloudRunPhase.Transferring && progress is not null)
        {
            var amt = progress.AmountText();
            return FolderPrefix(folder) + ": " + (amt.Length > 0 ? amt : progress.TransferText());
        }
        return FolderPrefix(folder) + ": checking...";
    }

    public static string Text(CloudRunPhase phase, CloudRunProgress? progress) => phase switch
    {
        CloudRunPhase.Idle => "",
        CloudRunPhase.Transferring when progress is not null => progress.TransferText(),
        _ => CheckingText,
    };
}

public sealed record CloudStatsSample(long Bytes, long TotalBytes, double Speed,
    double TransferringSpeed, int Transferring, double ElapsedSeconds,
    long Checks, long TotalChecks, int Transfers, int TotalTransfers, long Listed,
    IReadOnlyList<string>? Names = null);
