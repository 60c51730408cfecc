using System;
using System.Collections.Generic;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace Syderio.Modules.Diary.Models;

/// <summary>
/// A photo on a diary entry: a thumbnail and the full-size picture in storage, and its filed copy on disk.
/// </summary>
[Table("diary_photos")]
public sealed class DiaryPhoto : BaseModel
{
    [PrimaryKey("id", false)]
    public Guid Id { get; set; }

    [Column("caption")]
    public string? Caption { get; set; }

    [Column("captured_at")]
    public DateTime? CapturedAt { get; set; }

    [Column("thumbnail_path")]
    public string? ThumbnailPath { get; set; }

    [Column("full_res_path")]
    public string? FullResPath { get; set; }

    [Column("full_res_bytes")]
    public long? FullResBytes { get; set; }

    [Column("gps_lat")]
    public double? GpsLat { get; set; }

    [Column("gps_lon")]
    public double? GpsLon { get; set; }

    /// <summary>
    /// File name of the mirrored copy in the target's save path.
    /// </summary>
    [Column("onedrive_filename")]
    public string? OneDriveFilename { get; set; }
}
