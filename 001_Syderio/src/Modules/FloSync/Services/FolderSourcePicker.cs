/*
 * Immutable records that carry the inputs for choosing where a folder is fetched from, and the
 * chosen source with its kind, origin device or provider, and readiness.
 */
using System.Collections.Generic;
using Syderio.Modules.FloSync;

namespace Syderio.Modules.FloSync.Services;

public sealed record FetchStorage(CloudProvider Provider, bool SetUp, bool Allocated, bool SignInHere, string RunnerDeviceId, bool Ticked = false);

public sealed record FolderSourceInputs(FloSyncFolder Folder, string SelfId, bool SelfIsServer, bool SelfKeepsAll, IReadOnlyCollection<string> Getters, IReadOnlyList<FetchComputer> Computers, IReadOnlyList<FetchStorage> Storages);

/// <summary>
/// Omitted optional values mean an online source that does not run here and is not ready; FolderId
/// reads Folder.Id, so it always matches the folder.
/// </summary>
public sealed record FolderSource(FloSyncFolder Folder, FolderSourceKind Kind, CloudProvider? Provider = null, string? FromDeviceId = null, bool FromServer = false, bool FromOnline = true, bool RunsHere = false, bool Ready = false, string? Reason = null)
{
	public string FolderId => Folder.Id;
}
