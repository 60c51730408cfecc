using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Syderio.Modules.Chat.Models;

/// <summary>One message row. <see cref="FromFlo"/> = it arrived via the Flo Sync appliance.</summary>
public sealed class ChatMessage
{
    [JsonPropertyName("id")]          public Guid Id { get; set; }
    [JsonPropertyName("tenant_id")]   public Guid TenantId { get; set; }
    [JsonPropertyName("thread_id")]   public Guid ThreadId { get; set; }
    [JsonPropertyName("author_id")]   public Guid AuthorId { get; set; }
    [JsonPropertyName("body")]        public string? Body { get; set; }
    /// <summary>
    /// Set by the sending client, so a sender can match its own row once the server echoes the
    /// message back.
    /// </summary>
    [JsonPropertyName("client_msg_id")] public string? ClientMsgId { get; set; }
    /// <summary>
    /// When true, this row came in through Flo Sync rather than from the app itself.
    /// </summary>
    [JsonPropertyName("from_flo")]    public bool FromFlo { get; set; }
    [JsonPropertyName("reply_to_id")] public Guid? ReplyToId { get; set; }
    /// <summary>Message kind, "text" by default.</summary>
    [JsonPropertyName("kind")]        public string Kind { get; set; } = "text";
    /// <summary>Who the sender explicitly @-notified (their GUIDs).</summary>
    [JsonPropertyName("notify_to")]   public List<Guid> NotifyTo { get; set; } = new();
    [JsonPropertyName("created_at")]  public DateTimeOffset? CreatedAt { get; set; }
}

/// <summary>One attachment row (voice, file or image).</summary>
public sealed class ChatAttachment
{
    [JsonPropertyName("id")]               public Guid Id { get; set; }
    [JsonPropertyName("tenant_id")]        public Guid TenantId { get; set; }
    [JsonPropertyName("thread_id")]        public Guid ThreadId { get; set; }
    /// <summary>
    /// Null when the attachment row is not tied to any message.
    /// </summary>
    [JsonPropertyName("message_id")]       public Guid? MessageId { get; set; }
    /// <summary>Storage path of the attachment.</summary>
    [JsonPropertyName("storage_path")]     public string StoragePath { get; set; } = "";
    /// <summary>MIME type of the attachment.</summary>
    [JsonPropertyName("mime_type")]        public string? MimeType { get; set; }
    /// <summary>
    /// Size in bytes; null when the row does not carry a size.
    /// </summary>
    [JsonPropertyName("bytes")]            public long? Bytes { get; set; }
    /// <summary>Attachment kind, "file" by default.</summary>
    [JsonPropertyName("kind")]             public string Kind { get; set; } = "file";
    /// <summary>
    /// Decimal keeps fractional seconds of a voice clip; null for kinds without a duration.
    /// </summary>
    [JsonPropertyName("duration_seconds")] public decimal? DurationSeconds { get; set; }
    [JsonPropertyName("transcript")]       public string? Transcript { get; set; }
    /// <summary>
    /// Names whatever produced Transcript; both stay null until a transcript exists.
    /// </summary>
    [JsonPropertyName("transcript_provider")] public string? TranscriptProvider { get; set; }
    [JsonPropertyName("project_id")]       public Guid? ProjectId { get; set; }
    /// <summary>
    /// Null until the file has been mirrored; OneDrivePath then holds where the copy went.
    /// </summary>
    [JsonPropertyName("mirrored_at")]      public DateTimeOffset? MirroredAt { get; set; }
    [JsonPropertyName("onedrive_path")]    public string? OneDrivePath { get; set; }
    [JsonPropertyName("created_by")]       public Guid CreatedBy { get; set; }
    [JsonPropertyName("created_at")]       public DateTimeOffset? CreatedAt { get; set; }

    /// <summary>True for image attachments — kind 'image' or an image/* MIME type.</summary>
    [JsonIgnore] public bool IsImage =>
        string.Equals(Kind, "image", StringComparison.OrdinalIgnoreCase)
        || (MimeType?.StartsWith("image/", StringComparison.OrdinalIgnoreCase) ?? false);

    /// <summary>The original file name: the last path segment, after its first '_' when one is followed by text.</summary>
    [JsonIgnore] public string FileName
    {
        get
        {
            // A null StoragePath becomes "" and a path with no '/' is its own leaf, so FileName is
            // never null.
            var leaf = (StoragePath ?? "").Split('/').LastOrDefault() ?? "";
            var i = leaf.IndexOf('_');
            // No '_' or a trailing '_' keeps the whole leaf; otherwise everything after the first
            // '_' is kept, so "abc_my_notes.pdf" gives "my_notes.pdf" and "abc_" stays "abc_".
            return i < 0 || i >= leaf.Length - 1 ? leaf : leaf[(i + 1)..];
        }
    }
}

/// <summary>One per-message pin in a thread.</summary>
public sealed class ChatPin
{
    [JsonPropertyName("id")]         public Guid Id { get; set; }
    [JsonPropertyName("tenant_id")]  public Guid TenantId { get; set; }
    [JsonPropertyName("thread_id")]  public Guid ThreadId { get; set; }
    [JsonPropertyName("message_id")] public Guid MessageId { get; set; }
    [JsonPropertyName("pinned_by")]  public Guid PinnedBy { get; set; }
    [JsonPropertyName("created_at")] public DateTimeOffset? CreatedAt { get; set; }
}

/// <summary>One @-mention row: `kind` defaults to 'mention' and `state` to 'unread'.</summary>
public sealed class ChatMention
{
    [JsonPropertyName("id")]                public Guid Id { get; set; }
    [JsonPropertyName("tenant_id")]         public Guid TenantId { get; set; }
    [JsonPropertyName("message_id")]        public Guid MessageId { get; set; }
    [JsonPropertyName("thread_id")]         public Guid ThreadId { get; set; }
    [JsonPropertyName("mentioned_user_id")] public Guid MentionedUserId { get; set; }
    [JsonPropertyName("kind")]              public string Kind { get; set; } = "mention";
    [JsonPropertyName("state")]             public string State { get; set; } = "unread";
    [JsonPropertyName("created_at")]        public DateTimeOffset? CreatedAt { get; set; }
}

/// <summary>Whether a capture completed and how many cards were created.</summary>
public sealed class ChatCaptureCompletion
{
    [JsonPropertyName("completed")]     public bool Completed { get; set; }
    /// <summary>
    /// Only meaningful when Completed is true; zero otherwise.
    /// </summary>
    [JsonPropertyName("cards_created")] public int CardsCreated { get; set; }
}

/// <summary>Whether a claimed capture was released.</summary>
public sealed class ChatCaptureReleaseResult
{
    [JsonPropertyName("released")] public bool Released { get; set; }
}

/// <summary>One member `user_id` of a project.</summary>
public sealed class ProjectMemberRow
{
    [JsonPropertyName("user_id")] public Guid UserId { get; set; }
}

/// <summary>Unread count for one rail thread.</summary>
public sealed class RailUnread
{
    [JsonPropertyName("thread_id")]     public Guid ThreadId { get; set; }
    /// <summary>
    /// Nullable, so rows without a thread kind still deserialize.
    /// </summary>
    [JsonPropertyName("kind")]          public string? Kind { get; set; }
    /// <summary>
    /// Filled for one-to-one threads; ProjectId for project threads. Either can be null.
    /// </summary>
    [JsonPropertyName("other_user_id")] public Guid? OtherUserId { get; set; }
    [JsonPropertyName("project_id")]    public Guid? ProjectId { get; set; }
    /// <summary>
    /// Count of unread messages in this thread for the current user.
    /// </summary>
    [JsonPropertyName("unread")]        public int Unread { get; set; }
}

/// <summary>One thread: a person (1:1 or the caller's own Flo thread), a group or a project chat.</summary>
public sealed class ChatThread
{
    [JsonPropertyName("id")]              public Guid Id { get; set; }
    [JsonPropertyName("tenant_id")]       public Guid TenantId { get; set; }
    /// <summary>"person", "group" or "project".</summary>
    [JsonPropertyName("kind")]            public string Kind { get; set; } = "person";
    [JsonPropertyName("title")]           public string? Title { get; set; }
    /// <summary>Set on project chats only.</summary>
    [JsonPropertyName("project_id")]      public Guid? ProjectId { get; set; }
    [JsonPropertyName("created_by")]      public Guid CreatedBy { get; set; }
    [JsonPropertyName("is_archived")]     public bool IsArchived { get; set; }
    /// <summary>Null until the first message; the thread lists sort these last.</summary>
    [JsonPropertyName("last_message_at")] public DateTimeOffset? LastMessageAt { get; set; }
    [JsonPropertyName("created_at")]      public DateTimeOffset? CreatedAt { get; set; }
}

/// <summary>One member row of a thread: "owner" for whoever made it, "member" for the rest.</summary>
public sealed class ChatMember
{
    [JsonPropertyName("tenant_id")]    public Guid TenantId { get; set; }
    [JsonPropertyName("thread_id")]    public Guid ThreadId { get; set; }
    [JsonPropertyName("user_id")]      public Guid UserId { get; set; }
    [JsonPropertyName("role")]         public string Role { get; set; } = "member";
    /// <summary>The member's read watermark; null until they first open the thread.</summary>
    [JsonPropertyName("last_read_at")] public DateTimeOffset? LastReadAt { get; set; }
}

/// <summary>An active staff member with a login, as chat lists them.</summary>
public sealed class ChatPerson
{
    [JsonPropertyName("profile_id")] public Guid ProfileId { get; set; }
    [JsonPropertyName("name")]       public string Name { get; set; } = "";
    /// <summary>Shown on admin-only surfaces, never on DM pickers.</summary>
    [JsonPropertyName("email")]      public string? Email { get; set; }
}

/// <summary>A project a chat can be opened for.</summary>
public sealed class ChatProject
{
    [JsonPropertyName("id")]   public Guid Id { get; set; }
    [JsonPropertyName("name")] public string Name { get; set; } = "";
}

/// <summary>One person's emoji on one message.</summary>
public sealed class ChatReaction
{
    [JsonPropertyName("id")]         public Guid Id { get; set; }
    [JsonPropertyName("tenant_id")]  public Guid TenantId { get; set; }
    [JsonPropertyName("thread_id")]  public Guid ThreadId { get; set; }
    [JsonPropertyName("message_id")] public Guid MessageId { get; set; }
    [JsonPropertyName("user_id")]    public Guid UserId { get; set; }
    [JsonPropertyName("emoji")]      public string Emoji { get; set; } = "";
    [JsonPropertyName("created_at")] public DateTimeOffset? CreatedAt { get; set; }
}

/// <summary>A card captured from a thread's messages, filed against the thread's project.</summary>
public sealed class ChatCaptureCard
{
    [JsonPropertyName("id")]               public Guid Id { get; set; }
    [JsonPropertyName("tenant_id")]        public Guid TenantId { get; set; }
    [JsonPropertyName("source_thread_id")] public Guid SourceThreadId { get; set; }
    /// <summary>Denormalized from the thread so project reads stay a single-key filter.</summary>
    [JsonPropertyName("project_id")]       public Guid? ProjectId { get; set; }
    [JsonPropertyName("title")]            public string? Title { get; set; }
    [JsonPropertyName("body")]             public string? Body { get; set; }
    [JsonPropertyName("created_at")]       public DateTimeOffset? CreatedAt { get; set; }
}

/// <summary>A claimed capture batch: the token that completes or releases it.</summary>
public sealed class ChatCaptureClaim
{
    [JsonPropertyName("capture_token")] public Guid CaptureToken { get; set; }
    [JsonPropertyName("thread_id")]     public Guid ThreadId { get; set; }
}

/// <summary>One card a capture run hands back to be created.</summary>
public sealed class ChatCaptureCardInput
{
    [JsonPropertyName("title")] public string? Title { get; set; }
    [JsonPropertyName("body")]  public string? Body { get; set; }
}
