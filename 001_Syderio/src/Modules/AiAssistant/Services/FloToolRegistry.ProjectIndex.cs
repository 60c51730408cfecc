/*
 * Gathers a project's local memory text and wraps the project, index, open-item and glance
 * services as tools Flo can call. Memory is collected in two passes. The first covers the
 * FloProjectMemory folder candidates plus one hard-coded legacy folder, scanned one level deep.
 * The second covers hand-written .md notes elsewhere in the project, gathered by
 * SafeProjectMdFiles. Every file is re-resolved through TryResolveProjectPath before reading, and
 * text is added to a StringBuilder until ProjectMemoryContextLimit is reached. Any skipped or
 * failed path sets an incomplete flag that becomes a warning, so missing sources are reported
 * rather than passed off as empty. The tools resolve the user's project name through
 * ResolveOrError first and return its message when no project matches.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using Syderio.Helpers;
using Syderio.Modules.AiAssistant.Models;
using Syderio.Modules.Invoice.Services;
using Syderio.Modules.Planner.Services;
using Syderio.Services;

namespace Syderio.Modules.AiAssistant.Services;
/// <summary>
/// Builds the list of tools Flo can call when she's answering a user question.
/// </summary>
public sealed partial class FloToolRegistry
{
    // ── local memory supplements ──────────────────────────────────────────────
    private static void AppendLocalProjectSupplements(StringBuilder sb, string projectRoot)
    {
        // Set whenever a folder, file or note is skipped or fails to read, including paths that
        // won't resolve inside the project. Both exits pass it to FinishLocalSupplements, so the
        // output can be marked incomplete instead of looking like a full picture.
        var supplementsIncomplete = false;
        // Each tuple holds a relative path and a display label, which are the same string here.
        // The label heads the section and is also passed to IsLocalMemorySupplement to decide
        // which file names count.
        var folders = FloProjectMemory.FloFolderCandidates.Concat(new[] { "zz Claude" })
            .Select(c => (Rel: c, Label: c));
        foreach (var (rel, label) in folders)
        {
            // With allowProjectRoot: false, a candidate that resolves to the project root itself
            // is rejected. That keeps a folder name that collapses to the root from pulling the
            // whole project into this section. Any resolve failure marks the output incomplete.
            if (!TryResolveProjectPath(projectRoot, rel, allowProjectRoot: false, out var folder, out _))
            {
                supplementsIncomplete = true;
                continue;
            }
            // A missing folder is normal and is not flagged. The budget is checked per folder
            // here, so once sb has passed the limit, later folders are skipped entirely.
            if (!Directory.Exists(folder) || sb.Length >= ProjectMemoryContextLimit) continue;

            List<FileInfo> files;
            try
            {
                files = new List<FileInfo>();
                // Only direct files and files one directory down are collected, never deeper.
                // Entries that IsRedirectingPath flags are left out and counted as incomplete
                // rather than followed.
                foreach (var f in new DirectoryInfo(folder).GetFiles())
                {
                    if (IsRedirectingPath(f.FullName)) { supplementsIncomplete = true; continue; }
                    files.Add(f);
                }
                foreach (var d in new DirectoryInfo(folder).GetDirectories())
                {
                    if (IsRedirectingPath(d.FullName)) { supplementsIncomplete = true; continue; }
                    // A failure listing one subdirectory loses only that subdirectory. The outer
                    // catch handles failures on the folder itself.
                    try
                    {
                        foreach (var f in d.GetFiles())
                        {
                            if (IsRedirectingPath(f.FullName)) { supplementsIncomplete = true; continue; }
                            files.Add(f);
                        }
                    }
                    catch
                    {
                        supplementsIncomplete = true;
                    }
                }
                // Sorting by full path, case-insensitively, keeps the order stable across runs
                // whatever order the disk returns. For example, a.md comes before B.md.
                files = files
                    .Where(f => IsLocalMemorySupplement(label, f.Name))
                    .OrderBy(f => f.FullName, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            catch
            {
                supplementsIncomplete = true;
                continue;
            }
            // A folder with no matching files adds no heading at all.
            if (files.Count == 0) continue;

            sb.AppendLine($"## Local supplements from `{label}/` - not authoritative over the server record");
            sb.AppendLine();
            foreach (var f in files)
            {
                try
                {
                    // The enumerated file is turned back into a project-relative path and resolved
                    // again. The path actually read is therefore one that TryResolveProjectPath
                    // approved, not just whatever the FileInfo pointed at.
                    var safeRead = Path.GetRelativePath(projectRoot, f.FullName);
                    if (!TryResolveProjectPath(projectRoot, safeRead, allowProjectRoot: false, out var safePath, out _))
                    {
                        supplementsIncomplete = true;
                        continue;
                    }
                    var text = File.ReadAllText(safePath);
                    var relName = Path.GetRelativePath(folder, f.FullName).Replace('\\', '/');
                    // AppendMemoryBlock receives the overall limit, a 20,000 per-file cap and the
                    // marker text to use when it cuts this file short.
                    AppendMemoryBlock(sb, "### " + relName + "\n\n", text, ProjectMemoryContextLimit, 20_000, "*[local supplement truncated - ask me to read it in full]*");
                }
                catch (Exception ex)
                {
                    supplementsIncomplete = true;
                    Logger.Warn($"[Flo memory] Couldn't read local supplement '{f.FullName}': {ex.Message}");
                }
            }
        }

        // The memory folders were covered above, so the project-wide note scan excludes the same
        // names and doesn't list those files twice.
        var skippedMemoryFolders = new HashSet<string>(FloProjectMemory.FloFolderCandidates.Concat(new[] { "zz Claude" }),
            StringComparer.OrdinalIgnoreCase);
        List<FileInfo> notes;
        try
        {
            // Files starting with .flo- and anything IsSensitivePath flags are dropped. The
            // case-insensitive full-path sort gives the notes a stable order.
            notes = SafeProjectMdFiles(projectRoot, skippedMemoryFolders)
                .Where(f => !f.Name.StartsWith(".flo-") && !IsSensitivePath(f.FullName))
                .OrderBy(f => f.FullName, StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch
        {
            supplementsIncomplete = true;
            notes = new List<FileInfo>();
        }
        // Both exits go through FinishLocalSupplements, so the incomplete flag is still reported
        // when no notes section is written.
        if (notes.Count == 0 || sb.Length >= ProjectMemoryContextLimit)
        {
            FinishLocalSupplements(sb, supplementsIncomplete);
            return;
        }

        sb.AppendLine("## Hand-written project notes - local supplements; server PM record remains authoritative");
        sb.AppendLine();
        foreach (var f in notes)
        {
            // Checked before each note, so the loop stops at the first note that finds the budget
            // already used.
            if (sb.Length >= ProjectMemoryContextLimit) break;
            try
            {
                var safeRead = Path.GetRelativePath(projectRoot, f.FullName);
                if (!TryResolveProjectPath(projectRoot, safeRead, allowProjectRoot: false, out var safePath, out _))
                {
                    supplementsIncomplete = true;
                    continue;
                }
                // The heading uses the project-relative path with forward slashes, e.g. Notes/Risk
                // list.md, so subfolder notes with the same file name stay distinct.
                var relName = Path.GetRelativePath(projectRoot, f.FullName).Replace('\\', '/');
                AppendMemoryBlock(sb, "### " + relName + "\n\n", File.ReadAllText(safePath), ProjectMemoryContextLimit, 20_000, "*[local note truncated - ask me to read it in full]*");
            }
            catch (Exception ex)
            {
                supplementsIncomplete = true;
                Logger.Warn($"[Flo memory] Couldn't read local project note '{f.FullName}': {ex.Message}");
            }
        }
        FinishLocalSupplements(sb, supplementsIncomplete);
    }

    // ── read_project_memory ───────────────────────────────────────────────────
    private FloTool ReadProjectMemoryLocalLegacy() => new()
    {
        Name = "read_project_memory",
        Description =
            "Read EVERYTHING known about a project in ONE call — the comprehensive read. Returns: " +
            "(1) Flo's curated `99 Ai/` memory (or a legacy Flo folder) — the `flo.md` master IN FULL " +
            "plus correspondence / minutes / reports summaries + user-notes + instructions; (2) the " +
            "legacy `zz Claude/` notes; AND (3) every hand-written `.md` note across the project's own " +
            "subfolders (the owner's strategy / status docs — e.g. JOC, ADT, risk-register notes). " +
            "This is your DEFAULT first call for any 'what's happening on X?' / 'tell me about X' / " +
            "'where are we on X?' question — it already does the full sweep, so you do NOT need to be " +
            "told 'read all the md files' and you should NOT list folders one by one first. Generous " +
            "budget (~100 KB); if it truncates, it tells you which file to open in full. Empty result = " +
            "no memory + no notes for this project yet.",
        InputSchema = new
        {
            type = "object",
            properties = new { project_name = new { type = "string", description = "The project's name as it appears in Syderio." } },
            required = new[] { "project_name" },
        },

        Execute = async input =>
        {
            // Yields first, so the synchronous folder scans below run as a continuation rather
            // than inside the caller's call to Execute.
            await Task.Yield();
            // A missing or null project_name becomes an empty string and is rejected on the next
            // line.
            var nameQ = input.TryGetProperty("project_name", out var nq) ? nq.GetString() ?? "" : "";
            if (string.IsNullOrWhiteSpace(nameQ)) return "Error: project_name is required.";
            // ResolveOrError leaves project null when the name can't be matched. Its returned text
            // is then passed straight back as the tool result.
            var resolved = ResolveOrError(nameQ, out var project);
            if (project is null) return resolved;
            // A blank Path means no local root was found, and the resolver's own Error is
            // preferred over the generic message. BestEffort and Notice are checked again further
            // down.
            var pathResolution = await ResolveProjectRootPathForReadAsync(project);
            if (string.IsNullOrWhiteSpace(pathResolution.Path))
                return pathResolution.Error ?? $"Project folder for '{project}' isn't on this PC.";
            var projectRoot = pathResolution.Path;
            // Primary Flo folder first, then legacy zz Claude.
            var folders = FloProjectMemory.FloFolderCandidates.Concat(new[] { "zz Claude" })
                .Select(c => (Rel: c, Label: c)).ToArray();

            var sb = new StringBuilder();
            // A best-effort root is announced at the very top, so the model sees that caveat
            // before any memory text.
            if (pathResolution.BestEffort && !string.IsNullOrWhiteSpace(pathResolution.Notice))
            {
                sb.AppendLine($"Important: {pathResolution.Notice}");
                sb.AppendLine();
            }
            sb.AppendLine($"# Project memory for \"{project}\"\n");
            // totalFiles counts files read from the memory folders. foldersFound counts folders
            // that exist even if nothing in them is readable. Both feed the separate empty-result
            // messages at the end.
            int totalFiles = 0, foldersFound = 0;
            bool localIncomplete = false;
            // Extension allowlist for what we'll read. Project-notes subfolders (and the zz Claude
            // survey) can hold .xlsx/.xls trackers, .doxc exports, screenshots etc. — feeding
            // those raw blew the model's 32k-token context window on a single text part.
            // Keep this tight; the model must explicitly ask to open binary/large files.
            var readable = new HashSet<string>(new[] { ".md", ".txt" }, StringComparer.OrdinalIgnoreCase);
            // Folders are visited in candidate order with the legacy folder last, so the primary
            // memory uses the budget first.
            foreach (var (rel, label) in folders)
            {
                if (!TryResolveProjectPath(projectRoot, rel, allowProjectRoot: false, out var folder, out _))
                {
                    localIncomplete = true;
                    continue;
                }
                if (!Directory.Exists(folder)) continue;
                // Counted as soon as the folder exists, before any file inside it is read.
                foldersFound++;
                sb.AppendLine($"## From `{label}/`\n");

                // Numbered memory files first, then their legacy names.
                try
                {
                    // Only memory files ever live IN this folder. Project notes (kept on
                    // the Live server, attachments downloaded from already-ingested Outlook
                    // mail, …) sit in the project's OWN subfolders — a recursive enumerate
                    // here pulled in every one of them on PMs where Flo lives at the root.
                    var allFiles = new List<FileInfo>();
                    foreach (var f in new DirectoryInfo(folder).GetFiles())
                    {
                        if (IsRedirectingPath(f.FullName)) { localIncomplete = true; continue; }
                        allFiles.Add(f);
                    }
                    // The same one-level scan as the supplement appender. Redirecting entries and
                    // unreadable subdirectories mark the result incomplete but don't stop the
                    // folder.
                    foreach (var d in new DirectoryInfo(folder).GetDirectories())
                    {
                        if (IsRedirectingPath(d.FullName)) { localIncomplete = true; continue; }
                        try
                        {
                            foreach (var f in d.GetFiles())
                            {
                                if (IsRedirectingPath(f.FullName)) { localIncomplete = true; continue; }
                            allFiles.Add(f);
                            }
                        }
                        catch
                        {
                            localIncomplete = true;
                        }
                    }

                    // zz Claude reads in the ORIGINAL survey order (its numeric filename prefixes
                    // — 01 Context, 02 File Location, … — sort into the curated narrative,
                    // which is the intended read). Everything else keeps the canonical numeric
                    // order, with any un-numbered legacy extra (e.g. "project-notes.md") after.
                    var files = label == "zz Claude"
                        ? allFiles.OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToList()
                        : allFiles
                            .OrderBy(f => NumericPrefixOrLarge(f.Name))
                            .ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
                            .ToList();
                    foreach (var f in files)
                    {
                        // Extension is matched against the .md/.txt allowlist. Anything else is
                        // skipped silently, without a heading.
                        var ext = (f.Extension ?? "").ToLowerInvariant();
                        if (!readable.Contains(ext)) continue;
                        // Hidden plumbing + the per-project inbox-dump inventory (can be large;
                        // the on-disk file is the source of truth the model should consult
                        // only on demand, not as part of the routine pre-prompt).
                        if (f.Name.StartsWith(".flo-")) continue;
                        if (f.Name.Equals("email-index.md", StringComparison.OrdinalIgnoreCase)) continue;
                        // Checked before each file. An oversize previous file is caught by the
                        // check after its read.
                        if (sb.Length >= ProjectMemoryContextLimit) break;

                        // The heading is written before the read, so a skipped or unreadable file
                        // still appears with its reason underneath.
                        var rel2 = Path.GetRelativePath(folder, f.FullName).Replace('\\', '/');
                        sb.AppendLine($"### {rel2}\n");
                        try
                        {
                            var safeRead = Path.GetRelativePath(projectRoot, f.FullName);
                            // A file that resolves outside the project is listed as skipped
                            // instead of being read.
                            if (!TryResolveProjectPath(projectRoot, safeRead, allowProjectRoot: false, out var safePath, out _))
                            {
                                localIncomplete = true;
                                sb.AppendLine($"*(skipped because this local file is linked outside the project)*\n");
                                continue;
                            }
                            var text = File.ReadAllText(safePath);
                            // Per-file cap: a 100,000-character file keeps only its first 40,000
                            // characters, plus a marker telling the model to ask for the full
                            // file.
                            if (text.Length > 40_000) text = text[..40_000] + "\n\n*[file truncated — ask me to read it in full]*";
                            sb.AppendLine(text);
                            sb.AppendLine();
                            totalFiles++;
                        }
                        catch (Exception ex)
                        {
                            localIncomplete = true;
                            sb.AppendLine($"*(couldn't read: {ex.Message})*\n");
                        }
                        // The budget is checked after appending, so sb can end past
                        // ProjectMemoryContextLimit by up to one file's text plus its marker. The
                        // stop notice tells the model that some files were left out.
                        if (sb.Length >= ProjectMemoryContextLimit)
                        {
                            sb.AppendLine("\n*[stopped — total memory budget reached; some files not included]*");
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    localIncomplete = true;
                    sb.AppendLine($"*(couldn't enumerate `{label}/`: {ex.Message})*\n");
                }

                // Ends the folder loop too, so no later folder is started once the budget is used.
                if (sb.Length >= ProjectMemoryContextLimit) break;
            }

            // Any hand-written .md note ANYWHERE in the project's own subfolders (e.g.
            // "Notes\Risk list.md") — these are the owner's own docs and the
            // single most useful place to find the project's strategy/status notes. Same belt-
            // and-braces cutoffs as above, so a stray 30 MB brochure can't blow the memory budget.
            int projectNotes = 0;
            // The project-wide note scan is skipped entirely when the memory folders have already
            // used the budget.
            if (sb.Length < ProjectMemoryContextLimit)
            {
                // Excludes the memory folders so their .md files aren't repeated under the notes
                // heading.
                var subScanSkip = new HashSet<string>(FloProjectMemory.FloFolderCandidates.Concat(new[] { "zz Claude" }),
                    StringComparer.OrdinalIgnoreCase);
                List<FileInfo> subNotes;
                try
                {
                    subNotes = SafeProjectMdFiles(projectRoot, subScanSkip)
                    .Where(f => !f.Name.StartsWith(".flo-") && !IsSensitivePath(f.FullName))
                    .OrderBy(f => f.FullName, StringComparer.OrdinalIgnoreCase).ToList();
                }
                catch
                {
                    localIncomplete = true;
                    subNotes = new List<FileInfo>();
                }
                if (subNotes.Count > 0)
                {
                    sb.AppendLine("## Hand-written project notes (from the project's own subfolders)\n");
                    foreach (var f in subNotes)
                    {
                        // Unlike the memory-folder loop, this checks before each note. The stop
                        // notice is written only when at least one note remains unread.
                        if (sb.Length >= ProjectMemoryContextLimit)
                        {
                            sb.AppendLine("\n*[stopped — memory budget reached; more notes exist, ask me to read a specific one]*");
                            break;
                        }
                        var rel = Path.GetRelativePath(projectRoot, f.FullName).Replace('\\', '/');
                        sb.AppendLine($"### {rel}\n");
                        try
                        {
                            var safeRead = Path.GetRelativePath(projectRoot, f.FullName);
                            if (!TryResolveProjectPath(projectRoot, safeRead, allowProjectRoot: false, out var safePath, out _))
                            {
                                localIncomplete = true;
                                sb.AppendLine($"*(skipped because this local file is linked outside the project)*\n");
                                continue;
                            }
                            var text = File.ReadAllText(safePath);
                            // The same 40,000-character per-file cap as the memory files.
                            if (text.Length > 40_000) text = text[..40_000] + "\n\n*[truncated — ask me to read this file in full]*";
                            sb.AppendLine(text);
                            sb.AppendLine();
                            projectNotes++;
                        }
                        catch (Exception ex)
                        {
                            localIncomplete = true;
                            sb.AppendLine($"*(couldn't read: {ex.Message})*\n");
                        }
                    }
                }
            }

            // Goes only into the full output. The empty-result returns below build their own text,
            // and only the non-best-effort ones mention skipped paths.
            if (localIncomplete)
                sb.AppendLine("\nWarning: some local memory or project notes were skipped because they could not be safely read. This local fallback is incomplete.");

            // Return order matters. The best-effort checks come first, so an empty result on a
            // best-effort root is wrapped by WithProjectRootNotice instead of getting the plain
            // message.
            if (pathResolution.BestEffort && foldersFound == 0 && projectNotes == 0)
                return WithProjectRootNotice(
                    $"No readable local project memory was found for '{project}'.",
                    pathResolution);

            // Nothing at all: no memory folder exists and no project note was read.
            if (foldersFound == 0 && projectNotes == 0)
                return (localIncomplete ? "I could not safely verify all local memory locations because one or more linked/unreadable paths were skipped. " : "") +
                       $"No readable memory for \"{project}\" was found — no `99 Ai/` (or legacy Flo / `zz Claude/`) content, and no hand-written .md notes in its subfolders. If Flo is PM on this project, the central Prilebex server will create her memory folder during its next scheduled PM pass (normally within about 10 hours).";
            // Folders exist but none yielded a readable file, e.g. a folder holding only
            // spreadsheets, .flo- files or email-index.md.
            if (pathResolution.BestEffort && totalFiles == 0 && projectNotes == 0)
                return WithProjectRootNotice(
                    $"The local memory folders for '{project}' contained no safely readable markdown or text files.",
                    pathResolution);
            if (totalFiles == 0 && projectNotes == 0)
                return (localIncomplete ? "Some linked or unreadable local paths were skipped. " : "") + $"Memory folder(s) found for \"{project}\" but no safely readable .md/.txt files inside.";

            // Reached when at least one memory file or project note was read. Headings and notices
            // for skipped files are kept in the text.
            return sb.ToString();
        }
    };

    // ── list_projects ─────────────────────────────────────────────────────────
    private FloTool ListProjects() => new()
    {
        Name = "list_projects",
        Description =
            "List real projects from the company project list UNION the projects indexed on this " +
            "PC — with each project's REAL ON-DISK PATH resolved from the filing template. A ✓ " +
            "marks a project indexed on THIS PC (I can read and search its files); a • marks a " +
            "real project whose folder isn't synced to this PC yet. Call this FIRST when the user " +
            "mentions a project by a short name (e.g. 'Kouga' or 'Midbrak') — pick the matching full " +
            "name from the list, then pass THAT to the other tools. NEVER tell the user a named " +
            "project doesn't exist if it appears in this list; if it has no ✓, say its folder isn't " +
            "synced to this PC yet (NOT that it doesn't exist). Any source failure is labelled as a " +
            "partial list. ALSO call this for 'what is the path to <project>?' — return the " +
            "resolved path verbatim, never a guess.",
        InputSchema = new
        {
            type = "object",
            properties = new { query = new { type = "string", description = "Optional — filter to projects whose name contains all the words in the query (case-insensitive)." } },
        },

        Execute = async input =>
        {
            // Yields so the synchronous index and project-list reads run as a continuation.
            await Task.Yield();
            // An absent or null query means no filter.
            var q = input.TryGetProperty("query", out var qp) ? qp.GetString() ?? "" : "";

            // Indexed names decide which projects get a ✓. A failed read lets the listing go on
            // but adds a warning.
            var indexed = _index.ReadIndexedProjectsWithStatus();
            var indexedSet = new HashSet<string>(indexed.Items, StringComparer.OrdinalIgnoreCase);
            var (all, sourceWarnings) = AllKnownProjectNamesWithStatus();
            // ToList makes a new list, so warnings can be added without changing the collection
            // that AllKnownProjectNamesWithStatus returned.
            sourceWarnings = sourceWarnings.ToList();
            if (!indexed.Success)
                sourceWarnings.Add("the local indexed-project list could not be read");
            // The same source can be reported twice, so duplicate warnings are merged
            // case-insensitively.
            sourceWarnings = sourceWarnings.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // FilterByAllWords applies the query's words to every known name, per the schema's
            // all-words rule.
            var filtered = string.IsNullOrWhiteSpace(q) ? all : FilterByAllWords(all, q);
            // This empty check sees only source-list warnings, because template warnings are added
            // later. With warnings present, it refuses to say a project is missing, since the gap
            // may lie in a source that wasn't checked.
            if (filtered.Count == 0)
            {
                if (sourceWarnings.Count > 0)
                {
                    return string.IsNullOrWhiteSpace(q)
                        ? "I could not produce a complete project list. I will not treat the unavailable sources as an empty company. Unchecked source(s): " + string.Join("; ", sourceWarnings) + "."
                        : $"I could not produce a complete project list, so I cannot say that \"{q}\" is missing. Unchecked source(s): {string.Join("; ", sourceWarnings)}.";
                }

                // With every source read, an empty unfiltered list means no projects at all. A
                // filtered miss reports how many projects exist.
                return string.IsNullOrWhiteSpace(q)
                    ? "No projects found — the company project list is empty and nothing is indexed on this PC yet."
                    : $"No project matches \"{q}\". {all.Count} project(s) are known to the company; call `list_projects` with no filter to see them all.";
            }

            // Resolve each name to its real on-disk folder via the filing template, so Flo can
            // state the path confidently instead of guessing one OneDrive-relative piece at a
            // time. The app may be unavailable here. Null means the template strings
            // were all unconfigured or errored — then we flag the folder as unresolved.
            var app = System.Windows.Application.Current as App;
            // Application.Current may be null or not an App, so both services can be null. Every
            // use below goes through ?. and falls back.
            var folderTemplates = app?.FolderTemplates;
            var lookup = app?.ProjectNameLookup;
            // A freshly-chosen per-project override is only warmed into the in-memory cache for
            // the current project — without this, edited projects report as unconfigured here
            // even though their path just worked.
            if (folderTemplates != null)
            {
                // A failed refresh becomes a partial-list warning instead of stopping the listing.
                try { await folderTemplates.LoadAllProjectOverridesAsync(); } catch { sourceWarnings.Add("some project folder overrides could not be refreshed"); }
            }
            else
            {
                // Without the filing-template service, ResolveProjectRoot is never called, so
                // every row falls to the indexed or not-on-this-PC note.
                sourceWarnings.Add("the filing-template service was unavailable");
            }

            var sb = new StringBuilder();
            sb.AppendLine(string.IsNullOrEmpty(q)
                ? $"{filtered.Count} project(s) available from the sources checked (✓ = indexed on this PC, I can read/search its files):"
                : $"{filtered.Count} project(s) matching \"{q}\":");
            // Sorted case-insensitively for a stable alphabetical list.
            foreach (var name in filtered.OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
            {
                bool have = indexedSet.Contains(name);
                string pathNote;
                try
                {
                    // Names with no id in the lookup, or no lookup at all, are resolved with
                    // Guid.Empty.
                    var id = lookup?.TryGetIdByName(name) ?? Guid.Empty;
                    var resolved = folderTemplates?.ResolveProjectRoot(name, id);
                    // Three outcomes: a resolved path shown verbatim, an indexed project with no
                    // linked folder, or a known project not on this PC. A throw falls to the catch
                    // and adds a warning naming that project.
                    if (resolved != null)
                    {
                        pathNote = $"  ({resolved})";
                    }
                    else if (have)
                    {
                        pathNote = "  (indexed, but no folder currently linked on this PC)";
                    }
                    else
                    {
                        pathNote = "  (real project — its folder isn't on this PC yet, so I can't read it. In OneDrive, right-click it → \"Always keep on this device\".)";
                    }
                }
                catch
                {
                    pathNote = "  (folder path could not be resolved right now)";
                    sourceWarnings.Add("the folder path for " + name + " could not be resolved");
                }
                sb.AppendLine($"- {(have ? "✓" : "•")} {name}{pathNote}");
            }
            sb.AppendLine();
            // Deduplicated again because warnings were added after the earlier Distinct.
            if (sourceWarnings.Count > 0)
                sb.AppendLine($"Partial list - unchecked source(s): {string.Join("; ", sourceWarnings.Distinct(StringComparer.OrdinalIgnoreCase))}.");
            // Always appended after the list, so the model is told again that listed names exist
            // even when they have no ✓.
            sb.AppendLine("Every project above is REAL. If the user names one of these, it EXISTS — never say it doesn't. If it has no ✓, tell them its folder isn't synced to this PC yet (so you can't read its files), not that it's missing.");
            return sb.ToString();
        }
    };

    // ── read_flo_index ────────────────────────────────────────────────────────
    private FloTool ReadFloIndex() => new()
    {
        Name = "read_flo_index",
        Description =
            "Read the last successfully built local file inventory for ONE project — names, " +
            "sizes, modification dates, and a name-derived one-liner per file. Use this when " +
            "the user asks 'where is …?' / 'what's the latest …?' / 'list the meeting minutes " +
            "for X'. Returns up to 200 entries newest-first and always discloses failed, " +
            "missing, disabled, or stale index state. This is not a live disk scan. If the user asks for " +
            "a specific kind, narrow by name pattern with find_file instead.",
        InputSchema = new
        {
            type = "object",
            properties = new
            {
                project_name = new { type = "string", description = "The project's name as it appears in Syderio (e.g. 'MBay - Midbrak')." },
                limit        = new { type = "integer", description = "Max rows to return (default 50, max 200).", minimum = 1, maximum = 200 },
            },
            required = new[] { "project_name" },
        },
        Execute = async input =>
        {
        // Yields so the synchronous database reads run as a continuation.
        await Task.Yield();
            var nameQ = input.TryGetProperty("project_name", out var nq) ? nq.GetString() ?? "" : "";
            // Only a JSON number is read. Any other value kind uses the default of 50.
            var limit = input.TryGetProperty("limit", out var lp) && lp.ValueKind == JsonValueKind.Number ? lp.GetInt32() : 50;
            // For example, 500 becomes 200, and 0 or -3 becomes 1.
            limit = Math.Clamp(limit, 1, 200);
            if (string.IsNullOrWhiteSpace(nameQ)) return "Error: project_name is required.";

            var resolved = ResolveOrError(nameQ, out var project);
            if (project is null) return resolved;

            // A failed read returns an error instead of an empty table, so an unreadable index
            // isn't taken for an empty project.
            var filesResult = _index.ReadFilesWithStatus(project);
            if (!filesResult.Success)
                return $"I could not read the local file index for \"{project}\". I cannot say that it is empty or current. Database error: {filesResult.Error}";
            var files = filesResult.Items;
            var state = _index.GetDetailedState(project);
            // health lists problems DescribeIndexHealth finds in the index state at the current
            // UTC time. An empty list means nothing to report.
            var health = FloProjectSummaryService.DescribeIndexHealth(state, DateTime.UtcNow);
            if (files.Count == 0)
            {
                // An empty inventory with healthy state is reported plainly. Otherwise the health
                // warnings explain why it may be empty.
                var qualifier = health.Count == 0
                    ? "The last successful inventory contains no files."
                    : "Warning: " + string.Join("; ", health) + ".";
                return $"No file rows are stored for \"{project}\". {qualifier}";
            }

            var sb = new StringBuilder();
            // For example, 30 stored files with limit 50 reports "showing newest 30".
            sb.AppendLine($"Saved local index for \"{project}\" — {files.Count} files total, showing newest {Math.Min(limit, files.Count)}:");
            // LastSuccessfulRun may be null, in which case the line is left out. It is shown in
            // local time.
            if (state.LastSuccessfulRun is { } lastSuccess)
                sb.AppendLine($"Last successful inventory: {lastSuccess.ToLocalTime():yyyy-MM-dd HH:mm}.");
            if (health.Count > 0) sb.AppendLine($"Warning: {string.Join("; ", health)}.");
            sb.AppendLine();
            sb.AppendLine("| Modified | Path | Size | Note |");
            sb.AppendLine("|---|---|---|---|");
            // Rows are taken in the order ReadFilesWithStatus returns them, and the header's
            // "newest" relies on that order.
            foreach (var f in files.Take(limit))
            {
                var size = FormatSize(f.SizeBytes);
                // A missing note leaves the cell blank so the table keeps four columns.
                var note = f.OneLineNote ?? "";
                sb.AppendLine($"| {f.ModifiedAt:yyyy-MM-dd} | {f.RelativePath} | {size} | {note} |");
            }
            return sb.ToString();
        }
    };

    // ── read_flo_open_items ───────────────────────────────────────────────────
    private FloTool ReadFloOpenItems() => new()
    {
        Name = "read_flo_open_items",
        Description =
            "List everything currently open / outstanding for ONE project — site instructions " +
            "still provisional, NCRs not yet closed, approvals awaiting decision, Planner tasks " +
            "not yet done. Use when the user asks 'what's outstanding on X?' or " +
            "'is there anything I owe the contractor on Y?'.",
        InputSchema = new
        {
            type = "object",
            properties = new { project_name = new { type = "string", description = "The project's name as it appears in Syderio." } },
            required = new[] { "project_name" },
        },
        Execute = Exec_GetOpenItemsAsync,
    };

    // ── read_flo_glance ───────────────────────────────────────────────────────
    private FloTool ReadFloGlance() => new()
    {
        Name = "read_flo_glance",
        Description =
            "A narrow diary/site-control snapshot: configured CYVENIX stage, last diary entry, last " +
            "indexed file change, and counts of diary instructions, NCRs, approvals and Planner " +
            "tasks. It labels unavailable or stale sources. Do NOT use this as the full answer to " +
            "'how is the project going?'; use read_project_memory for broad project status.",
        InputSchema = new
        {
            type = "object",
            properties = new { project_name = new { type = "string", description = "The project's name as it appears in Syderio." } },
            required = new[] { "project_name" },
        },
        Execute = async input =>
        {
            // No Task.Yield here. The first await is the glance call.
            var nameQ = input.TryGetProperty("project_name", out var nq) ? nq.GetString() ?? "" : "";
            if (string.IsNullOrWhiteSpace(nameQ)) return "Error: project_name is required.";
            var resolved = ResolveOrError(nameQ, out var project);
            if (project is null) return resolved;

            // The glance is passed with _plannerSync to ApplyPlannerSourceHealth before it is
            // turned into one line.
            var glance = await _summary.GetGlanceAsync(project);
            ApplyPlannerSourceHealth(glance, _plannerSync);
            // The project name is bolded ahead of the glance text so the model can tell which
            // project the line is about.
            return $"**{project}** — " + glance.ToOneLiner();
        }
    };

}
