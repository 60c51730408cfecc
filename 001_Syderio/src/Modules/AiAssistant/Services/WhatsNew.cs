/*
 * Builds the content of a start-up banner from release notes and tips that are written into the
 * code. BuildBannerContent checks each item in Entries against a last-seen version supplied by the
 * caller, using IsNewerVersion. When some items are newer, it merges up to five of their bullets
 * under the newest item's headline. With no last-seen version it shows the first item, and
 * otherwise it falls back to tips that PickRandom draws from AbilitiesShortList. The class keeps
 * no state between calls; each call reads the same static arrays and builds its own Random.
 * Entries is written newest first, and both the headline and the bullet order depend on that
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Syderio.Modules.AiAssistant.Services;

/// <summary>
/// "What's new" / "Did you know?" banner content.
///
/// Two modes (picked in BuildBannerContent below):
///   - VersionBump: shown when the user's last-seen version is older than this
///     build (bullets list the new features added since that version), or when
///     no version has been seen yet (bullets come from the latest entry).
///   - DidYouKnow: shown when no entry is newer than the last-seen version.
///     Bullets are random feature spotlights from AbilitiesShortList.
/// </summary>
public static class WhatsNew
{
    /// <summary>
    /// The version this banner reports as reached. It is copied into BumpedTo on both VersionBump
    /// paths and is not derived from Entries, so the two are independent values; at present both
    /// read 3.40.13. Because this is a const, C# copies its value into any caller assembly when
    /// that caller is compiled, so callers in other assemblies keep the old value until they are
    /// rebuilt.
    /// </summary>
    public const string LatestVersionShipped = "3.40.13";

    /// <summary>Short call-outs for the daily start-of-day card.</summary>
    public static readonly IReadOnlyList<string> DailyHighlights = new[]
    {
        "New - time spent in ChatGPT, Claude or Grok can now be placed on your timesheet.",
        "New - project updates now verify live Planner tasks automatically.",
        "New - choose the recording language before transcription starts.",
        "New - FloDrive now repairs Windows' storage service before mounting Q:.",
        "New - unallocated personal time is now handed to AI automatically.",
        "New - project teams now inherit the same safe Q: filing structure.",
        "New - long meeting recordings now transcribe in safe resumable sections.",
        "New - meeting recording now uses the sign-in already active in Syderio.",
        "New - a real project now keeps its PM, people, timesheets and setup together.",
        "New - Outlook Inbox and Calendar can no longer teach Flo the wrong project.",
        "New - the recording button responds first time and Teams no longer stops it.",
        "New - Afrikaans transcription keeps clearer audio and safer speaker labels.",
        "New - Flo now answers the exact message you just sent, even in a long or busy chat.",
        "New - unfinished recordings now upload correctly and stay recoverable.",
        "New - formal minutes check every speaker and every item of evidence before Flo accepts the draft.",
        "New - waiting tasks refresh immediately and show their future date instead of staying overdue.",
        "New - Syderio reads meaningful Teams meeting titles and allocates clear project matches while ignoring generic Teams screens.",
        "New - project managers can add or remove active staff on their own projects. PM and project-leader access stays protected.",
        "New - unfinished meeting recordings stay with the exact project team until a member safely files them.",
        "New - WhatsApp and other calls create a transcript and concise call summary, not formal minutes. Flo files the summary and all recording tracks together.",
        "New - Flo now runs on Claude: a fast model reads, the strongest one answers. GPT stays in the selector.",
        "New — ask Flo \"what needs attention today\" for one digest of missing days, draft invoices, open NCRs and weekly hours progress. It checks live and does not create tasks unless you ask.",
        "Flo automatically uses a quick, balanced or strongest model for the work. Use Think hard when you need the strongest model for that chat.",
        "Email backup pulls from EACH person's own Outlook. Open Settings → Email backup to run it now, see the last result, and check which projects are linked on this PC.",
        "New — @mention someone in a chat (type @name) to ping just them for that one line, even if they're not on the notify list. When they open the chat their view jumps to it, with Prev/Next to step through their mentions.",
        "New — in a project chat, if you highlight nobody at the top, the team isn't pinged or badged — it's just you and Flo. Highlight people (or @mention them) to actually reach them.",
        "New — chat inside a project: click a project under \"Projects\" to open its team chat (everyone on the project sees it). A green badge shows unread, and the project appears in your list automatically. \"🛠 Flo Work\" in the header still opens Flo's document work.",
        "New — chat your team inside Flo: click \"Chats\" on the left, pick a person (or \"+ Group\" for a site team), and message them. Flo files the important bits by project automatically.",
        "Email backup runs on each PC about once an hour when Outlook is open. You can also run it immediately from Settings → Email backup → Back up now.",
        "You can apply for leave in the app — it emails the approver, and once it's approved it books itself onto your timesheet automatically.",
        "You can see your own payslips under My Profile → Payslips, once finance has finalised them.",
        "The \"Missing days\" button shows the days you still need to finish — including days that have unallocated time on them. Double-click a day to open it and sort it out.",
        "Flo can send emails from your own Outlook — just ask her, check the draft, and click Send.",
        "Flo can set up Teams meetings — ask her to invite people and she'll create the meeting and the join link for you.",
        "Flo can do real work inside a project — open a project and ask her to draft a Word or Excel document, and she'll write it straight into that project's folder.",
        "Flo can act as a project's PM — the central Quantra server keeps its project memory current so you can ask \"what's the latest?\" any time.",
        "Ask Flo what's happening on a project — \"what's the latest on Kouga?\" — and she reads its history and tells you.",
        "Use the Slivers screen to quickly assign your captured time to the right projects.",
        "Creating a new project now takes three questions — where it lives, which folder structure, and which Outlook folder — so it's set up properly from day one.",
        "Set a project's filing structure under Projects → Filing structure, so its emails, diary and invoices all file to the right folders.",
        "Tasks can be edited — change a due date, add a note, or get an email reminder a day before it's due.",
        "Capture your site diary on your phone — photos, voice notes and daily entries — at fieldlog.example.",
        "Reports always match the totals on the main timesheet screen, and managers and finance can see the whole team's hours.",
        "Open an invoice's PDF straight from the invoice list with the \"Open PDF\" button.",
        "Click your initials at the bottom-left for your account — your name, your sign-in email, your profile, and sign out.",
        "Owners can choose the AI engine — set the default, or pin a sensitive or legal project to Claude — under Settings → AI engine.",
        "Health & Safety has its own area for consultants — CR5 specs, risk assessments, site audits and monthly reports."
    };

    /// <summary>Picks the banner: newer release notes, the latest release when no
    /// version was seen yet, or a "Did you know?" card with random tips.</summary>
    public static BannerContent BuildBannerContent(string? lastSeenVersion, int tipsPerLaunch = 3)
    {
        // Null, empty and whitespace-only values all take the first-run branch below, because
        // IsNullOrWhiteSpace treats them alike. A value such as " 3.39.30 " with padding comes
        // here, and IsNewerVersion trims it before parsing it as a version.
        if (!string.IsNullOrWhiteSpace(lastSeenVersion))
        {
            // Find entries newer than the user's last-seen version.
            var newer = Entries
                .Where(e => IsNewerVersion(e.Version, lastSeenVersion))
                .ToList();

            // An empty result means the user has seen this release or a later one. For example, a
            // last-seen value of "3.40.13", or anything above it such as "4.0", leaves the list
            // empty. Control then skips past this block, leaves the outer if, and reaches the "Did
            // you know?" card at the bottom.
            if (newer.Count > 0)
            {
                // Collects bullets across several newer entries in list order, so the newest
                // entry's bullets come first and older entries follow.
                var allBullets = new List<string>();
                // Walks the newer entries in the order they appear in Entries, which is newest
                // first. That order is what puts the most recent changes at the top of the merged
                // list.
                foreach (var entry in newer)
                {
                    // Adds the entry's whole bullet array at once, so the list can go past five
                    // before the check below runs. The surplus is trimmed later by Take(5).
                    allBullets.AddRange(entry.Bullets);
                    // Stops once five bullets are gathered, so a very old last-seen version does
                    // not walk every entry. Worked example for last-seen "3.39.30": the newer
                    // entries run from 3.40.13 down to 3.39.31. Entry 3.40.13 adds 3 bullets
                    // (count 3, so the loop continues), then 3.40.12 adds 3 more (count 6, so it
                    // stops). Take(5) then keeps all three bullets from 3.40.13 and the first two
                    // from 3.40.12.
                    if (allBullets.Count >= 5) break;
                }

                // The headline comes from newer[0] alone, the newest entry, while the bullets can
                // span several entries. In the 3.39.30 example, the headline is 3.40.13's even
                // though two bullets belong to 3.40.12.
                return new BannerContent
                {
                    Mode = BannerMode.VersionBump,
                    Headline = newer[0].Headline,
                    Bullets = allBullets.Take(5).ToList(),
                    BumpedTo = LatestVersionShipped
                };
            }
        }
        else
        {
            // No version seen yet — show the latest entry.
            var latest = Entries.FirstOrDefault();
            // Entries holds items in the shown code, so this test matters only if the list is
            // emptied. In that case a first-run user falls through to the random tips instead of a
            // release card.
            if (latest != null)
            {
                // On first run only the newest entry is shown, its bullets capped at five, rather
                // than the history of every release. Older entries come into play only once a
                // last-seen version exists.
                return new BannerContent
                {
                    Mode = BannerMode.VersionBump,
                    Headline = latest.Headline,
                    Bullets = latest.Bullets.Take(5).ToList(),
                    BumpedTo = LatestVersionShipped
                };
            }
        }

        // No newer entries — show a "Did you know?" card with random tips.
        var picks = PickRandom(AbilitiesShortList, tipsPerLaunch);
        // Reached in two cases: a last-seen version that no entry exceeds, or an empty Entries
        // list on first run. BumpedTo is null here, unlike both VersionBump results, so a caller
        // can tell no version was reached. A tipsPerLaunch of zero or less still produces this
        // card, with an empty bullet list.
        return new BannerContent
        {
            Mode = BannerMode.DidYouKnow,
            Headline = "Did you know I can…",
            Bullets = picks,
            BumpedTo = null
        };
    }

    /// <summary>
    /// Decides whether an entry is newer than the last-seen value. It compares parts numerically
    /// when both strings parse as System.Version, and falls back to an ordinal, case-insensitive
    /// string comparison otherwise. Only a strict "greater than" counts as newer, so an equal
    /// version is not shown again.
    /// </summary>
    private static bool IsNewerVersion(string entryVersion, string lastSeenVersion)
    {
        // Version compares major, minor, build and revision as numbers, so 3.40.13 ranks above
        // 3.40.9 even though "1" sorts before "9" as text. Only the last-seen value is trimmed,
        // and Version.TryParse needs at least two parts, so a bare "3" fails here. A two-part
        // last-seen "3.40" parses with an undefined build that ranks below zero, so the entry
        // "3.40.0" counts as newer than it.
        if (Version.TryParse(entryVersion, out var entry) && Version.TryParse(lastSeenVersion.Trim(), out var seen))
            return entry > seen;
        // Used when either string fails to parse, for example a last-seen value that carries a
        // text suffix. The comparison goes character by character on the untrimmed strings, not by
        // number. For example, "3.40.13" against "beta" returns a negative result because "3"
        // sorts before "b", so that entry is not treated as newer.
        return string.Compare(entryVersion, lastSeenVersion, StringComparison.OrdinalIgnoreCase) > 0;
    }

    /// <summary>
    /// Returns up to n distinct items from source, chosen at random. Results are new lists or an
    /// empty array, never the source instance, so a caller changing the result cannot change
    /// AbilitiesShortList. BuildBannerContent passes tipsPerLaunch here, which defaults to 3.
    /// </summary>
    private static IReadOnlyList<string> PickRandom(IReadOnlyList<string> source, int n)
    {
        // An empty source, or a request for zero or a negative number of items, yields an empty
        // array instead of reaching the shuffle. That is how a tipsPerLaunch of 0 ends up as a
        // card with no bullets.
        if (source.Count == 0 || n <= 0) return Array.Empty<string>();
        // When the request covers the whole list, or more, every item is returned in its original
        // order without shuffling. AbilitiesShortList has 33 items, so a request for 33 or more
        // returns all of them in their written order.
        if (n >= source.Count) return source.ToList();
        // A new Random is created on each call, so each banner build draws its own sequence, and
        // this method shares no generator between calls.
        var rng = new Random();
        // Sorting on a random key shuffles the list. LINQ's OrderBy works out each element's key
        // once, and its stable sort keeps tied keys in their source order. Taking the first n
        // after the sort gives n different items, because each source item appears once. For
        // example, 33 tips with n = 3 gives three distinct tips per launch.
        return source.OrderBy(_ => rng.Next()).Take(n).ToList();
    }

    /// <summary>Full abilities list — surfaced in the 💡 Did you know? panel.</summary>
    public static readonly IReadOnlyList<string> AbilitiesShortList = new[]
    {
        "Transcribe meetings in the language you choose, with live progress",
        "React to a message — tap 😊 then 👍 ❤\uFE0F ✅ (no need to reply)",
        "Reply to a specific message — ↩ Reply quotes it; tap a quote to jump back",
        "Pin a key message — 📌 keeps it at the top of the chat for everyone",
        "Catch me up — click ✨ in a chat and I'll summarise it, just for you",
        "Tell you what's happening on a project — try \"what's happening on Cemetery?\"",
        "Do everything inside a project — pin one, open it, and I answer, draft, email, manage tasks there",
        "Onboard a big project — \"get up to speed on X\" → I size it up, plan phases, work through them",
        "Use Opus on high-stakes work — pick \"Opus 4.8 — Session only\" on a project (reverts to Sonnet after)",
        "Show your AI usage — Settings → AI usage (your tokens + estimated cost this month)",
        "Tell you your hours on a project — \"how many hours did I do on Ibeka this week?\"",
        "List your outstanding tasks — \"what's on my plate today?\"",
        "Get today's attention digest — \"what needs attention today?\"",
        "Remember corrections — say \"we're in Stage 1, not 2\" and I'll save it",
        "Share unfinished recordings with the exact project team",
        "Use Sol for important or legal formal minutes",
        "File a recording or document for you — click 📎, I'll transcribe + put it in the right folder",
        "Open files for you — Word, PDF, photos, anything Windows can handle",
        "Read & summarise files — Word docs, PDFs, markdown, text",
        "Add Planner tasks — \"add a task to call Sam on Friday\"",
        "Change a task — \"extend the Kouga letter by two weeks\" — I'll update it, not duplicate it",
        "Turn an Outlook email into a task — \"make a task from this email\" (or the + From email button)",
        "Send an email for you — \"email Jordan and ask about the meeting\" — you review + click Send",
        "Set up a meeting / Teams invite — \"invite Alex and Morgan Friday 2pm\" — you review + Send",
        "Queue project reminders — \"remind me on Friday to chase the soil tender\"",
        "Move files where they belong — \"file this letter under Reports & Documents\"",
        "Find files across all your projects — \"find the latest Kouga budget\"",
        "Check Fireflies status — \"when last did you check Fireflies for new meetings?\"",
        "Be PM on a project — \"take over as PM for Cemetery\" and I'll maintain it daily",
        "Tell you my role — \"which projects are you PM on?\"",
        "Read the central project memory — ask \"what's the latest on Cemetery?\"",
        "Help build your company's filing template",
        "Take voice input — click the mic button next to Send"
    };

    // ── Entries ───────────────────────────────────────────────────────

    public static readonly IReadOnlyList<WhatsNewEntry> Entries = new[]
    {
        new WhatsNewEntry
        {
            // The first entry counts as the latest release. The first-run branch reads it through
            // FirstOrDefault, and the update branch uses its headline whenever it is newer than
            // the last-seen version. The newest-first order of the list that follows is what lets
            // the bullet loop stop after the most recent changes.
            Version = "3.40.13",
            Headline = "Background and manual FloDrive recovery",
            Bullets = new[]
            {
                "Manual recovery can wait for an older background repair to finish.",
                "New recovery locks support both Windows and administrator repairs.",
                "Your existing storage stays in its original location."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.40.12",
            Headline = "Recovery on older FloDrive installations",
            Bullets = new[]
            {
                "Recovery can verify and repair an older saved drive record.",
                "A damaged reporting folder no longer blocks drive recovery.",
                "Recovery errors remain available even when local setup is damaged."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.40.11",
            Headline = "Safer recovery of your existing FloDrive",
            Bullets = new[]
            {
                "Restore FloDrive includes the current repair scripts in one file.",
                "Recovery checks the actual company volume before assigning Q.",
                "It reconnects existing storage without choosing a new disk."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.40.10",
            Headline = "Restore FloDrive on older installations",
            Bullets = new[]
            {
                "The update repairs the local recovery folder permissions.",
                "Restore FloDrive can then check and reconnect your existing drive.",
                "Setup reports if the recovery configuration could not finish."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.40.9",
            Headline = "More reliable FloDrive recovery",
            Bullets = new[]
            {
                "Restore FloDrive reconnects your existing drive from the desktop.",
                "Repeated recovery requests wait for the attempt already running.",
                "Syncing paused by recovery can resume while Syderio is closed.",
                "Detailed recovery reports are saved locally and shared afterwards."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.40.8",
            Headline = "Reconnect FloDrive in its existing location",
            Bullets = new[]
            {
                "I reuse the saved FloDrive location when reconnecting Q:.",
                "Repair will not move your files or create a replacement drive.",
                "If the existing storage is unavailable, I keep its location.",
                "Repair now shows the underlying mounting error."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.40.7",
            Headline = "Drive fault reporting and recovery tool update",
            Bullets = new[]
            {
                "I keep a history of drive failures and recovery attempts.",
                "Reports stay on this computer while Q: is unavailable.",
                "I share the reports automatically when Q: is available again.",
                "This update includes the corrected Restore FloDrive tool."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.40.4",
            Headline = "Choose whether Flo manages each project",
            Bullets = new[]
            {
                "In Projects, click the Flo PM symbol to appoint or remove Flo.",
                "Removing Flo stops future server PM runs; a run underway may finish.",
                "Existing files, backups and human project managers stay unchanged.",
                "Archived projects stay paused until they are reactivated."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.40.3",
            Headline = "Saved time counts immediately",
            Bullets = new[]
            {
                "Time you save counts immediately in your totals and project hours.",
                "Automatic time still being captured appears as In progress."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.40.2",
            Headline = "Your timesheet places more of your own work",
            Bullets = new[]
            {
                "Read a document from an email, then save it into the project? The earlier time goes there too.",
                "When a block would stay red, Flo reads the document you had open to work out where it belongs.",
                "A chat with a colleague is never remembered for ever, and a rule you have not used for 60 days steps aside."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.40.1",
            Headline = "Your missing tasks are back, and closed tasks close on the phone too",
            Bullets = new[]
            {
                "Tasks that went missing from Tasks earlier this year come back after this update.",
                "Your task list is rebuilt once from the shared files, so finished and deleted tasks stay closed.",
                "A task you complete or delete on the computer now shows that way on the phone as well.",
                "If the shared task files are still arriving, Syderio keeps trying instead of giving up for the day."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.40.0",
            Headline = "Flo is simpler, and Syderio opens where the work is",
            Bullets = new[]
            {
                "Flo now sits at the bottom of the sidebar and opens as one simple conversation with her.",
                "Syderio opens on Time and Tasks alternately instead of opening on Flo.",
                "Project chats, group chats and the card that popped up at start-up are gone.",
                "Health and Safety, and the My Profile, payslip and leave screens, are out of this version while they are reworked.",
                "A new project is always given to Flo to manage, so its updates start straight away."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.39.31",
            Headline = "Your shared company folder is found on Q: again",
            Bullets = new[]
            {
                "A PC still pointed at the old OneDrive SydeRio folder now switches itself to the Q: folder, so its project list and settings are current again."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.39.30",
            Headline = "New projects reach you without restarting",
            Bullets = new[]
            {
                "A new project, or a project newly assigned to you, now shows up in your project list within five minutes. You no longer have to close and reopen Syderio.",
                "If the shared project list has not downloaded to your PC, Syderio now tells you, and tells you which files to open so it can."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.39.29",
            Headline = "Time spent on WhatsApp can now be placed too",
            Bullets = new[]
            {
                "WhatsApp chats are now placed the same way as ChatGPT: only your own messages are kept, on this PC, and they are deleted once the block is placed or after 48 hours.",
                "To keep a chat out of it, open Settings, then Preferences, and add its name under Private chats. Only the chat name is then recorded."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.39.28",
            Headline = "The little window that kept flashing is gone",
            Bullets = new[] { "The small PowerShell window that flashed every 15 minutes is gone; it was Syderio's own update check." }
        },
        new WhatsNewEntry
        {
            Version = "3.39.27",
            Headline = "Time in ChatGPT, Claude and Grok can now be placed",
            Bullets = new[]
            {
                "Syderio briefly keeps what you typed into those apps, on your own PC only.",
                "It is deleted once the block is placed, and in any case after 48 hours.",
                "Your block now carries a short description of the work, which you can edit."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.39.26",
            Headline = "No more error box when Syderio closes for an update",
            Bullets = new[]
            {
                "Closing Syderio while an update or manual install was running could show a technical error about a disposed token. That message is gone.",
                "The update itself was never affected; this only tidies the hand-over."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.39.25",
            Headline = "ChatGPT project capture no longer collapses when the sidebar is open",
            Bullets = new[]
            {
                "A pinned sidebar chat can no longer be mistaken for the open one.",
                "The visible ChatGPT project chip now names the active conversation.",
                "Timesheet AI reads that same chip as verified project evidence.",
                "An unrecognised chip still cannot book time automatically."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.39.19",
            Headline = "Failed updates no longer trap Syderio in a restart loop",
            Bullets = new[]
            {
                "A failed installer is held back before Syderio closes again.",
                "A changed installer can still update immediately.",
                "Timesheet AI now sees only the longest activity's evidence.",
                "Minority activity and prior suggestions cannot steer the answer."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.39.18",
            Headline = "AI allocations now require exact active-work evidence",
            Bullets = new[]
            {
                "Sidebar project names can no longer influence an allocation.",
                "Generic browser and AI app labels are never accepted as proof.",
                "AI must quote the dominant activity's evidence exactly.",
                "Unproven blocks remain unallocated for safe review."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.39.17",
            Headline = "AI timesheet allocations must prove their project evidence",
            Bullets = new[]
            {
                "AI must quote evidence from the longest activity before allocation.",
                "A shorter file path cannot supply that evidence for another activity.",
                "Generic AI app names are left unallocated instead of being guessed.",
                "The active ChatGPT conversation title is now captured correctly."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.39.16",
            Headline = "Updates no longer reinstall the same Syderio version",
            Bullets = new[]
            {
                "The updater now compares the real installed and available versions.",
                "A newer synchronised file date cannot restart the same version again.",
                "Older installers are ignored even when their copied date is newer.",
                "Legacy installers still use the protected eight-minute fallback."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.39.15",
            Headline = "Meetings can be recovered and timesheet AI reads better evidence",
            Bullets = new[]
            {
                "Choose a Windows folder when a meeting has no normal destination.",
                "The chosen folder applies only to that unfinished recording.",
                "Claude project and session headers now allocate directly.",
                "AI reads stable deep context while the longest activity stays in charge.",
                "Automatic AI allocation now includes the company owner."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.39.14",
            Headline = "Flo now verifies the live Planner in every project update",
            Bullets = new[]
            {
                "Project updates include all current open tasks automatically.",
                "A valid replaced Planner file repairs its stale bookmark itself.",
                "Direct task questions refresh Planner before Flo answers.",
                "An incomplete source still cannot be mistaken for no tasks."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.39.13",
            Headline = "Meeting transcription now follows your language choice",
            Bullets = new[]
            {
                "Choose English, Afrikaans or automatic before transcription starts.",
                "Your choice is saved immediately and used for every section.",
                "The review minimises while Flo works and shows live progress.",
                "It reopens when the transcript is ready or needs attention."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.39.9",
            Headline = "Recording, timesheet AI and startup reminders are more reliable",
            Bullets = new[]
            {
                "Cancel now stops a transcription and keeps the recording safe.",
                "A dead transcription request stops after one hour and can resume.",
                "Automatic timesheet AI now also runs for an owner or administrator.",
                "Temporary AI failures retry instead of leaving every block red.",
                "Startup tips are gone; timesheet reminders run at +1 h and +5 h."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.39.8",
            Headline = "FloDrive recovery now repairs the Windows storage path",
            Bullets = new[]
            {
                "FloDrive starts Windows' Virtual Disk service before mounting Q:.",
                "Only one recovery attempt runs, even when several checks overlap.",
                "Syderio can request recovery without administrator task access.",
                "Your files stay protected while Windows restores the drive."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.39.7",
            Headline = "Unallocated engineer time now asks AI automatically",
            Bullets = new[]
            {
                "Flo first tries the normal project-matching rules.",
                "A completed red block is then handed to AI automatically.",
                "Successful AI matches remain clearly marked for review.",
                "Blocks AI cannot match confidently stay red for you to allocate."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.39.6",
            Headline = "New project filing is now inherited safely",
            Bullets = new[]
            {
                "Choose the exact CYVENIX or Traditional company template once.",
                "Your team accepts the same Q: project folder on each PC.",
                "Emails, diary records and site photos now file to the right folders.",
                "You may change an Outlook folder only after a clear warning."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.39.5",
            Headline = "Meeting minutes no longer stop at a misplaced action",
            Bullets = new[]
            {
                "An accepted action drafted under a discussion heading is moved into WAY FORWARD automatically.",
                "The evidence checks remain strict; only the action's section is corrected.",
                "You can continue preparing and saving the selected meeting outputs."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.39.4",
            Headline = "Client email folders no longer mis-book your time",
            Bullets = new[]
            {
                "An Outlook folder like PRIVATES or KOUGA holds many projects.",
                "Reading email there no longer teaches me one project for all of it.",
                "I match that email by its subject and sender instead.",
                "Old bookings from those rules reset once. Your confirmed time is safe.",
                "On a new PC I set up the Flo drive first, then find our shared data."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.39.3",
            Headline = "New projects now ask which filing system to use",
            Bullets = new[]
            {
                "Choose the CYVENIX or Traditional folder structure when you create one.",
                "CYVENIX is preselected, and both come from the company template library.",
                "The Traditional one brings back Read & Complete.txt and the location KMZ.",
                "Project email lands in the right folder for the structure you picked."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.39.2",
            Headline = "Grok Bot time now books itself properly",
            Bullets = new[]
            {
                "I now see WHICH Grok agent you are working in, not just \"Grok Bot\".",
                "Name an agent after a project and its hours book automatically.",
                "The shared project list now protects itself against lost projects.",
                "A failed project-list save now tells you instead of pretending it worked."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.39.1",
            Headline = "Flo manages every new project from day one",
            Bullets = new[]
            {
                "New projects make Flo the project manager automatically.",
                "Untick one box in the wizard if a project should stay light.",
                "The shared staff roster now repairs itself if damaged.",
                "Staff roles are kept correct instead of reset to defaults."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.39.0",
            Headline = "Time capture can now be set for each person",
            Bullets = new[]
            {
                "The owner sets each person's time capture in Company settings.",
                "Bigger 2-hour blocks suit people who work mostly on one project.",
                "Capture off suits people who do not report their hours.",
                "You see a note about your own setting in your Settings screen.",
                "A new setting starts working when your Syderio next opens."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.38.8",
            Headline = "Unfinished meeting recordings now open reliably",
            Bullets = new[]
            {
                "The recovery list now opens correctly on South African Windows.",
                "Closing Syderio no longer shows the FloDrive shutdown warning."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.38.7",
            Headline = "Long meeting transcription now completes reliably",
            Bullets = new[]
            {
                "Long recordings are divided into safe transcription sections.",
                "Completed sections are saved so a deliberate retry resumes safely.",
                "The protected original recording is never divided or changed.",
                "Detected speaker rows appear after the sections are joined."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.38.6",
            Headline = "Meeting recording now sees your live sign-in",
            Bullets = new[]
            {
                "The recorder now recognises the sign-in already active in Syderio.",
                "Your Yes click can reserve the shared recorder correctly.",
                "Unfinished recordings use the same live sign-in after startup."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.38.5",
            Headline = "New projects now reach the whole selected team",
            Bullets = new[]
            {
                "A real project saves its PM, people and timesheet access together.",
                "Only selected team members receive the setup request.",
                "Each person's own Q folder and Outlook link are checked locally.",
                "An incomplete setup stays visible instead of claiming success."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.38.4",
            Headline = "Outlook time allocation is safer",
            Bullets = new[]
            {
                "Inbox and Calendar can no longer become one learned project.",
                "Unsafe old Outlook rules are retired on your next launch.",
                "Confirmed timesheets and manual choices stay exactly as they are."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.38.3",
            Headline = "Meeting recording is steadier and clearer",
            Bullets = new[]
            {
                "The first Yes click now reserves this computer reliably.",
                "Hidden Teams controls no longer stop and restart a meeting.",
                "Afrikaans transcription now keeps a clearer audio copy.",
                "Bad or unrelated voice samples no longer confuse speakers.",
                "Play the safe recording while confirming speaker names."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.38.2",
            Headline = "Sync junk-file rules now look after themselves",
            Bullets = new[]
            {
                "Syderio keeps each computer's sync ignore rules up to date.",
                "Junk build files no longer clog syncing or show warnings.",
                "No more hand-editing hidden settings files on any PC."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.38.1",
            Headline = "Project lists can no longer disappear",
            Bullets = new[]
            {
                "Allocation pickers keep a saved copy of the project list.",
                "A reconnected computer retries until the live lists arrive.",
                "An empty picker now says the list is still downloading.",
                "The staff roster can no longer be wiped by a reconnecting PC."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.38.0",
            Headline = "Your Flo (Q:) drive now looks after itself",
            Bullets = new[]
            {
                "Q: comes back by itself within a minute, even after sleep.",
                "The self-repair tasks now repair each other, so none can die.",
                "A clear repair screen appears if the drive is genuinely broken.",
                "False could-not-confirm-the-drive sync pauses are gone.",
                "Stuck editing locks can be removed in Settings, FloDrive setup."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.37.2",
            Headline = "Flo now answers the message you just sent",
            Bullets = new[]
            {
                "Flo reads the newest chat messages, not the oldest page.",
                "A project-status question cannot run an old email backup.",
                "Rapid follow-up messages wait and are answered once in order.",
                "Project status can use server memory without a local folder.",
                "Chat capture coordinates across PCs and keeps cards private."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.37.1",
            Headline = "Unfinished recordings now resume their secure upload",
            Bullets = new[]
            {
                "Missing cloud copies now start uploading instead of stopping.",
                "The protected local copy stays safe until upload is confirmed.",
                "Retry an unfinished meeting without recording it again."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.37.0",
            Headline = "Formal minutes now use an evidence-led quality check",
            Bullets = new[]
            {
                "Name every detected speaker so the attendance record is complete.",
                "Long meetings are checked in two-hour evidence sections.",
                "Requests stay separate from accepted actions and commitments.",
                "Important, contractual or legal meetings can use GPT-5.6 Sol.",
                "Flo accepts a draft only after the final meaning check passes."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.36.32",
            Headline = "Waiting tasks now move out of overdue immediately",
            Bullets = new[]
            {
                "Returning to Tasks always reloads the latest Planner state.",
                "Thirty-day waits appear immediately with their future date.",
                "A manually chosen date also replaces the old overdue row.",
                "Your task changes remain safely recorded in the shared Planner.",
                "Turning off a reminder clears its old reminder date."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.36.31",
            Headline = "Flo keeps Q and file syncing safe during interruptions",
            Bullets = new[]
            {
                "One doubtful Windows reading no longer takes your drive offline.",
                "Flo waits for Q to recover before normal work starts.",
                "A protected watcher restores Q even while Syderio is closed.",
                "File syncing restarts only after Q is checked again.",
                "Rollback proves the exact folder before recording success."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.36.30",
            Headline = "Unfinished meeting recordings are now safe and shared",
            Bullets = new[]
            {
                "Choose the project and exactly what should be kept.",
                "Project members can process the same unfinished recording.",
                "Flo keeps long meetings safe in recoverable two-hour sections.",
                "Finished files move to the project's normal Meetings folder.",
                "Choosing No for everything asks before deleting the meeting."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.36.29",
            Headline = "Teams meetings now allocate to the right project",
            Bullets = new[]
            {
                "Syderio now reads meaningful Teams meeting titles.",
                "Old Teams captures can be rechecked, not only new meetings.",
                "Joining, presenting and compact views count as one meeting.",
                "Generic Teams screens are ignored instead of being learned.",
                "Clear project titles allocate without needing an AI call."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.36.28",
            Headline = "Project managers can reliably manage their own team",
            Bullets = new[]
            {
                "Manager access is now checked separately from the staff list.",
                "A temporary staff-list error no longer hides your own project.",
                "The people list retries automatically and offers a Retry button.",
                "Your PM row and timesheet assignment stay protected."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.36.27",
            Headline = "Meeting recordings stay safe from start to filing",
            Bullets = new[]
            {
                "Unfinished recordings survive restart and stay available for review.",
                "You can save every original audio track before transcription.",
                "Bad voice samples no longer block every meeting transcript.",
                "Long Afrikaans meetings resume from checked sections after a retry.",
                "Automatic updates wait until review and filing are finished."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.36.23",
            Headline = "Project access now follows the exact cloud project",
            Bullets = new[]
            {
                "Project managers can add or remove staff on their own project.",
                "Existing cloud and local team members remain selected.",
                "PM and project-leader access cannot be removed accidentally.",
                "Only the people and projects you changed are updated."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.36.22",
            Headline = "Project people are accurate and safer to manage",
            Bullets = new[]
            {
                "Only active staff with a real Syderio login appear in the picker.",
                "Project managers can add people to their own project.",
                "Hidden or inactive assignments are preserved when the team is saved.",
                "Test-only people no longer appear in the staff list."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.36.21",
            Headline = "Meeting recording is safer and more reliable",
            Bullets = new[]
            {
                "Afrikaans meetings can be selected explicitly and retried safely.",
                "Long meetings transcribe in two-hour-or-longer sections.",
                "The first person who clicks Yes becomes the only call recorder.",
                "Syderio waits for recording, transcription and filing before updating."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.36.20",
            Headline = "Long meetings now transcribe reliably",
            Bullets = new[]
            {
                "Four-to-six-hour meetings are processed in two-hour sections.",
                "Flo joins the sections into one transcript with continuous timestamps.",
                "Your original recordings remain intact if any section needs retrying."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.36.19",
            Headline = "Updates and email backups are more reliable",
            Bullets = new[]
            {
                "Syderio now gets its installer from the canonical Q: folder only.",
                "Project email backups cannot overlap or select a similarly named project.",
                "Email backup status now reports the last successful run."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.36.18",
            Headline = "Cleaner syncing behind the scenes",
            Bullets = new[]
            {
                "Team overview no longer drops timesheet rows with fractional hours.",
                "Days booked to a deactivated project stop retrying forever (parked with a clear note).",
                "The updater now looks only at the Q: drive."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.36.17",
            Headline = "FloDrive looks right and phone files open faster",
            Bullets = new[]
            {
                "FloDrive now uses the correct full-size logo without stretching it.",
                "Phone file opening is checked before and during long server scans.",
                "Server Q: keeps its FloDrive name without renaming the real D: disk."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.36.15",
            Headline = "Chat goes live-push, new PCs stop over-downloading",
            Bullets = new[]
            {
                "Chat messages now arrive over a live push connection (it heals itself if blocked).",
                "While push is up, background checking slows down even further.",
                "A new or reinstalled PC now pulls only the timesheet months it is missing."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.36.14",
            Headline = "Syderio uses a fraction of the cloud data",
            Bullets = new[]
            {
                "Chat now checks for changes with a tiny probe instead of re-downloading everything.",
                "Polling slows right down while Syderio is in the background.",
                "This fixes the data-limit outage that knocked Flo out on 20 July."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.36.13",
            Headline = "Flo sticks to the question you asked",
            Bullets = new[]
            {
                "Flo no longer re-runs the email backup when you ask about a project.",
                "Each message is treated as its own request, not a repeat of the last action."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.36.9",
            Headline = "Your AI work books itself",
            Bullets = new[]
            {
                "Syderio now sees WHICH ChatGPT project you work in and books the time to it.",
                "Claude sessions are recognised properly again (no more \"(no session)\" red time).",
                "Teams meetings no longer show as idle gaps — call time is captured.",
                "Desktop/This-PC/copy-dialog time is overhead now, and non-project folders can book to Admin/Systems.",
                "One Re-allocate click now also cleans the previous 6 days."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.36.8",
            Headline = "File locks clean up after themselves",
            Bullets = new[]
            {
                "Old leftover lock files now get removed automatically instead of piling up.",
                "A crashed Word/Excel session can no longer keep a file locked forever.",
                "Old-format files (.doc, .xls, .ppt) and short Word names now lock correctly.",
                "The Flo drive is also reachable at C:\\Flo after the next restart (for tools that can't see Q:)."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.36.6",
            Headline = "File drop now works across the whole Flo window",
            Bullets = new[]
            {
                "Drag a file onto any part of Flo, including the sidebars.",
                "Flo shows a clear drop target before accepting the file.",
                "Flo still asks you to confirm the proposed filing location."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.36.4",
            Headline = "Flo records meetings and prepares the follow-up",
            Bullets = new[]
            {
                "Record microphone and computer audio directly in Flo.",
                "Flo identifies speakers and drafts minutes from your project template.",
                "Filed minutes are emailed to the person in charge for final sign-off.",
                "Calls get a transcript and call summary without formal minutes.",
                "GPT is now the default; Claude remains available as an alternative."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.36.1",
            Headline = "Project links now follow FloDrive safely",
            Bullets = new[]
            {
                "Projects already moved to Q: are relinked automatically on each PC.",
                "Projects not yet moved stay unchanged until their exact Q: folder appears.",
                "Outlook links and external filing folders are preserved and verified.",
                "Every PC keeps a backup and reports what changed or was left alone."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.36.0",
            Headline = "AI IS NOW IN YOUR TIMESHEETS",
            Bullets = new[]
            {
                "Open any day on Timesheet and click Let Ai Allocate.",
                "AI changes stay orange while the other blocks dim for checking.",
                "Signed-off time stays fixed; AI only reviews red and amber time on that day.",
                "FloDrive recovery and file-lock cleanup now run automatically."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.35.28",
            Headline = "What's new in v3.35.28: safer file locking",
            Bullets = new[]
            {
                "Deleting one duplicate lock no longer unlocks a file still locked by someone.",
                "Syderio reuses its own lock after restart instead of making extras.",
                "Local lock protection still works even if cloud sign-in is unavailable.",
            }
        },
        new WhatsNewEntry
        {
            Version = "3.35.27",
            Headline = "AI IS NOW IN YOUR TIMESHEETS",
            Bullets = new[]
            {
                "Open a day on Timesheet and click Let Ai Allocate.",
                "AI only works on that selected day, and leaves confirmed blocks alone.",
                "Orange blocks are AI changes; dimmed blocks are the ones to compare against.",
            }
        },
        new WhatsNewEntry
        {
            Version = "3.35.26",
            Headline = "What's new in v3.35.26: Flo actually runs your email backup",
            Bullets = new[]
            {
                "Ask Flo to back up or check a project's email and it now really runs it.",
                "No more \"Done\" when nothing actually happened.",
                "Email backup covers every linked project on this PC, not just yours.",
            }
        },
        new WhatsNewEntry
        {
            Version = "3.35.25",
            Headline = "What's new in v3.35.25: the AI's allocations actually stick",
            Bullets = new[]
            {
                "Fixed: time the AI (or you, via a taught rule) recognised was being thrown away on refresh, so it kept showing red.",
                "Now those matches (tender documents, Northway to Bluebird, etc.) stay allocated. Open a day to see them fill in.",
            }
        },
        new WhatsNewEntry
        {
            Version = "3.35.24",
            Headline = "What's new in v3.35.24: Flo knows the company",
            Bullets = new[]
            {
                "Flo now reads the shared company knowledge (the group, the people, shared terms), so she answers about the business accurately.",
            }
        },
        new WhatsNewEntry
        {
            Version = "3.35.23",
            Headline = "What's new in v3.35.23: the AI helps allocate your time",
            Bullets = new[]
            {
                "Click \"⟳ Re-allocate now\" and the AI fills in unallocated time it recognises (e.g. Northway work goes to Bluebird Aero).",
                "Time it can't place with confidence is left red for you.",
                "The Memory Aid now shows the actual work (e.g. the Claude session name), not just the app name.",
            }
        },
        new WhatsNewEntry
        {
            Version = "3.35.21",
            Headline = "What's new in v3.35.21: no more false file locks",
            Bullets = new[]
            {
                "A quick preview or background touch of a file no longer locks it for everyone else.",
                "A file only shows as locked once someone genuinely has it open."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.35.20",
            Headline = "What's new in v3.35.20: you keep control of a file you have open",
            Bullets = new[]
            {
                "If you already have a file open, another PC's lock can no longer lock you out of it."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.35.19",
            Headline = "What's new in v3.35.19: file locks close a gap",
            Bullets = new[]
            {
                "A file you're editing now locks for others even if their PC hasn't downloaded it.",
                "Before, a colleague could open and save over a file that was still a placeholder."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.35.18",
            Headline = "What's new in v3.35.18: updates repair themselves",
            Bullets = new[]
            {
                "If a PC ever stopped auto-updating, the next update now repairs it by itself.",
                "After that one update it goes back to updating silently, no setup to re-run."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.35.17",
            Headline = "What's new in v3.35.17: email backup flags lost folders",
            Bullets = new[]
            {
                "The email backup now tells you when it can't find a project's folder.",
                "One popup lists them, each with an Allocate button to point at the right folder.",
                "Useful now that folders are moving to Q: and old links point nowhere."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.35.16",
            Headline = "What's new in v3.35.16: cleaner timesheet allocation",
            Bullets = new[]
            {
                "Blank time is no longer guessed from the blocks around it.",
                "If you were interrupted (a call, someone popped in), that time stays Unallocated to assign.",
                "The ⟳ Re-allocate now button applies this when you click it."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.35.14",
            Headline = "What's new in v3.35.14: re-allocate on demand",
            Bullets = new[]
            {
                "New \"⟳ Re-allocate now\" button on the timesheet header, next to Undo.",
                "Click it to re-run the automatic allocation on the day shown and watch it update.",
                "It only re-does unconfirmed time; your confirmed blocks are never touched."
            }
        },
        new WhatsNewEntry
        {
            Version = "3.35.5",
            Headline = "What's new in v3.35.3 — files lock while someone edits:",
            Bullets = new[]
            {
                "Open a Word/Excel/CAD file on FloDrive (Q:) and it locks for everyone else.",
                "Office TELLS you: locked for editing by <name> — open Read-Only or click Notify.",
                "Close the file and it unlocks everywhere within seconds.",
                "You now stay signed in through updates — sign in once per computer, done.",
            }
        },
        new WhatsNewEntry
        {
            Version = "3.34.1",
            Headline = "What's new in v3.34.1 — your password, your choice:",
            Bullets = new[]
            {
                "Click your initial (bottom-left) → Your account → Change password.",
                "FloDrive fix: Copy Flo path now always gives the Q:\\ folder, never C:\\.",
            }
        },
        new WhatsNewEntry
        {
            Version = "3.34.0",
            Headline = "What's new in v3.34.0 — the FloDrive (Q:) drive:",
            Bullets = new[]
            {
                "Your company drive now shows as FloDrive (Q:) with the FloDrive logo in This PC.",
                "Setup asks WHICH disk stores the files and recommends the roomiest one.",
                "Files still download only when you open them — same Q:\\ paths on every PC.",
                "Step-by-step Resilio instructions in Settings now match the real screens exactly.",
                "Updates now install silently in the background — no more admin pop-ups.",
            }
        },
        new WhatsNewEntry
        {
            Version = "3.33.9",
            Headline = "What's new in v3.33.9 — trusted timesheets:",
            Bullets = new[]
            {
                "Uncertain time is never booked silently: amber 'please confirm' blocks wait for you.",
                "One click accepts all suggested blocks for the day (button under the day totals).",
                "The reminder only nags about REAL unallocated (red) time — never amber suggestions.",
                "Blocks can't be dragged on top of each other; Excel exports match Reports exactly.",
                "Flo no longer answers 'empty reply' when she stores facts to memory mid-answer.",
            }
        },
        new WhatsNewEntry
        {
            Version = "3.32.2",
            Headline = "What's new in v3.32.2 - time allocation fixed:",
            Bullets = new[]
            {
                "Captured emails and files now match the right project far more often.",
                "Short project codes like M7 or N2 are recognised again.",
                "Junk 'projects' from email pop-up titles are no longer created.",
                "A one-time cleanup removes old, poisoned auto-allocation rules.",
            }
        },
        new WhatsNewEntry
        {
            Version = "3.31.5",
            Headline = "What's new in v3.31.5 - people permissions:",
            Bullets = new[]
            {
                "Settings now has a People & Permissions screen for positions and rights.",
                "Owners can switch CEO and staff rights on or off per person.",
                "All-timesheet access is now a permission, not a hardcoded admin rule.",
            }
        },
        new WhatsNewEntry
        {
            Version = "3.31.4",
            Headline = "What's new in v3.31.4 — timesheet reminders + admin view:",
            Bullets = new[]
            {
                "The 'time not logged' reminder now lists your outstanding days — click a day to jump straight to it and finish it (newest at the top, scroll for the rest).",
                "Fixed the 'you were away' pop-up coming up twice — it now shows once.",
                "Whoever heads the Admin department now automatically sees the whole team's timesheets in Reports.",
            }
        },
        new WhatsNewEntry
        {
            Version = "3.31.3",
            Headline = "What's new in v3.31.3 — email time allocation fixed:",
            Bullets = new[]
            {
                "Big fix: Outlook emails are now grouped by their SUBJECT (thread), not the sender — so allocating one email can never spill onto a person's other, unrelated emails. This is what caused an 'M7 email' to be tagged 'Kouga'.",
                "The activity pop-up no longer shows a project the timeline rejected — if a block is Unallocated, the pop-up says so too (no more 'Project: X' vs Unallocated mismatch).",
                "Learned rules now have one search box that searches both the activity and the project.",
            }
        },
        new WhatsNewEntry
        {
            Version = "3.31.2",
            Headline = "What's new in v3.31.2 — Flo answers in project chats again:",
            Bullets = new[]
            {
                "Flo now replies when you write naturally — \"flo: run this project\", \"run this project and give me an update\", \"Hello flo?\" all work (it used to only catch the exact word \"run\" or \"flo\" with a space).",
                "Project + group chats now use the balanced Sonnet engine for Flo's replies (real PM work), while your quick Flo chat stays on fast Haiku.",
            }
        },
        new WhatsNewEntry
        {
            Version = "3.31.1",
            Headline = "What's new in v3.31.1 — clear a Flo chat:",
            Bullets = new[]
            {
                "Your private Flo chat now has a 🗑 Clear button that wipes the whole conversation. Any notes Flo captured are kept (they're stored separately).",
            }
        },
        new WhatsNewEntry
        {
            Version = "3.31.0",
            Headline = "What's new in v3.31.0 — invoice payment matching + Flo fixes:",
            Bullets = new[]
            {
                "Invoices → Outstanding: a new \"💷 Reconcile payment\" button + a Client column. When a client pays one lump sum across several invoices, pick the client, type the amount, and Flo works out which invoices it covers and marks them paid.",
                "Group the outstanding list by client (all of one client's invoices together, across projects).",
                "Flo no longer gets stuck repeating \"empty reply\" — error messages are shown briefly instead of being saved into the chat (which used to jam it).",
                "Chat capture now shares ordinary project notes with the project team, while money/legal/strategy stays private to the chat.",
            }
        },
        new WhatsNewEntry
        {
            Version = "3.30.1",
            Headline = "What's new in v3.30.1 — engine picker everywhere:",
            Bullets = new[]
            {
                "The AI-engine dropdown + 🧠 Think hard button are now in EVERY chat — person and project chats too, not just the main Flo chat",
                "Flo's internal cost limits were raised so the background project work stops pausing",
            }
        },
        new WhatsNewEntry
        {
            Version = "3.30.0",
            Headline = "What's new in v3.30.0 — Flo is faster and more reliable:",
            Bullets = new[]
            {
                "Flo now answers quick questions on a fast engine (Haiku) — snappier replies",
                "Summaries, filing and project work run on a balanced engine (Sonnet)",
                "New 🧠 \"Think hard\" button bumps a chat to deep-reasoning Opus for 10 minutes",
                "You can pick the engine again — the model dropdown is back in the chat header",
                "Flo no longer makes things up the way it did before — it checks before it answers",
            }
        },
        new WhatsNewEntry
        {
            Version = "3.29.2",
            Headline = "What's new in v3.29.2 — new-project fixes:",
            Bullets = new[]
            {
                "When a colleague creates a project and adds you, you're prompted to set it up on your machine",
                "That prompt now runs at startup AND hourly — and works even if you stay on the Flo screen",
                "It's no longer hidden outside work hours (it's a workflow notice, not a nag)",
                "New-project names no longer double up the town (e.g. \"Stellenbosch - Stellenbosch - …\")",
            }
        },
        new WhatsNewEntry
        {
            Version = "3.29.0",
            Headline = "What's new in v3.29.0 — chat upgrades:",
            Bullets = new[]
            {
                "React to any message — tap 😊 then 👍 ❤\uFE0F ✅ 🎉 (no reply needed)",
                "Reply to a specific message — ↩ Reply quotes it; tap a quote to jump to the original",
                "Pin the important stuff — 📌 Pin a message to the top of a chat for everyone",
                "✨ Catch me up — Flo privately summarises a chat (key points + action items)",
                "WhatsApp bridge groundwork — owner sets it up in Settings; switches on with your number",
            }
        },
        new WhatsNewEntry
        {
            Version = "3.28.0",
            Headline = "What's new in v3.28.0 — email archiving from everyone's inbox:",
            Bullets = new[]
            {
                "Email archiving now pulls from EACH person's own inbox, not one shared mailbox",
                "Set up a project's email link on YOUR machine (Settings → Projects linked) so your inbox feeds it",
                "Each person's source is saved on their own PC — no more overwriting each other",
                "Duplicates are skipped automatically (by email ID), so a shared email is filed once",
                "Plus: leave/rename groups, hide a person, @mentions — all from this week",
            }
        },
        new WhatsNewEntry
        {
            Version = "3.27.0",
            Headline = "What's new in v3.27.0 — quieter chats + @mentions:",
            Bullets = new[]
            {
                "In a project chat, highlight nobody = it's just you + Flo — the team isn't pinged or badged",
                "Highlight people (top of the chat) to give them the unread badge + ping",
                "@mention anyone (type @name) to ping them for that one line, even if not highlighted",
                "When you're @mentioned, opening the chat jumps to it — with Prev/Next to step through",
            }
        },
        new WhatsNewEntry
        {
            Version = "3.26.0",
            Headline = "What's new in v3.26.0 — chat inside a project:",
            Bullets = new[]
            {
                "Click a project under \"Projects\" to open its team chat — everyone on the project sees it",
                "A green unread badge shows on a project when there are new messages",
                "Projects you're chatting in appear in your list automatically",
                "\"🛠 Flo Work\" (top of the project chat) still opens Flo's document work",
                "Bubbles are wider and the Flo AI icon shows total unread when you're elsewhere",
            }
        },
        new WhatsNewEntry
        {
            Version = "3.25.0",
            Headline = "What's new in v3.25.0 — Flo Messaging:",
            Bullets = new[]
            {
                "Chat your team inside Flo — open someone under \"Chats\" and message them",
                "Group chats: \"+ Group\" to set up a site team (e.g. you + the RE + engineer)",
                "Flo is a contact too — chat her like anyone else",
                "Flo quietly files decisions, tasks and notes by project (private to that chat)",
                "You get a pop-up when someone messages you in a chat you're in",
            }
        },
        new WhatsNewEntry
        {
            Version = "3.24.0",
            Headline = "What's new in v3.24.0:",
            Bullets = new[]
            {
                "Automatic company data backups — set the frequency in Company settings",
                "Find duplicate projects, and a warning before you link a look-alike",
                "Force-pull emails per project, with an email count + time estimate",
                "Ask Flo to back up emails: \"Flo, run the email backup\"",
                "Drag your pinned projects in Flo to reorder them",
            }
        },
        new WhatsNewEntry
        {
            Version = "3.23.0",
            Headline = "What's new in v3.23.0:",
            Bullets = new[]
            {
                "Email archiving runs itself once Outlook is open — see Settings → Projects linked",
                "Set a project's email link from Projects → Filing structure (email is the minimum)",
                "Projects grid shows how many folders are linked (e.g. 17/21)",
                "This \"Did you know?\" card now shows one tip each time you open Syderio",
            }
        },
        new WhatsNewEntry
        {
            Version = "3.22.0",
            Headline = "What's new in v3.22.0 — I'm faster now:",
            Bullets = new[]
            {
                "I run on a new, much faster engine by default — quicker replies",
                "Pick \"Opus 4.8 (deep work)\" from the dropdown for the really hard jobs",
                "Everything else works exactly as before",
            }
        },
        new WhatsNewEntry
        {
            Version = "3.18.2",
            Headline = "What's new in v3.18.2:",
            Bullets = new[]
            {
                "Set up real Teams meetings — connect once in Settings → Connect Microsoft 365",
                "The meeting box now shows the weekday + end time so a wrong date is obvious",
                "I check my live PM list now — no guessing, and I won't flip-flop if challenged",
                "I'll never invent a project — I'll show you the real ones to pick from",
                "\"Email me / remind me\" goes to YOU, not whoever's name is biggest in the project",
            }
        },
        new WhatsNewEntry
        {
            Version = "3.18.1",
            Headline = "What's new in v3.18.1:",
            Bullets = new[]
            {
                "Taking over a project adopts its notes — no re-reading the whole history",
                "I pick up where the last notes stopped and only do the new bits",
            }
        },
        new WhatsNewEntry
        {
            Version = "3.18.0",
            Headline = "What's new in v3.18.0 — one Flo, everywhere:",
            Bullets = new[]
            {
                "A project is now the full me — answer, draft docs, email, set up meetings, tasks",
                "Same Flo in chat and in a project — no half-capable 'work mode' any more",
                "\"Be PM\" / \"stop being PM\" now works inside a project, not just in chat",
                "After I take over a project I find its memory straight away",
                "Multi-step jobs finish in one go — read the files, then build the document",
            }
        },
        new WhatsNewEntry
        {
            Version = "3.17.0",
            Headline = "What's new in v3.17.0 — I've learnt to:",
            Bullets = new[]
            {
                "Onboard a big project in phases — I size it up, plan it, and work through it",
                "Be a project's PM — \"take over as PM for X\"; non-PM changes go to an approval list",
                "Let you pick Opus for high-stakes work (Session only — reverts to Sonnet after)",
                "Read big projects far cheaper (50%-off batch summaries + prompt caching)",
                "Hand a project's PM role to someone else — Projects → 👔 PM",
            }
        },
        new WhatsNewEntry
        {
            Version = "3.11.0",
            Headline = "What's new in v3.11.0 — I've learnt to:",
            Bullets = new[]
            {
                "Maintain a daily-updated memory folder for Cemetery — ask me about it",
                "Remember corrections you tell me about a project (\"actually Stage 1\")",
                "Move files when you tell me where they belong",
                "Queue project reminders that fire on the right day",
                "Open at Flo on every launch — your other modules are one click away",
            }
        },
        new WhatsNewEntry
        {
            Version = "3.10.1",
            Headline = "Bug fix in v3.10.1:",
            Bullets = new[]
            {
                "Voice-note transcription was silently failing — now lands as a .txt file",
            }
        },
    };
}
