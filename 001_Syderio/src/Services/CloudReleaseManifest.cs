using System;

namespace Syderio.Services;

/// <summary>The feed's version.json: one record per arch leg, written by the CI upload job AFTER the
/// package is byte-verified in the bucket (file set, sizes, hashes). The only thing a machine fetches
/// from the feed is this file then its package.</summary>
public sealed record CloudReleaseManifest(string Version, string File, long Size, string Sha256, string PublishedAt);

/// <summary>Durable memory for the cloud-update loop: the newest attempt (version + hash) and any
/// per-version hold.</summary>
public sealed class CloudUpdateState
{
    /// <summary>
    /// The attempt and the hold each pair a version with a hash, so the same version rebuilt with
    /// different bytes counts as a different release.
    /// </summary>
    public string? AttemptVersion { get; set; }
    public string? AttemptSha256 { get; set; }
    public DateTime? AttemptedAtUtc { get; set; }
    public string? HeldVersion { get; set; }
    public string? HeldSha256 { get; set; }
    public DateTime? HeldAtUtc { get; set; }
    public string? HeldReason { get; set; }
}
