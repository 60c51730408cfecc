using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Syderio.Models;

namespace Syderio.Services
{
    public class ProjectResolver
    {
        /// <summary>
        /// While null, every learned and manual step in Resolve is skipped.
        /// </summary>
        public static AllocationMemory? Learned;

        // Known project names for matching tokens in window titles / URLs.
        private static IReadOnlyList<string>? _knownProjects;

        // Project folder index (longest folder first), folder overrides and tender roots.
        private static volatile List<(string Folder, string Project)>? _projectFolders;
        /// <summary>
        /// Loads swap in a new list and never mutate a published one. Readers copy the reference
        /// once and enumerate that copy.
        /// </summary>
        private static volatile List<(string Folder, string Project)>? _folderOverrides;
        private static volatile List<string>? _tenderRoots;

        /// <summary>
        /// Only LoadProjectFolders takes this lock; readers rely on the volatile reference.
        /// </summary>
        private static readonly object _pfLock = new();

        /// <summary>
        /// Known project names. Setting them republishes the client parent folder source.
        /// </summary>
        public static IReadOnlyList<string>? KnownProjects
        {
            get => _knownProjects;
            set
            {
                _knownProjects = value;
                // Publish reads both fields, so the two setters may run in either order.
                PublishClientParentFolders();
            }
        }

        private static IReadOnlyCollection<string>? _clientParentCatalogue;

        /// <summary>
        /// Optional client parent folder names, merged into the client parent folder source.
        /// </summary>
        public static IReadOnlyCollection<string>? ClientParentCatalogue
        {
            get => _clientParentCatalogue;
            set
            {
                _clientParentCatalogue = value;
                PublishClientParentFolders();
            }
        }

        /// <summary>
        /// With both sources null the source is cleared. Otherwise one set is built, trimmed,
        /// deduplicated ignoring case and with blanks skipped, and the delegate returns that same
        /// set until the next publish.
        /// </summary>
        private static void PublishClientParentFolders()
        {
            var known = _knownProjects;
            var clientAnchors = _clientParentCatalogue;
            if (known == null && clientAnchors == null)
            {
                AppSignal.ClientParentFolderSource = null;
                return;
            }
            var parents = new HashSet<string>(
                ClientParentFolderCatalogue.Build(known, null),
                StringComparer.OrdinalIgnoreCase);
            if (clientAnchors != null)
            {
                foreach (var n in clientAnchors)
                {
                    if (!string.IsNullOrWhiteSpace(n)) parents.Add(n.Trim());
                }
            }
            AppSignal.ClientParentFolderSource = () => parents;
        }

        /// <summary>
        /// A load that leaves no entries reads as not loaded.
        /// </summary>
        public static bool ProjectFoldersLoaded => (_projectFolders?.Count ?? 0) > 0;

        /// <summary>
        /// Loads the (project, folder) index. A folder claimed by more than one project is dropped;
        /// the rest are sorted longest folder first.
        /// </summary>
        public static void LoadProjectFolders(IEnumerable<(string Project, string Folder)> entries)
        {
            var list = new List<(string Folder, string Project)>();
            foreach (var (project, folder) in entries)
            {
                if (string.IsNullOrWhiteSpace(project) || string.IsNullOrWhiteSpace(folder)) continue;
                // Trailing separators are trimmed so "X:\P\" and "X:\P" group together. A bare
                // drive root "C:\" becomes "C:" (2 chars) and is dropped by the length check.
                var trimmed = folder.TrimEnd('\\', '/');
                if (trimmed.Length >= 3)
                    list.Add((trimmed, project.Trim()));
            }
            // A folder survives only when every entry for it names the same project, ignoring
            // case. Example: (A, "X:\P") and (B, "x:\p") drop the folder entirely, while two
            // entries of A for it collapse to the first one seen.
            list = list
                .GroupBy(e => e.Folder, StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Select(e => e.Project).Distinct(StringComparer.OrdinalIgnoreCase).Count() == 1)
                .Select(g => g.First())
                .ToList();
            // Longest folder first, so the first prefix hit in MatchProjectFolder and
            // LongestFolderHit is the deepest folder. The order among equal lengths does not
            // matter. Two different folders of the same length cannot both be separator-bounded
            // prefixes of one path, and folders equal ignoring case were merged above.
            list.Sort((a, b) => b.Folder.Length.CompareTo(a.Folder.Length));
            lock (_pfLock)
            {
                _projectFolders = list;
            }
        }

        /// <summary>Loads the (folder, project) overrides for non-standard roots, longest folder first.</summary>
        public static void LoadFolderOverrides(IEnumerable<(string Folder, string Project)> entries)
        {
            // Unlike project folders, overrides keep duplicate folders. OrderByDescending is
            // stable, so among equal folders the entry given first wins in MatchFolderOverride.
            _folderOverrides = entries
                .Where(e => !string.IsNullOrWhiteSpace(e.Folder) && !string.IsNullOrWhiteSpace(e.Project))
                .Select(e => (Folder: e.Folder.Trim().TrimEnd('\\', '/'), Project: e.Project.Trim()))
                .Where(e => e.Folder.Length >= 3)
                .OrderByDescending(e => e.Folder.Length)
                .ToList();
        }

        /// <summary>Loads the tender root folders, longest first.</summary>
        public static void LoadTenderRoots(IEnumerable<string> roots)
        {
            // Distinct ignoring case, longest first. Roots shorter than 3 chars after trimming are
            // dropped.
            _tenderRoots = roots
                .Where(r => !string.IsNullOrWhiteSpace(r))
                .Select(r => r.Trim().TrimEnd('\\', '/'))
                .Where(r => r.Length >= 3)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(r => r.Length)
                .ToList();
        }

        /// <summary>
        /// Replaces this instance's markers and reloads the static tender roots, which all
        /// instances share.
        /// </summary>
        public void LoadRoots(List<ProjectRoot> roots)
        {
            var pathMarkers = new List<(string Pattern, string? Project, char Separator)>();

            foreach (var r in roots)
            {
                // Fixed markers are bounded by separators on both sides, so "Proj" does not match
                // inside "\Projects\".
                var fwd = "/" + r.Marker + "/";
                var bwd = "\\" + r.Marker + "\\";

                if (r.RootType == "fixed")
                {
                    pathMarkers.Add((bwd, r.ProjectName, '\\'));
                    pathMarkers.Add((fwd, r.ProjectName, '/'));

                    // Handle URL-encoded variants
                    var encoded = System.Uri.EscapeDataString(r.Marker).Replace("%5C", "/");
                    if (encoded != r.Marker)
                        pathMarkers.Add((encoded + "/", r.ProjectName, '/'));
                }
                else
                {
                    // Open markers check only the trailing separator, so text before the marker is
                    // not constrained.
                    pathMarkers.Add((r.Marker + "\\", null, '\\'));
                    pathMarkers.Add((r.Marker + "/", null, '/'));

                    // Space-to-%20 variant
                    var spaceEncoded = r.Marker.Replace(" ", "%20");
                    if (spaceEncoded != r.Marker)
                        pathMarkers.Add((spaceEncoded + "/", null, '/'));
                }
            }

            // Default web markers (lower priority — appended after user markers)
            pathMarkers.AddRange(DefaultUrlMarkers);

            _pathMarkers = pathMarkers;

            // Tender roots: rooted paths of roots whose marker or folder name is Tender/Tenders.
            bool IsTenderRootName(string? name)
                => string.Equals((name ?? "").Trim(), "Tenders", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals((name ?? "").Trim(), "Tender", System.StringComparison.OrdinalIgnoreCase);
            // Only rooted paths become tender roots. A root counts when its marker or last folder
            // is "Tender" or "Tenders", e.g. "D:\Work\Tenders\".
            LoadTenderRoots(roots
                .Where(r => IsTenderRootName(r.Marker)
                         || IsTenderRootName(System.IO.Path.GetFileName((r.Path ?? "").TrimEnd('\\', '/'))))
                .Select(r => r.Path)
                .Where(p => !string.IsNullOrWhiteSpace(p) && System.IO.Path.IsPathRooted(p!))!);
        }

        /// <summary>
        /// Ordered cascade in which the first hit returns. Confidence is "Manual", "Learned",
        /// "Auto", "Uncertain" or "Unknown". Tender paths are handled before folder rules, and
        /// folder evidence before any signal text.
        /// </summary>
        public (string? Project, string Confidence) Resolve(string processName, string windowTitle, string detail, string? allocationDate = null)
        {
            // New Outlook posts "[olk] <item>"; rewrite it to the Outlook form without a folder.
            if (processName.Equals("olk", System.StringComparison.OrdinalIgnoreCase) &&
                detail.StartsWith("[olk]", System.StringComparison.OrdinalIgnoreCase))
            {
                // Substring(5) drops exactly the "[olk]" prefix.
                detail = "[Outlook] (no folder) — " + detail.Substring(5).Trim();
            }

            // 0. Per-instance manual override for the allocation date.
            if (!string.IsNullOrWhiteSpace(allocationDate))
            {
                // Unlike the later learned lookups, this result is returned without an
                // IsKnownProject check.
                var instanceProject = Learned?.LookupForDate(allocationDate, processName, windowTitle, detail);
                if (!string.IsNullOrWhiteSpace(instanceProject))
                    return (instanceProject, "Manual");
            }

            if (Learned?.LookupPrivateWork(windowTitle, detail, allocationDate) is not null)
                return ("Private work", "Learned");

            // 1. Tender paths → the tender bucket, checked before the learned folder rules.
            var embeddedPath = ExtractEmbeddedLocalPath(detail);
            var windowEmbeddedPath = ExtractEmbeddedLocalPath(windowTitle);
            // The same candidate order (detail, title, then paths embedded in each) is used for
            // every path step below.
            var tenderPath = new[] { detail, windowTitle, embeddedPath, windowEmbeddedPath }
                .FirstOrDefault(IsTenderPath);
            if (tenderPath != null)
            {
                var bucket = ResolveTenderBucket(tenderPath);
                // A tender path never falls through to later rules. Without a "Tenders" row or a
                // known override it ends as Unknown.
                return bucket != null
                    ? (bucket, "Auto")
                    : ((string?)null, "Unknown");
            }

            // 1a. Learned folder rule — a user-saved override for the matched evidence path.
            if (Learned != null && FolderRuleHit(windowTitle, detail) is { } folderRuleHit)
            {
                var fo = Learned.LookupFolderOverride(folderRuleHit.UiPath, allocationDate);
                // The learned override applies only when it differs from the folder's own project.
                // Otherwise MatchProjectFolder below returns that project as "Auto".
                if (fo != null && IsKnownProject(fo.Project) &&
                    !string.Equals(fo.Project, folderRuleHit.FolderProject, System.StringComparison.OrdinalIgnoreCase))
                    return (fo.Project, "Learned");
            }

            // 1b. Project folder paths.
            if (MatchProjectFolder(detail) is { } projectByFolder)
                return (projectByFolder, "Auto");
            if (MatchProjectFolder(windowTitle) is { } projectByTitleFolder)
                return (projectByTitleFolder, "Auto");
            if (MatchProjectFolder(embeddedPath) is { } projectByEmbeddedFolder)
                return (projectByEmbeddedFolder, "Auto");
            if (MatchProjectFolder(windowEmbeddedPath) is { } projectByWindowEmbeddedFolder)
                return (projectByWindowEmbeddedFolder, "Auto");

            // 1b2. Non-standard docs-root override.
            var projectByFolderOverride = MatchFolderOverride(detail) ?? MatchFolderOverride(windowTitle)
                ?? MatchFolderOverride(embeddedPath) ?? MatchFolderOverride(windowEmbeddedPath);
            // Overrides may name rows that are not loaded, so they are checked here.
            // Project-folder hits above are not checked.
            if (projectByFolderOverride != null && IsKnownProject(projectByFolderOverride))
                return (projectByFolderOverride, "Auto");

            if (MatchProjectNameSegment(detail) is { } projectByPathSegment)
                return (projectByPathSegment, "Auto");
            if (MatchProjectNameSegment(windowTitle) is { } projectByTitleSegment)
                return (projectByTitleSegment, "Auto");
            if (MatchProjectNameSegment(embeddedPath) is { } projectByEmbeddedSegment)
                return (projectByEmbeddedSegment, "Auto");
            if (MatchProjectNameSegment(windowEmbeddedPath) is { } projectByWindowEmbeddedSegment)
                return (projectByWindowEmbeddedSegment, "Auto");
            if (MatchInternalSystemPath(detail) is { } projectByInternalSystemPath)
                return (projectByInternalSystemPath, "Auto");
            if (MatchInternalSystemPath(windowTitle) is { } projectByInternalSystemTitle)
                return (projectByInternalSystemTitle, "Auto");
            if (MatchInternalSystemPath(embeddedPath) is { } projectByInternalEmbeddedPath)
                return (projectByInternalEmbeddedPath, "Auto");
            if (MatchInternalSystemPath(windowEmbeddedPath) is { } projectByInternalWindowEmbeddedPath)
                return (projectByInternalWindowEmbeddedPath, "Auto");

            // 2. Path markers in URLs and window titles
            var projectByPath = ResolveFromPath(detail);
            // ResolveFromPath returns only "Auto" or "Unknown", so this confidence is "Auto" as
            // well.
            if (projectByPath.Project != null && IsKnownProject(projectByPath.Project))
                return (projectByPath.Project, projectByPath.Confidence);

            var projectByWindow = ResolveFromPath(windowTitle);
            if (projectByWindow.Project != null && IsKnownProject(projectByWindow.Project))
                return (projectByWindow.Project, "Auto");

            // 3. Tagged signal.
            var parsed = AppSignal.Parse(detail);
            if (parsed.HasValue)
            {
                var (tag, signal) = parsed.Value;

                // Contract code in the window title or detail.
                if ((MatchContractCode(windowTitle) ?? MatchContractCode(detail)) is { } codeProject)
                    return (codeProject, "Auto");

                // 4. Learned rule — a confident manual classification.
                var learnedProject = Learned?.Lookup(tag, signal, allocationDate);
                if (!string.IsNullOrEmpty(learnedProject) && IsKnownProject(learnedProject))
                    return (learnedProject, "Learned");

                // 4a. Learned ChatGPT chat titles.
                var learnedByTitle = LookupLearnedChatGptTitle(tag, signal, allocationDate);
                if (learnedByTitle != null)
                    return (learnedByTitle, "Learned");

                // 4b. Per-thread learned override.
                var learnedChatProject = Learned?.LookupChatProject(detail);
                if (!string.IsNullOrEmpty(learnedChatProject) && IsKnownProject(learnedChatProject))
                    return (learnedChatProject, "Learned");

                // 5. Contract code in tagged signal.
                if (MatchContractCode(signal) is { } signalProject)
                    return (signalProject, "Auto");

                // 5b. Leading project name in a chat title, then AI name matching.
                if (tag is "ChatGPT" or "Claude" or "Codex" or "Teams" or "Grok Bot")
                {
                    if (MatchLeadingProjectName(signal) is { } projectByChatTitle)
                        return (projectByChatTitle, "Auto");

                    if (tag is "ChatGPT" or "Claude" or "Codex")
                    {
                        if (MatchInternalSystemName(signal) is { } projectByInternalSignal)
                            return (projectByInternalSignal, "Auto");
                        if (MatchAiProjectName(signal) is { } projectByAlias)
                            return (projectByAlias, "Auto");
                        if (MatchAiProjectAtAnyLevel(signal) is { } projectByAnyLevel)
                            return (projectByAnyLevel, "Auto");
                    }

                    // 5c. Claude thread title segment after " — ".
                    if (tag == "Claude")
                    {
                        var threadSegment = ClaudeThreadSegment(signal);
                        if (threadSegment.Length > 0 &&
                            (MatchLeadingProjectName(threadSegment) ?? MatchAiProjectName(threadSegment)) is { } projectByThreadSegment)
                            return (projectByThreadSegment, "Auto");
                    }
                }

                // Teams gets the strict text match before the looser guess below, which also
                // covers Teams.
                if (tag == "Teams" && MatchStrongProjectFromText(signal) is { } projectByTeamsSignal)
                    return (projectByTeamsSignal, "Auto");
            }

            if (processName.Equals("OUTLOOK", System.StringComparison.OrdinalIgnoreCase))
            {
                var subject = ResolveFromOutlookTitle(windowTitle);
                if (subject != null)
                {
                    // Outlook subjects yield "Uncertain" even when they equal a project name
                    // exactly.
                    if (IsKnownProject(subject))
                        return (subject, "Uncertain");
                    var derived = GuessProjectFromText(subject);
                    if (derived != null)
                        return (derived, "Uncertain");
                }
            }

            // Item1 is the tag and Item2 the signal.
            if (parsed.HasValue && _guessableTags.Contains(parsed.Value.Item1))
            {
                var guess = GuessProjectFromText(parsed.Value.Item2);
                if (guess != null) return (guess, "Uncertain");
            }

            // 6. Adobe, MS Office and PDF readers — titles usually show the file or
            //    project name directly. Match a contract code first; fall back to keyword voting.
            var dtype = processName.ToLowerInvariant() switch
            {
                "winword" or "excel" or "powerpnt" or "acrobat" or "acrord32" or "foxitpdfreader" => "office",
                _ => null
            };
            if (dtype != null)
            {
                if (MatchContractCode(windowTitle) is { } titleCode)
                    return (titleCode, "Auto");
                var guess = GuessProjectFromText(windowTitle);
                if (guess != null) return (guess, "Uncertain");
            }

            return (null, "Unknown");
        }

        /// <summary>Text after the first " — " in a thread signal, or empty.</summary>
        internal static string ClaudeThreadSegment(string signal)
        {
            var s = (signal ?? "").Trim();
            var idx = s.IndexOf(" — ", StringComparison.Ordinal);
            // idx <= 0 also treats a leading " — " as no segment, and 3 is the separator's length.
            // Example: "Chat — Riverside drainage" → "Riverside drainage".
            return idx <= 0 ? "" : s.Substring(idx + 3).Trim();
        }

        /// <summary>Embedded Windows path from URL hash / title, e.g. file:///...#/C:\A\B\D\f#!adobe%7Cwin!.</summary>
        internal static string? ExtractEmbeddedLocalPath(string? text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            // Drive paths are tried before UNC paths. The match runs to the end of the line, so
            // trailing URL text stays attached; prefix matching only needs the start.
            var m = Regex.Match(text, @"[A-Za-z]:\\[^\r\n]+");
            if (!m.Success)
                m = Regex.Match(text, @"\\\\[^\r\n]+");
            if (!m.Success) return null;
            // Closing brackets and quotes around a quoted path are stripped.
            var path = m.Value.Trim().TrimEnd(')', ']', '"', '\'');
            return path.Length >= 3 ? path : null;
        }

        internal static string? MatchInternalSystemName(string? signal)
        {
            if (string.IsNullOrWhiteSpace(signal)) return null;
            var s = signal.Trim();
            // The head is cut the same way as in MatchAiProjectName, and only an exact "Syderio"
            // head qualifies.
            var dash = s.IndexOfAny(new[] { '—', '|', '\\', '/' });
            if (dash > 0) s = s.Substring(0, dash);
            var appDash = s.IndexOf(" - ", StringComparison.Ordinal);
            if (appDash > 0) s = s.Substring(0, appDash);
            if (!s.Trim().Equals("Syderio", StringComparison.OrdinalIgnoreCase))
                return null;
            // Reuses the path check so the fallback order of internal project names stays in one
            // place.
            return MatchInternalSystemPath(@"C:\Software\Syderio");
        }

        /// <summary>Singular common form: words ending in 's' lose it ("Sewers" → "Sewer").</summary>
        internal static string SingularWord(string word)
        {
            // Always lowercases. Examples: "Sewers" → "sewer", "Studies" → "study", while "class",
            // "status", "analysis" and the three-letter "bus" stay as they are.
            var t = (word ?? "").Trim().ToLowerInvariant();
            if (t.Length > 4 && t.EndsWith("ies", StringComparison.Ordinal))
                return t[..^3] + "y";
            if (t.Length > 3 && t.EndsWith("s", StringComparison.Ordinal)
                && !t.EndsWith("ss", StringComparison.Ordinal)
                && !t.EndsWith("us", StringComparison.Ordinal)
                && !t.EndsWith("is", StringComparison.Ordinal))
                return t[..^1];
            return t;
        }

        /// <summary>
        /// Whole words in order, singularized, punctuation dropped. Unlike Tokenize this
        /// keeps short words.
        /// </summary>
        private static List<string> StemWords(string? text)
        {
            // Example: "B-203 Roads" → ["b", "203", "road"]. Short words stay, unlike in Tokenize.
            return Regex.Matches(text ?? "", @"[\p{L}\p{N}]+")
                .Select(m => SingularWord(m.Value))
                .ToList();
        }

        /// <summary>A stem that is stop or generic vocabulary, also in its plural form.</summary>
        private static bool IsGenericStem(string stem)
            => _stop.Contains(stem) || _generic.Contains(stem)
                || _stop.Contains(stem + "s") || _generic.Contains(stem + "s");

        /// <summary>
        /// Stems of at least 4 letters, or code-like, that are not generic vocabulary.
        /// </summary>
        internal static HashSet<string> DistinctiveStems(string? text)
            => new(StemWords(text).Where(w => !IsGenericStem(w) && (w.Length >= 4 || IsCodeToken(w))),
                   StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Comparison keys for a project name: its stemmed words, plus the part after " - "
        /// and the part after a leading code, each stemmed.
        /// </summary>
        private static IEnumerable<string> ProjectNameKeys(string project)
        {
            // Example: "B203 - Riverside Road Upgrade" yields "b203 riverside road upgrade", then
            // "riverside road upgrade" twice (after " - " and after the code). Callers compare
            // with Any, so the duplicates are harmless.
            var name = project.Trim();
            yield return string.Join(' ', StemWords(name));
            var dash = name.IndexOf(" - ", StringComparison.Ordinal);
            if (dash > 0 && dash + 3 < name.Length)
                yield return string.Join(' ', StemWords(name[(dash + 3)..]));
            var prefix = LeadingCodePrefix.Match(name);
            // LeadingCodePrefix needs whitespace after the code, so a bare "B203" row yields only
            // its full key.
            if (prefix.Success && prefix.Length < name.Length)
                yield return string.Join(' ', StemWords(name[prefix.Length..]));
        }

        // Leading short code ("NB 38", "B203") of a catalogue row — separates the code
        // from the client-name stems so the name can be matched on its own.
        private static readonly Regex LeadingCodePrefix = new(
            @"^(?:N\d{3}-\d{3}-\d{4}|[A-Za-z]{1,3}\d{1,4})\s*[-:]?\s+",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Generic AI app shell names that must never be taken for a project name.
        /// </summary>
        private static readonly HashSet<string> _aiShellNames = new(StringComparer.OrdinalIgnoreCase)
        {
            "claude", "chatgpt", "codex", "chat", "chats", "new chat", "projects", "project",
            "recents", "recent", "home", "artifacts", "code", "settings", "customize",
            "library", "explore", "search", "starred"
        };

        /// <summary>
        /// Project named by the head of an AI signal (up to the first separator): an exact key
        /// match, else the single row whose stems contain all of the name's stems.
        /// </summary>
        internal static string? MatchAiProjectName(string? signal)
        {
            if (KnownProjects is not { Count: > 0 } projects || string.IsNullOrWhiteSpace(signal)) return null;

            var s = signal.Trim();
            var dashIdx = s.IndexOfAny(new[] { '—', '|', '\\', '/' });
            // The head ends at the first —, |, \ or / and then at the first " - ". Example:
            // "Riverside - notes | ChatGPT" gives "Riverside".
            if (dashIdx > 0) s = s[..dashIdx];
            var appDash = s.IndexOf(" - ", StringComparison.Ordinal);
            if (appDash > 0) s = s[..appDash];
            s = s.Trim();
            if (s.Length < 3 || _aiShellNames.Contains(s)) return null;

            var stems = StemWords(s);
            // More than six words reads as a sentence, not a name.
            if (stems.Count == 0 || stems.Count > 6) return null;
            var titleKey = string.Join(' ', stems);
            var commutes = projects.Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(p => p.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Keys come from ProjectNameKeys, so a row also matches on its part after " - " or
            // after a leading code.
            var keyHits = commutes.Where(p => ProjectNameKeys(p).Any(k => k.Length > 0 && k == titleKey)).ToList();
            // A reviewed old spelling with this key adds its canonical row.
            foreach (var (from, to) in ReviewedProjectNames.Entries)
            {
                if (string.Join(' ', StemWords(from)) != titleKey) continue;
                if (commutes.FirstOrDefault(p => p.Equals(to, StringComparison.OrdinalIgnoreCase)) is { } canonical
                    && !keyHits.Contains(canonical, StringComparer.OrdinalIgnoreCase))
                    keyHits.Add(canonical);
            }
            if (keyHits.Count == 1) return keyHits[0];
            // Several rows share one key: refuse rather than guess.
            if (keyHits.Count > 1) return null;
            // The subset fallback needs at least one distinctive stem. Otherwise a generic head
            // such as "Stormwater Plan" would be contained in many rows.
            if (!stems.Any(w => !IsGenericStem(w) && (w.Length >= 4 || IsCodeToken(w)))) return null;
            var byPrefix = commutes.Where(p =>
            {
                var pStems = StemWords(p);
                return stems.All(pStems.Contains);
            }).ToList();
            // Every head stem must be in the row; only a single such row is returned.
            return byPrefix.Count == 1 ? byPrefix[0] : null;
        }

        /// <summary>
        /// Scans up to four leading " - " levels of an AI title's branch (or workstream),
        /// longest first, and returns the first level that names exactly one project.
        /// </summary>
        internal static string? MatchAiProjectAtAnyLevel(string? signal)
        {
            // SplitSignal yields (branch, workstream, context). The branch is preferred and the
            // workstream is used only when the branch is empty.
            if (KnownProjects is not { Count: > 0 } projects || string.IsNullOrWhiteSpace(signal)) return null;
            var (branch, workstream, _) = CodexContextProvider.SplitSignal(signal);
            var tail = branch.Length > 0 ? branch : workstream;
            var cut = tail.IndexOfAny(new[] { '|', '\\', '/' });
            if (cut > 0) tail = tail[..cut];
            tail = tail.Trim();
            if (tail.Length < 3) return null;

            var parts = tail.Split(" - ", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // Without a branch, the single-level name is not retried here.
            var maxStart = Math.Min(parts.Length, 4);
            var minStart = branch.Length > 0 ? 1 : 2;
            // Longest level first, at most four parts. Example with a branch "Alpha - Beta -
            // Gamma": it tries "Alpha - Beta - Gamma", then "Alpha - Beta", then "Alpha". Without
            // a branch it stops at two parts.
            for (var start = maxStart; start >= minStart; start--)
            {
                var name = string.Join(" - ", parts.Take(start));
                if (MatchOneAiProjectName(name, projects) is { } hit) return hit;
            }
            return null;
        }

        /// <summary>
        /// Commutation for one name level: exact key match first, else the single row whose
        /// stems cover the name's (initials allowed) with at least one distinctive shared stem.
        /// </summary>
        private static string? MatchOneAiProjectName(string name, IReadOnlyList<string> projects)
        {
            if (name.Length < 3 || _aiShellNames.Contains(name)) return null;
            var stems = StemWords(name);
            if (stems.Count == 0 || stems.Count > 8) return null;
            var key = string.Join(' ', stems);
            var commutes = projects.Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(p => p.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            // 1) Exact (singularized, punctuation-dropped) key match.
            var byKey = commutes.Where(p => ProjectNameKeys(p).Any(k => k.Length > 0 && k == key)).ToList();
            foreach (var (from, to) in ReviewedProjectNames.Entries)
            {
                if (string.Join(' ', StemWords(from)) != key) continue;
                if (commutes.FirstOrDefault(p => p.Equals(to, StringComparison.OrdinalIgnoreCase)) is { } canonical
                    && !byKey.Contains(canonical, StringComparer.OrdinalIgnoreCase))
                    byKey.Add(canonical);
            }
            // Several rows with the same key give null rather than a guess, just as in
            // MatchAiProjectName.
            if (byKey.Count == 1) return byKey[0];
            if (byKey.Count > 1) return null;

            // 2) Every stem of the name is in the row (or abbreviates its words as initials).
            var byKeySubset = commutes.Where(p =>
            {
                // A row qualifies when each name stem is either in it or abbreviates consecutive
                // row words, and at least one shared stem is distinctive. Example: "TIA Riverside"
                // fits "Riverside Traffic Impact Assessment" through "tia" and "riverside".
                var pStems = StemWords(p);
                var distinctive = false;
                foreach (var w in stems)
                {
                    if (pStems.Contains(w))
                    {
                        if (!IsGenericStem(w) && (w.Length >= 4 || IsCodeToken(w))) distinctive = true;
                    }
                    else if (!IsInitialsOf(w, pStems))
                    {
                        return false;
                    }
                }
                return distinctive;
            }).ToList();
            // Only a single qualifying row is returned.
            return byKeySubset.Count == 1 ? byKeySubset[0] : null;
        }

        /// <summary>True when the 2–4 letter word is the initials of consecutive project words.</summary>
        internal static bool IsInitialsOf(string? word, IReadOnlyList<string> projectWords)
        {
            var w = (word ?? "").Trim().ToLowerInvariant();
            // Only 2–4 pure letters count as initials, so codes like "b12" never do.
            if (w.Length < 2 || w.Length > 4 || !w.All(char.IsLetter)) return false;
            // Letters must match the first letters of consecutive words starting anywhere.
            // Example: "tia" matches ["riverside", "traffic", "impact", "assessment"] from index
            // 1.
            for (var start = 0; start + w.Length <= projectWords.Count; start++)
            {
                var match = true;
                for (var i = 0; i < w.Length; i++)
                {
                    var projectWord = projectWords[start + i];
                    if (projectWord.Length == 0 || char.ToLowerInvariant(projectWord[0]) != w[i])
                    {
                        match = false;
                        break;
                    }
                }
                if (match) return true;
            }
            return false;
        }

        /// <summary>Learned rule for a ChatGPT chat title, by branch + title and by title alone.</summary>
        private static string? LookupLearnedChatGptTitle(string tag, string signal, string? allocationDate)
        {
            if (tag != "ChatGPT" || Learned == null) return null;
            var (branch, workstream, context) = CodexContextProvider.SplitSignal(signal);
            // The branch–workstream candidate is tried before the workstream alone.
            if (branch.Length == 0 && context.Length == 0) return null;

            var candidates = new List<string>();
            if (context.Length > 0 && branch.Length > 0)
                candidates.Add(branch + " — " + workstream);
            if (workstream.Length >= 3)
                candidates.Add(workstream);

            foreach (var candidate in candidates)
            {
                // Candidates the signal layer will not learn are skipped, matching what could have
                // been saved.
                if (!AppSignal.IsLearnableRule(tag, candidate)) continue;
                var project = Learned.Lookup(tag, candidate, allocationDate);
                if (!string.IsNullOrEmpty(project) && IsKnownProject(project))
                    return project;
            }
            return null;
        }

        /// <summary>
        /// The single project implied by the local paths in a chat's "uia.locations" context,
        /// or null when none or several match.
        /// </summary>
        internal static string? ProjectFromChatLocations(string? deepContext)
        {
            if (string.IsNullOrWhiteSpace(deepContext)) return null;
            try
            {
                using var doc = JsonDocument.Parse(deepContext);
                var root = doc.RootElement;
                // Expected shape: {"uia": {"locations": [{"value": "<path>"}]}}. Any other shape
                // yields null.
                if (!root.TryGetProperty("uia", out var uia) || uia.ValueKind != JsonValueKind.Object
                    || !uia.TryGetProperty("locations", out var locations) || locations.ValueKind != JsonValueKind.Array)
                    return null;

                var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var location in locations.EnumerateArray())
                {
                    if (location.ValueKind != JsonValueKind.Object
                        || !location.TryGetProperty("value", out var value)
                        || value.ValueKind != JsonValueKind.String)
                        continue;

                    var path = (value.GetString() ?? "").Trim();
                    if (path.Length < 4 || path.Contains("://", StringComparison.Ordinal)) continue;
                    // Forward slashes are normalised so "//server/share" counts as UNC.
                    path = path.Replace('/', '\\');
                    // Example: "/C:/A/B" becomes "\C:\A\B" and then "C:\A\B".
                    if (path.Length > 3 && path[0] == '\\' && char.IsLetter(path[1]) && path[2] == ':')
                        path = path.Substring(1);

                    var isDrivePath = path.Length > 2 && char.IsLetter(path[0]) && path[1] == ':' && path[2] == '\\';
                    var isUncPath = path.Length > 2 && path[0] == '\\' && path[1] == '\\';
                    if (!isDrivePath && !isUncPath) continue;

                    // Priority per path: project folder, then a known folder override, then a
                    // segment name.
                    var project = MatchProjectFolder(path);
                    if (project == null && MatchFolderOverride(path) is { } overrideProject && IsKnownProject(overrideProject))
                        project = overrideProject;
                    project ??= MatchProjectNameSegment(path);
                    if (project != null) found.Add(project);
                }
                // Paths naming two different projects give null rather than picking one.
                return found.Count == 1 ? found.Single() : null;
            }
            catch (JsonException)
            {
                // Malformed JSON is treated as no locations.
                return null;
            }
        }

        /// <summary>
        /// Paths under the app's own ChatGPT, Software or local folders belong to the app's
        /// internal project when it is known, else to Systems.
        /// </summary>
        internal static string? MatchInternalSystemPath(string? text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;

            // Trailing separators are trimmed first so a path ending "\Syderio\" matches the
            // EndsWith forms. A leading separator is required before each parent name.
            var normalized = text.Replace('/', '\\').TrimEnd('\\');
            if (!(normalized.Contains(@"\ChatGPT\Syderio\", StringComparison.OrdinalIgnoreCase)
                || normalized.EndsWith(@"\ChatGPT\Syderio", StringComparison.OrdinalIgnoreCase)
                || normalized.Contains(@"\Software\Syderio\", StringComparison.OrdinalIgnoreCase)
                || normalized.EndsWith(@"\Software\Syderio", StringComparison.OrdinalIgnoreCase)
                || normalized.Contains(@"\Quantra\Syderio\", StringComparison.OrdinalIgnoreCase)
                || normalized.EndsWith(@"\Quantra\Syderio", StringComparison.OrdinalIgnoreCase)))
            {
                return null;
            }

            // "Syderio - Software" is preferred, then "Systems". Null when neither row is loaded.
            if (IsKnownProject("Syderio - Software")) return "Syderio - Software";
            if (IsKnownProject("Systems")) return "Systems";
            return null;
        }

        /// <summary>
        /// Best-match project by token overlap — the fallback for signals that match no marker
        /// or known project name. A project counts when it shares a contract-code token, or a
        /// distinctive token plus either a second shared token or a token no other project has;
        /// it must clearly beat any competitor.
        /// </summary>
        public static string? GuessProjectFromText(string? text)
        {
            if (KnownProjects is not { Count: > 0 } projects || string.IsNullOrWhiteSpace(text)) return null;

            var sigTokens = Tokenize(text);
            if (sigTokens.Count == 0) return null;

            // One token set per distinct name, used only to count how many projects own a token.
            // The scoring loop below walks the raw list, and the tie check ignores same-named
            // rows.
            var projectTokens = projects.Distinct(StringComparer.OrdinalIgnoreCase)
                                        .Select(p => Tokenize(p))
                                        .ToList();

            // A signal token owned by exactly one project.
            bool IsUniqueSignalToken(string token) =>
                sigTokens.Contains(token) && projectTokens.Count(other => other.Contains(token)) == 1;
            // If several projects each own a matching token, ownership is ambiguous; leave it for the user.
            if (projectTokens.Count(tokens => tokens.Any(IsUniqueSignalToken)) > 1) return null;

            // True when one shared distinctive token belongs to this project alone. That lets a
            // single-token match count, e.g. "riverside" appearing in no other row.
            bool HasUniqueDistinctiveToken(string proj) =>
                Tokenize(proj).Any(pt => sigTokens.Contains(pt) && IsDistinctiveToken(pt)
                    && projectTokens.Count(other => other.Contains(pt)) == 1);

            string? best = null;
            int bestScore = 0;
            bool tie = false;

            foreach (var proj in projects)
            {
                int pScore = 0;
                int sigMatches = 0;
                bool pDistinctive = false;
                bool anyCode = false;
                foreach (var pt in Tokenize(proj))
                {
                    if (sigTokens.Contains(pt))
                    {
                        // Each shared token adds its length, and 2–3 character code tokens count
                        // as 4, so any score that survives is at least 4. Example: signal "B12
                        // Riverside pump" against "B12 Riverside Upgrade" shares "b12" (4) and
                        // "riverside" (9), giving 13.
                        pScore += pt.Length >= 4 ? pt.Length : 4; // short tokens still count once
                        sigMatches++;
                        if (IsDistinctiveToken(pt)) pDistinctive = true;
                        if (IsCodeToken(pt)) anyCode = true;
                    }
                }
                // Override: a recognisable contract code (B203, NB32F …) is a strong enough
                // standalone signal — files are often named with just the code, no project name.
                if (!anyCode && (!pDistinctive || (sigMatches < 2 && !HasUniqueDistinctiveToken(proj))))
                    pScore = 0;

                // Only a strictly higher score takes the lead and clears the tie. An equal score
                // from a differently named project sets the tie, and a later higher score clears
                // it again.
                if (pScore > bestScore) { bestScore = pScore; best = proj; tie = false; }
                else if (pScore == bestScore && pScore > 0 && !string.Equals(best, proj, StringComparison.OrdinalIgnoreCase)) { tie = true; }
            }

            // Every counted token adds at least 4, so this threshold rejects only a zero score.
            if (bestScore < 4 || tie) return null;
            return best;
        }

        /// <summary>The one known project carrying the single N###-###-#### contract code found in the text.</summary>
        internal static string? MatchContractCode(string? text)
        {
            // Exactly one distinct code must appear. The alphanumeric lookarounds keep the code
            // from matching inside a longer token, and the match ignores case.
            if (string.IsNullOrWhiteSpace(text)) return null;
            var codes = Regex.Matches(text, @"(?<![A-Za-z0-9])N\d{3}-\d{3}-\d{4}(?![A-Za-z0-9])", RegexOptions.IgnoreCase)
                .Select(m => m.Value)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (codes.Count != 1 || KnownProjects == null) return null;

            var codeMatches = KnownProjects
                .Where(p => Regex.IsMatch(p, @"(?<![A-Za-z0-9])" + Regex.Escape(codes[0]) + @"(?![A-Za-z0-9])", RegexOptions.IgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // A code carried by two rows gives null.
            return codeMatches.Count == 1 ? codeMatches[0] : null;
        }

        /// <summary>
        /// Strong text→project match for tagged signals. Requires a distinctive shared token,
        /// at least two shared tokens, a score of 8 and a clear margin over the runner-up.
        /// </summary>
        internal static string? MatchStrongProjectFromText(string? text)
        {
            if (KnownProjects is not { Count: > 0 } projects || string.IsNullOrWhiteSpace(text)) return null;

            var sigTokens = Tokenize(text);
            // At least two signal tokens are needed, since a winner must share two.
            if (sigTokens.Count < 2) return null;

            string? best = null;
            int bestScore = 0;
            int bestMatches = 0;
            int runnerUp = 0;
            var tie = false;

            foreach (var proj in projects.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p.Trim()).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var pScore = 0;
                var sigMatches = 0;
                var pDistinctive = false;
                foreach (var pt in Tokenize(proj))
                {
                    if (sigTokens.Contains(pt))
                    {
                        pScore += pt.Length >= 4 ? pt.Length : 4;
                        sigMatches++;
                        if (IsDistinctiveToken(pt)) pDistinctive = true;
                    }
                }
                if (!pDistinctive) continue;

                if (pScore > bestScore)
                {
                    runnerUp = bestScore;
                    bestScore = pScore;
                    bestMatches = sigMatches;
                    best = proj;
                    tie = false;
                }
                else if (pScore == bestScore && pScore > 0 && !string.Equals(best, proj, StringComparison.OrdinalIgnoreCase))
                {
                    tie = true;
                }
                else if (pScore > runnerUp)
                {
                    runnerUp = pScore;
                }
            }

            // Example: best 12 with two matches against runner-up 8 passes; a runner-up of 9 fails
            // the margin of 4. Rows with no distinctive token were skipped above and never count
            // as runner-up.
            if (best == null || bestMatches < 2 || bestScore < 8 || tie || bestScore - runnerUp < 4)
                return null;
            return best;
        }

        /// <summary>
        /// Splits on every non letter-or-digit and lowercases. Example: "NB32F - Water Main
        /// Upgrade" gives {"nb32f", "water", "upgrade"}, because "main" is a stop word.
        /// </summary>
        private static HashSet<string> Tokenize(string? s)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(s)) return set;
            var sb = new System.Text.StringBuilder();
            foreach (var ch in s)
            {
                if (char.IsLetterOrDigit(ch)) sb.Append(char.ToLowerInvariant(ch));
                else { AddToken(set, sb); sb.Clear(); }
            }
            AddToken(set, sb);
            return set;
        }

        private static readonly HashSet<string> _stop = new(StringComparer.OrdinalIgnoreCase)
        {
            // generic words that aren't project identifiers
            "prilebex","consult","consulting","project","projects","review","session",
            "background","conversation","interactive","the","and","for","pty","ltd",
            "new","old","main","only","group","chat","sewer","road","street","str",
            "from","subj","with","update","meeting","transport","facilities",
            "construction","minutes","report","document","design","services"
        };

        /// <summary>
        /// Generic infrastructure vocabulary that appears across many distinct workstreams.
        /// </summary>
        private static readonly HashSet<string> _generic = new(StringComparer.OrdinalIgnoreCase)
        {
            "stormwater", "storm", "water", "management", "plan", "planning", "master", "study",
            "hydrology", "hydrological", "traffic", "impact", "assessment", "bulk", "services",
            "infrastructure", "upgrade", "upgrading", "maintenance", "professional", "tender", "tenders",
            "supply", "delivery", "phase", "stage", "design", "network", "pipeline", "sewer",
            "sanitation", "roads", "bridge", "facility", "facilities", "municipal", "municipality",
            "private", "break", "finance", "systems", "admin", "leave"
        };

        /// <summary>
        /// A token that identifies a specific workstream rather than generic infrastructure work.
        /// Contract-code-like labels (mixed letters+digits) always qualify; plain words need length ≥ 4.
        /// </summary>
        internal static bool IsDistinctiveToken(string token)
        {
            if (string.IsNullOrEmpty(token)) return false;
            if (_stop.Contains(token) || _generic.Contains(token)) return false;
            // Code tokens qualify at any kept length, so "b12" is distinctive while "dam" is not.
            return token.Length >= 4 || IsCodeToken(token);
        }

        internal static HashSet<string> DistinctiveTokens(string? text)
            => new(Tokenize(text ?? "").Where(IsDistinctiveToken), StringComparer.OrdinalIgnoreCase);

        // Mixed letters and digits, as in contract codes (B174, NB32F, NB10E)
        private static bool IsCodeToken(string t) => t.Any(char.IsLetter) && t.Any(char.IsDigit);

        /// <summary>
        /// Tokens of 4+ chars are kept unless in _stop; _generic words are kept here and filtered
        /// later by IsDistinctiveToken. 2–3 char tokens are kept only when they mix letters and
        /// digits, and single chars are always dropped.
        /// </summary>
        private static void AddToken(HashSet<string> set, System.Text.StringBuilder sb)
        {
            if (sb.Length >= 4)
            {
                var t = sb.ToString();
                if (!_stop.Contains(t)) set.Add(t);
                return;
            }
            if (sb.Length >= 2)
            {
                // Short tokens kept only for contract codes (B174, NB32F) — require a mix of letters AND digits
                var t = sb.ToString();
                var hasLetter = false; var hasDigit = false;
                foreach (var ch in t) { if (char.IsLetter(ch)) hasLetter = true; else if (char.IsDigit(ch)) hasDigit = true; }
                if (hasLetter && hasDigit) set.Add(t);
            }
        }

        /// <summary>
        /// Project from the path markers: the latest marker in the path wins, and at the same
        /// position the longer one. Fixed markers name their project; open markers take the
        /// folder that follows them.
        /// </summary>
        public (string? Project, string Confidence) ResolveFromPath(string? path)
        {
            if (string.IsNullOrWhiteSpace(path)) return (null, "Unknown");

            string? project = null;
            var confidence = "Unknown";
            var bestIndex = -1;
            var bestLength = 0;

            // Each pattern is located at its first occurrence only. A later position beats an
            // earlier one, so the deepest marker in the path decides, and at the same position the
            // longer pattern wins. At equal position and length the earlier list entry stays, so
            // user markers beat the default URL markers appended in LoadRoots.
            foreach (var (pattern, markerProject, separator) in _pathMarkers)
            {
                var idx = path.IndexOf(pattern, StringComparison.OrdinalIgnoreCase);
                if (idx < 0) continue;
                if (bestIndex >= 0 && idx < bestIndex) continue;
                if (bestIndex >= 0 && idx == bestIndex && pattern.Length <= bestLength) continue;

                if (markerProject != null)
                {
                    project = markerProject;
                    confidence = "Auto";
                    bestIndex = idx;
                    bestLength = pattern.Length;
                }
                else
                {
                    var parts = path.Substring(idx + pattern.Length)
                        .Split(new[] { separator }, StringSplitOptions.RemoveEmptyEntries);
                    // A marker with nothing after it is skipped without taking the lead, so an
                    // earlier marker can still decide.
                    if (parts.Length == 0) continue;
                    // Unescaped so "Riverside%20Sewer" becomes "Riverside Sewer". The folder is
                    // not checked against known projects here; Resolve does that.
                    var folder = Uri.UnescapeDataString(parts[0]).Trim();
                    if (string.IsNullOrWhiteSpace(folder)) continue;
                    folder = TryResolveDeeper(folder, parts, separator) ?? folder;
                    project = folder;
                    confidence = "Auto";
                    bestIndex = idx;
                    bestLength = pattern.Length;
                }
            }

            return project != null ? (project, confidence) : (null, "Unknown");
        }

        /// <summary>
        /// When the first folder is itself an open marker's name, the next folder is the project.
        /// </summary>
        private string? TryResolveDeeper(string candidate, string[] parts, char separator)
        {
            // Only one level deeper. Example: with an open marker "Projects\", ".../Shared
            // Documents/Projects/Riverside/a.pdf" resolves to "Riverside" instead of "Projects".
            if (parts.Length < 2) return null;
            foreach (var (pattern, markerProject, _) in _pathMarkers)
            {
                if (markerProject != null) continue;
                // Trimming separators turns the pattern back into the bare marker name, so
                // "Projects\" and "Projects/" both compare as "Projects".
                var marker = pattern.Trim('\\', '/');
                if (string.IsNullOrWhiteSpace(marker) || !candidate.Equals(marker, StringComparison.OrdinalIgnoreCase))
                    continue;
                var deeper = Uri.UnescapeDataString(parts[1]).Trim();
                if (!string.IsNullOrWhiteSpace(deeper)) return deeper;
            }
            return null;
        }

        // Active markers, replaced on LoadRoots
        private List<(string Pattern, string? Project, char Separator)> _pathMarkers = new();

        // Default URL markers for SharePoint document libraries
        private static readonly (string, string?, char)[] DefaultUrlMarkers =
        {
            ("Shared Documents/", null, '/'),
            ("Shared%20Documents/", null, '/')
        };

        private static readonly HashSet<string> AmbiguousApps = new(System.StringComparer.OrdinalIgnoreCase)
            { "WhatsApp","Teams","ms-teams","slack" };

        // Tags whose signal may be guessed from by token overlap.
        private static readonly HashSet<string> _guessableTags = new(System.StringComparer.OrdinalIgnoreCase)
            { "Claude", "Outlook", "WhatsApp", "ChatGPT", "Codex", "Teams", "Grok Bot" };

        // A "Tender" or "Tenders" folder directly under a drive or share root.
        private static readonly Regex TopLevelTenderFolder = new(
            @"^(?:[A-Za-z]:|\\\\[^\\]+\\[^\\]+|\\\\[^\\]+)\\Tenders?(?:\\|$)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// True for a "Tender(s)" folder at a drive or share root, or a path under a loaded tender root.
        /// </summary>
        public static bool IsTenderPath(string? path)
        {
            // Example: "C:\Tenders\x", "\\srv\share\Tender" and "\\srv\Tenders" match at the top
            // level, and a loaded root "D:\Work\Bids" matches "D:\Work\Bids\x" but not
            // "D:\Work\Bids2".
            if (string.IsNullOrWhiteSpace(path)) return false;
            var p = path.Trim().Replace('/', '\\');
            // URLs are never tender paths, even after slash normalisation.
            if (p.Contains("://", System.StringComparison.Ordinal)) return false;
            if (TopLevelTenderFolder.IsMatch(p)) return true;
            var roots = _tenderRoots;
            if (roots == null) return false;
            foreach (var root in roots)
            {
                var r = root.Replace('/', '\\');
                if (p.Length >= r.Length && p.StartsWith(r, System.StringComparison.OrdinalIgnoreCase))
                {
                    // Roots were stored without trailing separators, so this boundary check holds.
                    if (p.Length == r.Length || p[r.Length] == '\\') return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A known project from the folder overrides for a tender path, else the "Tenders" project.
        /// </summary>
        public static string? ResolveTenderBucket(string? path)
        {
            var overrideBucket = MatchFolderOverride(path);
            if (overrideBucket != null && IsKnownProject(overrideBucket)) return overrideBucket;
            // Returns the trimmed catalogue spelling of "Tenders", or null when no such row is
            // loaded.
            return KnownProjects?.FirstOrDefault(p => string.Equals(p?.Trim(), "Tenders",
                System.StringComparison.OrdinalIgnoreCase))?.Trim();
        }

        /// <summary>
        /// Project of the longest folder override the path lies in.
        /// </summary>
        public static string? MatchFolderOverride(string? path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            var index = _folderOverrides;
            if (index == null || index.Count == 0) return null;
            foreach (var e in index)
            {
                var prefix = e.Folder;
                var project = e.Project;
                // Either separator may follow the prefix, but the prefix itself is compared
                // literally, separators included. The project is not checked here; callers check
                // it.
                if (path.Length >= prefix.Length && path.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase)
                    && (path.Length == prefix.Length || path[prefix.Length] is '\\' or '/'))
                    return project;
            }
            return null;
        }

        /// <summary>
        /// Longest-prefix hit in a (folder, project) index: path starts with a folder followed by a
        /// separator (or exactly equals it). First (longest) match wins.
        /// </summary>
        private static (string Folder, string Project)? LongestFolderHit(
            List<(string Folder, string Project)>? index, string? path)
        {
            if (string.IsNullOrWhiteSpace(path) || index == null) return null;
            foreach (var entry in index)
            {
                var (folder, project) = entry;
                if (path.Length >= folder.Length && path.StartsWith(folder, System.StringComparison.OrdinalIgnoreCase)
                    && (path.Length == folder.Length || path[folder.Length] is '\\' or '/'))
                    return (folder, project);
            }
            return null;
        }

        /// <summary>Project folder or known folder override that claims <paramref name="windowTitle"/> or <paramref name="detail"/>,
        /// as (evidence path, folder, folder project).</summary>
        public static (string UiPath, string Folder, string FolderProject)? FolderRuleHit(string? windowTitle, string? detail)
        {
            var candidates = new[] { detail, windowTitle, ExtractEmbeddedLocalPath(detail), ExtractEmbeddedLocalPath(windowTitle) };
            // A tender candidate disables folder rules entirely, so learned folder overrides never
            // apply to tender paths.
            if (candidates.Any(IsTenderPath)) return null;
            // Project-folder rules (longest wins), then non-standard docs-root overrides.
            foreach (var c in candidates)
            {
                // All candidates are tried against project folders before any override. c is
                // non-null here because a null path never hits.
                if (LongestFolderHit(_projectFolders, c) is { } hit) return (c!.Trim(), hit.Folder, hit.Project);
            }
            foreach (var c in candidates)
            {
                if (LongestFolderHit(_folderOverrides, c) is { } ovr && IsKnownProject(ovr.Project))
                    return (c!.Trim(), ovr.Folder, ovr.Project);
            }
            return null;
        }

        /// <summary>Longest-prefix project folder match.</summary>
        public static string? MatchProjectFolder(string? path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            var index = _projectFolders;
            if (index == null || index.Count == 0) return null;

            foreach (var entry in index)
            {
                var folder = entry.Folder;
                var project = entry.Project;
                // Example: "X:\Proj\Riverside" matches "X:\Proj\Riverside\a.dwg" and the folder
                // itself, but not "X:\Proj\Riverside Phase 2".
                if (path.Length >= folder.Length &&
                    path.StartsWith(folder, System.StringComparison.OrdinalIgnoreCase) &&
                    (path.Length == folder.Length || path[folder.Length] is '\\' or '/'))
                    return project;
            }
            return null;
        }

        /// <summary>
        /// Infers the project from the deepest path segment that resolves to a known project name.
        /// </summary>
        public static string? MatchProjectNameSegment(string? path)
        {
            if (KnownProjects is not { Count: > 0 } projects || string.IsNullOrWhiteSpace(path)) return null;
            // Local paths only, and text without any separator is not a path.
            if (path.IndexOf("://", System.StringComparison.Ordinal) >= 0) return null;
            if (path.IndexOf('\\') < 0 && path.IndexOf('/') < 0) return null;

            var parts = path.Split(new[] { '\\', '/' }, System.StringSplitOptions.RemoveEmptyEntries);
            // Deepest segment first. Example: "D:\Work\Riverside\Dwg" tries "Dwg", "Riverside" and
            // "Work"; "D:" is skipped as shorter than 3.
            for (var i = parts.Length - 1; i >= 0; i--)
            {
                var seg = parts[i].Trim();
                if (seg.Length < 3) continue;
                if (ReviewedProjectNames.Resolve(seg, projects) is { } canonical) return canonical;
            }
            return null;
        }

        /// <summary>
        /// Longest known project name that leads the signal, followed by its end or a separator;
        /// else a reviewed old name that leads it, mapped to its current row.
        /// </summary>
        public static string? MatchLeadingProjectName(string? signal)
        {
            // An empty catalogue is allowed here, and reviewed old names are still tried.
            if (KnownProjects is not { } projects || string.IsNullOrWhiteSpace(signal)) return null;
            var s = signal.Trim();
            string? best = null;
            foreach (var raw in projects)
            {
                if (string.IsNullOrWhiteSpace(raw) || raw.Trim().Length < 3) continue;
                var name = raw.Trim();
                if (!s.StartsWith(name, StringComparison.OrdinalIgnoreCase)) continue;
                // The character after the name must be a separator, so "Riverside" does not lead
                // "Riversidex". The longest leading name wins, e.g. "Riverside Sewer" over
                // "Riverside".
                if (s.Length > name.Length)
                {
                    var sep = s[name.Length];
                    if (sep is not ' ' and not ',' and not '-' and not ':' and not '|' and not '—') continue;
                }
                if (best == null || name.Length > best.Length) best = name;
            }
            if (best != null)
                return best;

            // Old names are tried only when no current name leads, longest first.
            foreach (var (from, to) in ReviewedProjectNames.Entries.OrderByDescending(a => a.Item1.Length))
                if (s.StartsWith(from, StringComparison.OrdinalIgnoreCase) &&
                    (s.Length == from.Length || s[from.Length] is ' ' or ',' or '-' or ':' or '|' or '—') &&
                    ReviewedProjectNames.Resolve(from, projects) is { } canonical)
                    return canonical;
            return null;
        }

        /// <summary>
        /// True when the name is one of the known projects (case-insensitive).
        /// </summary>
        public static bool IsKnownProject(string? name)
        {
            // Names are compared as given, without trimming.
            if (KnownProjects is not { Count: > 0 } projects || string.IsNullOrWhiteSpace(name)) return false;
            foreach (var p in projects)
                if (string.Equals(p, name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Subject part of an Outlook window title, without the Outlook and account suffixes.
        /// Null for standard folder names and for text that still holds an address.
        /// </summary>
        internal static string? ResolveFromOutlookTitle(string? title)
        {
            if (string.IsNullOrWhiteSpace(title)) return null;
            // Strip " - Outlook" suffix
            var cleaned = title;
            var outlookSuffix = cleaned.LastIndexOf(" - Outlook", System.StringComparison.OrdinalIgnoreCase);
            if (outlookSuffix > 0) cleaned = cleaned.Substring(0, outlookSuffix);
            // Drop trailing " - email@domain" account marker the new Outlook UI adds
            var atIdx = cleaned.LastIndexOf(" - ");
            // Drops a trailing " - <account address>" part.
            if (atIdx > 0 && cleaned.Substring(atIdx + 3).Contains('@'))
                cleaned = cleaned.Substring(0, atIdx);
            // Cut at the last '-' before a remaining address
            if (cleaned.Contains('@'))
            {
                var at = cleaned.IndexOf('@');
                // Cuts at the last '-' before the first '@'. With no such dash the title is only
                // an address and gives null.
                var dash = cleaned.LastIndexOf('-', at);
                if (dash > 0) cleaned = cleaned.Substring(0, dash);
                else return null;
            }
            // Example: "Riverside drawings - Outlook" → "Riverside drawings".
            cleaned = cleaned.Trim().TrimEnd('-').Trim();
            if (string.IsNullOrWhiteSpace(cleaned)) return null;
            // Standard folder names are noise, not project signal.
            if (new[] { "Inbox", "Sent Items", "Drafts", "Outbox", "Deleted Items", "Junk Email", "Calendar",
                        "Contacts", "Snoozed", "Favourites", "RSS Feeds", "Conversation History", "Sync Issues" }
                .Any(f => cleaned.Equals(f, System.StringComparison.OrdinalIgnoreCase))) return null;
            // Clean subject that is just an email — also noise
            if (cleaned.Contains('@')) return null;
            return cleaned;
        }
    }
}
