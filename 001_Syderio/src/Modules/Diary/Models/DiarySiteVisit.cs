using System;
using System.Collections.Generic;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace Syderio.Modules.Diary.Models;

/// <summary>
/// One check-in to check-out session of a user at a target, with its odometer readings.
/// </summary>
[Table("diary_site_visits")]
public sealed class DiarySiteVisit : BaseModel
{
    [PrimaryKey("id", false)]
    public Guid Id { get; set; }

    [Column("target_id")]
    public Guid TargetId { get; set; }

    [Column("visit_date")]
    public DateTime VisitDate { get; set; }

    [Column("check_in_at")]
    public DateTime CheckInAt { get; set; }

    [Column("start_km")]
    public double? StartKm { get; set; }

    [Column("end_km")]
    public double? EndKm { get; set; }
}
