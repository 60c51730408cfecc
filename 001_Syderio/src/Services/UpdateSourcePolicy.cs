using System;
using System.Collections.Generic;

namespace Syderio.Services;

/// <summary>
/// Where this computer takes its updates from, and what it falls back to. The saved setting
/// <c>Updates.Source</c> says "online" or "internal"; anything else means automatic: a company
/// computer with the shared Q: drive takes the installer from the company update folder, and a
/// farm-only computer or a company that joins through the cloud takes it from the website.
/// </summary>
public static class UpdateSourcePolicy
{
    public const string OnlineSetting = "online";
    public const string InternalSetting = "internal";

    /// <summary>The source this computer uses now. A farm-only computer has no company folder, so it is always online.</summary>
    public static UpdateSource Decide(bool farmOnly, bool cloudCompany, string? setting)
    {
        if (farmOnly) return UpdateSource.Website;
        string chosen = (setting ?? "").Trim();
        if (chosen.Equals(OnlineSetting, StringComparison.OrdinalIgnoreCase)) return UpdateSource.Website;
        if (chosen.Equals(InternalSetting, StringComparison.OrdinalIgnoreCase)) return UpdateSource.Folder;
        return cloudCompany ? UpdateSource.Website : UpdateSource.Folder;
    }

    /// <summary>
    /// What the chosen source falls back to when the website cannot be read: the release bucket
    /// where there is no company folder, otherwise the company folder.
    /// </summary>
    public static UpdateSource FallbackFor(bool farmOnly, bool cloudCompany) =>
        farmOnly || cloudCompany ? UpdateSource.Bucket : UpdateSource.Folder;

    /// <summary>The online sources to ask, in order: the chosen one, then the fallback when that is online too.</summary>
    public static IReadOnlyList<UpdateSource> OnlineSources(UpdateSource chosen, UpdateSource fallback)
    {
        var sources = new List<UpdateSource>();
        if (chosen != UpdateSource.Folder) sources.Add(chosen);
        if (fallback != UpdateSource.Folder && fallback != chosen) sources.Add(fallback);
        return sources;
    }

    /// <summary>
    /// Whether the installer in the company update folder is used. Always when the folder is the
    /// chosen source; never when it is neither chosen nor the fallback. Otherwise the folder serves
    /// when the online source offers nothing, and takes over from an online offer only with a
    /// strictly newer version. Called with no versions at all, it answers whether the folder may
    /// be looked in.
    /// </summary>
    public static bool UseFolderInstaller(UpdateSource chosen, UpdateSource fallback, string? onlineVersion, string? folderVersion)
    {
        if (chosen == UpdateSource.Folder) return true;
        if (fallback != UpdateSource.Folder) return false;
        if (onlineVersion == null) return true;
        if (folderVersion == null) return false;
        if (!UpdateVersionPolicy.TryParseNormalizedVersion(onlineVersion, out var online)) return true;
        return UpdateVersionPolicy.TryParseNormalizedVersion(folderVersion, out var folder) && folder > online;
    }

    /// <summary>The source as the log names it.</summary>
    public static string Describe(UpdateSource source) => source switch
    {
        UpdateSource.Folder => "the company update folder",
        UpdateSource.Bucket => "the release bucket",
        _ => "the website",
    };
}
