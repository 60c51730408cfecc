using System;
using System.Collections.Generic;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace Syderio.Modules.Diary.Models;

/// <summary>
/// A closed logsheet period.
/// </summary>
[Table("diary_logsheet_periods")]
public sealed class DiaryLogsheetPeriod : BaseModel
{
    [PrimaryKey("id", false)]
    public Guid Id { get; set; }
}
