using System;
using System.Collections.Generic;
using Supabase.Postgrest.Attributes;
using Supabase.Postgrest.Models;

namespace Syderio.Modules.Diary.Models;

/// <summary>
/// A voice note on an entry or a meeting recording on a target; the audio itself lives in storage.
/// </summary>
[Table("diary_audio_notes")]
public sealed class DiaryAudioNote : BaseModel
{
    [PrimaryKey("id", false)]
    public Guid Id { get; set; }

    [Column("kind")]
    public string Kind { get; set; } = "voice_note";

    [Column("subject")]
    public string? Subject { get; set; }

    [Column("recorded_at")]
    public DateTime RecordedAt { get; set; }

    [Column("duration_seconds")]
    public double? DurationSeconds { get; set; }

    [Column("source_mime_type")]
    public string MimeType { get; set; } = "";

    [Column("source_byte_size")]
    public long? SizeBytes { get; set; }

    /// <summary>
    /// Object path inside the diary-audio bucket.
    /// </summary>
    [Column("source_storage_path")]
    public string? StoragePath { get; set; }
}
