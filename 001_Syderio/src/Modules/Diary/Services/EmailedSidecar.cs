using System.IO;
using System.Text;
using System.Text.Json;

namespace Syderio.Modules.Diary.Services;

/// <summary>
/// Per-entry, per-recipient record of "this entry has been sent to this
/// person by email". Keyed by recipient id.
///
/// Stored as .syderio-emailed.json in the diary folder.
/// </summary>
public static class EmailedSidecar
{
    private const string Filename = ".syderio-emailed.json";

    /// <summary>
    /// MailjetMessageId values of the form "failed-permanent: &lt;reason&gt;"
    /// mark an entry as "this address is hard-bounced, don't retry" rather
    /// than as a real successful send.
    /// Real Mailjet ids are numeric and never start with this prefix.
    /// </summary>
    public const string FailedPermanentPrefix = "failed-permanent: ";

    /// <summary>
    /// A null message id counts as not failed, so entries with no id read as ordinary sends.
    /// </summary>
    public static bool IsFailedPermanent(Entry entry)
        => entry.MailjetMessageId?.StartsWith(FailedPermanentPrefix, StringComparison.Ordinal) ?? false;

    /// <summary>
    /// Returns the text after the prefix, e.g. "failed-permanent: mailbox full" gives "mailbox
    /// full"; empty for any other entry.
    /// </summary>
    public static string FailedReason(Entry entry)
        => IsFailedPermanent(entry)
            ? entry.MailjetMessageId![FailedPermanentPrefix.Length..]
            : "";

    public sealed record Entry(
        string SentAt,
        string MailjetMessageId,
        string SenderMachine);

    public static async Task<Dictionary<string, Entry>> ReadAsync(string folder)
    {
        var path = Path.Combine(folder, Filename);
        // A missing file means nothing has been emailed yet, so callers get an empty map rather
        // than an error.
        if (!File.Exists(path)) return new();
        // An unreadable or corrupt file throws rather than reading as empty, so a later write
        // never replaces it with only the new recipients.
        var json = await File.ReadAllTextAsync(path);
        var wire = JsonSerializer.Deserialize<Wire>(json);
        return wire?.recipients ?? new();
    }

    public static async Task WriteAsync(string folder, Dictionary<string, Entry> map)
    {
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, Filename);
        var tmp  = path + ".tmp";
        var json = JsonSerializer.Serialize(
            new Wire { recipients = map },
            new JsonSerializerOptions { WriteIndented = true });
        // Writes to a temp file first so a crash mid-write leaves the previous file intact;
        // written without a byte-order mark.
        await File.WriteAllTextAsync(tmp, json, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        if (File.Exists(path)) File.Delete(path);
        File.Move(tmp, path);
    }

    /// <summary>
    /// Read-modify-write with no lock: two concurrent calls on the same folder can lose one
    /// recipient's entry.
    /// </summary>
    public static async Task RecordAsync(string folder, string recipientId, Entry entry)
    {
        var map = await ReadAsync(folder);
        // Recording the same recipient again replaces the older entry.
        map[recipientId] = entry;
        await WriteAsync(folder, map);
    }

    /// <summary>Wire-level shape — wraps the recipient-keyed wire dict.</summary>
    private class Wire
    {
        /// <summary>
        /// The lower-case property name is the JSON key on disk; renaming it changes the file
        /// format.
        /// </summary>
        public Dictionary<string, Entry> recipients { get; set; } = new();
    }
}
