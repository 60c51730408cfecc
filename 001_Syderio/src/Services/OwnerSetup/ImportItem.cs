
/*
 * Records for one item to import and its reported outcome.
 */
namespace Syderio.Services.OwnerSetup;

public sealed record ImportItem(string Name, ImportKind Kind, string FolderLink = null);

public sealed record ImportItemResult(string Name, ImportKind Kind, ImportStatus Status,
    string Detail = null);
