namespace Syderio.Modules.FloSync.Views;

using System;
using System.Collections.Generic;
using Syderio.Modules.FloSync.Services;

/// Configuration for a new folder-access panel. Everything here is presentation or policy — the
/// business logic (resolver, modifier guards, marker I/O) comes from the interfaces and the kind.
internal sealed record FloSyncAccessOptions(
    string DeviceId,
    string ComputerName,
    bool CanEdit,
    IAccessStore Store,
    IFolderTree Tree,
    string RootLabel = "Q:",
    string ChangedBy = "",
    Func<DateTime>? Now = null,
    string? Note = null,
    Func<IReadOnlyList<string>>? NoEntryRoots = null,
    bool Compact = false,                                  // the small panel on the computer page
    AccessTargetKind Kind = AccessTargetKind.Pc,    // which object is managed
    CloudProvider? Provider = null,                        // when Kind == CloudServer
    bool CanRename = false,                                // show the verify/rename button
    Func<IReadOnlyList<string>, IReadOnlyList<string>, IReadOnlyList<string>>? CopiesCheck = null,
    Func<IReadOnlyList<FloSyncFolder>>? Folders = null,    // cached folder index
    ComputerHealth? Health = null,                         // the computer's latest health
    Func<IReadOnlyList<FloSyncHistoryEntry>>? History = null,
    IReadOnlyList<string>? Scope = null,                  // restricts the choosable roots
    string? ExtraLine = null,                             // second header line
    IReadOnlyList<AccessViewAction>? Actions = null);     // additional action buttons

/// <summary>One action in the panel header (e.g. scan / trigger audit) — an optional extension point.</summary>
internal sealed record AccessViewAction(string Text, string Tag, string Tooltip, bool Danger, Action Run);
