/*
 * Wraps the chat tables, RPCs and attachment storage in typed async methods that build PostgREST
 * query strings and send them through a few private HTTP helpers. Each generic helper refreshes
 * the token through SupabaseClient, opens a new authenticated HttpClient for that one call, and
 * throws InvalidOperationException with the status code and response body on any non-success
 * reply. Row inserts stamp tenant_id from TenantContext, and many calls read the signed-in user's
 * id, so a tenant and a Supabase sign-in must exist before those calls. Attachments go to storage
 * first and their metadata row second, and the blob is removed if the row insert fails. Rows
 * uploaded without a message are attached to one later through LinkAttachmentsToMessageAsync.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Syderio.Modules.Chat.Models;
using Syderio.Services;
namespace Syderio.Modules.Chat.Services;
/// <summary>Sole REST provider for Team Chat (the tables live on Supabase and are scoped to the call's tenant). Every JWT call goes through SupabaseClient's authenticated HttpClient; role scoping is enforced by RLS server-side, so this mirrors what the real users can see -- never a bypass.</summary>
public sealed class ChatService
{
    /// <summary>
    /// Source of the current user, token refresh and authenticated HttpClient instances; every
    /// request in this class goes through it.
    /// </summary>
    private readonly SupabaseClient _supabase;
    public ChatService(SupabaseClient supabase) { _supabase = supabase; }
    /// <summary>
    /// Read again on every access rather than cached, so each payload carries whatever tenant is
    /// current when the call runs.
    /// </summary>
    private static Guid Tenant => TenantContext.Require();
    /// <summary>
    /// Parses the signed-in user's id on each read; a missing, empty or non-Guid id throws, so any
    /// method that reads this fails before its request is sent.
    /// </summary>
    private Guid CurrentUserId
    {
        get
        {
            string? id = _supabase.CurrentUser?.Id;
            return string.IsNullOrEmpty(id) || !Guid.TryParse(id, out Guid guid)
                ? throw new InvalidOperationException("Not signed in to Supabase.")
                : guid;
        }
    }

    // ---------- reads ----------
    public Task<List<ChatThread>> ListMyThreadsAsync() =>
        GetListAsync<ChatThread>("/rest/v1/chat_threads?select=*&is_archived=eq.false"
            + "&order=last_message_at.desc.nullslast");

    /// <summary>
    /// Makes two round trips: the caller's membership rows (thread ids only), then the group
    /// threads among those ids that are not archived, most recent activity first.
    /// </summary>
    public async Task<List<ChatThread>> ListMyGroupsAsync()
    {
        Guid me = CurrentUserId;
        var memberships = await GetListAsync<ChatMember>(
            "/rest/v1/chat_members?user_id=eq." + me + "&select=thread_id");
        // Empty ids and duplicates are dropped, e.g. memberships for threads A, A, B produce the
        // filter id=in.(A,B).
        List<Guid> ids = memberships.Select(m => m.ThreadId)
            .Where(id => id != Guid.Empty).Distinct().ToList();
        // With no memberships the second request is skipped, because an empty in() list would not
        // be a usable filter.
        if (ids.Count == 0) return new List<ChatThread>();
        // Guids format as plain hyphenated text, which PostgREST's in.() list takes unquoted.
        string idList = string.Join(",", ids);
        return await GetListAsync<ChatThread>(
            "/rest/v1/chat_threads?id=in.(" + idList + ")&kind=eq.group&is_archived=eq.false"
            + "&select=*&order=last_message_at.desc.nullslast");
    }

    /// <summary>Active staff with a login — membership roster + DM add-people source. Emails are loaded too; render them only on admin-only surfaces, never on DM pickers.</summary>
    public Task<List<ChatPerson>> ListPeopleAsync() =>
        GetListAsync<ChatPerson>("/rest/v1/staff?select=profile_id,name,email"
            + "&profile_id=not.is.null&active=is.true&order=name.asc");

    /// <summary>
    /// Capped at 300 rows ordered by name, so projects after the 300th alphabetically are not
    /// returned.
    /// </summary>
    public Task<List<ChatProject>> ListProjectsAsync() =>
        GetListAsync<ChatProject>("/rest/v1/projects?select=id,name&order=name.asc&limit=300");

    /// <summary>Direct project assignments for one project, as distinct user ids.</summary>
    public async Task<List<Guid>> ListProjectMemberUserIdsAsync(Guid projectId)
    {
        // Reads only the user_id column of the project's membership rows.
        var rows = await GetListAsync<ProjectMemberRow>(
            "/rest/v1/project_memberships?project_id=eq." + projectId + "&select=user_id");
        // Rows whose UserId is Guid.Empty are dropped, and a user assigned more than once appears
        // once.
        return rows.Select(r => r.UserId).Where(id => id != Guid.Empty).Distinct().ToList();
    }

    // ---------- thread creation ----------
    /// <summary>1:1 thread with another staff member: return the existing person thread holding exactly the two of us, else create one.</summary>
    public async Task<ChatThread> GetOrCreatePersonThreadAsync(Guid otherId, string otherName)
    {
        // Matches on the exact member set, so a person thread holding the two of us plus anyone
        // else is not reused.
        Guid me = CurrentUserId;
        ChatThread? existing = await FindPersonThreadAsync(set =>
            set.Count == 2 && set.Contains(me) && set.Contains(otherId));
        // With no match, CreateThreadAsync writes the caller as owner and otherId as member, and
        // the other person's name becomes the title.
        return existing ?? await CreateThreadAsync("person", new[] { otherId }, title: otherName);
    }

    /// <summary>The caller's own Flo thread: a person thread whose only member is the caller, else a new one.</summary>
    public async Task<ChatThread> GetOrCreateFloThreadAsync()
    {
        // The Count == 1 test keeps a 1:1 thread with another person from being picked as the Flo
        // thread.
        Guid me = CurrentUserId;
        ChatThread? existing = await FindPersonThreadAsync(set =>
            set.Count == 1 && set.Contains(me));
        // An empty member list means CreateThreadAsync writes only the caller's owner row.
        return existing ?? await CreateThreadAsync("person", Array.Empty<Guid>(), title: "Flo");
    }

    /// <summary>
    /// Loads every visible person thread, archived ones included, then all their members in one
    /// in() query. It groups user ids per thread and returns the first thread, in response order,
    /// whose set passes the predicate. A thread with no member rows has no dictionary entry and is
    /// skipped.
    /// </summary>
    private async Task<ChatThread?> FindPersonThreadAsync(Func<HashSet<Guid>, bool> memberMatch)
    {
        var threads = await GetListAsync<ChatThread>("/rest/v1/chat_threads?kind=eq.person&select=*");
        // No person threads means no member query and no match.
        if (threads.Count == 0) return null;
        string idList = string.Join(",", threads.Select(t => t.Id));
        var members = await GetListAsync<ChatMember>(
            "/rest/v1/chat_members?thread_id=in.(" + idList + ")&select=thread_id,user_id");
        // Grouping into a HashSet collapses repeated member rows, so Count is the number of
        // distinct users.
        Dictionary<Guid, HashSet<Guid>> membersByThread = members.GroupBy(m => m.ThreadId)
            .ToDictionary(g => g.Key, g => g.Select(x => x.UserId).ToHashSet());
        foreach (ChatThread thread in threads)
        {
            if (membersByThread.TryGetValue(thread.Id, out HashSet<Guid>? set) && memberMatch(set))
                return thread;
        }
        return null;
    }

    /// <summary>
    /// Orders by created_at ascending with a limit, so in a thread longer than limit this returns
    /// the oldest messages; limit is not clamped here. ListRecentMessagesAsync fetches the newest
    /// page instead.
    /// </summary>
    public Task<List<ChatMessage>> ListMessagesAsync(Guid threadId, int limit = 200) =>
        GetListAsync<ChatMessage>($"/rest/v1/chat_messages?thread_id=eq.{threadId}&select=*"
            + "&order=created_at.asc&limit=" + limit);

    /// <summary>
    /// Fetches the newest page newest-first, then reverses it so callers get it oldest-first.
    /// </summary>
    public async Task<List<ChatMessage>> ListRecentMessagesAsync(Guid threadId, int limit = 200) =>
        PutNewestPageInChronologicalOrder(await GetListAsync<ChatMessage>(
            BuildRecentMessagesPath(threadId, limit)));

    internal static string BuildRecentMessagesPath(Guid threadId, int limit)
    {
        // Keeps limit between 1 and 500, e.g. 0 becomes 1, 1000 becomes 500 and 200 stays 200.
        int clamped = Math.Clamp(limit, 1, 500);
        // Ordering by id.desc after created_at breaks ties between messages with the same
        // timestamp, so the page boundary is stable between calls.
        return $"/rest/v1/chat_messages?thread_id=eq.{threadId}&select=*" +
               $"&order=created_at.desc,id.desc&limit={clamped}";
    }

    /// <summary>
    /// Uses LINQ Reverse on the sequence, so [m5, m4, m3] becomes a new list [m3, m4, m5] and the
    /// input list is left in its original order.
    /// </summary>
    internal static List<ChatMessage> PutNewestPageInChronologicalOrder(
        IEnumerable<ChatMessage> newestFirst) =>
        newestFirst.Reverse().ToList();
    /// <summary>
    /// Fetches only id and created_at of the newest message, with the same tie-break as the recent
    /// page; an empty list means no visible messages.
    /// </summary>
    public Task<List<ChatMessage>> PeekLastMessageAsync(Guid threadId) =>
        GetListAsync<ChatMessage>(
            $"/rest/v1/chat_messages?thread_id=eq.{threadId}&select=id,created_at"
            + "&order=created_at.desc,id.desc&limit=1");

    /// <summary>notifyTo is deduplicated and written as notify_to on the new message row.</summary>
    public async Task<ChatMessage> SendMessageAsync(Guid threadId, string body,
        IEnumerable<Guid>? notifyTo = null, string? clientMsgId = null,
        bool fromFlo = false, Guid? replyToId = null)
    {
        // A null notifyTo becomes an empty array, so notify_to is sent as [] rather than left out;
        // e.g. [a, b, a] is sent as [a, b].
        Guid[] notify = (notifyTo ?? Enumerable.Empty<Guid>()).Distinct().ToArray();
        // The shared serializer options drop null properties, so a null clientMsgId or replyToId
        // is left out of the insert body.
        var row = await PostOneAsync<ChatMessage>("/rest/v1/chat_messages", new
        {
            tenant_id = Tenant, thread_id = threadId, author_id = CurrentUserId,
            body, notify_to = notify, client_msg_id = clientMsgId,
            from_flo = fromFlo, reply_to_id = replyToId
        });
        // PostOneAsync returns null when the response holds no rows; that case throws here, so a
        // caller that gets a result always has the inserted row.
        return row ?? throw new InvalidOperationException("chat_messages insert returned no row.");
    }

    public Task<List<ChatReaction>> ListReactionsForThreadAsync(Guid threadId) =>
        GetListAsync<ChatReaction>($"/rest/v1/chat_reactions?thread_id=eq.{threadId}&select=*");

    /// <summary>
    /// Goes through PostAsync, so the inserted reaction row is not read back.
    /// </summary>
    public Task AddReactionAsync(Guid messageId, Guid threadId, string emoji) =>
        PostAsync<ChatReaction>("/rest/v1/chat_reactions", new
        {
            tenant_id = Tenant, thread_id = threadId, message_id = messageId,
            user_id = CurrentUserId, emoji
        });

    /// <summary>
    /// The emoji is URI-escaped because it goes into the query string. Only the caller's reaction
    /// with that emoji on that message is targeted.
    /// </summary>
    public Task RemoveReactionAsync(Guid messageId, string emoji) =>
        DeleteAsync($"/rest/v1/chat_reactions?message_id=eq.{messageId}" +
                    $"&user_id=eq.{CurrentUserId}&emoji=eq.{Uri.EscapeDataString(emoji)}");

    /// <summary>
    /// Pins for the thread, newest first.
    /// </summary>
    public Task<List<ChatPin>> ListPinsForThreadAsync(Guid threadId) =>
        GetListAsync<ChatPin>($"/rest/v1/chat_pins?thread_id=eq.{threadId}&select=*&order=created_at.desc");

    /// <summary>
    /// Records the caller as pinned_by; the new row is not read back.
    /// </summary>
    public Task PinMessageAsync(Guid messageId, Guid threadId) =>
        PostAsync<ChatPin>("/rest/v1/chat_pins", new
        { tenant_id = Tenant, thread_id = threadId, message_id = messageId, pinned_by = CurrentUserId });

    /// <summary>
    /// Filters on message id alone, so any pin row for the message is targeted, whoever created it.
    /// </summary>
    public Task UnpinMessageAsync(Guid messageId) =>
        DeleteAsync($"/rest/v1/chat_pins?message_id=eq.{messageId}");

    /// <summary>Welcome mat's pending inbox — across every thread.</summary>
    public Task<List<ChatMention>> ListMyOpenMentionsAsync() =>
        GetListAsync<ChatMention>($"/rest/v1/chat_mentions?mentioned_user_id=eq.{CurrentUserId}" +
            $"&state=in.(unread,noted)&select=*&order=created_at.desc");

    /// <summary>
    /// Only the caller's mentions in this thread, in any state and oldest first, unlike the
    /// open-mention inbox, which keeps only unread and noted.
    /// </summary>
    public Task<List<ChatMention>> ListMentionsForThreadAsync(Guid threadId) =>
        GetListAsync<ChatMention>($"/rest/v1/chat_mentions?thread_id=eq.{threadId}" +
            $"&mentioned_user_id=eq.{CurrentUserId}&select=*&order=created_at.asc");

    /// <summary>
    /// kind defaults to "mention"; the inserted row is not read back.
    /// </summary>
    public Task AddMentionAsync(Guid messageId, Guid threadId, Guid mentionedUserId, string kind = "mention") =>
        PostAsync<ChatMention>("/rest/v1/chat_mentions", new
        { tenant_id = Tenant, message_id = messageId, thread_id = threadId,
          mentioned_user_id = mentionedUserId, kind });

    /// <summary>
    /// The state string is sent as given, with no check on its value here.
    /// </summary>
    public Task SetMentionStateAsync(Guid mentionId, string state) =>
        PatchAsync($"/rest/v1/chat_mentions?id=eq.{mentionId}", new { state });

    /// <summary>
    /// Cards whose source_thread_id is this thread, newest first.
    /// </summary>
    public Task<List<ChatCaptureCard>> ListCardsForThreadAsync(Guid threadId) =>
        GetListAsync<ChatCaptureCard>($"/rest/v1/chat_capture_cards?source_thread_id=eq.{threadId}&select=*&order=created_at.desc");

    /// <summary>Cards filtered by their denormalized project_id, newest first.</summary>
    public Task<List<ChatCaptureCard>> ListCardsForProjectAsync(Guid projectId) =>
        GetListAsync<ChatCaptureCard>($"/rest/v1/chat_capture_cards?project_id=eq.{projectId}&select=*&order=created_at.desc");

    /// <summary>
    /// patch can be any object. Because the shared options drop nulls, a null property is left out
    /// of the PATCH body and does not set the column to null.
    /// </summary>
    public Task UpdateCardAsync(Guid cardId, object patch) =>
        PatchAsync($"/rest/v1/chat_capture_cards?id=eq.{cardId}", patch);

    /// <summary>
    /// The payload builder keeps the limit between 1 and 100. An empty RPC result means nothing was
    /// claimed and yields null; otherwise only the first row is used.
    /// </summary>
    public async Task<ChatCaptureClaim?> ClaimCaptureBatchAsync(Guid threadId, int limit = 60)
    {
        var rows = await PostRpcAsync<ChatCaptureClaim>(CaptureClaimRpcPath,
            BuildCaptureClaimPayload(threadId, limit));
        return rows.Count == 0 ? null : rows[0];
    }

    public async Task<ChatCaptureCompletion> CompleteCaptureBatchAsync(Guid threadId, Guid captureToken,
        IReadOnlyCollection<ChatCaptureCardInput> cards)
    {
        // A null cards collection is sent as an empty array, so p_cards is always present in the
        // payload.
        var rows = await PostRpcAsync<ChatCaptureCompletion>(CaptureCompleteRpcPath, new
        {
            p_thread = threadId,
            p_token = captureToken,
            p_cards = cards ?? Array.Empty<ChatCaptureCardInput>()
        });
        // An empty result gives a default-constructed completion instead of null.
        return rows.Count == 0 ? new ChatCaptureCompletion() : rows[0];
    }

    /// <summary>
    /// Reports true only when the RPC returns a row with Released set; an empty response counts as
    /// not released.
    /// </summary>
    public async Task<bool> ReleaseCaptureBatchAsync(Guid threadId, Guid captureToken)
    {
        var rows = await PostRpcAsync<ChatCaptureReleaseResult>(CaptureReleaseRpcPath,
            new { p_thread = threadId, p_token = captureToken });
        return rows.Count > 0 && rows[0].Released;
    }

    // ---------- attachments ----------
    /// <summary>Upload a staged local file + its chat_attachments metadata row. messageId is normally NULL ("staged") and filled in by the send path once the message row exists to own it. project_id is denormalized from the thread at write time so project-scoped reads stay a single-key filter.</summary>
    public async Task<ChatAttachment?> UploadAttachmentAsync(Guid threadId, string filePath,
        Guid? messageId = null, Guid? projectId = null)
    {
        // The file is checked before any network work, so a bad path never touches storage.
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            throw new FileNotFoundException("Attachment file not found.", filePath);
        FileInfo fi = new(filePath);
        // The id is made on the client so the storage key and the metadata row share it before
        // either is written.
        Guid attachmentId = Guid.NewGuid();
        string safeName = SafeStorageFileName(fi.Name);
        // The MIME type comes from the extension only; the file's contents are not inspected.
        string mime = GuessMimeType(fi.Extension);
        // the object key is prefixed with the tenant and thread
        string storagePath = $"{Tenant}/{threadId}/{attachmentId}_{safeName}";
        // The blob is written first; if this throws, no metadata row is attempted.
        await UploadFileToStorageAsync(AttachmentBucket, storagePath, filePath, mime);
        // The catch covers both a failed insert and the "no row" exception. The blob delete's own
        // errors are swallowed, and throw; rethrows the original exception with its stack.
        try
        {
            return await PostOneAsync<ChatAttachment>("/rest/v1/chat_attachments", new
            {
                id = attachmentId, tenant_id = Tenant, thread_id = threadId,
                message_id = messageId, kind = AttachmentKind(mime),
                storage_path = storagePath, mime_type = mime, bytes = fi.Length,
                project_id = projectId, created_by = CurrentUserId
            }) ?? throw new InvalidOperationException("chat_attachments insert returned no row.");
        }
        catch
        {
            // keep the bucket and the metadata table aligned -- never leave a blob the app
            // can't see
            try { await DeleteStorageObjectAsync(AttachmentBucket, storagePath); } catch { }
            throw;
        }
    }

    /// <summary>Flips staged (message_id NULL, the shape UploadAttachmentAsync returns) rows onto a just-created message row.</summary>
    public async Task LinkAttachmentsToMessageAsync(IEnumerable<Guid> attachmentIds, Guid messageId)
    {
        // Empty and repeated ids are skipped. PATCHes run one at a time, so a failure partway
        // leaves earlier ids linked and later ones still without a message.
        foreach (Guid id in attachmentIds.Where(id => id != Guid.Empty).Distinct())
            await PatchAsync($"/rest/v1/chat_attachments?id=eq.{id}", new { message_id = messageId });
    }

    /// <summary>Best-effort cleanup of one attachment's row + blob; failures are logged, not thrown.</summary>
    public async Task DeleteAttachmentAsync(ChatAttachment attachment)
    {
        // Returns without doing anything for a null attachment or an empty id. The row is deleted
        // before the blob, each in its own try, so a failed row delete still lets the blob delete
        // run.
        if (attachment == null || attachment.Id == Guid.Empty) return;
        try { await DeleteAsync($"/rest/v1/chat_attachments?id=eq.{attachment.Id}"); }
        catch (Exception ex) { Syderio.Helpers.Logger.Warn("[Chat] attachment row cleanup: " + ex.Message); }
        // An attachment with no storage path gets only the row delete.
        if (!string.IsNullOrWhiteSpace(attachment.StoragePath))
        {
            try { await DeleteStorageObjectAsync(AttachmentBucket, attachment.StoragePath); }
            catch (Exception ex) { Syderio.Helpers.Logger.Warn("[Chat] attachment blob cleanup: " + ex.Message); }
        }
    }

    /// <summary>A thread's chat_attachments rows, oldest first.</summary>
    public Task<List<ChatAttachment>> ListAttachmentsAsync(Guid threadId) =>
        GetListAsync<ChatAttachment>($"/rest/v1/chat_attachments?thread_id=eq.{threadId}&select=*&order=created_at.asc");

    /// <summary>Pull a copy back to a temp file for opening in the native viewers.</summary>
    public async Task<string?> DownloadAttachmentToTempAsync(ChatAttachment attachment)
    {
        // A null attachment also throws here, with the same storage-path message.
        if (attachment == null || string.IsNullOrWhiteSpace(attachment.StoragePath))
            throw new InvalidOperationException("Attachment has no storage path.");
        await _supabase.EnsureFreshTokenAsync();
        using var http = _supabase.CreateAuthenticatedHttp();
        // Reads from the same bucket name that AttachmentBucket holds for uploads, with each path
        // segment escaped.
        var resp = await http.GetAsync("/storage/v1/object/chat-audio/" + EncodeStoragePath(attachment.StoragePath));
        // The body is read before the status check; on failure only the status code and file name
        // go into the exception.
        byte[] bytes = await resp.Content.ReadAsByteArrayAsync();
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException($"Download {attachment.FileName} failed ({(int)resp.StatusCode}).");
        // Uses a fixed folder under the system temp path; CreateDirectory does nothing if the
        // folder already exists.
        string dir = Path.Combine(Path.GetTempPath(), "Syderio", "ChatAttachments");
        Directory.CreateDirectory(dir);
        string safeName = string.IsNullOrWhiteSpace(attachment.FileName)
            ? attachment.Id.ToString() : attachment.FileName;
        // Prefixing the attachment id keeps two files with the same name apart. Downloading the
        // same attachment again overwrites the earlier copy.
        string target = Path.Combine(dir, $"{attachment.Id}_{SafeStorageFileName(safeName)}");
        await File.WriteAllBytesAsync(target, bytes);
        return target;
    }

    /// <summary>Uploads a local file to Supabase Storage's object REST API. PostAsync hardcodes application/json, so this owns its own request and passes the file's MIME type through.</summary>
    private async Task UploadFileToStorageAsync(string bucket, string path, string filePath, string mime)
    {
        // The x-upsert header goes on this call's own HttpClient, which is disposed at the end, so
        // no other request carries it.
        await _supabase.EnsureFreshTokenAsync();
        using var http = _supabase.CreateAuthenticatedHttp();
        // a name collision fails instead of silently overwriting the existing object
        http.DefaultRequestHeaders.Add("x-upsert", "false");
        // The file is streamed into the request body rather than read fully into memory.
        await using var stream = File.OpenRead(filePath);
        using var content = new StreamContent(stream);
        // MediaTypeHeaderValue throws on a malformed type; in that case the upload is sent as
        // application/octet-stream.
        try { content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(mime); }
        catch { content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream"); }
        // The bucket is joined unescaped, and the object path is escaped segment by segment so its
        // '/' separators survive.
        var resp = await http.PostAsync("/storage/v1/object/" + bucket + "/" + EncodeStoragePath(path), content);
        if (!resp.IsSuccessStatusCode)
        {
            string body = await resp.Content.ReadAsStringAsync();
            throw new InvalidOperationException(
                $"Storage upload failed ({(int)resp.StatusCode}): {body}");
        }
    }

    /// <summary>
    /// Returns without checking the response status; exceptions come only from the token refresh or
    /// the send itself.
    /// </summary>
    private async Task DeleteStorageObjectAsync(string bucket, string path)
    {
        await _supabase.EnsureFreshTokenAsync();
        using var http = _supabase.CreateAuthenticatedHttp();
        using var req = new HttpRequestMessage(HttpMethod.Delete, "/storage/v1/object/" + bucket + "/" + EncodeStoragePath(path));
        await http.SendAsync(req);
    }

    /// <summary>
    /// One bucket name serves upload and delete.
    /// </summary>
    private const string AttachmentBucket = "chat-audio";

    /// <summary>
    /// Splits on '/', escapes each segment and rejoins, e.g. "t/th/id_my file.png" becomes
    /// "t/th/id_my%20file.png"; null is treated as empty.
    /// </summary>
    private static string EncodeStoragePath(string path)
        => string.Join("/", (path ?? "").Split('/').Select(Uri.EscapeDataString));
    /// <summary>
    /// Classifies by MIME prefix, ignoring case, so video/mp4 and application types all become
    /// "file".
    /// </summary>
    private static string AttachmentKind(string mime)
    {
        if (mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase)) return "image";
        if (mime.StartsWith("audio/", StringComparison.OrdinalIgnoreCase)) return "audio";
        return "file";
    }

    /// <summary>Replaces characters that are not allowed in file names with '_'; falls back to "attachment" when nothing is left.</summary>
    private static string SafeStorageFileName(string fileName)
    {
        // The platform's invalid-character set varies, so '/', '\\' and control characters are
        // replaced explicitly as well. Example: "  report\\q1.pdf " becomes "report_q1.pdf" after
        // replacement and Trim.
        char[] invalid = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder(fileName.Length);
        foreach (char ch in fileName)
        {
            if (Array.IndexOf(invalid, ch) >= 0 || ch == '/' || ch == '\\' || char.IsControl(ch))
                sb.Append('_');
            else
                sb.Append(ch);
        }
        string clean = sb.ToString().Trim();
        return string.IsNullOrWhiteSpace(clean) ? "attachment" : clean;
    }

    /// <summary>
    /// The extension is lower-cased first, so ".PNG" maps to image/png. A missing or unknown
    /// extension gives application/octet-stream; .webm counts as audio and .mp4 as video.
    /// </summary>
    private static string GuessMimeType(string? extension) => (extension ?? "").ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".bmp" => "image/bmp",
        ".heic" => "image/heic",
        ".pdf" => "application/pdf",
        ".txt" => "text/plain",
        ".csv" => "text/csv",
        ".doc" => "application/msword",
        ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        ".xls" => "application/vnd.ms-excel",
        ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        ".ppt" => "application/vnd.ms-powerpoint",
        ".pptx" => "application/vnd.openxmlformats-officedocument.presentationml.presentation",
        ".mp3" => "audio/mpeg",
        ".m4a" => "audio/mp4",
        ".wav" => "audio/wav",
        ".webm" => "audio/webm",
        ".mp4" => "video/mp4",
        ".zip" => "application/zip",
        _ => "application/octet-stream"
    };

    /// <summary>Removes only the caller's own member row, not the thread.</summary>
    public Task LeaveThreadAsync(Guid threadId) =>
        RemoveMemberAsync(threadId, CurrentUserId);

    /// <summary>
    /// Every column of every member row in the thread.
    /// </summary>
    public Task<List<ChatMember>> ListMembersAsync(Guid threadId) =>
        GetListAsync<ChatMember>($"/rest/v1/chat_members?thread_id=eq.{threadId}&select=*");

    /// <summary>Adds a user to a thread as a plain member.</summary>
    public Task AddMemberAsync(Guid threadId, Guid userId) =>
        PostAsync<ChatMember>("/rest/v1/chat_members",
            new { tenant_id = Tenant, thread_id = threadId, user_id = userId, role = "member" });

    /// <summary>
    /// Deletes by thread and user together; LeaveThreadAsync passes the caller's own id.
    /// </summary>
    public Task RemoveMemberAsync(Guid threadId, Guid userId) =>
        DeleteAsync($"/rest/v1/chat_members?thread_id=eq.{threadId}&user_id=eq.{userId}");

    /// <summary>Advance MY read watermark on this thread — drives the rail's new-bubble dot. PATCH self-row only.</summary>
    public Task MarkReadAsync(Guid threadId) =>
        PatchAsync($"/rest/v1/chat_members?thread_id=eq.{threadId}&user_id=eq.{CurrentUserId}",
            new { last_read_at = DateTime.UtcNow.ToString("o") });

    /// <summary>Rail dots + unread badges in one RPC round trip across every thread the caller belongs to.</summary>
    public Task<List<RailUnread>> GetRailUnreadAsync() =>
        PostRpcAsync<RailUnread>("/rest/v1/rpc/chat_unread_for_rail", new { });

    /// <summary>
    /// A "project" thread, in any casing, needs a projectId and gets its roster from the sync RPC
    /// after the insert. Any other kind gets the caller as owner and the other distinct ids as
    /// members.
    /// </summary>
    public async Task<ChatThread> CreateThreadAsync(string kind, IEnumerable<Guid> memberIds,
        string? title = null, Guid? projectId = null)
    {
        // The kind check runs before any request, so a project chat without an id throws before
        // anything is written.
        bool serverManagesMembers = IsServerManagedMembershipKind(kind);
        if (serverManagesMembers && projectId == null)
            throw new ArgumentException("A project chat requires a project id.", nameof(projectId));

        // Read once so created_by and the owner row name the same user.
        Guid me = CurrentUserId;
        // Person/group members are added here; a project chat's roster comes from the
        // server-side membership sync RPC.
        var thread = await PostOneAsync<ChatThread>("/rest/v1/chat_threads", new
        {
            tenant_id = Tenant, kind, title, project_id = projectId, created_by = me
        });
        // A missing returned row throws before any member rows are written.
        ChatThread newThread = thread ?? throw new InvalidOperationException("chat_threads insert returned no row.");
        if (serverManagesMembers)
        {
            // projectId is non-null here because of the earlier check; memberIds are ignored for
            // project threads.
            await SyncProjectThreadMembersAsync(projectId!.Value);
            return newThread;
        }

        // The caller's owner row is written before the other members.
        await PostAsync<ChatMember>("/rest/v1/chat_members", new
        { tenant_id = Tenant, thread_id = newThread.Id, user_id = me, role = "owner" });
        // The set removes duplicates, and removing the caller avoids a second row that would make
        // them a plain member, e.g. [me, a, a, b] gives two rows, for a and b.
        var others = new HashSet<Guid>(memberIds);
        others.Remove(me);
        if (others.Count > 0)
        {
            var rows = others.Select(uid => new
            { tenant_id = Tenant, thread_id = newThread.Id, user_id = uid, role = "member" }).ToArray();
            // The array serializes as a JSON array, so all member rows go in one POST.
            await PostAsync<ChatMember>("/rest/v1/chat_members", rows);
        }
        return newThread;
    }

    /// <summary>Returns the project's existing chat, syncing its roster on the way in, else creates one.</summary>
    public async Task<ChatThread> GetOrCreateProjectThreadAsync(Guid projectId, string projectName)
    {
        // limit=1 with no order clause, so if several project threads exist for the project, which
        // one comes back is up to the server.
        var found = await GetListAsync<ChatThread>(
            $"/rest/v1/chat_threads?kind=eq.project&project_id=eq.{projectId}&select=*&limit=1");
        if (found.Count > 0)
        {
            // A fresh assignment must arrive in existing history, not only in a newly opened
            // chat. Reopen therefore repeats the idempotent server sync.
            await SyncProjectThreadMembersAsync(projectId);
            // The thread is returned after the sync RPC, and is not read again.
            return found[0];
        }
        // If none exists, a project thread is created, and CreateThreadAsync runs the same sync
        // after the insert.
        return await CreateThreadAsync("project", Array.Empty<Guid>(), title: projectName, projectId: projectId);
    }

    /// <summary>Server-owned reconciliation of a project chat's members.</summary>
    private Task SyncProjectThreadMembersAsync(Guid projectId) =>
        PostRpcAsync<JsonElement>(
            ProjectMembershipSyncRpcPath,
            BuildProjectMembershipSyncPayload(projectId));

    /// <summary>
    /// A null kind compares unequal and returns false.
    /// </summary>
    internal static bool IsServerManagedMembershipKind(string? kind) =>
        string.Equals(kind, "project", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The RPC takes one named parameter, p_project.
    /// </summary>
    internal static IReadOnlyDictionary<string, Guid> BuildProjectMembershipSyncPayload(Guid projectId) =>
        new Dictionary<string, Guid> { ["p_project"] = projectId };

    /// <summary>
    /// Passing false un-archives; ListMyThreadsAsync and ListMyGroupsAsync show only non-archived
    /// threads.
    /// </summary>
    public Task ArchiveThreadAsync(Guid threadId, bool archived = true) =>
        PatchAsync($"/rest/v1/chat_threads?id=eq.{threadId}", new { is_archived = archived });

    public Task RenameThreadAsync(Guid threadId, string title) =>
        PatchAsync($"/rest/v1/chat_threads?id=eq.{threadId}", new { title });

    /// <summary>
    /// Sent through PostAsync, so any RPC result is discarded.
    /// </summary>
    public Task ClearThreadAsync(Guid threadId) =>
        PostAsync<object>("/rest/v1/rpc/chat_clear_thread", new { p_thread = threadId });

    /// <summary>Capture runs are server-owned. The claim lease starts in the database so a
    /// crash cannot leave a client timestamp creating a permanent processing lock.</summary>
    internal const string ProjectMembershipSyncRpcPath = "/rest/v1/rpc/chat_sync_project_members";
    /// <summary>
    /// Paths used by the claim, complete and release methods above.
    /// </summary>
    internal const string CaptureClaimRpcPath = "/rest/v1/rpc/chat_capture_claim_next";
    internal const string CaptureCompleteRpcPath = "/rest/v1/rpc/chat_capture_complete";
    internal const string CaptureReleaseRpcPath = "/rest/v1/rpc/chat_capture_release";

    /// <summary>
    /// Keeps the limit between 1 and 100, e.g. 60 stays 60, 0 becomes 1 and 250 becomes 100.
    /// </summary>
    internal static IReadOnlyDictionary<string, object?> BuildCaptureClaimPayload(Guid threadId, int limit) =>
        new Dictionary<string, object?>
        {
            ["p_thread"] = threadId,
            ["p_limit"] = Math.Clamp(limit, 1, 100)
        };

    // ---------- HTTP helpers ----------
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// The body is read before the status check so it can go into the exception; a JSON null body
    /// gives an empty list.
    /// </summary>
    private async Task<List<T>> GetListAsync<T>(string path)
    {
        await _supabase.EnsureFreshTokenAsync();
        using var http = _supabase.CreateAuthenticatedHttp();
        var resp = await http.GetAsync(path);
        string body = await resp.Content.ReadAsStringAsync();
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException($"GET {path} -> {(int)resp.StatusCode}: {body}");
        return JsonSerializer.Deserialize<List<T>>(body, Json) ?? new List<T>();
    }

    /// <summary>
    /// The response body is read only on failure, to build the exception message.
    /// </summary>
    private async Task PostAsync<T>(string path, object payload)
    {
        await _supabase.EnsureFreshTokenAsync();
        using var http = _supabase.CreateAuthenticatedHttp();
        string payloadJson = JsonSerializer.Serialize(payload, Json);
        var resp = await http.PostAsync(path,
            new StringContent(payloadJson, Encoding.UTF8, "application/json"));
        if (!resp.IsSuccessStatusCode)
        {
            string body = await resp.Content.ReadAsStringAsync();
            throw new InvalidOperationException($"POST {path} -> {(int)resp.StatusCode}: {body}");
        }
    }

    /// <summary>
    /// Expects the RPC to answer with a JSON array; a JSON null body becomes an empty list.
    /// </summary>
    private async Task<List<T>> PostRpcAsync<T>(string path, object payload)
    {
        await _supabase.EnsureFreshTokenAsync();
        using var http = _supabase.CreateAuthenticatedHttp();
        string payloadJson = JsonSerializer.Serialize(payload, Json);
        var resp = await http.PostAsync(path,
            new StringContent(payloadJson, Encoding.UTF8, "application/json"));
        string body = await resp.Content.ReadAsStringAsync();
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException($"RPC {path} -> {(int)resp.StatusCode}: {body}");
        return JsonSerializer.Deserialize<List<T>>(body, Json) ?? new List<T>();
    }

    private async Task<T?> PostOneAsync<T>(string path, object payload)
    {
        await _supabase.EnsureFreshTokenAsync();
        using var http = _supabase.CreateAuthenticatedHttp();
        // Asks PostgREST to return the inserted rows in the response; only the first row is
        // returned to the caller.
        http.DefaultRequestHeaders.Add("Prefer", "return=representation");
        string payloadJson = JsonSerializer.Serialize(payload, Json);
        var resp = await http.PostAsync(path,
            new StringContent(payloadJson, Encoding.UTF8, "application/json"));
        string body = await resp.Content.ReadAsStringAsync();
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException($"POST {path} -> {(int)resp.StatusCode}: {body}");
        var rows = JsonSerializer.Deserialize<List<T>>(body, Json);
        // An empty or null array gives default, which callers here turn into an exception or a
        // null result.
        return rows != null && rows.Count > 0 ? rows[0] : default;
    }

    /// <summary>
    /// Sent as a manual PATCH request with the same JSON options as the other helpers.
    /// </summary>
    private async Task PatchAsync(string path, object patch)
    {
        await _supabase.EnsureFreshTokenAsync();
        using var http = _supabase.CreateAuthenticatedHttp();
        string patchJson = JsonSerializer.Serialize(patch, Json);
        using var req = new HttpRequestMessage(new HttpMethod("PATCH"), path)
        {
            Content = new StringContent(patchJson, Encoding.UTF8, "application/json")
        };
        var resp = await http.SendAsync(req);
        if (!resp.IsSuccessStatusCode)
        {
            string body = await resp.Content.ReadAsStringAsync();
            throw new InvalidOperationException($"PATCH {path} -> {(int)resp.StatusCode}: {body}");
        }
    }

    /// <summary>
    /// Deletes every row the filter in path matches and returns no content.
    /// </summary>
    private async Task DeleteAsync(string path)
    {
        await _supabase.EnsureFreshTokenAsync();
        using var http = _supabase.CreateAuthenticatedHttp();
        var resp = await http.DeleteAsync(path);
        if (!resp.IsSuccessStatusCode)
        {
            string body = await resp.Content.ReadAsStringAsync();
            throw new InvalidOperationException($"DELETE {path} -> {(int)resp.StatusCode}: {body}");
        }
    }
}
