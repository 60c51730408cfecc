using System;

namespace Syderio.Modules.AiAssistant.Services
{
    /// <summary>
    /// One file the user has attached to the Flo conversation, plus (once we've extracted it) the text
    /// we pulled out for Flo to reason about.
    /// </summary>
    public sealed class AttachmentInfo
    {
        public string SourcePath { get; init; } = "";
        public string OriginalFilename { get; init; } = "";
        /// <summary>True if this came from a drag-in (transient, not linked to a folder).</summary>
        public bool IsTempFile { get; init; }
        /// <summary>Plain text Flo can read. Null until it has been extracted.</summary>
        public string? Transcript { get; init; }
        /// <summary>
        /// Stamped in UTC when the object is built, unless a caller sets it.
        /// </summary>
        public DateTime PostedAt { get; init; } = DateTime.UtcNow;
    }
}
