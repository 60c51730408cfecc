using System.Text.Json;

namespace Syderio.Modules.FloSync.Services;

/// <summary>An entry listed in the Deleted Box.</summary>
public sealed record DeletedBoxItem(string FolderId, string Name, string RelativePath,
    string DeletedBy, DateTime? RemovedUtc = null,
    bool PlaceholdersOnly = false, bool Takeover = false);

/// <summary>The outcome of a box operation. <see cref="Refused"/> means it did not go
/// through, and <see cref="Message"/> says why. <see cref="Entry"/> is the filed
/// box, when one was filed.</summary>
public sealed record DeletedBoxResult(bool Done, bool Refused, string Message, DeletedBoxEntry? Entry = null)
{
    /// <summary>
    /// Refused and failed are distinct: Refuse sets Refused so callers can tell a declined request
    /// from one that broke while running.
    /// </summary>
    public static DeletedBoxResult Refuse(string why) => new(false, true, why);
    /// <summary>
    /// A failure leaves Refused false, so the message reports an error rather than a refusal.
    /// </summary>
    public static DeletedBoxResult Fail(string why) => new(false, false, why);
}
