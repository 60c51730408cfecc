namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// FloSync's fixed values and actions for Resilio Sync shares.
/// </summary>
public static class MyCopyResilio
{
    /// <summary>The folder Resilio Sync keeps in a shared folder.</summary>
    public static string MarkerFolder => ".sync";

    /// <summary>The line that marks a share FloSync took over.</summary>
    public static string IgnoreMarker => "# FloSync took over this share.";

    /// <summary>True when the folder is a Resilio Sync share.</summary>
    public static bool IsShare(string folder) => ResilioLetGo.IsResilioShare(folder);

    /// <summary>
    /// True when the share has already been let go.
    /// </summary>
    public static bool HasLetGo(string folder) => ResilioLetGo.StateOf(folder) == LetGoState.LetGo;

    /// <summary>
    /// Lets go of the share and reports how it went.
    /// </summary>
    public static MyCopyStopResult Stop(string folder)
    {
        // The false passed here is a fixed option of the let-go call; the result is passed on as
        // is.
        var result = ResilioLetGo.LetGo(folder, false);
        return new MyCopyStopResult(result.Ok, result.Message);
    }

    /// <summary>What can be left at the remote end as a link the drive cannot follow.</summary>
    public static bool IsStubName(string name)
        => name.EndsWith(".rsls", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith(".rsl", StringComparison.OrdinalIgnoreCase);
}
