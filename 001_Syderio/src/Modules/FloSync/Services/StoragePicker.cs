namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// One kind of storage that can be offered, with whether it works yet and which provider it maps to.
/// </summary>
public sealed record StorageOption(StorageKind Kind, string Name, bool Available, CloudProvider? Provider)
{
    /// <summary>Shown on a greyed-out option.</summary>
    public string Note => Available ? "" : StoragePicker.NotAvailableText;
}

/// <summary>
/// What to do when someone picks an option: the step, what to say, and which provider it is for.
/// </summary>
public sealed record StorageDecision(StorageStep Step, string Message, CloudProvider? Provider)
{
    /// <summary>
    /// Only these three steps begin a connection; every other step just shows its message.
    /// </summary>
    public bool Starts => Step is StorageStep.LinkPersonal or StorageStep.ConnectCompanyCloud
        or StorageStep.ConnectCompanyNas;
}

/// <summary>
/// The list of storage options and the choice of what a pick leads to, given the scope and
/// whether the person asking is the owner.
/// </summary>
public static class StoragePicker
{
    public const string NotAvailableText = "not available yet";
    public const string OwnerOnlyMessage = "Only the owner or an admin can add company-wide storage.";
    public const string PersonalNasMessage = "Personal network storage is coming next.";

    /// <summary>
    /// Throws if the kind has no entry in Options.
    /// </summary>
    public static StorageOption Get(StorageKind kind) => Options.First(o => o.Kind == kind);

    /// <summary>
    /// Builds a new list on every read.
    /// </summary>
    public static IReadOnlyList<StorageOption> Available => Options.Where(o => o.Available).ToList();
    public static IReadOnlyList<StorageOption> NotReady => Options.Where(o => !o.Available).ToList();

    public static StorageDecision Decide(StorageOption option, StorageScope scope, bool isOwner)
    {
        // Checked first, so an unavailable option never reaches the owner check, whatever the
        // scope.
        if (!option.Available || option.Provider is null)
            return new StorageDecision(StorageStep.NotAvailable,
                $"{option.Name} is not available yet.", null);

        // Company-wide needs the owner before the provider matters; a non-owner is refused even
        // for network storage.
        if (scope == StorageScope.Company)
        {
            if (!isOwner)
                return new StorageDecision(StorageStep.NotOwner, OwnerOnlyMessage, option.Provider);

            return option.Provider == CloudProvider.Nas
                ? new StorageDecision(StorageStep.ConnectCompanyNas, "", CloudProvider.Nas)
                : new StorageDecision(StorageStep.ConnectCompanyCloud, "", option.Provider);
        }

        // Personal network storage is held back, while personal cloud storage links straight away.
        return option.Provider == CloudProvider.Nas
            ? new StorageDecision(StorageStep.ComingNext, PersonalNasMessage, CloudProvider.Nas)
            : new StorageDecision(StorageStep.LinkPersonal, "", option.Provider);
    }

    public static IReadOnlyList<StorageOption> Options { get; } =
    [
        new StorageOption(StorageKind.GoogleDrive, "Google Drive", true, CloudProvider.GoogleDrive),
        new StorageOption(StorageKind.OneDrive, "OneDrive", true, CloudProvider.OneDrive),
        new StorageOption(StorageKind.NetworkStorage, "Network storage (Synology, NAS)", true, CloudProvider.Nas),
        new StorageOption(StorageKind.Dropbox, "Dropbox", false, null),
        new StorageOption(StorageKind.Box, "Box", false, null),
        new StorageOption(StorageKind.PCloud, "pCloud", false, null),
        new StorageOption(StorageKind.Mega, "MEGA", false, null),
        new StorageOption(StorageKind.AmazonS3, "Amazon S3", false, null),
        new StorageOption(StorageKind.BackblazeB2, "Backblaze B2", false, null),
    ];
}
