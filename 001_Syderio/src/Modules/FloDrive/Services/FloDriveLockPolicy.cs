using System.Globalization;
using System.IO;

namespace Syderio.Modules.FloDrive.Services;

/// <summary>
/// The Excel-style lock policy lives here as pure functions so the rules can
/// be unit tested without a disk or a cloud connection. Anything you might
/// want to tune - "how long is a holder stale", "how long do I wait before
/// taking my own lock off" - is a named value here, with the reasoning next
/// to it, instead of a magic literal buried in the poll loop.
/// </summary>
internal static class FloDriveLockPolicy
{
    /// <summary>
    /// How stale a *cloud* (<c>floengine_flodrive_file_locks</c>) row's
    /// heartbeat may get before its holder counts as gone.
    /// This is THE number that decides how long a crashed PC can pin a file.
    /// A holder whose heartbeat has stopped for longer than this is dead no
    /// matter how young the row is.
    /// </summary>
    public static readonly TimeSpan CloudHeartbeatStaleAfter = TimeSpan.FromSeconds(45);

    /// <summary>
    /// How often a holder must heartbeat its lock row. Kept well below
    /// <see cref="CloudHeartbeatStaleAfter"/> so a held lock survives a
    /// couple of missed beats (network blip) without flickering.
    /// </summary>
    public static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(15);

    /// <summary>
    /// The absolute cap a staleness test uses when it only knows
    /// <c>locked_at</c> (no heartbeat on the row): a row older than this is
    /// assumed orphaned. Exact liveness always goes through the heartbeat.
    /// </summary>
    public static readonly TimeSpan LegacyRowStaleAfter = TimeSpan.FromMinutes(30);

    /// <summary>
    /// How long our own presence must stay gone (no marker open, no document
    /// in the editor) before we drop our cloud lock row. The grace is what
    /// keeps a save from looking like a release: Excel's marker vanishes for
    /// a beat when it replaces the file.
    /// </summary>
    public static readonly TimeSpan OwnReleaseGrace = TimeSpan.FromSeconds(2);

    /// <summary>
    /// How long a foreign lock must stay absent from <i>every</i> holder
    /// source - local marker *and* cloud row - before it may be cleared.
    /// </summary>
    public static readonly TimeSpan ForeignUnlockGrace = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Post-grace re-check slack. Every grace timer re-checks once, this long
    /// *after* its own grace, so any change announced during the wait will
    /// have landed by then.
    /// </summary>
    public static readonly TimeSpan RecheckSlack = TimeSpan.FromMilliseconds(100);

    /// <summary>Delay before our own release is re-checked: grace plus slack.</summary>
    public static TimeSpan OwnReleaseRecheckDelay => OwnReleaseGrace + RecheckSlack;

    /// <summary>Delay before a foreign clear is re-checked: grace plus slack.</summary>
    public static TimeSpan ForeignRecheckDelay => ForeignUnlockGrace + RecheckSlack;

    /// <summary>
    /// Poll rate while WE hold a document open: how fast a close is seen and
    /// how fast our lock is released afterwards.
    /// </summary>
    public static readonly TimeSpan OwnClosePollFast = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Poll rate while the cloud says someone else holds the file: how fast
    /// we notice the holder letting go.
    /// </summary>
    public static readonly TimeSpan CloudPollFast = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Poll rate while we watch no foreign lock: just crash/staleness
    /// detection, so it can be slow and cheap (one fetch per interval).
    /// </summary>
    public static readonly TimeSpan CloudPollIdle = TimeSpan.FromSeconds(10);

    /// <summary>Own-close polling runs only while we hold at least one lock.</summary>
    public static TimeSpan OwnClosePollInterval(bool anyOwnLock) =>
        anyOwnLock ? OwnClosePollFast : Timeout.InfiniteTimeSpan;

    /// <summary>Cloud polling is fast while a foreign lock is watched, idle otherwise.</summary>
    public static TimeSpan CloudPollInterval(bool watchingForeignLock) =>
        watchingForeignLock ? CloudPollFast : CloudPollIdle;

    /// <summary>
    /// Worst-case time from a normal close on the holder until another client
    /// sees the file free: close detection, release grace and re-check, the
    /// release request, one fast cloud poll and its request.
    /// </summary>
    public static TimeSpan NormalCloseWorstCase(TimeSpan releaseRequest, TimeSpan pollRequest) =>
        OwnClosePollFast + OwnReleaseGrace + RecheckSlack + releaseRequest + CloudPollFast + pollRequest;

    /// <summary>
    /// Worst-case time until a lock held by a crashed PC is cleared: the
    /// heartbeat goes stale, one fast cloud poll, then the foreign grace and
    /// its re-check.
    /// </summary>
    public static TimeSpan CrashedPcWorstCase(TimeSpan pollRequest) =>
        CloudHeartbeatStaleAfter + CloudPollFast + pollRequest + ForeignUnlockGrace + RecheckSlack;

    /// <summary>
    /// Office's internal "hold" artifact (<c>~$name</c>) is removed when the
    /// document goes idle a while *before* the process really closes, so the
    /// holder is released only after the marker has been gone this long.
    /// </summary>
    public static readonly TimeSpan OfficeHeldGrace = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Bare-name title matching is refused for names shorter than this: "Q3"
    /// in a foreign title is noise, not a holder. The full name always
    /// matches regardless of length.
    /// </summary>
    public const int MinBareNameLengthForTitleMatch = 6;

    /// <summary>
    /// A row counts as explicitly released only when it was live and the
    /// active list now definitely no longer holds it (unknown is not a release).
    /// </summary>
    public static bool IsExplicitRelease(bool wasLive, bool? stillOnActiveList) =>
        wasLive && stillOnActiveList == false;

    /// <summary>
    /// Whether a cloud lock row's holder is still alive: judged by the
    /// heartbeat when there is one, otherwise by <c>locked_at</c> against the
    /// legacy cap. A row with neither is not live.
    /// </summary>
    public static bool IsCloudRowLive(DateTimeOffset? heartbeatAt, DateTimeOffset? lockedAt, DateTimeOffset now)
    {
        // The heartbeat wins whenever present, even if locked_at is fresh; with a 45 s limit, a
        // beat at 10:00:00 is live until 10:00:45 inclusive and dead one tick later.
        if (heartbeatAt is { } beat) return now - beat <= CloudHeartbeatStaleAfter;
        // Only rows without any heartbeat reach the 30 minute cap, so a young row with a stopped
        // heartbeat is never rescued here.
        if (lockedAt is { } locked) return now - locked <= LegacyRowStaleAfter;
        return false;
    }

    /// <summary>
    /// Whether an Office edit is still open: the marker is present, or it
    /// has been gone for less than <see cref="OfficeHeldGrace"/> and the
    /// document is still held. Unknown marker absence counts as closed.
    /// </summary>
    public static bool IsOfficeEditOpen(bool markerPresent, TimeSpan? markerGoneFor, Func<bool> isHeld)
    {
        if (markerPresent) return true;
        // A null duration means the absence time is unknown and counts as closed; at or past two
        // minutes the marker's absence is final regardless of the held check.
        if (markerGoneFor is not { } gone || gone >= OfficeHeldGrace) return false;
        // The held check runs only inside the grace window, so callers pay for it only when the
        // marker has just gone.
        return isHeld();
    }

    /// <summary>
    /// Window classes that must NEVER be treated as a document editor, even
    /// though they can render a document (<c>rctrl_renwnd32</c>) or show a
    /// document's name as their whole title (Explorer's Cabinet class for a
    /// folder named after the file). Matched by exact class name,
    /// case-insensitive.
    /// </summary>
    public static bool IsIgnoredTitleWindowClass(string className) =>
        string.Equals(className, "CabinetWClass", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(className, "rctrl_renwnd32", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Whether one of our own presence sources still claims the open
    /// document. OR-only by construction: sources are never traded away
    /// against each other.
    /// </summary>
    public static bool IsOwnEditStillOpen(bool markerPresent, bool documentHeldLocally) =>
        markerPresent || documentHeldLocally;

    /// <summary>
    /// Whether our cloud lock row may go now, given when every sign of our
    /// presence was last seen (<c>null</c> while something still has it).
    /// </summary>
    public static bool ShouldReleaseOwnLock(DateTimeOffset? closedSince, DateTimeOffset now) =>
        closedSince is { } since && now - since >= OwnReleaseGrace;

    // --- Presence: OR-only by mechanism ------------------------------------
    // Markers, local documents and cloud rows may originate state, but state
    // may only be cleared once every source has stopped seeing it.

    /// <summary>
    /// A foreign holder is present iff ANY independent source sees one. Pure
    /// disjunction, no state: there is no "and" to forget.
    /// </summary>
    public static bool IsForeignLockPresent(bool liveCloudRowFromOtherUser, bool validForeignFlock) =>
        liveCloudRowFromOtherUser || validForeignFlock;

    /// <summary>
    /// May a foreign lock be cleared - ONLY after every holder source
    /// (local marker AND cloud row) has stayed absent, continuously, for
    /// <see cref="ForeignUnlockGrace"/>.
    /// </summary>
    public static bool ShouldClearForeignLock(DateTimeOffset? absentSince, DateTimeOffset now) =>
        absentSince is { } since && now - since >= ForeignUnlockGrace;

    /// <summary>
    /// Maps a Supabase <c>relative_path</c> (lowercase, forward slashes,
    /// relative to the drive root) to a safe local path under
    /// <paramref name="localFolderRoot"/>. Rejects anything that could escape
    /// the root (absolute paths, <c>..</c>, drive prefixes) — cloud is
    /// authoritative shared state, and must never be able to point the
    /// client at an arbitrary file path.
    /// </summary>
    public static bool TryMapRelativePath(string localFolderRoot, string relativePath, out string localPath)
    {
        localPath = "";
        if (string.IsNullOrWhiteSpace(localFolderRoot) || string.IsNullOrWhiteSpace(relativePath)) return false;
        try
        {
            // Backslashes are the only separator after this, so the split below sees every
            // segment; trimming drops a leading slash that would otherwise make the path rooted.
            var combinedRel = relativePath.Replace('/', '\\').Trim('\\');
            // A colon anywhere is refused, which covers drive prefixes like "c:foo" that
            // IsPathRooted may not flag and alternate data stream names.
            if (combinedRel.Length == 0 || Path.IsPathRooted(combinedRel) || combinedRel.Contains(':'))
                return false;

            var segments = combinedRel.Split('\\');
            // An empty segment means a doubled separator; ".." is refused up front even though the
            // relative-path check below would also catch an escape.
            if (segments.Any(s => s == ".." || s.Length == 0)) return false;

            // Trailing separators are stripped so GetRelativePath compares the root without an
            // extra empty segment.
            var rootFull = Path.GetFullPath(localFolderRoot).TrimEnd('\\', '/');
            var candidate = Path.GetFullPath(Path.Combine(rootFull, combinedRel));
            var rel = Path.GetRelativePath(rootFull, candidate);
            // This second check runs on fully resolved paths, so anything that normalisation turns
            // into an escape is still rejected.
            if (rel.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(rel)) return false;

            localPath = candidate;
            return true;
        }
        catch
        {
            // Any exception from path APIs, such as invalid characters, is treated as an
            // unmappable path rather than propagated.
            return false;
        }
    }

    /// <summary>
    /// Builds the canonical Supabase <c>relative_path</c> (lowercase,
    /// forward slashes) for a local <paramref name="targetPath"/> synced
    /// from the drive root at <paramref name="localFolderRoot"/>. Returns
    /// null if the path escapes the root or can't be represented safely
    /// (absolute path, traversal, or nothing left after trimming).
    /// </summary>
    public static string? BuildRelativePath(string localFolderRoot, string targetPath)
    {
        try
        {
            var rel = Path.GetRelativePath(localFolderRoot, targetPath);
            // A target outside the root yields a path starting with "..", and one on another drive
            // comes back rooted; both have no cloud form.
            if (rel.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(rel)) return null;

            // Lowercase with forward slashes matches the cloud key format, so "Sub\Budget.xlsx"
            // becomes "sub/budget.xlsx".
            rel = rel.Replace('\\', '/').Trim('/').ToLowerInvariant();
            // Targeting the root itself yields "." from GetRelativePath, which passes through here
            // unchanged.
            return string.IsNullOrWhiteSpace(rel) ? null : rel;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Whether a top-level window title belongs to the synced document
    /// <paramref name="fileName"/>. Two tiers:
    ///
    /// A. The WHOLE file name ("Budget.xlsx") matches on its own.
    /// B. The BARE name ("Budget") is short and ubiquitous in real titles,
    ///    so it additionally requires that exactly ONE active lock has that
    ///    bare name, the match be bounded on both sides, and the name be at
    ///    least <see cref="MinBareNameLengthForTitleMatch"/> characters.
    /// </summary>
    public static bool TitleMatchesLockedDocument(string windowTitle, string fileName,
        IReadOnlyCollection<string> activeLockFileNames)
    {
        if (string.IsNullOrWhiteSpace(windowTitle) || string.IsNullOrWhiteSpace(fileName)) return false;

        // The full name with extension needs no uniqueness or length check.
        if (ContainsWholeName(windowTitle, fileName, null)) return true;

        var bare = Path.GetFileNameWithoutExtension(fileName);
        // Names under six characters, e.g. "Q3" or "Plan", never match on the bare name alone.
        if (bare.Length < MinBareNameLengthForTitleMatch) return false;

        var bareOwners = activeLockFileNames.Count(n =>
            string.Equals(Path.GetFileNameWithoutExtension(n), bare, StringComparison.OrdinalIgnoreCase));
        // If two locked files share a bare name, such as Budget.xlsx and Budget.docx, a bare title
        // match cannot tell them apart and is refused.
        if (bareOwners != 1) return false;

        // The file's own extension is passed so "Budget.xlsx" after the bare name still ends on a
        // boundary.
        return ContainsWholeName(windowTitle, bare, Path.GetExtension(fileName));
    }

    /// <summary>
    /// Every occurrence of <paramref name="name"/> in <paramref name="title"/>
    /// (case-insensitive) is tested and the title accepted only if at least
    /// one passes both boundaries.
    /// </summary>
    private static bool ContainsWholeName(string title, string name, string? optionalExtension)
    {
        var cursor = 0;
        // Stops once too few characters remain for another full match.
        while (cursor <= title.Length - name.Length)
        {
            var i = title.IndexOf(name, cursor, StringComparison.OrdinalIgnoreCase);
            if (i < 0) return false;
            // Advancing by one, not by the name length, lets overlapping occurrences be tested
            // too.
            cursor = i + 1;

            var boundaryBefore = i == 0 || IsNameStartBoundary(title[i - 1]);
            // A rejected start only skips this occurrence; a later one in the same title may still
            // match.
            if (!boundaryBefore) continue;

            var end = i + name.Length;
            // Optionally allow a trailing extension right after the bare name
            // ("Budget" matching "Budget.xlsx" as its own file-name signal)
            if (!string.IsNullOrEmpty(optionalExtension) &&
                end + optionalExtension.Length <= title.Length &&
                string.Compare(title, end, optionalExtension, 0, optionalExtension.Length,
                    StringComparison.OrdinalIgnoreCase) == 0)
            {
                end += optionalExtension.Length;
            }
            // Whitespace does not count as an end boundary unless it leads to the end of the title
            // or to one of the separators checked there.
            if (IsNameEndBoundary(title, end)) return true;
        }
        return false;
    }

    /// <summary>Whitespace or the visible separators: quote, apostrophe,
    /// parenthesis, bracket, backslash, colon, slash, asterisk.</summary>
    private static bool IsNameStartBoundary(char c) =>
        char.IsWhiteSpace(c) || c is '"' or '\'' or '(' or '[' or '\\'
            or ':' or '/' or '*';

    /// <summary>
    /// Boundary after a match: end-of-title and the punctuation quote,
    /// apostrophe, closing parenthesis, asterisk, colon and closing bracket
    /// always count. Whitespace counts only when it ends the title or runs
    /// into an opening parenthesis, dash, opening bracket or pipe - EXCEPT an
    /// opening parenthesis followed by a digit ("budget (2).xlsx" is a
    /// DIFFERENT copy).
    /// </summary>
    private static bool IsNameEndBoundary(string title, int end)
    {
        if (end >= title.Length) return true;
        var c = title[end];
        // These characters close a name directly, as in quoted or bracketed titles.
        if (c is '"' or '\'' or ')' or '*' or ':' or ']') return true;
        // Any other non-space character, such as a letter or dot, means the name continues, so
        // "Budget2" never matches "Budget".
        if (!char.IsWhiteSpace(c)) return false;

        var j = end;
        while (j < title.Length && char.IsWhiteSpace(title[j])) j++;
        if (j >= title.Length) return true;
        // "Budget (2)" is a separate copy of the file, not the locked document.
        if (title[j] == '(' && j + 1 < title.Length && char.IsDigit(title[j + 1])) return false;
        // Titles like "Budget - Excel" or "Budget | App" end the name at the separator after the
        // spaces; the en and em dashes are included as well.
        return title[j] is '(' or '-' or '[' or '|' or '–' or '—';
    }

    /// <summary>True when ANY of the titles is one of our locked documents -
    /// the existential in one place.</summary>
    public static bool AnyTitleMatchesLockedDocument(IEnumerable<string> windowTitles,
        string fileName, IReadOnlyCollection<string> activeLockFileNames) =>
        windowTitles.Any(t => TitleMatchesLockedDocument(t, fileName, activeLockFileNames));

    /// <summary>
    /// Whether a process is one whose job is editing a document, so an open
    /// synced file owned by that process counts as held by a document editor.
    /// Explorer's preview host is deliberately NOT here: it can render ANY
    /// document type.
    /// </summary>
    public static bool IsDocumentEditorProcess(string? processName)
    {
        if (string.IsNullOrWhiteSpace(processName)) return false;
        var p = processName.Trim().ToLowerInvariant();
        // Process names may arrive with or without ".exe"; both forms map to the same key.
        if (p.EndsWith(".exe", StringComparison.Ordinal)) p = p[..^4];
        return p switch
        {
            // Microsoft Office
            "excel" or "visio" or "mspub" or
            "winword" or "winproj" or "powerpnt" => true,
            // CAD applications that hold the open drawing
            "zwcad" or "bricscad" or "acad" or "gcad" or
            "acadlt" or "draftsight" => true,
            "scalc" or "soffice" or "swriter" or "simpress" or // LibreOffice short names
            "soffice.bin" => true,             // LibreOffice's actual process
            _ => false,
        };
    }

    /// <summary>True for editors whose processes close when their only
    /// document closes - the set where ending a process on behalf of a
    /// document is safe to try. Visio is excluded deliberately: one Visio
    /// process can serve several documents.</summary>
    public static bool ClosesOnlyThatDocument(string? processName)
    {
        if (string.IsNullOrWhiteSpace(processName)) return false;
        var p = processName.Trim().ToLowerInvariant();
        if (p.EndsWith(".exe", StringComparison.Ordinal)) p = p[..^4];
        // Matches IsDocumentEditorProcess except that Visio, Publisher, Project and the CAD
        // programs are left out.
        return p switch
        {
            "excel" or "winword" or "powerpnt" or // Office
            "scalc" or "soffice" or "swriter" or "simpress" or
            "soffice.bin" => true,
            _ => false,
        };
    }

    /// <summary>
    /// First window that belongs to a document editor process and whose
    /// title matches the synced document, or null when there is none.
    /// </summary>
    public static T? FirstEditorWindowShowing<T>(IEnumerable<T> windows, Func<T, string> title,
        Func<T, string> process, string fileName, IReadOnlyCollection<string> activeLockFileNames) where T : class =>
        windows.FirstOrDefault(w =>
            IsDocumentEditorProcess(process(w)) &&
            TitleMatchesLockedDocument(title(w), fileName, activeLockFileNames));

    /// <summary>
    /// The opener-facing "locked for editing by X (since HH:mm)" line.
    /// </summary>
    public static string LockedForEditingLine(string fileName, string? owner, DateTime? sinceLocal)
    {
        // A blank owner falls back to a generic label rather than printing empty quotes.
        var who = string.IsNullOrWhiteSpace(owner) ? "another user" : owner.Trim();
        // The time is formatted with the invariant culture so the HH:mm form never depends on the
        // user's locale.
        var since = sinceLocal is { } t ? $" (since {t.ToString("HH:mm", CultureInfo.InvariantCulture)})" : "";
        return $"{fileName} is locked for editing by '{who}'{since}.";
    }

    /// <summary>The line a notice flips to when its publisher's lock is gone.</summary>
    public static string AvailableNowLine(string fileName) =>
        fileName + " is now available for editing. Close it and open it again.";
}
