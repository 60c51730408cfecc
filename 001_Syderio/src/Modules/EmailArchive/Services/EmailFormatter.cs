using Syderio.Models;

using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Syderio.Modules.EmailArchive.Services;

/// <summary>
/// How a saved email looks on disk: a text file whose header block (Subject, From, To, CC,
/// Date between two rules of '=') is followed by the body, named by its date, sender and
/// subject with the hash of its Message-ID in brackets. The hash in the name is what tells a
/// later run, cheaply, which emails a folder already holds.
/// </summary>
public static class EmailFormatter
{
    private const string Rule = "================================================================";
    private const int SubjectLength = 60;
    private const int SenderLength = 40;

    private static readonly Regex HashInName = new(@"\[([0-9A-F]{16})\]\.txt$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>The first 16 hex characters of the SHA-256 of the trimmed Message-ID.</summary>
    public static string GetMessageIdHash(string? messageId) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes((messageId ?? "").Trim())))[..16];

    /// <summary>"yyyy-MM-dd HHmm sender - subject [hash].txt", with characters a file name cannot
    /// hold taken out and the sender and subject shortened.</summary>
    public static string GenerateFilename(ArchivedEmail email)
    {
        var sender = Clean(email.From, SenderLength);
        var subject = Clean(email.Subject, SubjectLength);
        return $"{email.ReceivedDate:yyyy-MM-dd HHmm} {(sender.Length > 0 ? sender : "unknown")} - " +
               $"{(subject.Length > 0 ? subject : "(No Subject)")} [{GetMessageIdHash(email.MessageId)}].txt";
    }

    public static string FormatAsText(ArchivedEmail email)
    {
        var text = new StringBuilder();
        text.AppendLine(Rule);
        text.AppendLine("Subject: " + email.Subject);
        text.AppendLine("From: " + email.From);
        text.AppendLine("To: " + email.To);
        if (!string.IsNullOrWhiteSpace(email.Cc)) text.AppendLine("CC: " + email.Cc);
        text.AppendLine("Date: " + email.ReceivedDate.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture));
        text.AppendLine("Folder: " + email.OutlookFolderPath);
        text.AppendLine("Message-ID: " + email.MessageId);
        text.AppendLine(Rule);
        text.AppendLine();
        text.Append(email.Body);
        return text.ToString();
    }

    /// <summary>The Message-ID hashes of the emails already saved in a folder, read from the
    /// file names; empty when the folder is missing.</summary>
    public static HashSet<string> LoadExistingHashes(string? diskPath)
    {
        var hashes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(diskPath) || !Directory.Exists(diskPath)) return hashes;
        foreach (var file in Directory.EnumerateFiles(diskPath, "*.txt"))
        {
            var match = HashInName.Match(Path.GetFileName(file));
            if (match.Success) hashes.Add(match.Groups[1].Value);
        }
        return hashes;
    }

    private static string Clean(string? text, int length)
    {
        // The characters Windows refuses in a file name, whatever system the text came from.
        var clean = new string((text ?? "").Select(ch => "<>:\"/\\|?*".Contains(ch) || char.IsControl(ch) ? ' ' : ch).ToArray());
        clean = Regex.Replace(clean, @"\s+", " ").Trim().TrimEnd('.');
        return clean.Length > length ? clean[..length].TrimEnd() : clean;
    }
}
