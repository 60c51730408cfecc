using System.Security.Cryptography;
using System.Text.Json;


namespace Syderio.Modules.FloSync.Services;

/// <summary>What a connect, retry, or forget attempt produced; <c>Link</c> is set only on success.</summary>
public sealed record PersonalLinkResult(
    bool Ok, string Message, PersonalLink? Link);

/// <summary>
/// Settings for the worker that keeps a personal cloud storage account in sync.
/// </summary>
public sealed class PersonalStorageOptions
{
    public string RcloneExe { get; init; }
    public string Folder { get; init; }
    public PersonalRules Rules { get; init; }
    public TimeSpan Interval { get; init; } = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Defaults to the shared refusal retry span, so the worker and other callers wait the same
    /// time after the provider refuses unless a host sets its own.
    /// </summary>
    public TimeSpan RefusalRetry { get; init; } = CloudRefusals.RetryAfter;
    /// <summary>
    /// Defaults to the shared waiting grace rather than a local number, keeping this worker in step
    /// with other users of CloudRefusals.
    /// </summary>
    public TimeSpan WaitingGrace { get; init; } = CloudRefusals.WaitingGrace;
    public TimeSpan CheckEvery { get; init; } = TimeSpan.FromSeconds(30);
    /// <summary>
    /// The first pass waits longer than a check cycle, 45 seconds against 30, so startup work can
    /// settle before any sync runs.
    /// </summary>
    public TimeSpan StartDelay { get; init; } = TimeSpan.FromSeconds(45);
    /// <summary>
    /// When null, the cloud root is not overridden.
    /// </summary>
    public string? CloudRootOverride { get; init; }

    /// <summary>The provider's environment, overridden only where a test must stand rclone on the spot.</summary>
    public Func<CloudProvider, string, CloudDriveInfo,
        IReadOnlyDictionary<string, string>>? EnvironmentFor { get; init; }

    /// <summary>Obtains the authorization for a provider.</summary>
    public Func<CloudProvider, CancellationToken, Task<string?>>? Authorizer { get; init; }

    /// <summary>The provider's own client, overridden only where a test must stand the provider on the spot.</summary>
    public Func<CloudProvider, CloudOAuthClient>? OAuthClient { get; init; }

    /// <summary>The Graph read behind the trash check, overridden only where a test must stand the drive's trash on the spot.</summary>
    public Func<string, CancellationToken, Task<string?>>? GraphGet { get; init; }

    /// <summary>A live look that the stored token still goes through, replaced only where a test must stand the provider on the spot.</summary>
    public Func<CloudProvider, IReadOnlyDictionary<string, string>,
        CancellationToken, Task<string>>? TokenCheck { get; init; }
}
