/*
 * Carries a folder id, a name and a list of target ids.
 */
namespace Syderio.Modules.FloSync.Services;

public record WhoSameAsOption(string FolderId, string Name, IReadOnlyList<string> TargetIds);
