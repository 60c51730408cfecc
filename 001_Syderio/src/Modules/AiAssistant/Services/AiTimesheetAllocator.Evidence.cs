/*
 * Gathers and screens the evidence used to allocate timesheet activity. It supplies document text
 * for a block of activity rows, and it decides whether an activity, chat title or piece of UI text
 * is too generic to tell jobs apart. It also pulls distinguishing evidence out of a JSON
 * UI-automation snapshot, whose fields are "process", "activeWorkspace", "uia" and
 * "recentThreads", and each app family is handled in its own way. For ChatGPT, titles and project
 * chips are trusted only when every active header agrees. A thread is trusted only when it maps to
 * exactly one working folder. ContainsDiscriminatingEvidence is the shared filter, and
 * DecisionBasisIsGrounded relies on it when it checks a basis against recorded dominant evidence.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Syderio.Models;
using Syderio.Services;

namespace Syderio.Modules.AiAssistant.Services;

public partial class AiTimesheetAllocator
{
    /// <summary>
    /// Returns document text for the dominant rows, or "" if none is found. Rows are tried newest
    /// first: any row whose DocumentText is already filled wins straight away. Otherwise the three
    /// newest rows are probed through the lookup callback.
    /// </summary>
    internal static string BuildDocumentEvidence(IReadOnlyList<ActivityRecord> dominantRows,
        Func<string, string, string>? documentTextLookup)
    {
        // Null or empty input gives "" before any lookup is tried.
        if (dominantRows == null || dominantRows.Count == 0) return "";
        // Prefer a row that already carries DocumentText; else read it.
        var candidate = dominantRows
            .OrderByDescending(r => r.Timestamp)
            .FirstOrDefault(r => !string.IsNullOrWhiteSpace(r.DocumentText));
        // The newest row with non-blank DocumentText is returned as it stands, without going
        // through BuildEvidenceLine.
        if (candidate != null) return candidate.DocumentText;
        if (documentTextLookup == null) return "";
        // Only three rows are probed, so a long block cannot trigger many document reads.
        foreach (var row in dominantRows.OrderByDescending(r => r.Timestamp).Take(3))
        {
            string? path = SameFileAllocationPolicy.ExtractPath(row.Detail)
                           ?? SameFileAllocationPolicy.ExtractPath(row.WindowTitle);
            string fileName = SameFileAllocationPolicy.ExtractFileName(row);
            if (path == null && string.IsNullOrWhiteSpace(fileName)) continue;
            // The extension check uses the path when one was found, and the bare file name only as
            // a fallback.
            if (!DocumentTextEvidencePolicy.IsSupportedDocument(path ?? fileName)) continue;
            // The lookup receives both the path and the file name. The first row whose result
            // gives a non-empty evidence line ends the search.
            string extracted = DocumentTextEvidencePolicy.BuildEvidenceLine(documentTextLookup(path!, fileName));
            if (extracted.Length > 0) return extracted;
        }
        return "";
    }

    /// <summary>
    /// When both the row and the block carry an app tag, the tags alone decide the match. The
    /// process name is compared only when either tag is blank, so two rows under one process with
    /// different tags do not match.
    /// </summary>
    private static bool MatchesBlockApp(ConversationEvidenceRecord row, string process, string appTag)
    {
        string tag = (row.AppTag ?? "").Trim();
        if (appTag.Length > 0 && tag.Length > 0)
            return tag.Equals(appTag, StringComparison.OrdinalIgnoreCase);
        return string.Equals(row.ProcessName, process, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Treats empty titles, "New chat", the app's own tag and the bare app names listed below as
    /// generic. All comparisons ignore case and surrounding whitespace.
    /// </summary>
    internal static bool IsGenericChatTitle(string? title, string? appTag = null)
    {
        string value = (title ?? "").Trim();
        if (value.Length == 0) return true;
        if (value.Equals("New chat", StringComparison.OrdinalIgnoreCase)) return true;
        if (!string.IsNullOrWhiteSpace(appTag) && value.Equals(appTag.Trim(), StringComparison.OrdinalIgnoreCase))
            return true;
        // This is an exact match after lowercasing, so a title such as "Claude budget notes" is
        // not generic.
        return value.ToLowerInvariant() is
            "chatgpt" or "claude" or "claude code" or "codex" or "grok bot" or "whatsapp" or "(no session)";
    }

    /// <summary>
    /// Returns true when an activity row cannot tell one job from another. Examples are WhatsApp,
    /// remote desktop sessions, Outlook root views, generic Explorer locations, browser-hosted
    /// Outlook mail views and blank browser tabs. A false result means the row may carry a job
    /// signal.
    /// </summary>
    internal static bool IsNonDiscriminatingActivity(string? processName, string? windowTitle, string? detail)
    {
        string process = (processName ?? "").Trim().ToLowerInvariant();
        string title = (windowTitle ?? "").Trim();
        string rawDetail = (detail ?? "").Trim();
        string tag = AppSignalTag(rawDetail);
        // When the detail starts with a "[Tag]" prefix, the subject is the text after the first
        // ']'. For "[Outlook] Inbox — Budget", the subject is "Inbox — Budget".
        string subject = tag.Length > 0 ? rawDetail[(rawDetail.IndexOf(']') + 1)..].Trim() : rawDetail;

        // WhatsApp counts in three ways: by process name, by tag, or when it is hosted in a
        // WebView2 window whose title names it.
        if (process.StartsWith("whatsapp", StringComparison.OrdinalIgnoreCase)
            || tag.Equals("WhatsApp", StringComparison.OrdinalIgnoreCase)
            || (process == "msedgewebview2" && title.Contains("WhatsApp", StringComparison.OrdinalIgnoreCase)))
            return true;

        // A remote desktop session shows another machine, so it is not counted as evidence here.
        if (RemoteDesktopSlotPolicy.IsRemoteDesktop(processName, title, rawDetail)) return true;

        // "olk" is matched alongside "outlook", so both process names take the same Outlook path.
        bool isDesktopOutlook = process is "outlook" or "olk"
            || tag.Equals("Outlook", StringComparison.OrdinalIgnoreCase);
        if (isDesktopOutlook)
        {
            // A mail signal needs both the " — " separator inside the subject and a detail that
            // parses as an app signal.
            bool hasMailSignal = subject.Contains(" — ", StringComparison.Ordinal)
                                 && AppSignal.Parse(rawDetail).HasValue;
            // With no parsed signal, an Outlook row counts only if its subject names a folder at
            // least three levels deep.
            if (AppSignal.Parse(rawDetail) == null && !HasOutlookProjectFolder(subject)) return true;
            string chrome = OutlookTitleSuffix.Replace(subject.Length > 0 ? subject : title, "");
            chrome = OutlookAccountSuffix.Replace(chrome, "");
            // After the title and account suffixes are stripped, a match on the root-view pattern
            // means a generic mailbox view. It is skipped whenever a mail signal is present.
            if (!hasMailSignal && OutlookRootView.IsMatch(chrome.Trim())) return true;
        }

        // The location is taken from a local path embedded in the detail when one exists, and
        // otherwise from the subject.
        if (process == "explorer" || tag.Equals("Explorer", StringComparison.OrdinalIgnoreCase))
        {
            string? explorerLocation = ProjectResolver.ExtractEmbeddedLocalPath(rawDetail) ?? subject;
            if (IsGenericExplorerLocation(explorerLocation)) return true;
        }

        // Handles Outlook running inside a browser tab, for rows not already tagged as Outlook.
        // After the browser and Outlook suffixes are stripped, a root view or a title starting
        // with "Mail" is generic.
        if ((process is "chrome" or "msedge" or "firefox" or "brave")
            && !tag.Equals("Outlook", StringComparison.OrdinalIgnoreCase)
            && OutlookUiaReader.TitleEndsWithOutlook(title))
        {
            string chrome = OutlookTitleSuffix.Replace(BrowserTitleSuffix.Replace(title, ""), "");
            chrome = OutlookAccountSuffix.Replace(chrome, "").Trim();
            if (OutlookRootView.IsMatch(chrome) || Regex.IsMatch(chrome, @"^Mail\b", RegexOptions.IgnoreCase))
                return true;
        }

        // Any tab in the four listed browsers that matches the blank-tab pattern, once the browser
        // suffix is stripped, is generic.
        if ((process is "chrome" or "msedge" or "firefox" or "brave")
            && BlankBrowserTab.IsMatch(BrowserTitleSuffix.Replace(title, "").Trim()))
            return true;

        return false;
    }

    /// <summary>
    /// Returns the trimmed text between a leading '[' and the first ']'. "[Outlook] x" gives
    /// "Outlook", while "[] x" or a detail with no leading '[' gives "".
    /// </summary>
    private static string AppSignalTag(string detail)
    {
        if (!detail.StartsWith("[", StringComparison.Ordinal)) return "";
        int close = detail.IndexOf(']');
        // Requiring close > 1 rejects an empty "[]" pair. It also stops the slice from running
        // when no ']' exists, since IndexOf then returns -1.
        return close > 1 ? detail[1..close].Trim() : "";
    }

    /// <summary>
    /// Checks whether the Outlook subject, before the first " — ", is a folder path more than two
    /// segments deep. Both slash styles are accepted.
    /// </summary>
    private static bool HasOutlookProjectFolder(string? subject)
    {
        string pathText = (subject ?? "").Split(" — ", StringSplitOptions.None)[0].Trim();
        if (string.IsNullOrWhiteSpace(pathText)) return false;
        string[] pieces = pathText.Replace('/', '\\').TrimEnd('\\')
            .Split('\\', StringSplitOptions.RemoveEmptyEntries);
        // "Inbox\Projects\Alpha — Re: plan" splits into 3 pieces and gives true. "Inbox\Projects"
        // has only 2 pieces and gives false.
        return pieces.Length > 2;
    }

    /// <summary>
    /// Quotes and trailing separators are removed first, so "Downloads\" and "\"Downloads\"" both
    /// reduce to "downloads" and count as generic.
    /// </summary>
    private static bool IsGenericExplorerLocation(string? location)
    {
        string value = (location ?? "").Trim().Trim('"').Replace('/', '\\').TrimEnd('\\');
        if (value.Length == 0) return true;
        // Drive, projects and share roots are generic because they sit above any single job's
        // folder.
        if (DriveRoot.IsMatch(value) || ProjectsRoot.IsMatch(value) || ShareRoot.IsMatch(value)) return true;
        return value.ToLowerInvariant() is
            "this pc" or "desktop" or "network" or "home" or "quick access" or "projects" or
            "downloads" or "documents" or "recycle bin" or "file explorer";
    }

    /// <summary>
    /// Joins the trimmed signal first, then each non-blank deep evidence item, with " || ". With no
    /// usable pieces the result is "".
    /// </summary>
    private static string BuildDominantEvidence(string? signal, IReadOnlyList<string>? deepEvidence)
    {
        var pieces = new List<string>();
        if (!string.IsNullOrWhiteSpace(signal)) pieces.Add(signal.Trim());
        pieces.AddRange((deepEvidence ?? []).Where(value => !string.IsNullOrWhiteSpace(value)));
        return string.Join(" || ", pieces);
    }

    /// <summary>
    /// A decision basis is grounded only if it carries discriminating evidence and also appears,
    /// ignoring case, as a substring of the item's dominant evidence.
    /// </summary>
    internal static bool DecisionBasisIsGrounded(ReviewItem item, string? basis)
    {
        string normalized = (basis ?? "").Trim();
        if (!ContainsDiscriminatingEvidence(normalized)) return false;
        // The basis is trimmed but not whitespace-normalized before this substring test, so
        // spacing has to match the stored evidence.
        return item.DominantEvidence.Contains(normalized, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns true as soon as any "||"-separated part, once its "[Tag]" prefix and one known label
    /// are stripped, is not in the list of generic shell names and boilerplate.
    /// </summary>
    private static bool ContainsDiscriminatingEvidence(string value)
    {
        string normalized = NormalizeEvidence(value);
        // Inputs shorter than five characters after normalization are never discriminating. "word"
        // (4) fails here, while "excel" (5) goes on and is then rejected by the list.
        if (normalized.Length < 5) return false;
        foreach (string part in normalized.Split("||", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            string evidence = part;
            // The bracketed tag is removed from each part, so "[chatgpt] quarterly budget" is
            // judged on "quarterly budget" alone.
            if (evidence.StartsWith("[", StringComparison.Ordinal))
            {
                int close = evidence.IndexOf(']');
                if (close > 0) evidence = evidence[(close + 1)..].Trim();
            }
            // Labels are compared with the already-lowercased text. Only the first matching label
            // is removed, and "focused document=" is listed before "focused=" so the longer label
            // wins.
            foreach (string label in new[]
                     {
                         "focused document=", "focused=", "header=", "documents=", "active workspace=",
                         "location=", "conversation=", "document=", "screen="
                     })
            {
                if (evidence.StartsWith(label, StringComparison.OrdinalIgnoreCase))
                {
                    evidence = evidence[label.Length..].Trim();
                    break;
                }
            }
            // The default branch returns true for the first non-generic part. Parts that match a
            // generic case fall through to the next part, and if every part is generic the method
            // returns false.
            switch (evidence)
            {
                // GENERIC app shells and boilerplate labels, compared EXACTLY.
                // Never substring: "flow chatgpt toolset" contains "chatgpt" and
                // substring matching wrongly called that discriminating.
                case "chatgpt":
                case "browser":
                case "outlook":
                case "firefox":
                case "winword":
                case "acrobat":
                case "new tab":
                case "this pc":
                case "[chatgpt] chatgpt":
                case "work with chatgpt":
                case "claude":
                case "editor":
                case "prompt":
                case "chrome":
                case "msedge":
                case "claude code":
                case "about:blank":
                case "unknown app":
                case "untitled":
                case "grok bot":
                case "explorer":
                case "powerpnt":
                case "new chat":
                case "whatsapp":
                case "[claude] (no session)":
                case "write your prompt to claude":
                case "helm":
                case "edge":
                case "word":
                case "[grok bot] helm":
                case "microsoft teams":
                case "codex":
                case "teams":
                case "excel":
                case "inbox":
                case "[codex] codex":
                case "microsoft edge":
                case "powerpoint":
                case "foxit reader":
                case "quick access":
                case "more actions":
                case "(no session)":
                case "remote desktop connection":
                case "meta business suite":
                case "share chats pending status":
                    break;
                default:
                    return true;
            }
        }
        // This is also reached when the text splits into no parts, for example a run made only of
        // "|" characters.
        return false;
    }

    /// <summary>
    /// Splitting on a null separator splits on any whitespace. The result is runs of whitespace
    /// collapsed to single spaces, then lowercased, so "  New   Tab " becomes "new tab".
    /// </summary>
    private static string NormalizeEvidence(string? value)
    {
        return string.Join(
            ' ',
            (value ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            .Trim()
            .ToLowerInvariant();
    }

    /// <summary>
    /// Recognizes sidebar and menu labels of chat apps. Listed prefixes match at the start,
    /// ignoring case, while "Projects", "New project" and "Chats" match only exactly. Blank text is
    /// not navigation.
    /// </summary>
    internal static bool IsNavigationText(string? value)
    {
        string text = (value ?? "").Trim();
        if (text.Length == 0) return false;
        foreach (string prefix in new[]
                 {
                     "Project actions for", "Start new chat", "New chat in", "Chat actions",
                     "Task actions", "Conversation actions", "Open project", "Open sidebar",
                     "Close sidebar", "Toggle sidebar", "Recent chats", "Recent threads",
                     "Recents", "Pinned", "Search chats", "Search projects", "Show more",
                     "Show less", "Expand project", "Collapse project", "Library", "Explore GPTs"
                 })
        {
            if (text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return text.Equals("Projects", StringComparison.OrdinalIgnoreCase)
               || text.Equals("New project", StringComparison.OrdinalIgnoreCase)
               || text.Equals("Chats", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Parses the JSON snapshot into "; "-joined labelled evidence. Malformed JSON gives "", and so
    /// does a snapshot with no usable fields. The process name decides which UIA fields are
    /// trusted: Claude contributes only a verified focused document, ChatGPT its active headers and
    /// thread, and other apps their focus, headers, locations and documents.
    /// </summary>
    internal static string ExtractDeepAllocationEvidence(string? deepContext)
    {
        if (string.IsNullOrWhiteSpace(deepContext)) return "";
        try
        {
            using var document = JsonDocument.Parse(deepContext);
            var root = document.RootElement;
            var evidence = new List<string>();
            string process = JsonString(root, "process");
            // The app family is taken from the prefix of the "process" field, ignoring case.
            bool chatGpt = process.StartsWith("chatgpt", StringComparison.OrdinalIgnoreCase);
            bool claude = process.StartsWith("claude", StringComparison.OrdinalIgnoreCase);
            // The active workspace is skipped for ChatGPT and Claude. Its label and root are
            // joined with " | ", and whichever of them is blank is left out.
            if (!chatGpt && !claude
                && root.TryGetProperty("activeWorkspace", out var workspace)
                && workspace.ValueKind == JsonValueKind.Object)
            {
                string label = JsonString(workspace, "label");
                string root2 = JsonString(workspace, "root");
                if (label.Length > 0 || root2.Length > 0)
                    AddEvidence(evidence, "active workspace=" + string.Join(" | ", new[] { label, root2 }
                        .Where(value => value.Length > 0)));
            }
            // Everything after this point needs a "uia" object. Without one, only the workspace
            // evidence can be returned.
            if (root.TryGetProperty("uia", out var uia) && uia.ValueKind == JsonValueKind.Object)
            {
                // For Claude, a focused document is added only when VerifiedClaudeFocusedDocument
                // can confirm it.
                if (claude)
                {
                    string? verifiedDocument = VerifiedClaudeFocusedDocument(uia);
                    if (verifiedDocument != null)
                        AddEvidence(evidence, "focused document=" + verifiedDocument);
                }
                string focused = JsonString(uia, "focusedName");
                // ChatGPT's raw UIA FocusedName can be generic sidebar chrome, so
                // it is not used as job proof there; other non-Claude apps keep it.
                if (!claude && !chatGpt && focused.Length > 0
                    && ContainsDiscriminatingEvidence(focused)
                    && !IsNavigationText(focused)
                    && !focused.StartsWith("Message ", StringComparison.OrdinalIgnoreCase))
                    AddEvidence(evidence, "focused=" + focused);
                // Titles seen in active ChatGPT headers are collected here and later matched
                // against recent threads.
                var visibleTitles = new List<string>();
                if (!claude && uia.TryGetProperty("headerContexts", out var headers)
                    && headers.ValueKind == JsonValueKind.Array)
                {
                    foreach (var header in headers.EnumerateArray())
                    {
                        string raw = header.ValueKind == JsonValueKind.String ? header.GetString() ?? "" : "";
                        string[] pieces = SplitHeaderPieces(raw);
                        // For ChatGPT only rows that look like the active chat
                        // header are used; other apps take every header row.
                        if (chatGpt && !Syderio.Services.CodexContextProvider.LooksLikeActiveHeader(pieces))
                            continue;
                        string prefix = StableHeaderPrefix(raw);
                        if (prefix.Length > 0) AddEvidence(evidence, "header=" + prefix);
                        if (chatGpt && Syderio.Services.CodexContextProvider.LooksLikeActiveHeader(pieces))
                        {
                            string title = Syderio.Services.CodexContextProvider.ExtractVisibleHeaderTitle(pieces);
                            if (title.Length > 0) visibleTitles.Add(title);
                        }
                    }
                }
                // The thread lookup gets the distinct titles, compared without case, so repeated
                // header rows count once.
                if (chatGpt)
                {
                    string? thread = ResolveActiveThreadEvidence(
                        root, visibleTitles.Distinct(StringComparer.OrdinalIgnoreCase).ToList());
                    if (thread != null) AddEvidence(evidence, thread);
                }
                // Location values are added only for apps other than Claude, and navigation labels
                // are dropped.
                if (!claude && uia.TryGetProperty("locations", out var locations)
                    && locations.ValueKind == JsonValueKind.Array)
                {
                    foreach (var location in locations.EnumerateArray())
                    {
                        string value = JsonString(location, "value");
                        if (value.Length > 0 && !IsNavigationText(value))
                            AddEvidence(evidence, "location=" + value);
                        // The cap counts every evidence item gathered so far, not just locations,
                        // so earlier header entries can leave room for few or no locations.
                        if (evidence.Count >= 6) break;
                    }
                }
                // Only the first three document names are examined, and each must pass the
                // discriminating and navigation checks.
                if (!claude && !chatGpt && uia.TryGetProperty("documents", out var documents)
                    && documents.ValueKind == JsonValueKind.Array)
                {
                    foreach (var documentName in documents.EnumerateArray().Take(3))
                    {
                        string value = documentName.GetString()?.Trim() ?? "";
                        if (value.Length > 0 && ContainsDiscriminatingEvidence(value) && !IsNavigationText(value))
                            AddEvidence(evidence, "documents=" + value);
                    }
                }
            }
            // The joined text is cut to the verifier's character limit once more after each item
            // was already capped at 700.
            return LimitEvidence(string.Join("; ", evidence), MaxVerifierEvidenceChars);
        }
        catch (JsonException)
        {
            return "";
        }
    }

    /// <summary>
    /// Returns the verified Claude focused document title for a snapshot, or null when the process
    /// is not Claude, "uia" is missing, the JSON is malformed or verification fails.
    /// </summary>
    internal static string? ExtractVerifiedClaudeFocusedDocumentTitle(string? deepContext)
    {
        if (string.IsNullOrWhiteSpace(deepContext)) return null;
        try
        {
            using var document = JsonDocument.Parse(deepContext);
            var root = document.RootElement;
            if (!JsonString(root, "process").StartsWith("claude", StringComparison.OrdinalIgnoreCase)
                || !root.TryGetProperty("uia", out var uia)
                || uia.ValueKind != JsonValueKind.Object)
            {
                return null;
            }
            return VerifiedClaudeFocusedDocument(uia);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Confirms a Claude Code document only under strict agreement. The UIA root must be named
    /// "Claude", exactly one focused-ancestry entry must be a Document, and exactly one document
    /// must be observed. The two names must be equal and end in " - Claude Code".
    /// </summary>
    private static string? VerifiedClaudeFocusedDocument(JsonElement uia)
    {
        if (!string.Equals(JsonString(uia, "rootName"), "Claude", StringComparison.OrdinalIgnoreCase)
            || !uia.TryGetProperty("focusedAncestry", out var ancestry)
            || ancestry.ValueKind != JsonValueKind.Array
            || !uia.TryGetProperty("documents", out var documents)
            || documents.ValueKind != JsonValueKind.Array)
        {
            return null;
        }
        // Ancestry entries look like "ControlType.Document: name". The prefix is removed and empty
        // names are dropped.
        var focusedDocuments = ancestry.EnumerateArray()
            .Where(value => value.ValueKind == JsonValueKind.String)
            .Select(value => value.GetString()?.Trim() ?? "")
            .Where(value => value.StartsWith("ControlType.Document:", StringComparison.OrdinalIgnoreCase))
            .Select(value => value["ControlType.Document:".Length..].Trim())
            .Where(value => value.Length > 0)
            .ToList();
        var observedDocuments = documents.EnumerateArray()
            .Where(value => value.ValueKind == JsonValueKind.String)
            .Select(value => value.GetString()?.Trim() ?? "")
            .Where(value => value.Length > 0)
            .ToList();
        // More than one document on either side is rejected, so an ambiguous focus never produces
        // evidence.
        if (focusedDocuments.Count != 1 || observedDocuments.Count != 1
                                        || !string.Equals(focusedDocuments[0], observedDocuments[0], StringComparison.Ordinal)
                                        || !focusedDocuments[0].EndsWith(" - Claude Code", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        // For "budget.xlsx - Claude Code" the file part is "budget.xlsx". It must be at least two
        // characters long and discriminating.
        string file = focusedDocuments[0]
            [..^" - Claude Code".Length].Trim();
        if (file.Length < 2 || !ContainsDiscriminatingEvidence(file)) return null;
        // The full title is returned with its " - Claude Code" suffix.
        return focusedDocuments[0];
    }

    /// <summary>
    /// Adds a "verified ChatGPT project=" entry to the deep evidence. A visible project chip wins.
    /// Without one, the visible title is resolved through the catalog and sidebar-state files, and
    /// both paths must be given. When nothing can be verified, the deep evidence is returned
    /// unchanged.
    /// </summary>
    internal static string EnrichChatGptProjectEvidence(
        string? deepContext, string? catalogPath, string? sidebarStatePath)
    {
        string evidence = ExtractDeepAllocationEvidence(deepContext);
        string title = ExtractVisibleChatGptTitle(deepContext) ?? "";
        string chip = ExtractVisibleChatGptProjectChip(deepContext) ?? "";
        // The chip and the title are read from separate parses of the same snapshot. Either may be
        // missing while the other is present.
        if (chip.Length > 0)
            return AppendVerified(evidence, title.Length > 0
                ? "verified ChatGPT project=" + chip + " | title=" + title
                : "verified ChatGPT project=" + chip);
        // Without a single agreed title, or without both file paths, no catalog lookup is tried.
        if (title.Length == 0 || string.IsNullOrWhiteSpace(catalogPath)
                                 || string.IsNullOrWhiteSpace(sidebarStatePath))
            return evidence;
        // A failed lookup leaves the evidence unchanged. A successful one with a null project
        // still adds the entry with an empty project name.
        if (Syderio.Services.CodexContextProvider.TryResolveTaskProject(
                catalogPath!, title!, sidebarStatePath!, out string? project, out _))
            return AppendVerified(evidence, "verified ChatGPT project=" + (project ?? "") + " | title=" + title);
        return evidence;
    }

    /// <summary>
    /// Uses the same " || " separator that ContainsDiscriminatingEvidence splits on, so a verified
    /// entry is judged as its own part.
    /// </summary>
    private static string AppendVerified(string evidence, string verified)
        => string.IsNullOrWhiteSpace(evidence) ? verified : evidence + " || " + verified;

    // ChatGPT renders the chat title through UIA N times (header, nav chips):
    // return it only when every active-header row agrees, otherwise null.
    internal static string? ExtractVisibleChatGptTitle(string? deepContext)
        => SingleActiveHeaderValue(deepContext, Syderio.Services.CodexContextProvider.ExtractVisibleHeaderTitle);

    /// <summary>
    /// Uses the same rule as the title: the chip is returned only when all active headers give one
    /// value.
    /// </summary>
    internal static string? ExtractVisibleChatGptProjectChip(string? deepContext)
        => SingleActiveHeaderValue(deepContext, Syderio.Services.CodexContextProvider.ExtractHeaderProjectChip);

    /// <summary>
    /// Applies the reader to every active ChatGPT header and collects the non-empty results without
    /// regard to case. Exactly one distinct value is returned. No value, or values that disagree,
    /// give null, and so do non-ChatGPT processes and malformed JSON.
    /// </summary>
    private static string? SingleActiveHeaderValue(string? deepContext, Func<IReadOnlyList<string>, string> read)
    {
        if (string.IsNullOrWhiteSpace(deepContext)) return null;
        try
        {
            using var document = JsonDocument.Parse(deepContext);
            var root = document.RootElement;
            if (!JsonString(root, "process").StartsWith("chatgpt", StringComparison.OrdinalIgnoreCase)
                || !root.TryGetProperty("uia", out var uia)
                || uia.ValueKind != JsonValueKind.Object
                || !uia.TryGetProperty("headerContexts", out var headers)
                || headers.ValueKind != JsonValueKind.Array)
            {
                return null;
            }
            // Because the set ignores case, "Budget" and "budget" from two header rows count as
            // agreement.
            var values = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var header in headers.EnumerateArray())
            {
                if (header.ValueKind != JsonValueKind.String) continue;
                string[] pieces = SplitHeaderPieces(header.GetString());
                if (!Syderio.Services.CodexContextProvider.LooksLikeActiveHeader(pieces)) continue;
                string value = read(pieces);
                if (value.Length > 0) values.Add(value);
            }
            // "Budget" and "Payroll" from two rows make two values and give null.
            return values.Count == 1 ? values.Single() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Splits on " | " with spaces on both sides, so a bare "|" inside a title does not split it.
    /// Empty pieces are dropped and the rest are trimmed.
    /// </summary>
    private static string[] SplitHeaderPieces(string? raw)
        => (raw ?? "").Split(
            " | ", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Reduces a raw header row to stable evidence. When a "Chat actions" piece exists, the nearest
    /// qualifying title before it wins, then one after it, then the project chip alone. Otherwise
    /// the leading non-navigation pieces are kept only if they show a project, a session or a
    /// running marker.
    /// </summary>
    private static string StableHeaderPrefix(string? raw)
    {
        string[] pieces = SplitHeaderPieces(raw);
        if (pieces.Length == 0) return "";
        string chip = Syderio.Services.CodexContextProvider.ExtractHeaderProjectChip(pieces);
        // The chat title is searched for first in the rows before "Chat actions",
        // nearest first; only if none qualifies are the rows after it tried.
        int actionsIndex = Array.FindIndex(
            pieces, piece => piece.StartsWith("Chat actions", StringComparison.OrdinalIgnoreCase));
        // For ["Project: Alpha", "Budget review", "Chat actions", "Share"], the backward scan
        // finds "Budget review" first. "Project: Alpha" is never a candidate.
        if (actionsIndex >= 0)
        {
            for (int index = actionsIndex - 1; index >= 0; index--)
            {
                if (IsVisibleChatTitleCandidate(pieces[index]))
                    return HeaderEvidence(chip, pieces[index]);
            }
            for (int index = actionsIndex + 1; index < pieces.Length; index++)
            {
                if (IsVisibleChatTitleCandidate(pieces[index]))
                    return HeaderEvidence(chip, pieces[index]);
            }
            // When no title qualifies on either side, a non-empty chip still gives "Project:
            // <chip>". With neither, the fallback below runs.
            if (chip.Length > 0)
                return LimitEvidence("Project: " + chip, MaxProjectDescriptionChars);
        }

        // In the fallback, the first piece that starts the conversation body or a tool pane ends
        // the scan. At most eight pieces are kept.
        var kept = new List<string>();
        foreach (string piece in pieces)
        {
            if (IsNavigationText(piece)) continue;
            if (piece.Equals("Terminal", StringComparison.OrdinalIgnoreCase)
                || piece.Equals("Diff", StringComparison.OrdinalIgnoreCase)
                || piece.Equals("Browser", StringComparison.OrdinalIgnoreCase)
                || piece.Equals("Prompt", StringComparison.OrdinalIgnoreCase)
                || piece.StartsWith("Message ", StringComparison.OrdinalIgnoreCase)
                || piece.StartsWith("You said:", StringComparison.OrdinalIgnoreCase)
                || piece.Contains("Show message actions", StringComparison.OrdinalIgnoreCase)
                || piece.Contains("Chat messages", StringComparison.OrdinalIgnoreCase))
            {
                break;
            }
            kept.Add(piece);
            if (kept.Count >= 8) break;
        }
        string evidence = string.Join(" | ", kept);
        // Kept text without one of these markers is treated as unstable and returns "".
        return evidence.Contains("rename session", StringComparison.OrdinalIgnoreCase)
               || evidence.Contains("Project:", StringComparison.OrdinalIgnoreCase)
               || evidence.Contains("Running ", StringComparison.OrdinalIgnoreCase)
            ? LimitEvidence(evidence, MaxProjectDescriptionChars)
            : "";
    }

    /// <summary>
    /// Puts the chip before the title when there is one, giving "Project: Alpha | Budget review",
    /// and caps the result at the project description length.
    /// </summary>
    private static string HeaderEvidence(string chip, string title)
        => LimitEvidence(chip.Length > 0 ? "Project: " + chip + " | " + title : title,
            MaxProjectDescriptionChars);

    /// <summary>
    /// A title candidate must not be a header control or a project label, and it must itself be
    /// discriminating, so "New chat" or "ChatGPT" never qualifies.
    /// </summary>
    private static bool IsVisibleChatTitleCandidate(string value)
        => !value.StartsWith("Chat actions", StringComparison.OrdinalIgnoreCase)
           && !value.StartsWith("Project: ", StringComparison.OrdinalIgnoreCase)
           && !value.Equals("Share", StringComparison.OrdinalIgnoreCase)
           && !value.Equals("More actions", StringComparison.OrdinalIgnoreCase)
           && !value.Equals("Toggle summary", StringComparison.OrdinalIgnoreCase)
           && !value.Equals("Toggle pinned summary", StringComparison.OrdinalIgnoreCase)
           && !value.Equals("Toggle side panel", StringComparison.OrdinalIgnoreCase)
           && !value.Equals("Pin chat", StringComparison.OrdinalIgnoreCase)
           && !value.Equals("Unpin chat", StringComparison.OrdinalIgnoreCase)
           && !value.StartsWith("Project actions for ", StringComparison.OrdinalIgnoreCase)
           && !value.StartsWith("Start new chat", StringComparison.OrdinalIgnoreCase)
           && ContainsDiscriminatingEvidence(value);

    /// <summary>
    /// Matches the visible ChatGPT titles against "recentThreads" entries that have a working
    /// folder. The result is given only when all matching threads share exactly one folder, and it
    /// has the form "active thread=&lt;title&gt; | &lt;folder&gt;".
    /// </summary>
    private static string? ResolveActiveThreadEvidence(
        JsonElement root, IReadOnlyList<string> visibleTitles)
    {
        if (visibleTitles.Count == 0 || !root.TryGetProperty("recentThreads", out var threads)
            || threads.ValueKind != JsonValueKind.Array)
        {
            return null;
        }
        string? title = null;
        var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Entries that are not objects, have no working folder, or carry a title that no visible
        // title matches are skipped.
        foreach (var thread in threads.EnumerateArray())
        {
            if (thread.ValueKind != JsonValueKind.Object) continue;
            string candidateTitle = JsonString(thread, "title");
            string folder = JsonString(thread, "workingFolder").TrimEnd('\\', '/');
            if (folder.Length == 0 || !visibleTitles.Any(
                    visible => string.Equals(visible, candidateTitle, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }
            // The reported title is the visible title matched by the first qualifying thread.
            // Folders from every match are collected.
            title ??= visibleTitles.First(
                visible => string.Equals(visible, candidateTitle, StringComparison.OrdinalIgnoreCase));
            folders.Add(folder);
        }
        // Trailing slashes are trimmed and case is ignored, so "C:\A" and "C:\a\" count as one
        // folder. "C:\A" and "C:\B" give null.
        return folders.Count == 1 && title != null
            ? "active thread=" + title + " | " + folders.Single()
            : null;
    }

    /// <summary>
    /// Returns the trimmed string value of a property. A missing property, or one that is not a
    /// string, gives "".
    /// </summary>
    private static string JsonString(JsonElement parent, string property)
    {
        return parent.TryGetProperty(property, out var element) && element.ValueKind == JsonValueKind.String
            ? element.GetString()?.Trim() ?? ""
            : "";
    }

    /// <summary>
    /// Line breaks become spaces so each item stays on one line. Items are capped at 700
    /// characters, and blank or duplicate items (ignoring case) are not added.
    /// </summary>
    private static void AddEvidence(List<string> values, string value)
    {
        string cleaned = LimitEvidence(value.Replace('\r', ' ').Replace('\n', ' '), 700);
        if (cleaned.Length > 0 && !values.Contains(cleaned, StringComparer.OrdinalIgnoreCase))
            values.Add(cleaned);
    }

    /// <summary>
    /// Trims the value, then cuts it to at most max characters without adding a marker. A null
    /// value gives "".
    /// </summary>
    private static string LimitEvidence(string value, int max)
    {
        string cleaned = (value ?? "").Trim();
        return cleaned.Length <= max ? cleaned : cleaned[..max];
    }
}
