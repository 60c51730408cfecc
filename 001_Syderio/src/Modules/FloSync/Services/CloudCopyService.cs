/*
 * Holds the settings and injected callbacks for a cloud copy service, plus the record that
 * describes one folder's copy job. Every option is init-only, so it is fixed once the object is
 * built. Most behaviour comes in as delegates rather than fixed calls: the clock, peer lookup,
 * pause state, folder lists, the per-folder job runner and the delete runner. The FolderJob
 * delegate takes a CloudFolderJob and returns a CloudSyncResult.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Syderio.Services;
using Microsoft.Win32;

namespace Syderio.Modules.FloSync.Services;

public sealed class CloudCopyOptions
{
    public string RcloneExe { get; init; }
    public string TokenFolder { get; init; }
    public string StatusFolder { get; init; }
    public string MachineName { get; init; }
    public string UserName { get; init; }
    public string CloudRoot { get; init; }
    public string VersionsFolder { get; init; }
    /// <summary>
    /// Time comes from this delegate, so whoever builds the options decides what "now" is.
    /// </summary>
    public Func<DateTime> Clock { get; init; }
    public Func<CancellationToken, Task<CloudPeerInfo>> Peers { get; init; }
    public Func<OnDemandCloudInfo> OnDemand { get; init; }
    public Func<bool> PausedHere { get; init; }
    public Func<IReadOnlySet<string>> PausedPeers { get; init; }
    public Func<FloSyncFolder, string> FolderKeeps { get; init; }
    /// <summary>
    /// Takes a folder and a list of paths and answers asynchronously with a yes or no.
    /// </summary>
    public Func<FloSyncFolder, IReadOnlyList<string>, CancellationToken, Task<bool>> DeletesRecorded { get; init; }
    public DeviceKeyStore Keys { get; init; }
    public Func<IReadOnlyList<HandoverTarget>> Candidates { get; init; }
    public Func<string, string> DeviceName { get; init; }
    public Func<CancellationToken, Task<string>> Authorizer { get; init; }
    public Func<CloudProvider, CloudOAuthClient> OAuthClient { get; init; }
    public Func<NasCredential, CancellationToken, Task<NasCheckResult>> NasCheck { get; init; }
    public Func<string, CancellationToken, Task<string>> GraphGet { get; init; }
    public Func<IReadOnlyDictionary<string, string>, string, CancellationToken, Task<CloudAccountResult>> AccountCheck { get; init; }
    public Func<string, CancellationToken, Task<string>> AccountEmailGet { get; init; }
    public Func<IReadOnlyList<FloSyncFolder>> Folders { get; init; }
    public Func<string, CancellationToken, Task<bool>> FolderIdle { get; init; }
    public Func<CloudFolderJob, CancellationToken, Task<CloudSyncResult>> FolderJob { get; init; }
    public Func<IReadOnlyList<HandoverTarget>> FetchTargets { get; init; }
    public CloudFolderGate FolderGate { get; init; }
    public Func<DeletedBoxListing> DeletedBox { get; init; }
    public Func<IReadOnlyList<FloSyncFolder>> CompanyFolders { get; init; }
    public Action<CloudProvider, DeletedBoxListedEntry> CloudCopyDeleted { get; init; }
    public Func<List<string>, CancellationToken, Task<RcloneRunResult>> DeleteRunner { get; init; }
    /// <summary>
    /// Nullable, so it can be left unset, which is distinct from both true and false.
    /// </summary>
    public bool? RunsHereOverride { get; init; }
    /// <summary>
    /// Defaults to five minutes when the caller sets nothing.
    /// </summary>
    public TimeSpan Interval { get; init; } = TimeSpan.FromMinutes(5);
    /// <summary>
    /// These three waits default to constants from CloudRefusals instead of literal values.
    /// </summary>
    public TimeSpan RefusalRetry { get; init; } = CloudRefusals.RetryAfter;
    public TimeSpan WaitingGrace { get; init; } = CloudRefusals.WaitingGrace;
    public TimeSpan StillSyncingGrace { get; init; } = CloudRefusals.StillSyncingGrace;
    public TimeSpan CheckEvery { get; init; } = TimeSpan.FromSeconds(30);
    public TimeSpan HandoverCheckEvery { get; init; } = TimeSpan.FromMinutes(1);
    /// <summary>
    /// This is a count of checks, not a time span, and it defaults to 2.
    /// </summary>
    public int RemoveAfterChecks { get; init; } = 2;
    public TimeSpan FetchIssueEvery { get; init; } = TimeSpan.FromMinutes(5);
}

/// <summary>
/// A positional record, so two jobs with the same values compare equal and copies are made with the
/// with expression.
/// </summary>
public sealed record CloudFolderJob(
    FloSyncFolder Folder,
    string LocalFolder,
    bool Allowed,
    string Workdir,
    string VersionsRoot,
    string CloudRoot,
    string CloudFolderName,
    IReadOnlyList<string> PendingConflicts,
    bool ForceResync);
