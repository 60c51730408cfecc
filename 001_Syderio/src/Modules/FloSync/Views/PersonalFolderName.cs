namespace Syderio.Modules.FloSync.Views;

/// <summary>
/// The name a personal storage link suggests for a folder of this PC: the folder's own name, or
/// "Drive D" for the root of a disk.
/// </summary>
public static class PersonalFolderName
{
    public static string Suggest(string folder)
    {
        var trimmed = (folder ?? "").Trim().TrimEnd('\\', '/');
        var name = trimmed.Substring(trimmed.LastIndexOfAny(new[] { '\\', '/' }) + 1);
        if (name.EndsWith(':')) name = "";
        if (!string.IsNullOrWhiteSpace(name)) return name;
        return trimmed.Length >= 1 && char.IsLetter(trimmed[0]) ? "Drive " + char.ToUpperInvariant(trimmed[0]) : "My folder";
    }
}
