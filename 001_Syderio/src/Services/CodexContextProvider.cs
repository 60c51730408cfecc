namespace Syderio.Services;

/// <summary>
/// The ChatGPT / Codex side of a capture: the detail line written for a chat, read back into its
/// parts, and the pieces of the chat header the window shows.
/// A detail reads "[ChatGPT] project — chat title | context"; the project and the context are
/// optional.
/// </summary>
public static class CodexContextProvider
{
    private const string BranchSeparator = " — ";
    private const string ContextSeparator = " | ";

    /// <summary>
    /// The detail line for a chat: its app tag, then the project (branch) and the chat title, then
    /// the context (a working folder) when there is one.
    /// </summary>
    public static string FormatChatGptDetail(string app, string? branch, string? title, string? context)
    {
        var head = string.IsNullOrWhiteSpace(branch)
            ? (title ?? "").Trim()
            : branch.Trim() + BranchSeparator + (title ?? "").Trim();
        return $"[{app}] " + head + (string.IsNullOrWhiteSpace(context) ? "" : ContextSeparator + context.Trim());
    }

    /// <summary>
    /// Reads a detail (without its app tag) back into the project, the chat title and the
    /// context. Text with no " — " is all title; text with no " | " has no context.
    /// </summary>
    public static (string Branch, string Workstream, string Context) SplitSignal(string? signal)
    {
        var text = (signal ?? "").Trim();
        var context = "";
        var bar = text.IndexOf(ContextSeparator, StringComparison.Ordinal);
        if (bar >= 0)
        {
            context = text[(bar + ContextSeparator.Length)..].Trim();
            text = text[..bar].Trim();
        }
        var dash = text.IndexOf(BranchSeparator, StringComparison.Ordinal);
        return dash > 0
            ? (text[..dash].Trim(), text[(dash + BranchSeparator.Length)..].Trim(), context)
            : ("", text, context);
    }

    /// <summary>
    /// A chat title that names real work: at least three characters and not one of the names
    /// the app gives an empty or untitled chat.
    /// </summary>
    public static bool IsMeaningfulTaskTitle(string? title)
    {
        var t = (title ?? "").Trim();
        if (t.Length < 3) return false;
        return !(t.Equals("New chat", StringComparison.OrdinalIgnoreCase)
                 || t.Equals("ChatGPT", StringComparison.OrdinalIgnoreCase)
                 || t.Equals("Codex", StringComparison.OrdinalIgnoreCase)
                 || t.Equals("Untitled", StringComparison.OrdinalIgnoreCase)
                 || t.StartsWith("(", StringComparison.Ordinal));
    }

    /// <summary>The header row of the open chat carries its "Chat actions" button.</summary>
    public static bool LooksLikeActiveHeader(IReadOnlyList<string> pieces)
        => pieces.Any(p => p.StartsWith("Chat actions", StringComparison.OrdinalIgnoreCase));

    /// <summary>The project chip of a header ("Project: X" or "Project actions for X"), or "".</summary>
    public static string ExtractHeaderProjectChip(IReadOnlyList<string> pieces)
    {
        foreach (var piece in pieces)
        {
            if (piece.StartsWith("Project: ", StringComparison.OrdinalIgnoreCase))
                return piece["Project: ".Length..].Trim();
            if (piece.StartsWith("Project actions for ", StringComparison.OrdinalIgnoreCase))
                return piece["Project actions for ".Length..].Trim();
        }
        return "";
    }

    /// <summary>
    /// The chat title a header shows: the nearest piece before "Chat actions" that is neither a
    /// button nor the project chip, or "".
    /// </summary>
    public static string ExtractVisibleHeaderTitle(IReadOnlyList<string> pieces)
    {
        var actions = -1;
        for (var i = 0; i < pieces.Count; i++)
            if (pieces[i].StartsWith("Chat actions", StringComparison.OrdinalIgnoreCase)) { actions = i; break; }
        if (actions < 0) return "";
        for (var i = actions - 1; i >= 0; i--)
        {
            var piece = pieces[i].Trim();
            if (piece.Length == 0 || IsHeaderControl(piece)) continue;
            return IsMeaningfulTaskTitle(piece) ? piece : "";
        }
        return "";
    }

    private static bool IsHeaderControl(string piece)
        => piece.StartsWith("Project: ", StringComparison.OrdinalIgnoreCase)
           || piece.StartsWith("Project actions for ", StringComparison.OrdinalIgnoreCase)
           || piece.StartsWith("Start new chat", StringComparison.OrdinalIgnoreCase)
           || piece is "Share" or "More actions" or "Pin chat" or "Unpin chat"
               or "Toggle summary" or "Toggle pinned summary" or "Toggle side panel";

    /// <summary>
    /// The project a chat title belongs to, from the Codex catalogue and the app's sidebar state
    /// (both under the user's .codex folder); false when it is unknown or ambiguous.
    /// </summary>
    public static bool TryResolveTaskProject(string catalogPath, string title, string sidebarStatePath,
        out string? project, out string? root)
    {
        project = null;
        root = null;
        // The catalogue sits in the .codex folder's sqlite subfolder and the state file in the
        // .codex folder itself.
        var codexFolder = Path.GetDirectoryName(sidebarStatePath)
                          ?? Path.GetDirectoryName(Path.GetDirectoryName(catalogPath));
        if (string.IsNullOrWhiteSpace(codexFolder)) return false;
        if (!ChatGptProjectStore.TryResolve(codexFolder, title, DateTime.UtcNow, out var name, out var folder))
            return false;
        project = name;
        root = folder;
        return true;
    }
}
