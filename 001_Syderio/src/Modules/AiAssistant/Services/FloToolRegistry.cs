using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Syderio.Helpers;
using Syderio.Modules.Planner.Services;
namespace Syderio.Modules.AiAssistant.Services
{
    // Builds the tool list for one chat and holds the per-chat safety state: pending attachments and
    // their confirmations, session confirmations for reads and moves, and project-folder resolution
    // (writes only ever land in a verified project folder; reads may use a labelled best-effort fallback).
    public sealed partial class FloToolRegistry
    {
        private readonly FloIndexRepository _index;
        private readonly FloProjectSummaryService _summary;
        private readonly string _documentsRoot;              // legacy base — fallback only
        private readonly PlannerSync? _plannerSync;          // null when Planner isn't connected
        private readonly string _userName;                   // the signed-in user
        private bool _readFileConfirmedThisSession;
        // Upper bound on what a single tool call may pull off disk or out of one document.
        private const long ReadFileMaxBytes = 5L * 1024 * 1024;
        // Built once per registry and reused for every turn of the chat.
        private IReadOnlyList<FloTool>? _builtTools;
        private bool _moveFileAllowedThisSession;
        private readonly HashSet<string> _confirmedAttachmentIds = new(StringComparer.OrdinalIgnoreCase);
        internal const string FileContentCloudDisclosure =
            "The content will be sent to the cloud AI service selected for this chat (for example GPT or Claude). OK to read?";
        internal const string FileContentCloudDisclosureTitle =
            "Confirm — sending file contents to the selected cloud AI service";
        private const int ProjectMemoryContextLimit = 100000;
        private const int ServerMemoryContextLimit = 70000;

        public Dictionary<string, AttachmentInfo> PendingAttachments { get; } = new();

        public FloToolRegistry(FloIndexRepository index, FloProjectSummaryService summary, string documentsRoot,
            PlannerSync? plannerSync = null, string userName = "")
        {
            _index = index;
            _summary = summary;
            _documentsRoot = documentsRoot;
            _plannerSync = plannerSync;
            _userName = userName;
        }

        public void AuthorizeFileAttachments(IEnumerable<string> attachmentIds)
        {
            // Only ids that are currently pending can be confirmed; unknown ids are ignored.
            foreach (var id in attachmentIds.Where(PendingAttachments.ContainsKey))
                _confirmedAttachmentIds.Add(id);
        }

        public bool ConsumeFileAttachmentAuthorization(string attachmentId)
            => _confirmedAttachmentIds.Remove(attachmentId);

        // Discards pending attachments (deleting their temp files) and their confirmations.
        // Entries whose id starts with "fireflies-" are kept.
        public void ClearPendingAttachments()
        {
            // ToList takes a snapshot, because entries are removed from the dictionary inside the
            // loop.
            foreach (var (id, attachment) in PendingAttachments.ToList())
            {
                // Ids starting with "fireflies-" survive the clear, together with their
                // confirmations.
                if (id.StartsWith("fireflies-", StringComparison.OrdinalIgnoreCase)) continue;
                if (attachment.IsTempFile)
                {
                    // A temp file that cannot be deleted is only logged, and its entry is still
                    // removed so the clear always finishes.
                    try { if (File.Exists(attachment.SourcePath)) File.Delete(attachment.SourcePath); }
                    catch (Exception ex) { Logger.Warn($"[Flo attachment cleanup] {ex.Message}"); }
                }
                PendingAttachments.Remove(id);
                _confirmedAttachmentIds.Remove(id);
            }
        }

        // Older resolver: the shared project root first, then the legacy documents folder.
        private async Task<string?> ResolveProjectRootPathLegacy(string projectName)
        {
            try
            {
                var app = System.Windows.Application.Current as App;
                Guid? pidMaybe = app?.ProjectNameLookup?.TryGetIdByName(projectName);
                Guid pid = pidMaybe ?? Guid.Empty;
                if (pid != Guid.Empty && app?.FolderTemplates != null)
                    try { await app.FolderTemplates.LoadProjectOverrideAsync(pid); } catch { }
                string? sharedRoot = app?.FolderTemplates?.ResolveProjectRoot(projectName, pid);
                if (!string.IsNullOrWhiteSpace(sharedRoot)) return sharedRoot;
            }
            catch { /* fall back to legacy path below */ }
            if (!string.IsNullOrWhiteSpace(_documentsRoot))
            {
                var legacyPath = Path.Combine(_documentsRoot, projectName);
                if (Directory.Exists(legacyPath)) return legacyPath;
            }
            return null;
        }

        private Task<ProjectRootPathResolution> ResolveProjectRootPathForReadAsync(string projectName)
            => ResolveProjectRootPathAsync(projectName, requireVerifiedWrite: false);

        private Task<ProjectRootPathResolution> ResolveProjectRootPathForWriteAsync(string projectName)
            => ResolveProjectRootPathAsync(projectName, requireVerifiedWrite: true);

        // v4.0.73: honours the exact linked project folder on this PC. Reads prefer verified data but
        // keep a clearly labelled best-effort fallback. Writes remain fail-closed when the current
        // project setting cannot be verified: they must not guess, migrate or create elsewhere.
        private async Task<ProjectRootPathResolution> ResolveProjectRootPathAsync(
            string projectName, bool requireVerifiedWrite)
        {
            var app = System.Windows.Application.Current as App;
            var templates = app?.FolderTemplates;
            if (templates is null)
            {
                if (requireVerifiedWrite)
                {
                    return new ProjectRootPathResolution(null, Guid.Empty, false, null,
                        "I cannot verify the current project folder because filing settings are not ready on this PC. Nothing was changed.");
                }

                return ResolveLegacyReadFallback(projectName, Guid.Empty,
                    "The current project-folder setting could not be checked because filing settings are not ready. This is a local best-effort location.");
            }

            var projectId = await ResolveProjectIdForServerMemoryAsync(app, projectName);
            if (projectId == Guid.Empty)
            {
                if (requireVerifiedWrite)
                {
                    return new ProjectRootPathResolution(null, Guid.Empty, false, null,
                        "I cannot match this to its company project record, so I cannot verify the current project folder. Nothing was changed.");
                }

                // Reads with no project id still try a name match through the templates, and the
                // result is marked best-effort so WithProjectRootNotice puts the warning in front
                // of the answer.
                var inferred = templates.ResolveProjectRoot(projectName, Guid.Empty);
                if (!string.IsNullOrWhiteSpace(inferred) && Directory.Exists(inferred))
                    return new ProjectRootPathResolution(inferred, Guid.Empty, true,
                        "The company project ID could not be verified. This read uses a local best-effort folder matched by name.", null);
                return ResolveLegacyReadFallback(projectName, Guid.Empty,
                    "The company project ID could not be verified. This read uses a local best-effort folder matched by name.");
            }

            bool overridesAreCurrent;
            // A failed or stale override load blocks writes below rather than using a folder that
            // may have moved.
            try { overridesAreCurrent = await templates.LoadProjectOverrideAsync(projectId); }
            catch (Exception ex)
            {
                Logger.Warn($"[Flo project root] override refresh failed for {projectId}: {ex.Message}");
                overridesAreCurrent = false;
            }

            if (!overridesAreCurrent)
            {
                if (requireVerifiedWrite)
                {
                    return new ProjectRootPathResolution(null, projectId, false, null,
                        "I cannot verify the current project folder right now. Nothing was filed, moved or changed.");
                }

                var fallback = templates.ResolveProjectRoot(projectName, projectId);
                if (!string.IsNullOrWhiteSpace(fallback) && Directory.Exists(fallback))
                    return new ProjectRootPathResolution(fallback, projectId, true,
                        "The current company project-folder setting could not be checked. This read uses the best local location available and may be out of date.", null);
                return ResolveLegacyReadFallback(projectName, projectId,
                    "The current company project-folder setting could not be checked. This read uses the best local location available and may be out of date.");
            }

            // ResolveProjectRootStrict is the only source a write can use. Every write branch
            // before and after it returns a null path with an error rather than a fallback.
            var explicitRoot = templates.ResolveProjectRootStrict(projectName, projectId);
            if (!string.IsNullOrWhiteSpace(explicitRoot) && Directory.Exists(explicitRoot))
                return new ProjectRootPathResolution(explicitRoot, projectId, false, null, null);

            if (requireVerifiedWrite)
            {
                return new ProjectRootPathResolution(null, projectId, false, null,
                    "The current project record does not link to an available folder on this PC. Nothing was filed, moved or changed.");
            }

            var readFallback = templates.ResolveProjectRoot(projectName, projectId);
            if (!string.IsNullOrWhiteSpace(readFallback) && Directory.Exists(readFallback))
                return new ProjectRootPathResolution(readFallback, projectId, true,
                    "No explicit current project folder is linked on this PC. This read uses an inferred local folder as a best-effort fallback.", null);
            return ResolveLegacyReadFallback(projectName, projectId,
                "No explicit current project folder is linked on this PC. This read uses an inferred local folder as a best-effort fallback.");
        }

        private ProjectRootPathResolution ResolveLegacyReadFallback(
            string projectName, Guid projectId, string notice)
        {
            if (!string.IsNullOrWhiteSpace(_documentsRoot))
            {
                var legacy = Path.Combine(_documentsRoot, projectName);
                if (Directory.Exists(legacy))
                    return new ProjectRootPathResolution(legacy, projectId, true, notice, null);
            }
            // Even when no folder is found, BestEffort stays true, so the caller gets both the
            // notice and the not-available error.
            return new ProjectRootPathResolution(null, projectId, true, notice,
                "Project folder for '" + projectName + "' is not available on this PC.");
        }

        private static string WithProjectRootNotice(
            string result, ProjectRootPathResolution resolution)
            => resolution.BestEffort && !string.IsNullOrWhiteSpace(resolution.Notice)
                ? "Important: " + resolution.Notice + "\n\n" + result
                : result;

        public IReadOnlyList<FloTool> BuildAll()
        {
            // The list is cached after the first call, so every later call returns the same
            // instances.
            if (_builtTools is not null) return _builtTools;
            var tools = new List<FloTool>
            {
                // ---- v3.91: context tools --------------------------------------------------
                ListProjects(),
                ReadFloIndex(),
                ReadFloOpenItems(),
                ReadFloGlance(),
                ListFolder(),
                // ---- v3.66: discovery tools -------------------------------------------------
                FindFile(),
                ReadProjectMemory(),
                // ---- v3.55: document reads --------------------------------------------------
                ReadFile(),
                // ---- v3.70: native handoff ---------------------------------------------------
                // open_file_in_default_app opens an already-existing project file in its registered
                // Windows application.
                OpenFileInDefaultApp(),
                WhereShouldThisGo(),
                OpenSyderioScreen(),
                // ---- v3.66: write/email/teams tools -----------------------------------------
                CreatePlannerTask(),
                DraftTaskFromOpenEmail(),
                SendEmail(),
                SendMeetingInvite(),
                FindStaff(),
                RunEmailArchive(),
                AddProjectReminder(),
                UpdateProjectMemory(),
                MoveFile(),
                // v4.0.8 — reads My Tasks' open Planner tasks, so Flo can say what's assigned to the user.
                ListMyTasks(),
                CompletePlannerTask(),
                UpdatePlannerTask(),
                // ---- v3.89: "what's outstanding & my timesheet?" --------------------------
                WhatsOutstanding(),
                FileAttachment(),
                // ---- v3.97: "how many hours did I put in…?" --------------------------------
                QueryMyHours(),
                FirefliesStatus(),
                // ---- v3.107: propose_change --------------------------------------------------
                ProposeProjectChange(),
                // ---- v3.118: update_external_file --------------------------------------------
                UpdateExternalFile(),
                // ---- v3.122: Working Memory tools --------------------------------------
                ReadProjectInstructions(),
                UpdateProjectInstructions(),
                RememberFact(),
                ForgetFact(),
                ListMyMemory(),
                ReviewCompanyMemory(),
            };
            _builtTools = tools;
            return tools;
        }

        // v3.80 — Resolve display-name input into concrete recipient addresses.
        private async Task<(string recipient, string display, int hitCount, string? ambiguity)> ResolveRecipientAsync(string to)
        {
            to = (to ?? "").Trim();
            // Any input containing '@' is treated as an address and used as typed, without a
            // directory lookup.
            if (to.Contains('@')) return (to, to, 1, null);                          // already an address
            var search = await SearchStaffAsync(to, 8);
            if (!search.Success)
                return ("", to, -1, search.Error ?? "I couldn't check the company directory right now.");
            var src = search.Hits;
            if (src.Count == 1)
            {
                var hit = src[0];
                return (hit.Email, $"{hit.Name} <{hit.Email}>", 1, null);
            }
            // With two or more matches the recipient is left empty and the question goes back to
            // the user, so nobody is picked at random.
            if (src.Count > 1)
            {
                var names = string.Join("; ", src.Select(h => $"{h.Name} ({h.Email})"));
                return ("", to, src.Count,
                    $"There are {src.Count} people matching \"{to}\": {names}. Which one should I email?");
            }
            // An unmatched name is passed through as typed with a hit count of 0; the caller
            // decides whether to use it.
            return (to, to, 0, null);                                                // unrecognised — leave as typed
        }

        // ================= v3.66: project resolution (shared) ==========================
        // Lenient resolution for a project NAME the user typed: exact (case-insensitive) match wins;
        // otherwise a single all-words match among indexed projects. Failing that, an exact match in the
        // company's project list counts only if its folder exists on this PC.
        private string? ResolveProjectName(string queryOrName)
        {
            var indexed = _index.ReadIndexedProjectsWithStatus().Items;
            var exact = indexed.FirstOrDefault(p =>
                string.Equals(p, queryOrName, StringComparison.OrdinalIgnoreCase));
            if (exact is not null) return exact;

            var byWords = FilterByAllWords(indexed, queryOrName);
            // A unique word match is accepted, but more than one returns null instead of picking
            // the first.
            if (byWords.Count == 1) return byWords[0];
            if (byWords.Count > 1) return null;                        // ambiguous

            // Not in FloIndex — check the live portal project list before giving up.
            return ResolvePortalProjectName(queryOrName);
        }

        // The portal half of ResolveProjectName, in a method of its own so the index half runs
        // without loading WPF.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static string? ResolvePortalProjectName(string queryOrName)
        {
            try
            {
                if (System.Windows.Application.Current is not App app) return null;
                var shared = new List<string>();
                // A portal-only name counts only on an exact match whose folder exists here, so a
                // project that is not synced cannot resolve.
                var portalMatch = app.TimesheetSync?.TryGetSharedProjectNames(out shared, out _) == true
                    ? shared.FirstOrDefault(p => string.Equals(p, queryOrName, StringComparison.OrdinalIgnoreCase))
                    : null;
                if (portalMatch is not null)
                {
                    var pid = app.ProjectNameLookup?.TryGetIdByName(portalMatch) ?? Guid.Empty;
                    var sharedRoot = app.FolderTemplates?.ResolveProjectRoot(portalMatch, pid);
                    if (!string.IsNullOrWhiteSpace(sharedRoot) && Directory.Exists(sharedRoot))
                        return portalMatch;
                }
            }
            catch { /* fall through to the explanation below */ }
            return null;
        }

        // Shared word-match for the project name typed. Every token given must appear (case-insensitive)
        // somewhere in the name — so "workshop" still finds "Syderio Office Workshop".
        //
        // Shared by ResolveProjectName and ResolveOrError (its "did you mean" list): they must agree.
        private static List<string> FilterByAllWords(IEnumerable<string> source, string query)
        {
            var words = query.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // An empty or whitespace query matches every name.
            if (words.Length == 0) return source.ToList();
            return source.Where(p => words.All(w => p.Contains(w, StringComparison.OrdinalIgnoreCase))).ToList();
        }

        // v4.0.25 — resolve a human pay-period name to a one-month span. v4.0.27 — absolute months.
        //
        //   "April" / "apr"           -> That month this year, or last year if it hasn't arrived yet.
        //   "2026-04" / "2026/04"     -> That month.
        //   "April 2026" / "Apr 2026" -> That month, spelled out.
        //   "2026-04-12"              -> The whole month containing that date.
        private static bool TryParseAbsoluteMonth(
            string raw, DateTime today, out DateTime first, out DateTime last)
        {
            first = last = default;
            raw = (raw ?? "").Trim();
            if (raw.Length == 0) return false;
            var inv = System.Globalization.CultureInfo.InvariantCulture;

            // "yyyy-MM-dd" widens a single date to its whole month.
            if (DateTime.TryParseExact(raw, new[] { "yyyy-MM", "yyyy/MM", "MMMM yyyy", "MMM yyyy", "yyyy-MM-dd" },
                    inv, System.Globalization.DateTimeStyles.None, out var parsed))
                first = new DateTime(parsed.Year, parsed.Month, 1);
            else if (DateTime.TryParseExact(raw, new[] { "MMMM", "MMM" },
                    inv, System.Globalization.DateTimeStyles.None, out parsed))
            {
                // Bare month name: this year if the month has arrived, otherwise last year's.
                var year = today.Year;
                // A bare month later than the current month means last year: in March, "April"
                // gives April of last year.
                if (parsed.Month > today.Month) year--;
                first = new DateTime(year, parsed.Month, 1);
            }
            else return false;

            // The last day is the day before the next month's first, so leap years come out right.
            // "2024-02" gives Feb 1 to Feb 29, 2024.
            var monthAfter = first.AddMonths(1);
            last = monthAfter.AddDays(-1);
            return true;
        }

        // v3.80 — Every project FLO can see anywhere: this PC's FloIndex AND the company's project list
        // on the portal.
        private List<string> AllKnownProjectNames() => AllKnownProjectNamesWithStatus().Names;

        private (List<string> Names, List<string> SourceIssues) AllKnownProjectNamesWithStatus()
        {
            var names = new List<string>();
            var sourceIssues = new List<string>();

            FloIndexReadResult<string> indexed = _index.ReadIndexedProjectsWithStatus();
            names.AddRange(indexed.Items);
            // A source that fails still lets the others contribute; the failure is reported in
            // SourceIssues.
            if (!indexed.Success) sourceIssues.Add("the local file-index project list could not be read");

            try
            {
                var app = System.Windows.Application.Current as App;
                if (app?.TimesheetSync is null)
                    sourceIssues.Add("the company project list was unavailable");
                else
                {
                    var shared = new List<string>();
                    var sharedSucceeded = app.TimesheetSync.TryGetSharedProjectNames(
                        out shared, out string? sharedFailure);
                    names.AddRange(shared);
                    if (!sharedSucceeded)
                        sourceIssues.Add(string.IsNullOrWhiteSpace(sharedFailure)
                            ? "the company project list could not be read"
                            : $"the company project list could not be read ({sharedFailure})");
                }
            }
            catch (Exception ex)
            {
                Logger.Warn($"[Flo projects] company project list: {ex.Message}");
                sourceIssues.Add("the company project list could not be read");
            }

            // Blank names are dropped and duplicates across the two sources are merged ignoring
            // case, keeping the first spelling seen.
            return (names.Where(n => !string.IsNullOrWhiteSpace(n))
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                    sourceIssues.Distinct(StringComparer.OrdinalIgnoreCase).ToList());
        }

        // v3.80 — Resolve an "assignee" string (single name, "Alex and Sam", "Alex, Sam",
        // "me", "my"...) into a list of canonical person names. "me"/"my" resolve to the signed-in user.
        // A name that can't be matched is dropped — never guessed (do not invent people).
        private List<string> ResolveAssignees(string raw, IEnumerable<string> allPeople, string currentUser)
        {
            var result = new List<string>();
            if (string.IsNullOrWhiteSpace(raw))
            {
                if (!string.IsNullOrWhiteSpace(currentUser)) result.Add(currentUser);
                return result;
            }
            var pool = allPeople.ToList();
            // Tokens split on ',', '&', '+' and the whole word "and", so "Alex and Sam" gives two
            // names. A name that contains "and" inside another word stays whole.
            var tokens = raw.Split(new[] { ',', '&', '+' }, StringSplitOptions.RemoveEmptyEntries)
                            .SelectMany(t => System.Text.RegularExpressions.Regex.Split(t, @"\band\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                            .Select(t => t.Trim()).Where(t => t.Length > 0);
            bool addedSelf = false;
            foreach (var tok in tokens)
            {
                // "me", "my", "I" and "myself" all add the current user, and only once.
                if (tok.Equals("me", StringComparison.OrdinalIgnoreCase) ||
                    tok.Equals("my", StringComparison.OrdinalIgnoreCase) ||
                    tok.Equals("I", StringComparison.OrdinalIgnoreCase) ||
                    tok.Equals("myself", StringComparison.OrdinalIgnoreCase))
                {
                    if (!string.IsNullOrWhiteSpace(currentUser) && !addedSelf)
                    {
                        result.Add(currentUser); addedSelf = true;
                    }
                    continue;
                }
                // Matching runs exact, then a first-name prefix, then any substring, and the first
                // hit in pool order wins at each stage.
                var match =
                    pool.FirstOrDefault(p => string.Equals(p, tok, StringComparison.OrdinalIgnoreCase))
                    ?? pool.FirstOrDefault(p => p.StartsWith(tok + " ", StringComparison.OrdinalIgnoreCase))
                    ?? pool.FirstOrDefault(p => p.IndexOf(tok, StringComparison.OrdinalIgnoreCase) >= 0);
                if (match != null && !result.Contains(match, StringComparer.OrdinalIgnoreCase))
                    result.Add(match);
            }
            // When nothing matches, or the input is blank, the task falls back to the current
            // user. It is empty only when there is no user name.
            if (result.Count == 0 && !string.IsNullOrWhiteSpace(currentUser)) result.Add(currentUser);
            return result;
        }

        // v3.80 — When a project isn't found, return a friendly "did you mean X" message instead of
        // forcing the tool to silently fall to the home folder.
        private string ResolveOrError(string queryOrName, out string resolved)
        {
            // The null-forgiving operator only silences the compiler; resolved can still be null,
            // and callers check the returned message.
            resolved = ResolveProjectName(queryOrName)!;
            if (resolved != null) return "";
            // v4.0.16: the list below uses the same word-for-word match as ResolveProjectName.
            var indexRead = _index.ReadIndexedProjectsWithStatus();
            var localMatches = FilterByAllWords(indexRead.Items, queryOrName);
            if (localMatches.Count == 0)
            {
                var notSyncedReadSucceeded = false;
                var portalReply = PortalNotSyncedReply(queryOrName, ref notSyncedReadSucceeded);
                if (portalReply != null) return portalReply;
                // When either source failed, the reply says the project could not be checked
                // instead of saying it does not exist.
                if (!indexRead.Success || !notSyncedReadSucceeded)
                {
                    var unavailableSources = new List<string>();
                    if (!indexRead.Success) unavailableSources.Add("the local file index");
                    if (!notSyncedReadSucceeded) unavailableSources.Add("the company project list");
                    return $"I could not verify whether \"{queryOrName}\" is a project because {string.Join(" and ", unavailableSources)} could not be read. I won't claim it is missing; try again when those sources are available.";
                }
                return $"No project matches \"{queryOrName}\" — neither indexed on this PC nor in the company's project list. Call `list_projects` (no filter) to see the available names.";
            }
            // Reached when several indexed projects match; a single local match would already have
            // resolved above.
            var sample = string.Join(", ", localMatches.Select(c => $"\"{c}\""));
            return $"\"{queryOrName}\" matches {localMatches.Count} projects — be more specific: {sample}.";
        }

        // The company-list half of ResolveOrError, in a method of its own so the index half runs
        // without loading WPF. Null when the company list gives no answer.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static string? PortalNotSyncedReply(string queryOrName, ref bool notSyncedReadSucceeded)
        {
            try
            {
                if (System.Windows.Application.Current is App app)
                {
                    var portal = new List<string>();
                    if (app.TimesheetSync != null)
                        notSyncedReadSucceeded = app.TimesheetSync.TryGetSharedProjectNames(out portal, out _);
                    if (portal.Count > 0)
                    {
                        var exactInPortal = portal.FirstOrDefault(p =>
                            string.Equals(p, queryOrName, StringComparison.OrdinalIgnoreCase));
                        if (exactInPortal != null)
                            // The project IS in the company's project list but its folder isn't on this PC. Saying that plainly beats "no project matches" when the user can see it.
                            return $"\"{exactInPortal}\" is in the company's project list but isn't synced to this PC yet — the folder isn't on disk so I can't read it. In OneDrive, right-click the project's folder and choose \"Always keep on this device\", or wait for sync to finish, then ask me again.";
                        var portalMatches = FilterByAllWords(portal, queryOrName);
                        if (portalMatches.Count == 1)
                            return $"\"{portalMatches[0]}\" is in the company's project list but isn't synced to this PC yet. In OneDrive, right-click that project's folder and choose \"Always keep on this device\", then ask me again.";
                        if (portalMatches.Count > 1)
                            return $"\"{queryOrName}\" matches {portalMatches.Count} projects in the company list that aren't synced to this PC: " +
                                   string.Join(", ", portalMatches.Take(5).Select(c => $"\"{c}\"")) +
                                   ". In OneDrive, right-click the one you want and choose \"Always keep on this device\".";
                    }
                }
            }
            catch { }
            return null;
        }

        // Path-safety resolver: joins `relativePath` under `projectRoot` and proves the result stays
        // inside that root. Catches `..` escapes, rejects drive-letter or absolute paths up front, and
        // refuses paths that pass through a linked file or folder. `allowProjectRoot` lets a caller
        // target the project root itself instead of requiring a sub-path.
        internal static bool TryResolveProjectPath(
            string projectRoot,
            string relativePath,
            bool allowProjectRoot,
            out string target,
            out string error)
        {
            target = "";
            error = "That project path is not safe.";
            try
            {
                // Rooted paths and any ':' are refused before combining, because Path.Combine
                // discards the root when the second part is rooted. The ':' check also catches
                // drive-relative forms like "C:x" and alternate data stream names.
                if (string.IsNullOrWhiteSpace(projectRoot)
                    || (!allowProjectRoot && string.IsNullOrWhiteSpace(relativePath))
                    || Path.IsPathRooted(relativePath ?? "")
                    || (relativePath ?? "").Contains(':'))
                {
                    error = "Give me a relative path inside the project folder.";
                    return false;
                }
                var rootFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(projectRoot));
                var relative = (relativePath ?? "").Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
                // An empty relative path means the root itself, and it reaches this line only when
                // allowProjectRoot is true.
                var full = string.IsNullOrWhiteSpace(relative)
                    ? rootFull
                    : Path.GetFullPath(Path.Combine(rootFull, relative));
                var rootPrefix = (rootFull.EndsWith(Path.DirectorySeparatorChar) || rootFull.EndsWith(Path.AltDirectorySeparatorChar)
                                      ? rootFull
                                      : rootFull + Path.DirectorySeparatorChar);
                var isRoot = string.Equals(full, rootFull, StringComparison.OrdinalIgnoreCase);
                // A path equal to the root counts as inside only when allowProjectRoot is set;
                // everything else must start with the root plus a separator. The comparison
                // ignores case to match how Windows treats paths.
                if ((!isRoot && !full.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
                    || (isRoot && !allowProjectRoot))
                {
                    error = "That path is outside the project folder.";
                    return false;
                }
                if (!isRoot)
                {
                    // Each segment is checked in turn from the root, so a junction or symbolic
                    // link anywhere along the way is refused, not just at the final target. The
                    // string test above cannot see where a link points on disk.
                    var current = rootFull;
                    foreach (var rawSegment in Path.GetRelativePath(rootFull, full)
                        .Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
                               StringSplitOptions.RemoveEmptyEntries))
                    {
                        current = Path.Combine(current, rawSegment);
                        if (IsRedirectingPath(current))
                        {
                            error = "That path passes through a linked file or folder, so it may leave the project.";
                            return false;
                        }
                    }
                }
                target = full;
                error = "";
                return true;
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or System.Security.SecurityException or IOException or UnauthorizedAccessException)
            {
                error = "I couldn't safely resolve that project path: " + ex.Message;
                return false;
            }
        }

        internal static bool IsRedirectingReparsePoint(FileAttributes attributes, string? linkTarget)
            => (attributes & FileAttributes.ReparsePoint) != 0
               && !string.IsNullOrWhiteSpace(linkTarget);

        internal static bool IsRedirectingPath(string path)
        {
            // A path that does not exist yet cannot redirect, so new files and folders pass. An
            // attributes read that fails returns true, so an unreadable existing entry is refused.
            bool isDirectory = Directory.Exists(path);
            if (!isDirectory && !File.Exists(path)) return false;
            FileAttributes attributes;
            try { attributes = File.GetAttributes(path); }
            catch { return true; } // If the target type cannot be determined, fail closed.
            if ((attributes & FileAttributes.ReparsePoint) == 0) return false;
            try
            {
                FileSystemInfo info = isDirectory ? new DirectoryInfo(path) : new FileInfo(path);
                // Refresh reloads the attributes so that the link target and the attributes are
                // read together.
                info.Refresh();
                return IsRedirectingReparsePoint(info.Attributes, info.LinkTarget);
            }
            catch
            {
                // If the reparse target cannot be determined, treat it as a risk rather than trusting it.
                return true;
            }
        }

        internal static bool CanOpenInDefaultApp(string path)
            => SafeOpenExtensions.Contains(System.IO.Path.GetExtension(path) ?? "");

        // v4.0.7: normalises the model's `purpose` string (case, surrounding whitespace, spaces, `-`,
        // doubled underscores and common aliases) and reports whether it names a sanctioned filing bin.
        // Sensitive purposes are flagged through isSensitive and rejected.
        internal static bool TryNormalizeSafePurpose(string rawPurpose, out string purpose, out bool isSensitive)
        {
            // Normalising example: "  Site-Photos " becomes "site_photos" and then "photos_site".
            purpose = (rawPurpose ?? "").Trim().ToLowerInvariant().Replace('-', '_').Replace(' ', '_');
            while (purpose.Contains("__", StringComparison.Ordinal)) purpose = purpose.Replace("__", "_", StringComparison.Ordinal);
            // The sensitive test runs before aliasing, so "HR" or "personnel files" is rejected
            // even if it would map to a real bin.
            isSensitive = purpose.Contains("personnel", StringComparison.OrdinalIgnoreCase)
                          || purpose.Contains("sensitive", StringComparison.OrdinalIgnoreCase)
                          || purpose is "hr" or "human_resources";
            if (isSensitive) return false;           // sensitive purposes are never filing targets

            purpose = purpose switch
            {
                "meeting" or "minutes"                              => "meetings",
                "meeting_recording" or "recordings"                => "meeting_recordings",
                "email" or "mail"                                   => "emails",
                "voice_note"                                        => "voice_notes",
                "photo" or "photos" or "site_photos"               => "photos_site",
                "ncr"                                              => "ncrs",
                "approval"                                         => "approvals",
                "invoice"                                          => "invoices",
                _                                                   => purpose,  // already a real bin name, pass through
            };
            // Unknown names pass through the switch and are accepted only when they are in
            // SafeFilingPurposes.
            return SafeFilingPurposes.Contains(purpose);
        }

        // path backstop — block FILING a document under a sensitive bin in ANY project. A path
        // segment counts as sensitive if it contains "sensitive", "personnel" or "human resources", or is
        // exactly "hr" (case-insensitive).
        internal static bool IsSensitivePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            // Segments are split on both separators. "hr" must be the whole segment, so a folder
            // like "Chrome" is not flagged.
            return path.Split(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries)
                       .Any(segment => segment.Contains("sensitive", StringComparison.OrdinalIgnoreCase)
                                       || segment.Contains("personnel", StringComparison.OrdinalIgnoreCase)
                                       || segment.Equals("hr", StringComparison.OrdinalIgnoreCase)
                                       || segment.Contains("human resources", StringComparison.OrdinalIgnoreCase));
        }

        private static bool IsPmProjectFor(string? projectName)
        {
            if (string.IsNullOrWhiteSpace(projectName)) return false;
            try { return (System.Windows.Application.Current as App)?.FloProjectMemory?.IsPmProject(projectName) == true; }
            catch { return false; }
        }

        // Formats a raw byte count for human-readable display in folder listings.
        private static string FormatSize(long bytes)
        {
            // KB values are truncated integers, so 2047 bytes shows as "1 KB"; MB and GB keep one
            // decimal place.
            if (bytes < 1024) return bytes + " B";
            if (bytes < 1048576) return (bytes / 1024) + " KB";
            if (bytes < 1073741824) return (bytes / 1048576.0).ToString("F1") + " MB";
            return (bytes / 1073741824.0).ToString("F1") + " GB";
        }

        // returns parsed date if name is ISO-prefixed (yyyy-MM-dd or yyyy_MM_dd), else null.
        public static DateTime? FilenameDate(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            var m = _leadingDate.Match(name);
            if (!m.Success) return null;
            // out-of-range values (2026-13-45) return null instead of throwing into the caller.
            if (int.TryParse(m.Groups[1].Value, out var y)
                && int.TryParse(m.Groups[2].Value, out var mo)
                && int.TryParse(m.Groups[3].Value, out var d)
                && y is >= 1990 and <= 2100 && mo is >= 1 and <= 12 && d is >= 1 and <= 31)
            {
                try { return new DateTime(y, mo, d); }
                catch { return null; }
            }
            return null;
        }
    }
}
