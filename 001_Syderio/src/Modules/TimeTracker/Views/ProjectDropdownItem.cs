using Syderio.Models;

namespace Syderio.Modules.TimeTracker.Views;

/// <summary>
/// Represents an item in the project dropdown: either a project, a company/group header,
/// a separator, or the "Old Projects..." link.
/// </summary>
public class ProjectDropdownItem
{
    public ProjectInfo? Project { get; set; }
    public bool IsSeparator { get; set; }
    public bool IsOldProjectsLink { get; set; }
    public bool IsCompanyHeader { get; set; }
    public bool IsGroupHeader { get; set; }
    public string GroupHeaderText { get; set; } = "";
    /// <summary>
    /// Header and separator rows get their text from here, so a header with an empty
    /// GroupHeaderText shows as a blank row.
    /// </summary>
    public string DisplayName => IsOldProjectsLink ? "Old Projects..."
                               : IsCompanyHeader || IsGroupHeader ? GroupHeaderText
                               : IsSeparator ? "─────────────────────"
                               : Project?.Name ?? "";
    /// <summary>
    /// Headers and separators are not selectable; the Old Projects link stays enabled so it can be
    /// chosen like a project.
    /// </summary>
    public bool IsEnabled => !IsSeparator && !IsGroupHeader && !IsCompanyHeader;
    /// <summary>
    /// Project is checked first, so a link or header row that happens to carry a Project is still
    /// not treated as one.
    /// </summary>
    public bool IsProject => Project != null && !IsSeparator && !IsGroupHeader && !IsCompanyHeader && !IsOldProjectsLink;
    public override string ToString() => DisplayName;
}
