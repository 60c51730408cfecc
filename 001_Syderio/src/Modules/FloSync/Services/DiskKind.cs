namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// How a file is held on disk.
/// </summary>
public enum DiskKind { Normal, Stub, Hydrated, Partial, Other }
