/*
 * Stores the agent's state, status, allowance and enrolment as JSON files at the paths of a
 * QDriveLockLocations, and consumes the request files applications leave. Every write goes through
 * WriteAtomic. Reads of state and status return null when a file is missing or cannot be read,
 * rather than throwing. TakeRequests deletes each request file it finds, so a request is handled
 * only once. Request parsing limits sizes and yields null for malformed input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloDrive.Services.QDriveLock;

public sealed class QDriveLockState
{
    public int V { get; set; } = 1;
    public string Device { get; set; } = "";
    public string Machine { get; set; } = "";
    public string Protection { get; set; } = "";
    public string SealedServerShare { get; set; }
    public string ServerPublicKey { get; set; } = "";
    public string SealedLocalShare { get; set; } = "";
    public string SealedDeviceLockKey { get; set; } = "";
    public string DeviceLockPublicKey { get; set; } = "";
    public bool Encrypted { get; set; }
    public string RecoveryHash { get; set; } = "";
    public string SealedCodeKey { get; set; }
    public string SealedRecoveryPassword { get; set; }
    public List<int> UsedCodeNumbers { get; set; } = new();
    public List<DateTime> FailedCodeAttemptsUtc { get; set; } = new();
    public List<string> LinkedFloSyncIds { get; set; } = new();
    public DateTime EnrolledUtc { get; set; }
    public string LeaseJson { get; set; }
    public DateTime? HighWaterUtc { get; set; }
    public DateTime? CodeAllowanceUntilUtc { get; set; }
    public DateTime? RevokedUtc { get; set; }
}

/// <summary>
/// What the application sends to the agent to unlock the current workspace: the signed
/// lease, the code, the server's public key and the linked FloSync ids.
/// </summary>
public sealed record QDriveLockRequest(
    string SignedLease,
    string Code,
    string ServerPublicKey,
    IReadOnlyList<string> FloSyncIds
) {
    /// <summary>More than the largest request there is.</summary>
    public const int MaxBytes = 128 * 1024;

    /// <summary>
    /// Returns null for blank input, input longer than MaxBytes characters, JSON that is not an
    /// object, or any exception. Each field goes through S, which gives null when the node is
    /// missing, is not a string, or exceeds its cap, so a record can come back with null fields.
    /// </summary>
    public static QDriveLockRequest Parse(string json)
    {
        static string S(JsonNode n, int max)
            => n is JsonValue v && v.TryGetValue(out string t) && t is not null && t.Length <= max
                ? t
                : null;

        try
        {
            if (string.IsNullOrWhiteSpace(json) || json.Length > MaxBytes) return null;
            if (JsonNode.Parse(json) is not JsonObject o) return null;
            var ids = new List<string>();
            // Only the first 16 entries are read. Each must be a string of at most 80 characters,
            // and empty ones are dropped. Kept ids are trimmed and upper-cased, so " ab12 "
            // becomes "AB12".
            if (o["floSyncIds"] is JsonArray a)
                foreach (var item in a.Take(16))
                {
                    var t = S(item, 80);
                    if (t?.Length > 0) ids.Add(t.Trim().ToUpperInvariant());
                }
            return new QDriveLockRequest(
                S(o["lease"], 64 * 1024),
                S(o["code"], 40),
                S(o["serverPublicKey"], 2048),
                ids);
        }
        catch { return null; }
    }

    public string ToJson()
    {
        var ids = new JsonArray();
        foreach (var id in FloSyncIds) ids.Add(id);
        return new JsonObject
        {
            ["lease"] = SignedLease,
            ["code"] = Code,
            ["serverPublicKey"] = ServerPublicKey,
            ["floSyncIds"] = ids
        }.ToJsonString();
    }
}

public sealed record QDriveLockStatus(
    string State,
    string Message,
    string Device,
    string Protection,
    bool Encrypted,
    DateTime? AllowedUntilUtc,
    DateTime UpdatedUtc
);

public sealed class QDriveLockStore(QDriveLockLocations paths)
{
    public QDriveLockLocations Paths { get; } = paths;

    /// <summary>
    /// A missing file and a corrupt one both give null here; StateFileExists tells the two apart.
    /// </summary>
    public QDriveLockState LoadState()
    {
        try
        {
            return File.Exists(Paths.StateFile)
                ? JsonSerializer.Deserialize<QDriveLockState>(File.ReadAllText(Paths.StateFile))
                : null;
        }
        catch { return null; }
    }

    public bool StateFileExists => File.Exists(Paths.StateFile);

    public void SaveState(QDriveLockState state) =>
        WriteAtomic(Paths.StateFile, JsonSerializer.Serialize(state, Json));

    /// <summary>
    /// The unlock file is deleted even when it is too large or fails to parse, in which case unlock
    /// stays null. Only the presence of the lock file matters, and its contents are never read. A
    /// failure in either block is swallowed without affecting the other.
    /// </summary>
    public (QDriveLockRequest, bool) TakeRequests()
    {
        QDriveLockRequest unlock = null;
        try
        {
            if (File.Exists(Paths.UnlockRequest))
            {
                if (new FileInfo(Paths.UnlockRequest).Length <= QDriveLockRequest.MaxBytes)
                    unlock = QDriveLockRequest.Parse(File.ReadAllText(Paths.UnlockRequest));
                File.Delete(Paths.UnlockRequest);
            }
        }
        catch { }

        var lockRequested = false;
        try
        {
            if (File.Exists(Paths.LockRequest))
            {
                lockRequested = true;
                File.Delete(Paths.LockRequest);
            }
        }
        catch { }

        return (unlock, lockRequested);
    }

    public void WriteAllowance(bool enabled, DateTime? allowedUntilUtc, DateTime nextAgentRunUtc)
    {
        var path = Paths.AllowanceFile;
        var json = new JsonObject
        {
            ["enabled"] = enabled,
            ["allowedUntilUtc"] = allowedUntilUtc is { } allowed
                ? (allowed >= DateTime.MaxValue.AddDays(-1)
                    ? "9999-12-30T00:00:00.0000000Z"
                    : DateTime.SpecifyKind(allowed, DateTimeKind.Utc).ToString("o"))
                : null,
            ["nextAgentRunUtc"] = nextAgentRunUtc.ToString("o")
        }.ToJsonString();
        WriteAtomic(path, json);
    }

    public void WriteStatus(QDriveLockStatus status) =>
        WriteAtomic(Paths.StatusFile, JsonSerializer.Serialize(status, Json));

    public QDriveLockStatus ReadStatus()
    {
        try
        {
            return File.Exists(Paths.StatusFile)
                ? JsonSerializer.Deserialize<QDriveLockStatus>(File.ReadAllText(Paths.StatusFile))
                : null;
        }
        catch { return null; }
    }

    public void WriteEnrolment(string json) => WriteAtomic(Paths.EnrolmentFile, json);

    /// <summary>
    /// Writes UTF-8 without a byte-order mark to path + ".tmp", then moves it over the target, so a
    /// reader sees a whole old or new file. Unlike the reads, exceptions here propagate to the
    /// caller.
    /// </summary>
    private static void WriteAtomic(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, text, new System.Text.UTF8Encoding(false));
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>
    /// Indented output applies to state and status only; the allowance and enrolment text is
    /// written as given.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
}
