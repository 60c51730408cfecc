namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// What came away of a removed folder and what did not, said to the user as one sentence rather than
/// as a technical report.
/// </summary>
/// <param name="Id">The synced folder the message is about.</param>
/// <param name="FolderName">The folder's name as the user put it.</param>
/// <param name="RelativePath">Where the folder sits under the local root.</param>
/// <param name="WhenUtc">When the folder was removed.</param>
/// <param name="Recycled">Files that were both here and on the server and went to the Recycle Bin.</param>
/// <param name="Kept">Files that were here only or could not go to the Recycle Bin, so they now sit in
/// <paramref name="KeptFolder"/>.</param>
/// <param name="KeptFolder">The folder the kept files were put in, on this PC, so the user can go and look.</param>
/// <param name="Everyone">True when the server took the folder away for everyone.</param>
public sealed record RemovalNotice(
    string Id,
    string FolderName,
    string RelativePath,
    DateTime WhenUtc,
    int Recycled,
    int Kept,
    string KeptFolder,
    bool Everyone)
{
    /// <summary>The popup's text, in normal words.</summary>
    public string Text => RemovalText.Of(this);
}
