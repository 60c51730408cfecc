namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// One file found under an emptied folder.</summary>
public sealed record EmptyFolderFileFinding(string Share, string RelativePath, string Evidence, DateTime ModifiedUtc, string? Peer = null);
