/*
 * Flags project names that look like duplicates and records, per project, which name it was marked
 * as a duplicate of. ProjectDuplicateFinder compares normalised names and groups or lists close
 * matches, while ProjectDuplicateMarks keeps each mark as a database setting keyed by the project
 * name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Syderio.Data;

namespace Syderio.Services;

public static class ProjectDuplicateFinder
{
    /// <summary>
    /// Lower-cases, turns every character that is not a letter or digit into a space and collapses
    /// runs of spaces, so "ACME-Web  2.0" becomes "acme web 2 0"; null or blank gives "".
    /// </summary>
    public static string Normalize(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "";
        var alnum = s.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : ' ');
        return string.Join(" ", new string(alnum.ToArray()).Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Names under three characters after normalising never match. Otherwise any of these counts:
    /// equal text, one word set inside the other, one a prefix of the other, or edit similarity of
    /// at least 0.85. For example "planner" vs "planer" has distance 1 over length 7, and 1 - 1/7 ≈
    /// 0.857.
    /// </summary>
    public static bool AreSimilar(string a, string b)
    {
        string na = Normalize(a), nb = Normalize(b);
        if (na.Length < 3 || nb.Length < 3) return false;
        if (na == nb) return true;
        var wa = na.Split(' '); var wb = nb.Split(' ');
        var sa = new HashSet<string>(wa); var sb = new HashSet<string>(wb);
        if (sa.Count > 0 && sb.Count > 0 && (sa.IsSubsetOf(sb) || sb.IsSubsetOf(sa))) return true;
        if (na.StartsWith(nb, StringComparison.Ordinal) || nb.StartsWith(na, StringComparison.Ordinal)) return true;
        int dist = Levenshtein(na, nb);
        int maxLen = Math.Max(na.Length, nb.Length);
        return maxLen > 0 && (1.0 - (double)dist / maxLen) >= 0.85;
    }

    /// <summary>
    /// Greedy: each unused name seeds a group and pulls in later unused names that are similar to
    /// that seed alone, so members are not compared with each other. Groups of one are dropped, and
    /// names that differ only by case are removed first.
    /// </summary>
    public static List<List<string>> FindGroups(IEnumerable<string> names)
    {
        var list = names.Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        bool[] used = new bool[list.Count];
        var result = new List<List<string>>();
        for (int i = 0; i < list.Count; i++)
        {
            if (used[i]) continue;
            var group = new List<string> { list[i] };
            for (int j = i + 1; j < list.Count; j++)
            {
                if (used[j]) continue;
                if (AreSimilar(list[i], list[j])) { group.Add(list[j]); used[j] = true; }
            }
            if (group.Count > 1) { used[i] = true; result.Add(group); }
        }
        return result;
    }

    public static List<string> FindSimilarTo(string name, IEnumerable<string> names) =>
        names.Where(n => !string.IsNullOrWhiteSpace(n) && !n.Equals(name, StringComparison.OrdinalIgnoreCase) && AreSimilar(name, n))
             .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// Keeps two rolling rows; after the final swap prev holds the last row computed.
    /// </summary>
    static int Levenshtein(string a, string b)
    {
        int n = a.Length, m = b.Length;
        if (n == 0) return m;
        if (m == 0) return n;
        var prev = new int[m + 1]; var cur = new int[m + 1];
        for (int j = 0; j <= m; j++) prev[j] = j;
        for (int i = 1; i <= n; i++)
        {
            cur[0] = i;
            for (int j = 1; j <= m; j++)
            {
                int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                cur[j] = Math.Min(Math.Min(prev[j] + 1, cur[j - 1] + 1), prev[j - 1] + cost);
            }
            (prev, cur) = (cur, prev);
        }
        return prev[m];
    }
}

public static class ProjectDuplicateMarks
{
    private const string Prefix = "Project.DuplicateOf::";

    /// <summary>
    /// Unmark writes "", which reads back here as null, the same as a project never marked.
    /// </summary>
    public static string? MarkedAs(SyderioDatabase db, string projectName)
    {
        if (db == null || string.IsNullOrWhiteSpace(projectName)) return null;
        string master = db.GetSetting(Prefix + projectName);
        return string.IsNullOrWhiteSpace(master) ? null : master;
    }

    public static void Mark(SyderioDatabase db, string projectName, string masterName) =>
        db?.SetSetting(Prefix + projectName, masterName);

    public static void Unmark(SyderioDatabase db, string projectName) =>
        db?.SetSetting(Prefix + projectName, "");
}
