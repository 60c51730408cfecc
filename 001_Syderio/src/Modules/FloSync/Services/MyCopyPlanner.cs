using System.Diagnostics.CodeAnalysis;

namespace Syderio.Modules.FloSync.Services;

/// <summary>A file in your copy, read without holding it open.</summary>
public sealed record MyCopyOldEntry(string Rel,
                                    bool IsDirectory,
                                    long Size,
                                    System.DateTime ModifiedUtc,
                                    bool OnlineOnly = false);

/// <summary>A file already in the shared folder. <c>Held</c> is the one the server could not read while it was there and is left gone.</summary>
public sealed record MyCopyServerEntry(string Rel,
                                       bool IsDirectory,
                                       long Size,
                                       System.DateTime ModifiedUtc,
                                       bool Held = false);
