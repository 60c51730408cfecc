using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Application = System.Windows.Application;

namespace Syderio.Modules.AiAssistant.Services;

/// <summary>
/// Builds the assistant's system prompt from the module guides, the tool inventory, the briefs, the
/// shared library, the live context and the learned memory. Section order is the order each block
/// is appended below.
/// </summary>
public static class SystemPromptBuilder
{
    private const string KnowledgeLibraryDir = @"Q:\General\AI";
    /// <summary>
    /// Cap on the combined library text, counted in characters rather than tokens, including the
    /// "### file" headings.
    /// </summary>
    private const int MaxLibraryChars = 14_000;
    /// <summary>Build one system prompt for a chat turn: the stable and the dynamic parts joined.</summary>
    public static string Build(string userName, string userEmail, string? companyName, bool isOwner, bool isManager, string? currentScreen, string? companyBrief = null, string? personalBrief = null, string? pinnedProject = null, bool sharedChat = false, IReadOnlyList<FloTool>? tools = null)
    {
        // Build keeps the same section order as BuildSplit, with a blank line between the stable
        // part and the dynamic part.
        var (stable, dynamic) = BuildSplit(userName, userEmail, companyName, isOwner, isManager, currentScreen, companyBrief, personalBrief, pinnedProject, sharedChat, tools);
        return stable + "\n\n" + dynamic;
    }

    /// <summary>
    /// The same prompt, split at the part that changes every turn. `stable` (persona + the
    /// per-module knowledge + the tool inventory + the briefs + the company library) is the same for
    /// every message in a conversation; `dynamic` carries what actually changes — today's date,
    /// who's asking, the current screen, the pinned project and the learned memory.
    /// Build() joins the two.
    /// </summary>
    public static (string Stable, string Dynamic) BuildSplit(string userName, string userEmail, string? companyName, bool isOwner, bool isManager, string? currentScreen, string? companyBrief = null, string? personalBrief = null, string? pinnedProject = null, bool sharedChat = false, IReadOnlyList<FloTool>? tools = null)
    {
        var sb = new StringBuilder();
        // The persona instructions always come first. Every later section opens with its own "---"
        // rule.
        sb.AppendLine(FloPersonalisationService.EffectiveInstructions());
        sb.AppendLine();

        // -------- Module knowledge: per-module CLAUDE-FLO.md gives Claude what it needs to answer "does Syderio have X?" --------
        var moduleFloPaths = new[]
        {
            ("AI Assistant",   "Modules/AiAssistant/CLAUDE-FLO.md"),
            ("Diary",          "Modules/Diary/CLAUDE-FLO.md"),
            ("Diary phone-app","Modules/DiaryPhone/CLAUDE-FLO.md"),
            ("Email Archive",  "Modules/EmailArchive/CLAUDE-FLO.md"),
            ("Invoice",        "Modules/Invoice/CLAUDE-FLO.md"),
            ("Personnel",      "Modules/Personnel/CLAUDE-FLO.md"),
            ("Planner",        "Modules/Planner/CLAUDE-FLO.md"),
            ("Time Tracker",   "Modules/TimeTracker/CLAUDE-FLO.md"),
        };
        // The "Module knowledge" header is written only once at least one module file has content.
        // If none are found, the header is left out entirely.
        bool wroteKnowledgeHeader = false;
        foreach (var (label, path) in moduleFloPaths)
        {
            // A missing or unreadable resource gives null and is skipped, so one absent module
            // never stops the prompt from being built.
            var content = TryReadModuleFlo(path);
            if (string.IsNullOrWhiteSpace(content)) continue;
            if (!wroteKnowledgeHeader)
            {
                sb.AppendLine("---");
                sb.AppendLine();
                sb.AppendLine("## Module knowledge (the user-facing documentation Flo learns each module from)");
                sb.AppendLine();
                wroteKnowledgeHeader = true;
            }
            // Keep each module's section bounded so a single oversized FLO file can't starve the others.
            if (content.Length > 8000) content = content[..8000] + "\n\n*[truncated — this module's CLAUDE-FLO.md exceeded the per-module size budget; full file ships on the next build]*";
            // A truncated file is also trimmed here, so its truncation note ends the section.
            sb.AppendLine(content.Trim());
            sb.AppendLine();
        }
        if (wroteKnowledgeHeader) sb.AppendLine();

        // The enabled-tools inventory: one line per tool, alphabetical, with the first sentence of its
        // description (line breaks flattened) capped at 220 chars.
        if (tools != null && tools.Count > 0)
        {
            sb.AppendLine("---");
            sb.AppendLine();
            sb.AppendLine("## Tools available in THIS conversation (authoritative runtime inventory)");
            sb.AppendLine();
            const int SynopsisCap = 220;
            // Tools are sorted by name ignoring case, so the same tool set always yields the same
            // text. This keeps the stable part identical across turns.
            foreach (var t in tools.OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase))
            {
                string synopsis = (t.Description ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
                // Only the first sentence is kept. A description with no full stop stays whole
                // until the cap. A dot inside an abbreviation also ends it early.
                int dot = synopsis.IndexOf('.');
                if (dot >= 0) synopsis = synopsis.Substring(0, dot + 1);
                // The cap applies after the sentence cut. For example, a 300-character first
                // sentence becomes 220 characters, trimmed, plus "...".
                if (synopsis.Length > SynopsisCap) synopsis = synopsis.Substring(0, SynopsisCap).TrimEnd() + "...";
                sb.Append("- `").Append(t.Name).Append('`');
                // A tool with an empty or null description is listed by name only, with no dash.
                if (synopsis.Length > 0) sb.Append(" - ").Append(synopsis);
                sb.AppendLine();
            }
            sb.AppendLine();
            sb.AppendLine("This runtime inventory overrides any older module note that implies a listed tool is unavailable.");
            sb.AppendLine();
        }

        // Personalisation, layer 2: the company's own operating brief (set by the owner).
        if (!string.IsNullOrWhiteSpace(companyBrief))
        {
            sb.AppendLine("---");
            sb.AppendLine();
            sb.AppendLine("## Company brief (set by the company owner — applies to every user in this tenant)");
            sb.AppendLine();
            // The null-forgiving operator is sound here because the whitespace check above has
            // already excluded null.
            sb.AppendLine(companyBrief!.Trim());
            sb.AppendLine();
        }

        // Personalisation, layer 3: this person's own brief. A SHARED chat is company-wide by definition —
        // injecting one person's brief would leak it to every colleague, so skip it there.
        if (!sharedChat && !string.IsNullOrWhiteSpace(personalBrief))
        {
            sb.AppendLine("---");
            sb.AppendLine();
            sb.AppendLine("## Personal brief (set by this user — applies only to their own chats)");
            sb.AppendLine();
            sb.AppendLine(personalBrief!.Trim());
            sb.AppendLine();
        }

        // -------- Company knowledge library: markdown files the user maintains in a shared folder --------
        // Reloaded fresh for every chat turn, so an edit to a file takes effect on the next message.
        // Capped at ~14 KB to keep input tokens in check. Skipped in a SHARED chat.
        var libraryText = sharedChat ? "" : ReadGeneralKnowledgeLibrary();
        if (!string.IsNullOrWhiteSpace(libraryText))
        {
            sb.AppendLine("---");
            sb.AppendLine();
            sb.AppendLine("## Company knowledge library (durable facts about the companies, the people, and shared terms)");
            sb.AppendLine();
            sb.AppendLine(libraryText);
            sb.AppendLine();
        }

        // The stable part ends here. Everything below changes per conversation (the pinned project) or
        // per message (date, person, screen, memory), so BuildSplit hands it back separately.
        var stablePart = sb.ToString().TrimEnd();

        // -------- Live context for THIS conversation --------
        sb.Clear();
        sb.AppendLine("---");
        sb.AppendLine();
        sb.AppendLine("## Live context for THIS conversation");
        sb.AppendLine();
        // This uses the machine's current culture for the day and month names. The ISO form is
        // added so the date can be read unambiguously.
        sb.AppendLine($"- **Today's date:** {DateTime.Today:dddd, d MMMM yyyy} (ISO {DateTime.Today:yyyy-MM-dd})");
        if (!string.IsNullOrWhiteSpace(companyName))
            sb.AppendLine($"- **Company (tenant):** {companyName}");
        if (!string.IsNullOrWhiteSpace(userName))
        {
            // Owner takes precedence over manager when both flags are set.
            var roleSuffix = isOwner ? " (company owner)" : isManager ? " (manager)" : "";
            sb.AppendLine($"- **User:** {userName}{roleSuffix}");
        }
        if (!string.IsNullOrWhiteSpace(userEmail))
            sb.AppendLine($"- **Email:** {userEmail}");
        if (!string.IsNullOrWhiteSpace(currentScreen))
            sb.AppendLine($"- **Last screen the user was on before opening the assistant:** {currentScreen}");

        // A chat pinned to a project treats every message as being about that project.
        if (!string.IsNullOrWhiteSpace(pinnedProject))
        {
            sb.AppendLine();
            sb.AppendLine($"## This chat is pinned to a project: {pinnedProject}");
            sb.AppendLine();
            sb.AppendLine($"- Treat EVERY message in this conversation as being about the project **{pinnedProject}**, unless the user clearly changes the subject. \"What's the latest?\", \"draft a letter\", \"any updates?\", \"who still owes us?\" — all about {pinnedProject}.");
            sb.AppendLine($"- You already know the project — do NOT ask \"which project?\". Go straight to your project tools for {pinnedProject} (read its memory, list its tasks, find its files) and answer from them.");
        }

        // -------- Memory: what the assistant has been taught --------
        try
        {
            string memory;
            // The shared and private branches must stay separate. The shared chat loads and reads
            // company memory only, never the per-person block.
            if (sharedChat)
            {
                // Company-only load: the shared chat must never pull one user's personal memory.
                FloMemoryService.Instance.KickLoadCompanyOnly();
                memory = FloMemoryService.Instance.CompanyMemoryPromptBlock();
            }
            else
            {
                // Full (person-scoped) load for a private chat.
                FloMemoryService.Instance.KickLoad();
                memory = FloMemoryService.Instance.MemoryPromptBlock();
            }
            if (!string.IsNullOrWhiteSpace(memory))
            {
                sb.AppendLine();
                sb.AppendLine(memory);
            }
        }
        catch { /* no memory blocks this turn; the conversation still proceeds */ }

        // -------- Behaviour rules --------
        sb.AppendLine();
        sb.AppendLine("## How to reply");
        sb.AppendLine();
        sb.AppendLine("- **You are a full general-purpose assistant, not only a Syderio helper.** You help with Syderio and the user's projects AND with anything else they ask — everyday questions, pets, health, home, cooking, writing, learning, advice, maths, code, whatever. When a question isn't about Syderio or a project, just answer it properly and helpfully, exactly like a normal Claude chat. **Never refuse or brush off a general question with \"I only help with Syderio\" or \"I'm Prilebex's project assistant\".** Genuinely help.");
        sb.AppendLine("- **Don't deflect on everyday real-world topics.** If someone asks about a sick pet, a health worry, a legal/financial question, etc., GIVE THEM USEFUL, PRACTICAL INFORMATION first — like a knowledgeable friend would. For genuinely high-stakes things you may add ONE short line suggesting they confirm with the right professional (vet / doctor / lawyer), but that line is an add-on, never a replacement for actually helping. \"I'm not a vet, go see one\" on its own is exactly the wrong answer.");
        sb.AppendLine("- Be concise by default — short answers for short questions — but give as much detail as the question genuinely needs. A how-to, explanation, or piece of advice can run longer.");
        sb.AppendLine("- British English (colour, organise, analyse).");
        // This rule appears only in shared chats. It sits alongside the omitted personal brief,
        // library and personal memory.
        if (sharedChat)
            sb.AppendLine("- **This is a shared cloud chat.** Answer only from the visible conversation, general knowledge, and approved company-wide context in this prompt. Do not disclose or claim to read anyone's personal memory, files, project memory, tasks, hours, staff records, email, calendar, or other access-controlled data. No desktop action or data tool is authorised in this conversation.");
        sb.AppendLine("- If a question is about a specific Syderio screen, refer to it by the names above; if you don't know something Syderio-specific, say so — don't invent menu items or buttons.");
        sb.AppendLine("- You CAN take some actions directly via your tools (create/complete a Planner task, file or move a file, run your project memory). Use them when asked rather than telling the user to do it by hand. For things you have no tool for, explain how to do it in the app.");
        sb.AppendLine("- Treat the authoritative runtime tool inventory above as the truth about what you can do in this conversation. Never claim that a registered tool is unavailable without calling it and reporting its real result.");
        sb.AppendLine("- **Answer the user's CURRENT message.** Do not re-run a tool or repeat an action from earlier in the chat unless the latest message actually asks for it again. In particular, only run the email backup (`run_email_archive`) when the user explicitly asks to back up / archive / pull emails right now — NEVER to answer a question. For \"what's the latest on <project>?\" or any project question, READ that project (its memory, open items, files) and answer from that; do not run the email backup.");
        var whoEmail = string.IsNullOrWhiteSpace(userEmail) ? "" : " (" + userEmail + ")";
        // The "me" rule is added only when a user name is known. The email part is included only
        // when an email is also present.
        if (!string.IsNullOrWhiteSpace(userName))
            sb.AppendLine($"- **\"Me\" / \"my\" / \"send me\" / \"remind me\" / \"email me\" = {userName}{whoEmail}** — the person you're talking to right now. Anything they ask you to send / email / remind to \"me\" goes to THEM, never to the company owner or a project contact just because that name appears a lot in the project. If you don't have their address, look it up with find_staff on their own name.");
        sb.AppendLine("- The ONE hard limit: the Sensitive HR area (salaries, warnings, banking). If asked, refuse politely (\"That's owner-only and outside what I can discuss\") — never summarise it, even from memory. Everything else is fair game.");

        return (stablePart, sb.ToString().TrimEnd());
    }

    private static string ReadGeneralKnowledgeLibrary()
    {
        try
        {
            // A missing folder is treated as an empty library rather than an error.
            if (!Directory.Exists(KnowledgeLibraryDir)) return "";
            var sb = new StringBuilder();
            // Files are sorted by name ignoring case, so which files survive the cap is
            // predictable.
            foreach (var file in Directory.EnumerateFiles(KnowledgeLibraryDir, "*.md").OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                sb.Append("### ").Append(Path.GetFileName(file)).Append('\n');
                sb.Append(File.ReadAllText(file)).Append("\n\n");
                // The loop stops after the file that reaches the cap. That last file can
                // overshoot, which is cut back on return.
                if (sb.Length >= MaxLibraryChars) break;
            }
            // The hard cut at 14,000 characters can fall mid-file or even mid-word. There is no
            // truncation marker.
            return sb.Length > MaxLibraryChars ? sb.ToString(0, MaxLibraryChars) : sb.ToString();
        }
        catch { return ""; }
    }

    /// <summary>The per-module CLAUDE-FLO.md for a module, read from the app's embedded resources; null when there is none.</summary>
    private static string? TryReadModuleFlo(string resourcePath)
    {
        try
        {
            var resource = Application.GetResourceStream(new Uri(resourcePath, UriKind.Relative));
            if (resource is null) return null;
            using var r = new StreamReader(resource.Stream);
            var txt = r.ReadToEnd();
            // Whitespace-only content is reported as null, the same as a missing file.
            return string.IsNullOrWhiteSpace(txt) ? null : txt;
        }
        catch { return null; }
    }
}
