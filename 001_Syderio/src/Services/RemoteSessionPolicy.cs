namespace Syderio.Services;

/// <summary>
/// Rules shared by the Remote Desktop detector and the rows it leads to.
/// </summary>
internal static class RemoteSessionPolicy
{
    /// <summary>
    /// A machine name as the OS gave it, with surrounding blanks and trailing NUL characters
    /// removed; null becomes an empty string.
    /// </summary>
    internal static string NormaliseMachine(string? machine) =>
        (machine ?? "").TrimEnd('\0').Trim();
}
