/*
 * Implements Flo chat tool handlers that read a JSON input, resolve the project through
 * ResolveOrError and always answer with plain text instead of throwing to the caller. The
 * destination lookup prefers the application's folder-template service and searches the local file
 * index only when that service is absent. The open-items handler applies planner source health to
 * the summary result before formatting it. The file update handler resolves a write root and
 * target path, asks the user on the UI dispatcher, and only then writes with a recovery copy.
 * Small static helpers score keywords, build a failed parse result and rank store paths.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;

using Syderio.Data;
using Syderio.Modules.AiAssistant.Models;

namespace Syderio.Modules.AiAssistant.Services
{
    public sealed partial class FloToolRegistry
    {
        /// <summary>READONLY — where does X belong? Uses the admin's live
        /// <c>FolderTemplateService</c> mapping when it is available. Only
        /// when that service is missing does it fall back to a best-effort
        /// lookup in the file index.
        ///
        /// A purpose that is not one of the approved keys is rejected
        /// outright instead of being guessed into a folder.</summary>
        private async Task<string> Exec_GetDestinationAsync(JsonElement input)
        {
            // Yielding first means the caller gets an incomplete task back before any of the
            // synchronous lookups below run.
            await Task.Yield();
            // A missing or null "kind" becomes empty and is caught by the check below; GetString
            // throws if the value is not a JSON string.
            string kind = input.TryGetProperty("kind", out var kk) ? kk.GetString() ?? "" : "";
            string projName = input.TryGetProperty("project_name", out var pn) ? pn.GetString() ?? "" : "";
            if (string.IsNullOrWhiteSpace(kind) || string.IsNullOrWhiteSpace(projName))
                return "Error: kind and project_name are both required.";

            // On success kind is replaced by the normalized key used by every lookup below; the
            // sensitive flag only picks which refusal is sent.
            if (!TryNormalizeSafePurpose(kind, out kind, out bool sensitive))
            {
                return sensitive
                    ? "Blocked - Sensitive/Personnel paths are not exposed through Flo chat."
                    : "That is not one of Flo's approved filing-purpose keys, so I did not guess a folder.";
            }

            // When resolution fails, dbProject is null and the returned string is the error
            // message for the user.
            var project = ResolveOrError(projName, out var dbProject);
            if (dbProject == null) return project;

            var app = Application.Current as App;
            var templates = app?.FolderTemplates;
            // Once the template service exists, its answer is final: none of its three outcomes
            // falls through to the index search.
            if (templates != null)
            {
                // The per-project override is loaded first so that
                // ResolvePath sees the project's own template settings.
                Guid projId = (app?.ProjectNameLookup?.TryGetIdByName(dbProject)) ?? Guid.Empty;
                if (projId != Guid.Empty)
                {
                    // A failed override load is swallowed, so resolution continues with whatever
                    // template state is already loaded.
                    try { await templates.LoadProjectOverrideAsync(projId); }
                    catch { }
                }
                string configured = templates.ResolvePath(dbProject, kind, projId);
                if (!string.IsNullOrWhiteSpace(configured))
                    return $"For **{dbProject}**, {kind} is configured as: `{configured}`.";
                // Omitted is checked only after no path resolves, so a configured path wins over
                // an omission flag.
                if (templates.IsOmitted(kind, projId))
                    return $"The filing template says **{dbProject}** does not use the `{kind}` folder purpose.";
                return $"No `{kind}` folder is linked for **{dbProject}**. Set it in the project's filing template before saving files there.";
            }

            // Folder-name hints per purpose key, used for the index fallback.
            string[] hints = kind switch
            {
                "diary"       => new[] { "Diary", "Dagboek" },
                "emails"      => new[] { "Emails", "Correspondence", "Korrespondensie" },
                "letters"     => new[] { "Letters", "Briewe" },
                "meetings"    => new[] { "Meetings", "Vergaderings" },
                "invoices"    => new[] { "Certificates", "Invoices", "Finansies", "Finance" },
                "photos_site" => new[] { "Photos", "Foto", "08 Photos" },
                "drawings"    => new[] { "Drawings", "Tekeninge" },
                "reports"     => new[] { "Reports", "Verslae" },
                _             => new[] { kind },
            };
            var indexRead = _index.ReadFilesWithStatus(dbProject);
            // A failed index read is reported rather than treated as an empty index, so "not
            // found" is never claimed from unread data.
            if (!indexRead.Success)
                return "I could not verify a destination because the local file-index database could not be read. I did not guess. Error: " + indexRead.Error;
            var files = indexRead.Items;
            // Hints are tried in order and the first file containing a hint wins, so list order
            // and index order decide the answer.
            foreach (var hint in hints)
            {
                var hit = files.FirstOrDefault(f => f.RelativePath.Contains(hint, StringComparison.OrdinalIgnoreCase));
                if (hit != null)
                {
                    // Example: for "Admin/03 Diary/Week1/x.pdf" with hint "Diary", the segments
                    // are Admin, 03 Diary, Week1, x.pdf; hitIdx is 1 and the folder is "Admin/03
                    // Diary".
                    var segs = hit.RelativePath.Split('/');
                    int hitIdx = Array.FindIndex(segs, s => s.Contains(hint, StringComparison.OrdinalIgnoreCase));
                    // If the match spans a '/', no single segment contains the hint and the loop
                    // moves on to the next hint.
                    if (hitIdx >= 0)
                    {
                        string folderPath = string.Join('/', segs.Take(hitIdx + 1));
                        return $"For **{dbProject}**, {kind} most likely goes in `{folderPath}`. This is a best-effort index lookup because the filing-template service is unavailable on this PC; verify it before saving.";
                    }
                }
            }
            return $"I could not verify a `{kind}` folder for **{dbProject}** because the filing-template service is unavailable on this PC. I did not guess a destination.";
        }

        /// <summary>Counts how many keywords of the query (words longer
        /// than two characters) occur in the text — KEYWORDS, not the
        /// whole sentence as one literal token.</summary>
        internal static int ScoreContentKeywordsOnly(string query, string hay)
        {
            // Example: "Site diary, week 3" gives tokens site, diary and week; "3" is dropped by
            // the length filter.
            var tokens = query.ToLowerInvariant()
                .Split(new[] { ' ', ',', '.', ';', '\'' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(w => w.Length > 2).ToArray();
            // An empty query, or one made only of short words, scores zero rather than matching
            // everything.
            if (tokens.Length == 0) return 0;
            string h = hay.ToLowerInvariant();
            // Matching is by substring, so "site" also counts inside "website", and a repeated
            // query word counts once per repeat.
            return tokens.Count(h.Contains);
        }
        /// <summary>Failed parse result for the open-items tool: no rows,
        /// with the given reason as the parse error.</summary>
        internal static ServerProjectMemoryParseResult ParseOpenItemsToolResult(string error)
            => new(
                ParseSucceeded: false,
                Rows: Array.Empty<ServerProjectMemoryRow>(),
                ParseError: error);
        /// <summary>Shadow level for a store path: flo.md 0,
        /// _user-notes 1, instructions.md 2, anything else 3.</summary>
        internal static int ClassifyShadowLevel(string n)
        {
            // flo.md and instructions.md must match the whole name, while _user-notes matches
            // anywhere; checks run in this order, so the lower level wins.
            if (n.Equals("flo.md", StringComparison.OrdinalIgnoreCase)) return 0;
            if (n.Contains("_user-notes", StringComparison.OrdinalIgnoreCase)) return 1;
            if (n.Equals("instructions.md", StringComparison.OrdinalIgnoreCase)) return 2;
            return 3;
        }
        /// <summary>Lists the open items of a project, grouped by kind,
        /// and reports any source that could not be checked.</summary>
        private async Task<string> Exec_GetOpenItemsAsync(JsonElement input)
        {
            string projName = input.TryGetProperty("project_name", out var pj) ? pj.GetString() ?? "" : "";
            if (string.IsNullOrWhiteSpace(projName))
                return "Error: project_name is required.";
            var project = ResolveOrError(projName, out var dbProject);
            if (dbProject == null) return project;

            var result = await _summary.GetOpenItemsAsync(dbProject);
            // This runs before SourceWarnings is read below, so whatever it changes on result
            // shapes which message is returned.
            ApplyPlannerSourceHealth(result, _plannerSync);
            var items = result.Items;
            // With no items but unchecked sources, the reply refuses to claim that nothing is
            // open.
            if (items.Count == 0 && result.SourceWarnings.Count > 0)
                return $"I could not verify that nothing is open on \"{dbProject}\". " + $"Unchecked source(s): {string.Join("; ", result.SourceWarnings)}.";
            if (items.Count == 0)
                return "Nothing open on \"" + dbProject + "\" right now (all configured sources checked).";

            var sb = new StringBuilder();
            sb.AppendLine($"Open items for \"{dbProject}\" ({items.Count}):");
            // Groups keep the order in which each kind first appears in the items.
            foreach (var group in items.GroupBy(i => i.Kind))
            {
                sb.AppendLine();
                sb.AppendLine($"**{Pluralise(group.Key, group.Count())}**");
                // Each kind is capped at 20 lines: 23 items of one kind print 20 lines and "… and
                // 3 more", while the header still counts all 23.
                foreach (var item in group.Take(20))
                    sb.AppendLine($"- {item.Reference} — {item.Subject}  ({item.Status}, {item.CreatedAt:yyyy-MM-dd}{(string.IsNullOrEmpty(item.Person) ? "" : ", " + item.Person)})");
                if (group.Count() > 20)
                    sb.AppendLine($"- … and {group.Count() - 20} more");
            }
            // Warnings that remain alongside found items are reported as a partial result.
            if (result.SourceWarnings.Count > 0)
                sb.AppendLine($"\nPartial result - unchecked source(s): {string.Join("; ", result.SourceWarnings)}.");
            return sb.ToString();
        }
        /// <summary>Replaces the text of a project file after the user
        /// confirms; the previous version is kept in the local recovery
        /// area.</summary>
        private async Task<string> Exec_UpdateFileContentAsync(JsonElement input)
        {
            await Task.Yield();
            string projName = input.TryGetProperty("project_name", out var pj)
                ? pj.GetString() ?? "" : "";
            if (string.IsNullOrWhiteSpace(projName))
                return "Which project is the file in?";
            var project = ResolveOrError(projName, out var dbProject);
            if (dbProject == null) return project;

            string rel = input.TryGetProperty("relative_path", out var rp)
                ? rp.GetString() ?? "" : "";
            // A missing new_content becomes an empty string and is still written after
            // confirmation.
            string content = input.TryGetProperty("new_content", out var nc)
                ? nc.GetString() ?? "" : "";
            if (string.IsNullOrWhiteSpace(rel))
                return "Which file should I update (path relative to the project)?";

            var rootResolution = await ResolveProjectRootPathForWriteAsync(dbProject);
            // Without a verified root, nothing is written and any resolver error is passed
            // through.
            if (string.IsNullOrWhiteSpace(rootResolution.Path))
                return rootResolution.Error ?? $"I could not verify the current folder for \"{dbProject}\". Nothing was changed.";

            // The target resolver supplies either the full path or the message to return.
            if (!TryResolveExternalFileTarget(rootResolution.Path, rel, out var full, out var relErr))
                return relErr;

            // The answer stays No unless the dialog explicitly returns Yes; a missing dispatcher
            // or a dialog exception leaves it false.
            bool yes = false;
            try
            {
                var disp = Application.Current?.Dispatcher;
                if (disp != null)
                    yes = disp.Invoke(() => MessageBox.Show(
                        $"Update this file in \"{dbProject}\"?\n\n{rel}\n\nThis replaces the existing file with my new version.",
                        "Update file", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes);
            }
            catch { yes = false; }
            if (!yes) return "No problem — I left that file as it is.";

            try
            {
                // The helper returns the recovery location shown to the user; any write exception
                // becomes a reply instead of propagating.
                string recovery = ReplaceExternalTextFileWithRecovery(full, content);
                return $"Done — I updated {rel} in \"{dbProject}\". The previous version is protected in Syderio's local recovery area at `{recovery}`.";
            }
            catch (Exception ex) { return "Couldn't write that file: " + ex.Message; }
        }
    }
}
