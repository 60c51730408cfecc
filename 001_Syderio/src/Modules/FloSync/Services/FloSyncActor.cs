namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Who made a change: the person signed in to the company (name, login, user id), the Windows
/// user and computer, this computer's device id, and whether it was made on the server.
/// </summary>
public sealed record FloSyncActor(
    string PersonName,
    string Login,
    string UserId,
    string WindowsUser,
    string Machine,
    string DeviceId,
    bool FromServer)
{
    /// <summary>What Windows says about who is here, for when nobody signed in says more.</summary>
    public static FloSyncActor FromWindows(FloSyncSite site, string? deviceId) =>
        new("", "", "", Environment.UserName ?? "", Environment.MachineName ?? "", deviceId ?? "",
            site.Kind == FloSyncSiteKind.Server);
}

/// <summary>One line of the access history: when, what kind of change, who, on which target, and what.</summary>
public sealed record FloSyncHistoryEntry(
    DateTime WhenUtc,
    string Kind,
    FloSyncActor By,
    string Target,
    string TargetName,
    IReadOnlyList<string> Added,
    IReadOnlyList<string> Removed,
    string FolderName,
    string FolderPath,
    string Detail);
