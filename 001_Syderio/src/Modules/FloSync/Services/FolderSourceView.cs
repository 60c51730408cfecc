/*
 * A flat, immutable record of a folder's source for display, with status text, a problem flag and
 * optional sync details.
 */
using System;
using Syderio.Modules.FloSync;

namespace Syderio.Modules.FloSync.Services;

public sealed record FolderSourceView(string FolderId, FolderSourceKind Kind, string Text, bool Problem, CloudProvider? Provider = null, DateTime? LastSyncUtc = null, bool Syncing = false, string? Reason = null);
