namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Rule applied to code folders.
/// </summary>
public enum CodeFolderRule { Rule000, Rule5c }
