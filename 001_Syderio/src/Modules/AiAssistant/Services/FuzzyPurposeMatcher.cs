using System;
using System.Collections.Generic;
using System.IO;

namespace Syderio.Modules.AiAssistant.Services;

/// <summary>
/// Match canonical purpose names (from <see cref="TemplateFolderResolver.DiscoverCanonicalPurposes"/>)
/// to actual subfolder names the user picked (e.g. <c>Correspondence</c> for <c>emails</c>,
/// <c>Reports &amp; Documents</c> for <c>reports</c>).
///
/// <para>Pure deterministic logic — no LLM. Gives the user an instant first-pass mapping.</para>
///
/// <para>Algorithm:</para>
/// <list type="number">
///   <item>Exact match (case-insensitive) on the canonical name, with or without a leading number → confidence 1.0.</item>
///   <item>Synonym equals the folder name without its leading number → 0.9.</item>
///   <item>Folder name without its leading number contains a synonym → 0.8.</item>
///   <item>Full folder name contains a synonym → 0.7.</item>
///   <item>No match → confidence null.</item>
/// </list>
///
/// <para>Synonym tables are deliberately small.</para>
/// </summary>
public static class FuzzyPurposeMatcher
{
    /// <summary>One row of the match output.</summary>
    public record Result(
        string Purpose,            // canonical purpose name (e.g. "emails")
        string? RelativePath,      // matched folder name relative to picked root, or null when no match
        double? Score);            // 0..1, null when no match

    /// <summary>
    /// Match <paramref name="purposes"/> against the user's <paramref name="pickedRoot"/>.
    /// Recurses one level deep so that top-level subfolders + their direct children both
    /// are candidate targets (handles the case where the user picks a root and the
    /// existing structure has subdirs like <c>0. Admin/Correspondence</c>).
    /// </summary>
    public static IReadOnlyList<Result> Match(string pickedRoot, IEnumerable<string> purposes)
    {
        var results = new List<Result>();
        if (string.IsNullOrWhiteSpace(pickedRoot) || !Directory.Exists(pickedRoot))
        {
            // Every purpose still gets a row so the caller sees one result per purpose even with
            // no usable root.
            foreach (var p in purposes) results.Add(new Result(p, null, null));
            return results;
        }

        // Build a candidate pool — (folderRelativePath, folderName) pairs.
        var candidates = new List<(string RelativePath, string FolderName)>();
        // Any enumeration failure keeps the candidates gathered so far; purposes are still scored
        // against that partial pool.
        try
        {
            foreach (var dir in Directory.EnumerateDirectories(pickedRoot, "*", SearchOption.TopDirectoryOnly))
            {
                var name = Path.GetFileName(dir);
                // Dot-prefixed folders are skipped at both levels.
                if (name.StartsWith(".")) continue;
                candidates.Add((name, name));
                // Also one level deeper, in case the user picked a level above the workspace.
                try
                {
                    foreach (var sub in Directory.EnumerateDirectories(dir, "*", SearchOption.TopDirectoryOnly))
                    {
                        var subName = Path.GetFileName(sub);
                        if (subName.StartsWith(".")) continue;
                        // RelativePath always uses '/' whatever the platform separator, while only
                        // the subfolder's own name is scored.
                        candidates.Add(($"{name}/{subName}", subName));
                    }
                }
                catch { /* ignore subdir errors */ }
            }
        }
        catch { /* ignore enumeration errors — return what we have */ }

        foreach (var purpose in purposes)
        {
            // Several purposes can map to the same folder; nothing here keeps targets unique.
            var (relPath, score) = ScoreBest(purpose, candidates);
            results.Add(new Result(purpose, relPath, score));
        }
        return results;
    }

    // ── Matching ─────────────────────────────────────────────────────────

    private static (string? relPath, double? score) ScoreBest(
        string purpose,
        IReadOnlyList<(string RelativePath, string FolderName)> candidates)
    {
        var (synonyms, exact) = SynonymsFor(purpose);
        // Scores are 1.0, 0.9, 0.8, 0.7 or 0.0, so starting at 0.6 means only a real match can
        // replace the null path.
        var bestScore = 0.6; // a match must score above this threshold
        string? bestPath = null;
        foreach (var (relPath, folder) in candidates)
        {
            var s = ScoreOne(folder, synonyms, exact);
            // Strictly greater keeps the first candidate on a tie, so a top-level folder wins over
            // an equally scored subfolder listed after it.
            if (s > bestScore)
            {
                bestScore = s;
                bestPath = relPath;
            }
        }
        return bestPath is null ? (null, null) : (bestPath, bestScore);
    }

    private static double ScoreOne(string folderName, IReadOnlyList<string> synonyms, string exact)
    {
        var stripped = StripLeadingNumber(folderName).Trim().ToLowerInvariant();
        // exact is compared case-insensitively, so its casing in the synonym table does not
        // matter.
        if (stripped.Equals(exact, StringComparison.OrdinalIgnoreCase)) return 1.0;
        // Covers folder names the stripping alters even though they already equal the canonical
        // name.
        if (folderName.Equals(exact, StringComparison.OrdinalIgnoreCase)) return 1.0;

        // The first synonym that hits returns at once, so a later synonym's stronger equality is
        // never checked; list order sets the score.
        foreach (var syn in synonyms)
        {
            if (stripped.Equals(syn, StringComparison.OrdinalIgnoreCase)) return 0.9;
            // Substring checks let short synonyms such as "hs", "si" or "log" hit inside unrelated
            // words, which is why these tiers score below equality.
            if (stripped.Contains(syn, StringComparison.OrdinalIgnoreCase)) return 0.8;
            // This tier only adds hits whose synonym spans the numeric prefix, since any hit in
            // the stripped name already returned 0.8.
            if (folderName.Contains(syn, StringComparison.OrdinalIgnoreCase)) return 0.7;
        }
        return 0.0;
    }

    /// <summary>Numbered folders are prefixed with a number (e.g. <c>01. Logsheets</c>) —
    /// strip that off for comparison so <c>0. Emails</c> matches the canonical <c>emails</c>.</summary>
    private static string StripLeadingNumber(string name)
    {
        // Drop a leading run of digits and '-' followed by ' ', '-', '.' or '_'.
        int i = 0;
        while (i < name.Length && (char.IsDigit(name[i]) || name[i] == '-')) i++;
        // Without digits or '-' at the start, separators are left alone so a name like "_Photos"
        // is not trimmed.
        if (i == 0) return name;
        while (i < name.Length && (name[i] == ' ' || name[i] == '-' || name[i] == '.' || name[i] == '_')) i++;
        // A name made only of digits and separators, such as "01 -", is kept whole rather than
        // reduced to an empty string.
        return i < name.Length ? name[i..] : name;
    }

    // ─────────────────────────────────────────────────────────────────────
    //  Synonym tables — keep small, deterministic, and focused on
    //  common project folder names.
    // ─────────────────────────────────────────────────────────────────────
    private static (IReadOnlyList<string> Synonyms, string Exact) SynonymsFor(string purpose)
    {
        // Unknown purposes fall back to matching their own name, so they still get a 1.0 exact hit
        // or a contains hit.
        return purpose.ToLowerInvariant() switch
        {
            "emails"             => (new[] { "emails", "email", "mail", "mails", "correspondence" }, "emails"),
            "correspondence"     => (new[] { "correspondence", "letters", "emails", "email", "mail" }, "correspondence"),
            "meetings"           => (new[] { "meetings", "meeting", "minutes" }, "meetings"),
            "meeting_recordings" => (new[] { "meetings", "recordings", "audio" }, "meeting recordings"),
            "voice_notes"        => (new[] { "voice notes", "voice", "voicenotes", "recordings", "audio" }, "voice notes"),
            "reports"            => (new[] { "reports", "report", "reports & documents", "reports and documents" }, "reports"),
            "drawings"           => (new[] { "drawings", "drawing", "plans", "cad", "dwg" }, "drawings"),
            "photos"             => (new[] { "photos", "photo", "images", "pictures", "site photos" }, "photos"),
            "photos_site"        => (new[] { "photos", "site photos", "images" }, "site photos"),
            "diary"              => (new[] { "diary", "daily diary", "site diary", "diaries" }, "diary"),
            "logsheets"          => (new[] { "logsheets", "logsheet", "log sheets", "log" }, "logsheets"),
            "instructions"       => (new[] { "instructions", "instruction", "site instructions", "si" }, "instructions"),
            "ncrs"               => (new[] { "ncrs", "ncr", "non-conformance", "nonconformance" }, "ncrs"),
            "approvals"          => (new[] { "approvals", "approval", "inspections" }, "approvals"),
            "invoices"           => (new[] { "invoices", "invoice", "certificates", "billing", "fees" }, "invoices"),
            "personnel"          => (new[] { "personnel", "hr", "staff" }, "personnel"),
            "project_admin"      => (new[] { "project admin", "admin", "administration", "tender" }, "project admin"),
            "health_safety"      => (new[] { "health & safety", "h&s", "hs", "safety", "health and safety" }, "health & safety"),
            _                    => (new[] { purpose }, purpose),
        };
    }
}
