using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Syderio.Services
{
    /// <summary>learns a tag's signal from the detail string. the tagger writes every
    /// observation WITH the tag it resolved ("[Teams] Project Chat — Teams Chat" or
    /// "[Outlook] Inbox — Sent"). parsing that back gives a signal the DSL understands —
    /// so a one-off correction becomes a standing rule. teams maps to its chat name and
    /// outlook to its folder or subject.</summary>
    public static class AppSignal
    {
        /// <summary>Source of extra client-parent folder names registered at runtime.</summary>
        public static Func<IEnumerable<string>> ClientParentFolderSource;

        /// <summary>(app, signal) learned from a detail the tagger produced, or null when the
        /// signal is too generic to persist (Teams "Microsoft Teams", a bare Outlook window,
        /// a synthetic tag like "(website)").</summary>
        public static (string Tag, string Signal)? Parse(string detail)
        {
            // Null, empty and non-bracketed details all yield null. No tag is guessed.
            if (string.IsNullOrWhiteSpace(detail)) return null;
            string d = detail.Trim();
            if (!d.StartsWith("[")) return null;
            int rb = d.IndexOf(']');
            // rb < 2 rejects "[]" and a missing bracket, so the tag has at least one character.
            if (rb < 2) return null;
            string tag = d.Substring(1, rb - 1).Trim();
            string rest = d.Substring(rb + 1).Trim();
            if (rest.Length == 0) return null;

            // All three Teams aliases collapse to the single tag "Teams".
            if (tag.Equals("Teams", StringComparison.OrdinalIgnoreCase)
                || tag.Equals("ms-teams", StringComparison.OrdinalIgnoreCase)
                || tag.Equals("msteams", StringComparison.OrdinalIgnoreCase))
            {
                // strip the Teams wrapper chrome first; what remains must still name a chat.
                string normalized = NormalizeTeamsSignal(rest);
                if (IsGenericTeamsSignal(normalized)) return null;
                return ("Teams", normalized);
            }
            // Ordinal and case-sensitive, unlike the Teams check above. "[claude] x" returns null.
            switch (tag)
            {
                case "Claude":
                    // A leading "(" marks a synthetic tag such as "(website)", never a chat name.
                    if (rest.StartsWith("(")) return null;
                    return ("Claude", rest);
                case "WhatsApp":
                    if (rest.StartsWith("(")) return null;
                    return ("WhatsApp", rest);
                case "Grok Bot":
                    if (rest.StartsWith("(")) return null;
                    // The bot's own name as the title is app chrome.
                    if (rest.Equals("Grok Bot", StringComparison.OrdinalIgnoreCase)) return null;
                    return ("Grok Bot", rest);
                case "Codex":
                    if (IsGenericCodexSignal(rest)) return null;
                    return ("Codex", rest);
                case "ChatGPT":
                    if (IsGenericChatGptSignal(rest)) return null;
                    return ("ChatGPT", rest);
                case "Outlook":
                {
                    var (folder, subject, sender, hasHost) = SplitOutlookDetail(rest);
                    // bare "[Outlook] Inbox" is the landing pad, not a standing
                    // rule — back-filling it would teach "Inbox" as a signal and
                    // match every Outlook window.
                    if (folder.Length > 0 && !hasHost
                        && !IsGenericFolder(folder)
                        && !IsClientParentFolder(FolderLeaf(folder)))
                    {
                        return ("Outlook", folder);
                    }
                    if (subject.Length > 0)
                    {
                        // subject key, scoped by the sender when one is known.
                        string sig = "subj:" + NormalizeSubject(subject);
                        // The sender narrows the rule. The same subject from two senders gives two
                        // distinct signals.
                        if (sender.Length > 0) sig += "|from:" + sender;
                        return ("Outlook", sig);
                    }
                    return null;
                }
                default:
                    return null;
            }
        }

        /// <summary>True when a (tag, signal) pair may be persisted as a standing rule.</summary>
        public static bool IsLearnableRule(string tag, string signal)
        {
            // A null tag or signal is treated as empty and rejected.
            string t = (tag ?? "").Trim();
            string s = (signal ?? "").Trim();
            if (t.Length == 0 || s.Length == 0) return false;
            // Teams signals are normalized before the generic test, so a stored chrome-wrapped
            // signal is judged the same way Parse would judge it.
            if (t.Equals("Teams", StringComparison.OrdinalIgnoreCase)
                || t.Equals("ms-teams", StringComparison.OrdinalIgnoreCase)
                || t.Equals("msteams", StringComparison.OrdinalIgnoreCase))
            {
                return !IsGenericTeamsSignal(NormalizeTeamsSignal(s));
            }
            // These tag names compare ignoring case. The switch below is case-sensitive.
            if (t.Equals("FolderOverride", StringComparison.OrdinalIgnoreCase))
                return FolderOverrideLearning.IsRootedPath(s);
            if (t.Equals("PrivateWork", StringComparison.OrdinalIgnoreCase))
                return PrivateWork.IsValidSignal(s);
            if (t.Equals("Meeting", StringComparison.OrdinalIgnoreCase))
                return Modules.TimeTracker.Services.MeetingProjectDecider.IsSpecificTitle(s);
            if (t.Equals("MeetingCode", StringComparison.OrdinalIgnoreCase))
                return Modules.TimeTracker.Services.MeetingReferenceCode.Extract(s).Count == 1;
            if (t.Equals("ChatProject", StringComparison.OrdinalIgnoreCase))
                return ChatProjectRule.IsValidSignal(s);
            switch (t)
            {
                case "Claude":
                case "WhatsApp":
                    return !s.StartsWith("(", StringComparison.Ordinal);
                case "Grok Bot":
                    return !s.StartsWith("(", StringComparison.Ordinal) && !s.Equals("Grok Bot", StringComparison.OrdinalIgnoreCase);
                case "Codex":
                    return !IsGenericCodexSignal(s);
                case "ChatGPT":
                    return !IsGenericChatGptSignal(s);
                case "Outlook":
                    // `subj:`-led signals are rules; anything else must come back unchanged
                    // through Parse's own Outlook gate (a bare folder pin like "Sent" does not).
                    if (s.StartsWith("subj:", StringComparison.OrdinalIgnoreCase)) return true;
                    // Round-trip test: the signal must pass Parse's Outlook gate and come back
                    // identical, ignoring case. Generic folders, client-parent leaves and
                    // address-only lines either fail or come back changed.
                    var parsed = Parse("[Outlook] " + s);
                    return parsed.HasValue && parsed.Value.Signal.Equals(s, StringComparison.OrdinalIgnoreCase);
                default:
                    return false;
            }
        }

        // ─── teams: the backfill seed is only as true as the signal ──
        // "Teams Meeting | Microsoft Teams" and bare "Teams" are the wrapper chrome of a
        // meeting/call/window, NOT the chat. wrapper/chrome never becomes a signal string.
        private static string NormalizeTeamsSignal(string signal)
        {
            string s = signal.Trim();
            // The pinned-window suffix goes first, so a brand or prefix hidden behind it is still
            // reached.
            if (s.EndsWith(" | Pinned window", StringComparison.OrdinalIgnoreCase))
                s = s.Substring(0, s.Length - " | Pinned window".Length).Trim();
            // chrome PREFIXES can be stacked ("Meeting join | Shared content | …"),
            // so strip repeatedly.
            string[] prefixes = {
                "Meeting join | ", "Shared content | ", "Presentation Media | ",
                "Meeting compact view | ", "Chat | "
            };
            // After each strip the scan restarts from the first prefix. Example: "Chat | Shared
            // content | Meeting join | Design" reduces to "Design".
            bool changed;
            do
            {
                changed = false;
                foreach (string pre in prefixes)
                {
                    if (s.StartsWith(pre, StringComparison.OrdinalIgnoreCase))
                    {
                        s = s.Substring(pre.Length).Trim();
                        changed = true;
                        break;
                    }
                }
            } while (changed);
            // trailing app brand (" | Microsoft Teams")
            string[] brands = {
                " | Microsoft Teams", " - Microsoft Teams"
            };
            // At most one brand suffix is removed.
            foreach (string brand in brands)
            {
                if (s.EndsWith(brand, StringComparison.OrdinalIgnoreCase))
                {
                    s = s.Substring(0, s.Length - brand.Length).Trim();
                    break;
                }
            }
            return s;
        }

        private static bool IsGenericTeamsSignal(string signal)
        {
            // Empty after normalizing means the title was pure chrome.
            if (string.IsNullOrWhiteSpace(signal)) return true;
            if (signal.StartsWith("(", StringComparison.Ordinal)) return true;
            // wrapper, bare app chrome, and the ribbon/nav frame that NEVER names a chat
            return signal.Equals("Teams", StringComparison.OrdinalIgnoreCase)
                   || signal.Equals("Microsoft Teams", StringComparison.OrdinalIgnoreCase)
                   || signal.Equals("Microsoft Teams meeting", StringComparison.OrdinalIgnoreCase)
                   || signal.Equals("Teams meeting", StringComparison.OrdinalIgnoreCase)
                   || signal.Equals("Microsoft Teams call", StringComparison.OrdinalIgnoreCase)
                   || signal.Equals("Meeting", StringComparison.OrdinalIgnoreCase)
                   || signal.Equals("Activity", StringComparison.OrdinalIgnoreCase)
                   || signal.Equals("Chat", StringComparison.OrdinalIgnoreCase)
                   || signal.Equals("Calendar", StringComparison.OrdinalIgnoreCase)
                   || signal.Equals("Calls", StringComparison.OrdinalIgnoreCase)
                   || signal.Equals("Presentation Media", StringComparison.OrdinalIgnoreCase)
                   || signal.Equals("Meeting join", StringComparison.OrdinalIgnoreCase)
                   || signal.Equals("Shared content", StringComparison.OrdinalIgnoreCase)
                   || signal.Equals("Meeting compact view", StringComparison.OrdinalIgnoreCase)
                   || signal.Equals("Sharing control bar", StringComparison.OrdinalIgnoreCase)
                   || signal.Equals("Copilot | Copilot (External)", StringComparison.OrdinalIgnoreCase)
                   // rail-tab + settings chrome: "Activity | (External)", "Calendar | Settings", "Copilot | Settings" …
                   || Regex.IsMatch(
                       signal,
                       @"^(Activity|Chat|Calendar|Calls|Copilot|Planner)\s*\|\s*(\(External\)|Settings)$",
                       RegexOptions.IgnoreCase);
        }

        // ─── shell / task-switch chrome (never tag title as [Explorer] work) ──
        // OS-window processes whose windows are never work.
        private static readonly HashSet<string> ShellNoiseProcesses = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "TextInputHost",
            "LockApp",
            "ShellExperienceHost",
            "StartMenuExperienceHost",
            "SearchHost",
            "SearchApp",
            "SearchUI",
            "SecHealthUI",
            "SecurityHealthSystray"
        };

        // Window titles that are OS chrome even when the process name is not on the list
        // above. Matching is on whole titles only, so a real folder or app still wins.
        private static readonly HashSet<string> ShellNoiseTitles = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Microsoft Text Input Application",
            "Windows Security",
            "Task Switching",
            "Start",
            "Search",
            "Program Manager",
            "Windows Shell Experience Host",
            "Lock screen"
        };

        // Title-carried noise only counts on these hosts; arbitrary apps that happen to use
        // these titles are left alone.
        private static readonly HashSet<string> ShellNoiseTitleHosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "explorer",
            "ApplicationFrameHost",
            "TextInputHost",
            "ShellExperienceHost",
            "StartMenuExperienceHost",
            "SearchHost",
            "SearchApp",
            "SearchUI",
            "SecHealthUI",
            "LockApp"
        };

        /// <summary>
        /// Client-parent names group many clients, so a folder whose leaf matches is never learned
        /// as a folder rule.
        /// </summary>
        private static readonly HashSet<string> ClientParentBuiltIns = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "PRIVATES",
            "PRIVATE",
            "N.ATIONAL EVVERIA",
            "EVVERIA",
            "NATIONAL EVVERIA"
        };

        /// <summary>
        /// Outlook folder names too broad to pin a project. They match ignoring case.
        /// </summary>
        private static readonly HashSet<string> Generic = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Inbox", "Sent Items", "Sent", "Drafts", "Outbox", "Deleted Items",
            "Junk Email", "Archive", "Calendar", "Contacts", "Snoozed",
            "Favourites", "RSS Feeds", "Conversation History", "Sync Issues", "Groups",
            "(no folder)"
        };

        /// <summary>True when an explorer row is OS chrome rather than a folder. Strips a
        /// leading "[Explorer]" tag so stored detail strings qualify the same as live ones.</summary>
        public static bool IsShellChrome(string processName, string detail)
        {
            string p = processName?.Trim() ?? "";
            if (!p.Equals("explorer", StringComparison.OrdinalIgnoreCase)) return false;
            string t = (detail ?? "").Trim();
            if (t.StartsWith("[Explorer]", StringComparison.OrdinalIgnoreCase))
                t = t.Substring("[Explorer]".Length).Trim();
            if (t.Length == 0) return true;            // bare hat: a surface, not content
            // Any slash means a real folder path and wins over every chrome rule below.
            if (t.IndexOf('\\') >= 0 || t.IndexOf('/') >= 0) return false; // a real folder
            // Shell namespace form "::{…}", which is a virtual location, not a folder.
            if (t.StartsWith("::{", StringComparison.Ordinal)) return true;
            if (t.Equals("Program Manager", StringComparison.OrdinalIgnoreCase)) return true;
            if (t.Contains("System tray", StringComparison.OrdinalIgnoreCase)) return true; // overflow hosts
            // Copy-progress popups are never work.
            if (Regex.IsMatch(t, @"^\d{1,3}% complete\b", RegexOptions.IgnoreCase)) return true;
            return false;
        }

        /// <summary>True when a window is OS noise: a shell process, a bare explorer window,
        /// or a shell title on one of the shell hosts. A trailing ".exe" and a bracketed
        /// app tag are stripped before matching; a path in the detail is never noise.</summary>
        public static bool IsShellNoiseWindow(string processName, string windowTitle, string detail)
        {
            string p = (processName ?? "").Trim();
            if (p.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                p = p.Substring(0, p.Length - 4);
            string title = (windowTitle ?? "").Trim();
            string d = (detail ?? "").Trim();
            // A path anywhere in the detail ends the test before the tag is stripped, so a folder
            // is never noise.
            if (d.Contains('\\') || d.Contains('/')) return false;
            if (d.StartsWith("[", StringComparison.Ordinal))
            {
                int rb = d.IndexOf(']');
                // rb > 0 strips any bracketed tag, including "[]".
                if (rb > 0) d = d.Substring(rb + 1).Trim();
            }
            if (ShellNoiseProcesses.Contains(p)) return true;
            // An explorer window with neither title nor detail is the bare shell surface.
            if (p.Equals("explorer", StringComparison.OrdinalIgnoreCase)
                && title.Length == 0 && d.Length == 0)
                return true;
            // The title list applies only to shell hosts. Another app titled "Search" is left
            // alone.
            if (!ShellNoiseTitleHosts.Contains(p)) return false;
            // The detail stands in for the title only when the window reported no title.
            return ShellNoiseTitles.Contains(title)
                   || (title.Length == 0 && ShellNoiseTitles.Contains(d));
        }

        /// <summary>True only for a [Codex] detail whose signal is generic Codex chrome.</summary>
        public static bool IsGenericCodexDetail(string detail)
        {
            if (string.IsNullOrWhiteSpace(detail)) return false;
            string d = detail.Trim();
            if (!d.StartsWith("[", StringComparison.Ordinal)) return false;
            int rb = d.IndexOf(']');
            if (rb < 2) return false;
            if (!d.Substring(1, rb - 1).Trim().Equals("Codex", StringComparison.OrdinalIgnoreCase))
                return false;
            return IsGenericCodexSignal(d.Substring(rb + 1).Trim());
        }

        /// <summary>True when Codex only exposed app chrome — cold-start, session clock,
        /// or dictation — never a real chat topic name.</summary>
        public static bool IsGenericCodexSignal(string signal)
        {
            if (string.IsNullOrWhiteSpace(signal)) return true;
            string s = signal.Trim();
            if (s.StartsWith("(", StringComparison.Ordinal)) return true;
            if (s.Equals("Codex", StringComparison.OrdinalIgnoreCase)) return true;
            if (s.Equals("Dictation", StringComparison.OrdinalIgnoreCase)) return true;
            if (s.Equals("Select Project Root", StringComparison.OrdinalIgnoreCase)) return true;
            if (s.Equals("Open Project Root", StringComparison.OrdinalIgnoreCase)) return true;
            // Codex timer title: "Codex - 17:36" (a clock, not a chat).
            string norm = s.Replace("—", "-");
            // The em dash is normalized first, so "Codex — 9:05" and "Codex - 17:36" both count as
            // clocks. Anything after the time keeps the title.
            if (norm.StartsWith("Codex - ", StringComparison.OrdinalIgnoreCase)
                && Regex.IsMatch(norm.Substring("Codex - ".Length).Trim(), @"^\d{1,2}:\d{2}$"))
                return true;
            return false;
        }

        public static bool IsGenericChatGptSignal(string signal)
        {
            if (string.IsNullOrWhiteSpace(signal)) return true;
            string s = signal.Trim();
            return s.StartsWith("(", StringComparison.Ordinal)
                || s.Equals("ChatGPT", StringComparison.OrdinalIgnoreCase)
                || s.Equals("New chat", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Rejects pin/label-only Outlook signals for provisional back-fill rules.
        /// From:-only = sender; folder-only = generic folder; subj: stays.</summary>
        public static bool IsUnsafeBroadOutlookSignal(string signal)
        {
            // Empty counts as not unsafe here, unlike the generic-signal tests, which treat empty
            // as generic.
            if (string.IsNullOrWhiteSpace(signal)) return false;
            string s = signal.Trim();
            // Subject keys are checked first, so a subject that contains an address is still kept.
            if (s.StartsWith("subj:", StringComparison.OrdinalIgnoreCase)) return false;
            return s.StartsWith("from:", StringComparison.OrdinalIgnoreCase)
                || LooksLikeSender(s)
                || IsGenericFolder(s);
        }

        /// <summary>Bare [Outlook] that Parse rejects — promote would store a pin/name alias.</summary>
        public static bool IsUnsafeBroadOutlookDetail(string detail)
        {
            if (string.IsNullOrWhiteSpace(detail)) return false;
            string d = detail.Trim();
            if (!d.StartsWith("[Outlook]", StringComparison.OrdinalIgnoreCase)) return false;
            // Anything Parse accepts is learnable and therefore never unsafe.
            if (Parse(d).HasValue) return false;
            return IsUnsafeBroadOutlookSignal(
                d.Substring("[Outlook]".Length).Trim());
        }

        /// <summary>Built-in client-parent folder names.</summary>
        internal static IReadOnlyCollection<string> ClientParentBuiltInNames => ClientParentBuiltIns;

        /// <summary>Names supplied by ClientParentFolderSource; empty when none is registered
        /// or the source fails.</summary>
        internal static IReadOnlyCollection<string> ClientParentFolderNames()
        {
            // Read into a local once, so a concurrent reassignment cannot turn it null between the
            // check and the call.
            Func<IEnumerable<string>> src = ClientParentFolderSource;
            if (src == null) return Array.Empty<string>();
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var raw in src())
                {
                    if (string.IsNullOrWhiteSpace(raw)) continue;
                    names.Add(raw.Trim());
                }
            }
            catch
            {
                return Array.Empty<string>();
            }
            return names;
        }

        internal static bool IsClientParentFolder(string folderLeaf)
        {
            if (string.IsNullOrWhiteSpace(folderLeaf)) return false;
            string leaf = folderLeaf.Trim();
            // Built-ins are checked before the external source, so they still match when the
            // source is absent or throws.
            if (ClientParentBuiltIns.Contains(leaf)) return true;
            Func<IEnumerable<string>> src = ClientParentFolderSource;
            if (src == null) return false;
            try
            {
                foreach (var raw in src())
                    if (!string.IsNullOrWhiteSpace(raw)
                        && leaf.Equals(raw.Trim(), StringComparison.OrdinalIgnoreCase))
                        return true;
            }
            catch { return false; }
            return false;
        }

        /// <summary>Outlook folder leaf when that leaf is a client-parent folder. Sender-only
        /// and subject-only signals return null.</summary>
        public static string ClientParentOutlookLeaf(string signal)
        {
            if (string.IsNullOrWhiteSpace(signal)) return null;
            string s = signal.Trim();
            // Subject and sender signals are ruled out before the leaf test, because their text
            // may contain backslashes.
            if (s.StartsWith("subj:", StringComparison.OrdinalIgnoreCase)) return null;
            if (s.StartsWith("from:", StringComparison.OrdinalIgnoreCase)) return null;
            if (LooksLikeSender(s)) return null;
            string leaf = FolderLeaf(s);
            if (!IsClientParentFolder(leaf)) return null;
            return leaf;
        }

        /// <summary>Same predicate on a full [Outlook] detail: the folder's leaf when it is a
        /// client-parent folder, otherwise null.</summary>
        public static string ClientParentOutlookDetailLeaf(string detail)
        {
            if (string.IsNullOrWhiteSpace(detail)) return null;
            string d = detail.Trim();
            if (!d.StartsWith("[Outlook]", StringComparison.OrdinalIgnoreCase)) return null;
            string rest = d.Substring("[Outlook]".Length).Trim();
            if (rest.Length == 0) return null;
            var (folder, _, _, hasHost) = SplitOutlookDetail(rest);
            // Host lines and generic folders never yield a client-parent leaf, matching Parse's
            // folder gate.
            if (folder.Length == 0 || hasHost || IsGenericFolder(folder)) return null;
            string leaf = FolderLeaf(folder);
            if (!IsClientParentFolder(leaf)) return null;
            return leaf;
        }

        /// <returns>(folder, subject, sender, hasHost)</returns>
        private static (string folder, string subject, string sender, bool hasHost) SplitOutlookDetail(string rest)
        {
            // Splits on " — " first; the " · " separator is tried only when the em-dash split
            // finds nothing, so a detail never mixes both. Up to three segments are read as
            // folder, subject and sender.
            var segs = rest.Split(new[] { " — " }, StringSplitOptions.None);
            if (segs.Length == 1 && rest.Contains(" · "))   // alternate separator
                segs = rest.Split(new[] { " · " }, StringSplitOptions.None);
            string f = segs.Length > 0 ? segs[0].Trim() : "";
            string s = segs.Length > 1 ? segs[1].Trim() : "";
            string h = segs.Length > 2 ? segs[2].Trim() : "";
            if (segs.Length == 2 && LooksLikeSender(segs[1]))
            {
                h = segs[1].Trim();
                s = f;
                f = "";
            }
            // a lone segment that is an address marks a host-only line.
            bool hasHost = segs.Length == 1 && LooksLikeSender(f);
            return (f, s, h, hasHost);
        }

        private static string FolderLeaf(string folderPath)
        {
            // Both slash styles are accepted and trailing separators are dropped. Example:
            // "Root/Projects/Alpha/" gives "Alpha"; an empty input gives "".
            string[] a = (folderPath ?? "").Trim().Replace('/', '\\').TrimEnd('\\')
                .Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            return a.Length > 0 ? a[a.Length - 1] : "";
        }

        // a generic folder name, alone or one level below a mailbox root
        private static bool IsGenericFolder(string f)
        {
            string[] path = (f ?? "").Trim().Replace('/', '\\').TrimEnd('\\')
                .Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (path.Length == 1)
                return Generic.Contains(path[0]);
            if (path.Length == 2)
                return Generic.Contains(path[1]);
            return false;
        }

        // "Name <mail@host>" or a bare address — accepted ONLY when it is address-shaped,
        // so a bare "10:12" is never taken for a sender.
        private static bool LooksLikeSender(string s)
        {
            string t = s.Trim();
            if (t.Length < 3) return false;
            // The last "<" is used, so a display name holding "<" still yields the trailing
            // address.
            int lt = t.LastIndexOf('<');
            if (lt >= 0 && t.EndsWith(">"))
                return IsAddressShaped(t.Substring(lt + 1, t.Length - lt - 2));
            return IsAddressShaped(t);
        }

        /// <summary>True for "local@host.domain" without spaces or path separators.</summary>
        private static bool IsAddressShaped(string t)
        {
            int at = t.IndexOf('@');
            if (at <= 0 || at == t.Length - 1) return false;
            if (t.Contains(' ') || t.Contains('\\') || t.Contains('/')) return false;
            return t.IndexOf('.', at) > at;
        }

        private static string NormalizeSubject(string s)
        {
            string t = s.Trim();
            // Strips stacked reply and forward prefixes one at a time. Example: "RE: FW: Budget"
            // gives "Budget". The colon must sit at index 2 to 4, so "RE", "FW", "AW" and "FWD"
            // qualify, and a "Note: x" style prefix stops the loop.
            while (t.Length > 3)
            {
                int c = t.IndexOf(':');
                if (c < 2 || c > 4) break;
                string p = t.Substring(0, c).ToUpperInvariant();
                if (p != "RE" && p != "FW" && p != "FWD" && p != "AW") break;
                t = t.Substring(c + 1).Trim();
            }
            // If stripping leaves nothing, as with "RE:", the untouched trimmed subject is kept,
            // so the key is never empty.
            return t.Length > 0 ? t : s.Trim();
        }
    }

    /// <summary>THE periodic auto-backup: a FULL BackupService run on a user-chosen
    /// cadence.</summary>
    public static class AutoBackupRunner
    {
        private const string FreqKey = "Backup.Frequency";
        private const string LastKey = "Backup.LastAutoRun";

        public static string GetFrequency(Syderio.Data.SyderioDatabase db)
        {
            var v = db.GetSetting(FreqKey);
            // An unset frequency reads as monthly. Values are lower-cased, so "Off" and "OFF" both
            // disable backups.
            return string.IsNullOrWhiteSpace(v) ? "monthly" : v.Trim().ToLowerInvariant();
        }

        public static void SetFrequency(Syderio.Data.SyderioDatabase db, string freq)
            => db.SetSetting(FreqKey, (freq ?? "monthly").Trim().ToLowerInvariant());

        public static DateTime? LastRun(Syderio.Data.SyderioDatabase db)
            => DateTime.TryParse(db.GetSetting(LastKey), out var d) ? d : null;

        /// <summary>
        /// Unknown strings share the monthly interval. Only "off", checked by the caller, disables
        /// backups.
        /// </summary>
        private static int IntervalDays(string freq) => freq switch
        {
            "daily" => 1,
            "weekly" => 7,
            _ => 30
        };

        /// <summary>Runs a backup if the cadence says one is due. Safe to call often — a no-op
        /// when off or when the last run is recent enough; failures are logged.</summary>
        public static async System.Threading.Tasks.Task MaybeRunAsync(
            Syderio.Data.SyderioDatabase db, TimesheetSync sync, SupabaseClient supabase)
        {
            try
            {
                string freq = GetFrequency(db);
                if (freq == "off") return;
                var last = LastRun(db);
                // TotalDays is fractional, so a weekly run stamped at 09:00 is due again at 09:00
                // seven days later, not at midnight. Any frequency other than daily, weekly or off
                // falls to the 30-day interval.
                if (last != null && (DateTime.Now - last.Value).TotalDays < IntervalDays(freq))
                    return;
                Syderio.Helpers.Logger.Info($"[AutoBackup] due (frequency={freq}, last={last?.ToString("o") ?? "never"}) — running…");
                var svc = new BackupService(db, sync, supabase);
                var result = await svc.CreateBackupAsync(null).ConfigureAwait(false);
                // Stamped only after CreateBackupAsync returns. A throw skips this line, so the
                // next call retries. A run that finished with per-file errors still counts as
                // done.
                db.SetSetting(LastKey, DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
                Syderio.Helpers.Logger.Info($"[AutoBackup] done → {result.BackupFolder} ({result.FilesCopied} files, {result.Errors.Count} errors).");
            }
            catch (Exception ex)
            {
                // Only the message is logged. The exception never leaves MaybeRunAsync, so callers
                // may fire it without awaiting error handling.
                Syderio.Helpers.Logger.Warn("[AutoBackup] failed: " + ex.Message);
            }
        }
    }
}
