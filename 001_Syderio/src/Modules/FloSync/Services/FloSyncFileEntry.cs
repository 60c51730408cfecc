/*
 * Immutable record of one file or folder entry: name, size, UTC modification time, and whether its
 * data is off this computer.
 */
using System;

namespace Syderio.Modules.FloSync.Services;

public sealed record FloSyncFileEntry(
    string Name,
    bool IsFolder,
    long Size,
    DateTime ModifiedUtc,
    bool NotOnThisPc);
