using System;
using System.Collections.Generic;
using System.Text.Json;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace Syderio.Modules.Diary.Models;

/// <summary>
/// A target's diary settings (one row per target): which sections its entries show, and whether
/// the PM has locked that choice.
/// </summary>
[Table("diary_project_settings")]
public sealed class DiaryProjectSettings : BaseModel
{
    /// <summary>
    /// Every known section group, all on. Used where a target has no sections of its own and the
    /// tenant has no default.
    /// </summary>
    public static readonly Dictionary<string, bool> DefaultSections = new()
    {
        ["programme_activities"] = true,
        ["personnel_on_site"]    = true,
        ["materials_note"]       = true,
        ["no_work_today"]        = true,
        ["hs_traffic_env"]       = true,
        ["major_delay_summary"]  = true,
        ["approvals"]            = true,
        ["milestones"]           = true,
        ["delays"]               = true,
        ["standing_plant"]       = true,
        ["inspections"]          = true,
        ["tests"]                = true,
        ["rfis"]                 = true,
        ["visitors_legacy"]      = true,
    };

    [PrimaryKey("target_id", false)]
    public Guid TargetId { get; set; }

    /// <summary>
    /// JSON map of section key to on/off, as saved by the Setup dialog.
    /// </summary>
    [Column("sections")]
    public string? SectionsJson { get; set; }

    [Column("sections_locked_by_pm")]
    public bool LockedByPm { get; set; }

    /// <summary>
    /// The saved section map. Unreadable or missing JSON gives a copy of the defaults.
    /// </summary>
    public Dictionary<string, bool> ParseSections()
    {
        if (string.IsNullOrWhiteSpace(SectionsJson)) return new Dictionary<string, bool>(DefaultSections);
        try
        {
            return JsonSerializer.Deserialize<Dictionary<string, bool>>(SectionsJson)
                   ?? new Dictionary<string, bool>(DefaultSections);
        }
        catch (JsonException ex)
        {
            Syderio.Helpers.Logger.Warn($"DiaryProjectSettings.ParseSections: unreadable sections for {TargetId}: {ex.Message}");
            return new Dictionary<string, bool>(DefaultSections);
        }
    }
}
