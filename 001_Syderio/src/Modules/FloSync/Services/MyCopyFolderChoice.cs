/*
 * Carries one folder's id, name and path as a single immutable value.
 */
namespace Syderio.Modules.FloSync.Services;

public sealed record MyCopyFolderChoice(string FolderId, string Name, string Path);
