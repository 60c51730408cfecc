using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Конфликты облачного диска: сырой артефакт "Report.docx.flosync-conflictN" -> понятное имя
/// "Report (conflict copy from OneDrive, 9 Aug 10.14).docx".
/// </summary>
public static class CloudConflicts
{
    private static readonly Regex Raw = new(
        @"^(?<orig>.+)\." + Regex.Escape("flosync-conflict") + @"(?<n>\d+)$",
        RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture);

    /// <summary>Имя файла — сырой артефакт конфликта облака?</summary>
    public static bool IsRawName(string? fileName)
        => !string.IsNullOrEmpty(fileName) && Raw.IsMatch(fileName);

    /// <summary>
    /// Понятное имя для сырого артефакта или <c>null</c>, если это не он:
    /// "Report.docx.flosync-conflict2" -> "Report (conflict copy from OneDrive, 9 Aug 10.14).docx".
    /// <paramref name="nowLocal"/> - локальные дата и время обнаружения. Имя без расширения даёт
    /// "File (conflict copy from OneDrive, 9 Aug 10.14)".
    /// </summary>
    public static string? BuildName(string rawFileName, CloudProvider provider, DateTime nowLocal)
    {
        if (string.IsNullOrEmpty(rawFileName)) return null;
        Match m = Raw.Match(rawFileName);
        if (!m.Success) return null;

        string original = m.Groups["orig"].Value;
        string ext = Path.GetExtension(original);
        // "Report.docx" splits into stem "Report" and ext ".docx"; the conflict suffix goes
        // between them so the extension still opens the file.
        string stem = ext.Length > 0 ? original[..^ext.Length] : original;
        if (stem.Length == 0)          // имя вида ".gitignore" — целиком считается расширением
        {
            stem = original;
            ext = "";
        }
        // The extension is appended without sanitising, so any invalid character drops it
        // entirely.
        if (ext.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) ext = "";   // недопустимые символы — расширение отбрасывается
        // Only the stem is sanitised and capped at 150 characters; "File" replaces a stem that
        // sanitises to nothing.
        string name = FloSyncConflicts.SanitizePart(stem, 150);
        if (name.Length == 0) name = "File";

        // The invariant culture keeps month names in English whatever the system locale; 9 August
        // 10:14 gives "9 Aug 10.14", with a dot because a colon is invalid in file names.
        return name + " (conflict copy from " + CloudProviderInfo.DisplayName(provider) + ", "
            + nowLocal.ToString("d MMM HH'.'mm", CultureInfo.InvariantCulture) + ")" + ext;
    }

    /// <summary>Отсканировать дерево на сырые артефакты.</summary>
    public static HashSet<string> FindRaw(string root)
    {
        // Paths compare case-insensitively, so one file reported with different casing is counted
        // once.
        var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (string f in FloSyncConflicts.EnumerateFiles(root))
                if (IsRawName(Path.GetFileName(f))) found.Add(f);
        }
        catch { }
        return found;
    }

    /// <summary>
    /// Меняет сырые кандидаты на осмысленные имена. Возвращает пары (старый, новый) относительного
    /// вида и список кандидатов, отложенных до следующего раза (файл занят: копируется/открыт на запись).
    /// Если <paramref name="allowed"/> дал false, ничего не делается.
    /// </summary>
    public static (List<(string Old, string New)> Renamed, List<string> Deferred) RenameCopies(
        string root, IEnumerable<string> fullPaths, CloudProvider provider,
        Func<bool> allowed, DateTime nowLocal, Action<string>? log = null,
        FloSyncRenameLedger? ledger = null)
    {
        var renamed = new List<(string, string)>();
        var deferred = new List<string>();
        if (!allowed()) return (renamed, deferred);
        // The trailing separator makes path[rootFull.Length..] yield a relative path without a
        // leading backslash, e.g. "C:\\Sync" gives "C:\\Sync\\" and "Docs\\a.txt".
        string rootFull = Path.GetFullPath(root).TrimEnd('\\') + '\\';

        // Duplicates are removed case-insensitively so the same file is not handled twice in one
        // pass.
        foreach (string path in fullPaths.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                if (!File.Exists(path) || !FloSyncConflicts.IsInsideFolder(root, path)) continue;
                string? wanted = BuildName(Path.GetFileName(path), provider, nowLocal);
                if (wanted is null) continue;
                string dir = Path.GetDirectoryName(path)!;
                string target = Path.Combine(dir, FloSyncConflicts.MakeUnique(wanted,
                    n => File.Exists(Path.Combine(dir, n)) || Directory.Exists(Path.Combine(dir, n))));
                // The target is checked again because the unique name is new, so both the source
                // and the destination must stay under root.
                if (!FloSyncConflicts.IsInsideFolder(root, target)) continue;

                // Занят — значит копируется или открыт на запись; пробуем в следующем ходе.
                try { using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None)) { } }
                catch (IOException) { deferred.Add(path); continue; }
                catch (UnauthorizedAccessException) { deferred.Add(path); continue; }

                // Копия-дубликат оригинала убирается вместо переименования.
                Match rawm = Raw.Match(Path.GetFileName(path));
                // A copy that TryDrop removes as a duplicate of its original is neither renamed
                // nor reported in Renamed.
                if (rawm.Success && FloSyncDuplicateCopies.TryDrop(path, rawm.Groups["orig"].Value, log) != null)
                    continue;

                string origLeaf = rawm.Success
                    ? Path.GetFileName(rawm.Groups["orig"].Value) : Path.GetFileName(path);
                // When the ledger marks this rename to be skipped, the file stays untouched and is
                // not deferred.
                string fpBARE = FloSyncRenameLedger.CheckBeforeRename(
                    ledger ?? FloSyncRenameLedger.Current, path, origLeaf, out bool skipped, log);
                if (skipped) continue;
                File.Move(path, target);
                FloSyncRenameLedger.AfterRename(ledger ?? FloSyncRenameLedger.Current, path, target, origLeaf, fpBARE);
                renamed.Add((path[rootFull.Length..], target[rootFull.Length..]));
                log?.Invoke($"[FloSync] cloud conflict copy renamed: {path[rootFull.Length..]} -> {target[rootFull.Length..]}");
            }
            catch (IOException) { deferred.Add(path); }
            catch (UnauthorizedAccessException) { deferred.Add(path); }
        }
        return (renamed, deferred);
    }
}
