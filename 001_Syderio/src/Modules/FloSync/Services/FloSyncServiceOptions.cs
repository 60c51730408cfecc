
namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Where the REAL FloSync engine's data lives, so the synthesis runs against
/// the LIVE engine (Syncthing folder ids differ from our list GUIDs, so the
/// two cannot be mixed — see SynthesisService). The operator changes each
/// path independently in FloSyncOptions: the executable can live on D: | E: while
/// "home" lives elsewhere. The config is the proof these are the same engine
/// (it holds the login password — never logged).
/// </summary>
public sealed class FloSyncServiceOptions
{
    /// <summary>The engine's tray settings — its executable path is the one
    /// setting common to both apps (the installer writes it for the tray; this
    /// reads the same file). Re-read on every resolve, so changes apply live.</summary>
    public Func<FloSyncTraySettings>? Settings { get; init; }
    /// <summary>
    /// Null unless the wiring sets it; this class supplies no value for it.
    /// </summary>
    public OnDemandHostOptions? OnDemand { get; init; }
    /// <summary>The engine's stored folder list (settings provider, else the
    /// mirrored copy). No default — set only when the real source wires.</summary>
    public Func<FolderListRead>? FolderList { get; init; }
    /// <summary>Where the operator's own mirrored folder list is — medium 2 of
    /// the list source, used only when the engine's settings hide it.
    /// No default — set only when the real source wires.</summary>
    public string? FolderListFile { get; init; }
    /// <summary>The saved last-known-good folder list — medium 3 of the list
    /// source, used when both media above are unusable. No default — set only
    /// when the real source wires.</summary>
    public string? LastGoodFile { get; init; }

    /// <summary>Is that engine folder really held by the engine (the same id in
    /// its settings)? No default — set only when real wiring wants it checked.</summary>
    public Func<string, string>? FolderCheck { get; init; }
    /// <summary>
    /// Null unless the wiring sets it; nothing here gives it a default.
    /// </summary>
    public TakeoverOptions? Takeover { get; init; }
    /// <summary>The one-time bring-in of an existing copy (the picked-source
    /// path for a folder that already has files). No default — set only when
    /// the real source wires.</summary>
    public BringInOptions? BringIn { get; init; }
    /// <summary>
    /// Options handed to the My Copy run. They stay null unless the wiring sets them.
    /// </summary>
    public MyCopyServiceOptions? MyCopy { get; init; }
    /// <summary>The stuck-file watchdog's normal-run options. The state-file
    /// path is deliberately NOT settable. Nothing uses a default — set only
    /// when the real source wires.</summary>
    public PersonalStorageOptions? Personal { get; init; }

    /// <summary>The OAuth client that refreshes a cloud file manager's access
    /// token (provider → client) during the config repair. No default — set
    /// only when the real source wires.</summary>
    public Func<CloudProvider, CloudOAuthClient>? OAuthClient { get; init; }

    /// <summary>Turn OFF to REFUSE in-place conversion (for the case where
    /// taking a folder over must NOT alter placeholders). Most group-2 folders
    /// ARE cloud placeholder folders, so enabled is the default; when it is off
    /// the placeholder-folder folders fall back to the stop-and-ask behaviour.</summary>
    public bool DisableInPlace { get; init; }

    /// <summary>Tweaks applied to the in-place-swap settings (e.g. tests put the
    /// undo file in a temp directory instead of next to the home folder).</summary>
    public Func<InPlaceHostOptions, InPlaceHostOptions>? InPlaceTweak { get; init; }

    /// <summary>
    /// Null unless the wiring sets it. The keep-all setting's file path has no default here.
    /// </summary>
    public string? KeepAllFile { get; init; }
    /// <summary>
    /// Null unless the wiring sets it; this class supplies no value for it.
    /// </summary>
    public AccessApplierOptions? Access { get; init; }

    /// <summary>The stores whose error policy decides what a failed save
    /// does: the access grant and folder list are safety-critical; the rest
    /// are rebuilt or refetched. No default — set only when wired.</summary>
    public IFolderListStore? FolderStore { get; init; }
    /// <summary>
    /// Like the other stores, null unless wired. The summary above puts the access grant among the
    /// safety-critical saves.
    /// </summary>
    public IAccessStore? AccessStore { get; init; }
    public INameStore? NameStore { get; init; }
    public IPhoneStore? PhoneStore { get; init; }
    /// <summary>The operator-facing copy of the folder list, kept identical
    /// to what the endpoint serves; a failed copy is an issue, never a blocker.
    /// No default — set only when wired.</summary>
    public IFloSyncCloudListMirror? ListMirror { get; init; }
    /// <summary>Suspends CLOUD folders (by MACHINE id) for a disconnect, and
    /// why the suspension pass could not run. No default — set only when wired.</summary>
    public ICloudDeviceSource? CloudDevices { get; init; }

    /// <summary>Does this PC have Syderio Cloud connected? Company folders
    /// are skipped when it does not — no cloud source still runs the pass. No default.</summary>
    public bool CloudCompany { get; init; }
    /// <summary>Is THIS machine this account's company machine? Only it may
    /// run the owner-only company work. No default.</summary>
    public Func<bool>? CompanyOwner { get; init; }

    /// <summary>The cloud drive's root — the G: letter, or a UNC root for a
    /// network drive. Drive probes are root-anchored so the letter decides
    /// which drive is checked, not the current directory. No default.</summary>
    public string? DriveRoot { get; init; }

    /// <summary>The qBittorrent backing file — the story image attaches by
    /// reusing a backing file qBittorrent already holds (dedup), because it is
    /// the one writer held open in the CLOUD. No default.</summary>
    public Func<string>? QBackingPath { get; init; }

    /// <summary>The whole-drive encryption report (BitLocker / VeraCrypt /
    /// idle / other). No default.</summary>
    public DriveEncryptionReport? DriveEncryption { get; init; }
    /// <summary>How busy the machine is, measured. No default.</summary>
    public MachineLoadReport? Load { get; init; }
    /// <summary>Free space on a folder's drive. No default.</summary>
    public Func<string, DriveFree>? DiskSpace { get; init; }

    /// <summary>Operator-visible report problems that outlived their run —
    /// from the report writer's own record file and the reconciler's durable
    /// problems file. No default.</summary>
    public Func<IReadOnlyList<ReportedProblem>>? ReportedProblems { get; init; }

    /// <summary>Own the reconciler's pass-skipping cap — the one deliberate
    /// place this layer changes the module's bounded default. Null leaves it
    /// untouched.</summary>
    public TimeSpan? ReconcileLimit { get; init; }

    /// <summary>Tweaks applied to the cloud-fetch settings (tests point it at
    /// a local server).</summary>
    public Func<CloudFetchOptions, CloudFetchOptions>? CloudFetchTweak { get; init; }

    /// <summary>The running engine's version text, if the real source knows —
    /// the report's machine block names it. No default.</summary>
    public string? AppVersion { get; init; }
    /// <summary>The running engine's kind ("service" or "tray"). No default.</summary>
    public string? AppKind { get; init; }

    /// <summary>Next to the version file (`FloSync/` under ProgramData, which the
    /// installer writes) — where the engine's "is Syderio Office installed"
    /// answer lives (the desktop-tour version bump).</summary>
    public string? InstallerFolder { get; init; }

    /// <summary>The HISTORY folder's root (`&lt;drive&gt;/HISTORY` — owner-provided); a
    /// newer revision of a file drives a folder's project back (the desktop-tour
    /// win). One location the engine reads.</summary>
    public string? HistoryFolder { get; init; }

    /// <summary>Where this machine's DELETED backup is flushed and its state kept.</summary>
    public DeletedBoxOptions? DeletedBox { get; init; }

    /// <summary>Whether this machine's SYSTEM FOLDER machinery may run at all —
    /// the operator's setting. When this is false, or the shell's dependency
    /// (the installer version file, PWA-Host in the bundle) is unavailable, the
    /// System folder machinery is skipped with a state and a note rather than
    /// attempted (statement 397: a system fault is never a user problem).
    /// Existing passes stay untouched.</summary>
    public bool SystemFolderEnabled { get; init; }

    /// <summary>The operator's switch for the Syncthing engine (Settings). The
    /// tray writes the file on the pause/resume side; the service only reads it.
    /// Null reads as enabled, so an unconfigured run is unchanged.</summary>
    public string? PauseFile { get; init; }
}
