using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Syderio.Services;

/// <summary>
/// The pure rules behind online updates, with no network or disk access: what
/// latest.json may say, when a downloaded installer may be handed over, and how the
/// 4 hour check and the 24 hour hold are narrated. Kept apart from
/// <see cref="CloudReleaseUpdater"/>.
/// </summary>
public static class CloudReleasePolicy
{
    /// <summary>
    /// Each source states which installer name it accepts; this default is what the single-argument
    /// TryParseManifest checks against.
    /// </summary>
    public const string Bucket = "syderio-releases";
    public const string ManifestName = "latest.json";
    public const string InstallerName = "Syderio-Setup.exe";

    // An installer is tens of megabytes. A latest.json that claims anything outside
    // these bounds names the wrong file and is refused, even if the checksum were
    // ever to match.
    public const long MinimumInstallerBytes = 1_000_000;
    /// <summary>
    /// With these bounds, a size of 999999 or 500000001 bytes makes TryParseManifest return false
    /// before the checksum is even read.
    /// </summary>
    public const long MaximumInstallerBytes = 500_000_000;

    /// <summary>How long a version and checksum that did not install is left alone.</summary>
    public static readonly TimeSpan FailureHold = TimeSpan.FromHours(24);

    /// <summary>
    /// The first check waits two minutes after Start, and later checks follow every CheckInterval.
    /// </summary>
    public static readonly TimeSpan FirstCheckDelay = TimeSpan.FromMinutes(2);
    public static readonly TimeSpan CheckInterval = TimeSpan.FromHours(4);
    /// <summary>
    /// A whole installer download gets 45 minutes, while fetching a manifest gets only two.
    /// </summary>
    public static readonly TimeSpan DownloadTimeout = TimeSpan.FromMinutes(45);
    public static readonly TimeSpan ManifestTimeout = TimeSpan.FromMinutes(2);

    /// <summary>
    /// How soon to look again when a hand-off was postponed only by someone typing. The
    /// four hour interval is right while nothing is blocking, and far too patient then.
    /// </summary>
    public static readonly TimeSpan RetryAfterUnsavedEntry = TimeSpan.FromMinutes(2);

    /// <summary>
    /// The pattern accepts exactly 64 hex digits in either case. TryParseManifest trims the value
    /// before matching and stores it in upper case, so later comparisons see one form.
    /// </summary>
    private static readonly Regex Sha256Hex = new("^[0-9A-Fa-f]{64}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Reads latest.json. Returns false, with <paramref name="problem"/> saying why, for
    /// anything short of a usable version, a usable size and a 64 character checksum, or
    /// for a name that is not the installer, so a page that happens to be served in its
    /// place can never be run.
    /// </summary>
    public static bool TryParseManifest(string? json, out CloudReleaseManifest? manifest, out string? problem)
        => TryParseManifest(json, InstallerName, out manifest, out problem);

    /// <summary>
    /// The source decides which file name is legitimate. A manifest that names any other
    /// file is refused.
    /// </summary>
    public static bool TryParseManifest(string? json, string expectedInstallerName, out CloudReleaseManifest? manifest, out string? problem)
    {
        manifest = null;
        problem = null;

        JsonObject? root;
        try
        {
            // Null, empty or whitespace input never reaches the parser. A valid JSON array or bare
            // value is not a JsonObject, so it also ends up null and gets the "empty or not a JSON
            // object" answer.
            root = string.IsNullOrWhiteSpace(json) ? null : JsonNode.Parse(json) as JsonObject;
        }
        catch (System.Text.Json.JsonException ex)
        {
            problem = $"latest.json is not valid JSON: {ex.Message}";
            return false;
        }
        if (root == null)
        {
            problem = "latest.json is empty or not a JSON object.";
            return false;
        }

        var version = ReadString(root, "version");
        // The version is checked here but only trimmed when the manifest is built, so " 1.2.3 "
        // passes and is stored as "1.2.3".
        if (version == null || !UpdateVersionPolicy.TryParseNormalizedVersion(version, out _))
        {
            problem = "latest.json has no usable version.";
            return false;
        }

        var file = ReadString(root, "file");
        // The comparison is ordinal and case-sensitive. A missing or non-string "file" reads as
        // null and fails, so "syderio-setup.exe" is refused when "Syderio-Setup.exe" is
        // expected.
        if (!string.Equals(file, expectedInstallerName, StringComparison.Ordinal))
        {
            problem = $"latest.json names \"{file}\", expected \"{expectedInstallerName}\".";
            return false;
        }

        // Missing, non-numeric, fractional or out-of-range sizes all return false. For example,
        // 87456016 is accepted, 87456016.5 is refused, and 500 is refused as too small.
        if (!TryReadLong(root, "size", out var size) || size < MinimumInstallerBytes || size > MaximumInstallerBytes)
        {
            problem = "latest.json has no usable size.";
            return false;
        }

        var sha256 = ReadString(root, "sha256")?.Trim();
        if (sha256 == null || !Sha256Hex.IsMatch(sha256))
        {
            problem = "latest.json has no usable SHA-256.";
            return false;
        }

        // published_at is optional; when it is absent or not a string it is passed as null, and it
        // never causes a refusal.
        manifest = new CloudReleaseManifest(version.Trim(), file, size, sha256.ToUpperInvariant(), ReadString(root, "published_at"));
        return true;
    }

    /// <summary>True when the offered version is strictly newer than the running one.</summary>
    public static bool IsNewer(string? manifestVersion, string? runningVersion)
        => UpdateVersionPolicy.TryParseNormalizedVersion(manifestVersion, out var offered)
           && UpdateVersionPolicy.TryParseNormalizedVersion(runningVersion, out var running)
           && offered > running;

    /// <summary>
    /// A downloaded installer may only be handed over when both its size and its SHA-256
    /// match the manifest, so a tampered or truncated file can never reach hand-off.
    /// </summary>
    public static bool MatchesManifest(CloudReleaseManifest manifest, long actualSize, string? actualSha256Hex)
        => actualSize == manifest.Size
           && !string.IsNullOrWhiteSpace(actualSha256Hex)
           && string.Equals(actualSha256Hex.Trim(), manifest.Sha256, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// One announced attempt either worked (the version running now is the one offered)
    /// or it did not, and a version that did not install is not retried every few hours:
    /// it is left alone for the hold time.
    /// </summary>
    public static CloudUpdateState SettleAttempt(CloudUpdateState state, string? runningVersion)
    {
        // When no attempt is recorded, the state, including any running hold, passes through
        // unchanged.
        if (string.IsNullOrWhiteSpace(state.AttemptVersion))
        {
            return state;
        }
        // If the running version cannot be parsed, IsNewer is false. The attempt then counts as
        // having worked and the state is cleared, never held.
        if (IsNewer(state.AttemptVersion, runningVersion))
        {
            // The running version still predates the attempt: nothing changed.
            return new CloudUpdateState { HeldVersion = state.AttemptVersion, HeldSha256 = state.AttemptSha256, HeldAtUtc = state.AttemptedAtUtc, HeldReason = "the installer did not finish" };
        }
        // Whether the running version reached the attempted one or moved past it, any earlier hold
        // is cleared here as well.
        return new CloudUpdateState();
    }

    /// <summary>
    /// True while the hold recorded for this exact version and checksum has not expired. A
    /// different version or checksum is always worth another look.
    /// </summary>
    public static bool IsHeld(CloudUpdateState state, CloudReleaseManifest manifest, DateTime nowUtc)
    {
        if (state.HeldAtUtc is not { } heldAt)
        {
            return false;
        }
        // Versions are compared after trimming the stored value only. The manifest side is already
        // trimmed by TryParseManifest.
        if (!string.Equals(state.HeldVersion?.Trim(), manifest.Version, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        if (!string.Equals(state.HeldSha256?.Trim(), manifest.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        var age = nowUtc - heldAt;
        // A hold timestamp in the future, for example after a clock change, gives a negative age
        // and does not hold. Exactly 24 hours after it was set, the hold has expired.
        return age >= TimeSpan.Zero && age < FailureHold;
    }

    /// <summary>
    /// Writing this state replaces any running hold, because a new attempt starts from a fresh
    /// state object.
    /// </summary>
    public static CloudUpdateState BeginAttempt(CloudReleaseManifest manifest, DateTime nowUtc)
        => new() { AttemptVersion = manifest.Version, AttemptSha256 = manifest.Sha256, AttemptedAtUtc = nowUtc };

    /// <summary>
    /// Turns what the hand-off did into what to remember: a decline or a rejected
    /// signature becomes a hold for this exact version, a completed hand-off becomes the
    /// attempt that the next check settles, and anything else leaves a clean state.
    /// </summary>
    public static CloudUpdateState AfterHandOff(CloudHandOffResult result, CloudReleaseManifest manifest, DateTime nowUtc)
        => result switch
        {
            CloudHandOffResult.Declined => new CloudUpdateState { HeldVersion = manifest.Version, HeldSha256 = manifest.Sha256, HeldAtUtc = nowUtc, HeldReason = "the administrator prompt was declined" },
            CloudHandOffResult.Rejected => new CloudUpdateState { HeldVersion = manifest.Version, HeldSha256 = manifest.Sha256, HeldAtUtc = nowUtc, HeldReason = "the installer is not signed with a Syderio release certificate" },
            CloudHandOffResult.Started => BeginAttempt(manifest, nowUtc),
            _ => new CloudUpdateState(),
        };

    /// <summary>
    /// Whether handing over right now is forbidden, or null when nothing blocks it. None
    /// of these means the release is bad, so none of them may feed the 24 hour hold
    /// reserved for declined, unsigned or failed installs.
    ///
    /// Shutting down, running outside farm-only mode or recording postpones the hand-off;
    /// an unsaved farm entry postpones it for a shorter wait.
    /// </summary>
    public static CloudHandOffResult? HandOffBlock(bool shuttingDown, bool farmOnly, bool recording, bool unsavedFarmEntry)
        => (shuttingDown || !farmOnly || recording) ? CloudHandOffResult.Postponed
            : unsavedFarmEntry ? CloudHandOffResult.PostponedForUnsavedEntry
            : null;

    /// <summary>
    /// How soon to check again after a hand-off, or null to keep the normal interval. Only
    /// a postponement caused by someone typing the next entry needs the shorter wait.
    /// </summary>
    public static TimeSpan? NextCheckAfter(CloudHandOffResult result)
        => result == CloudHandOffResult.PostponedForUnsavedEntry ? RetryAfterUnsavedEntry : null;

    /// <summary>
    /// A property that is present but is a number, an object or JSON null reads as null, the same
    /// as when it is absent.
    /// </summary>
    private static string? ReadString(JsonObject root, string name)
        => root.TryGetPropertyValue(name, out var node) && node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    private static bool TryReadLong(JsonObject root, string name, out long result)
    {
        result = 0;
        if (!(root.TryGetPropertyValue(name, out var node) && node is JsonValue value))
        {
            return false;
        }
        // A JSON number with a fraction or an exponent fails the long read and is tried as a
        // double below.
        if (value.TryGetValue<long>(out var asLong))
        {
            result = asLong;
            return true;
        }
        // A JSON number like 87456016 or 87456016.0 is still a whole number of bytes.
        if (value.TryGetValue<double>(out var asDouble)
            && asDouble == Math.Floor(asDouble) && asDouble >= long.MinValue && asDouble <= long.MaxValue)
        {
            // Doubles near long.MaxValue pass the <= check only after rounding. The size bounds in
            // TryParseManifest refuse such values anyway.
            result = (long)asDouble;
            return true;
        }
        return false;
    }
}
