/*
 * Immutable snapshot of a deleted-box listing: status, keep days, folder entries, problems, result
 * lines, unrecorded strings and the last update time, plus two shared fallback instances.
 */
namespace Syderio.Modules.FloSync.Services;

public sealed record DeletedBoxListing(
    DeletedBoxListingStatus Status,
    int KeepDays,
    IReadOnlyList<DeletedBoxListedEntry> Folders,
    IReadOnlyList<DeletedBoxProblem> Problems,
    IReadOnlyList<DeletedBoxResultLine> Results,
    IReadOnlyList<string> Unrecorded,
    DateTime? UpdatedUtc)
{
    /// <summary>
    /// Fallback with 90 keep days, empty lists and a null update time, built once and shared.
    /// </summary>
    public static DeletedBoxListing Missing { get; } = new(
        DeletedBoxListingStatus.Missing,
        90,
        Array.Empty<DeletedBoxListedEntry>(),
        Array.Empty<DeletedBoxProblem>(),
        Array.Empty<DeletedBoxResultLine>(),
        Array.Empty<string>(),
        null);

    /// <summary>
    /// Copies Missing with a with expression and changes only Status, so keep days stay 90 and
    /// every list stays empty.
    /// </summary>
    public static DeletedBoxListing Unreadable { get; } = Missing with
    {
        Status = DeletedBoxListingStatus.Unreadable
    };
}
