using System;

namespace Syderio.Services;

/// <summary>
/// The text form of a ChatGPT / Codex capture: an optional project (branch) before " — ", the
/// chat or task title (workstream), and after " | " any context the capture carried, such as the
/// session's working folder. "[ChatGPT] Alpha — Fix the export | C:\Work\Alpha" splits into
/// "Alpha", "Fix the export" and "C:\Work\Alpha".
/// </summary>
public static partial class CodexContextProvider
{
    private const string BranchSeparator = " — ";
    private const string ContextSeparator = " | ";

    /// <summary>Branch, workstream and context of a signal; each part is empty when absent.</summary>
    public static (string Branch, string Workstream, string Context) SplitSignal(string? signal)
    {
        var text = (signal ?? "").Trim();
        var context = "";
        int bar = text.IndexOf(ContextSeparator, StringComparison.Ordinal);
        if (bar >= 0)
        {
            context = text[(bar + ContextSeparator.Length)..].Trim();
            text = text[..bar].Trim();
        }
        int dash = text.IndexOf(BranchSeparator, StringComparison.Ordinal);
        return dash > 0
            ? (text[..dash].Trim(), text[(dash + BranchSeparator.Length)..].Trim(), context)
            : ("", text, context);
    }

    /// <summary>
    /// The capture detail for a chat session: the app tag, the session's title (else the title
    /// seen on screen) and the session's working folder as context.
    /// </summary>
    public static string FormatChatGptDetail(string app, string? sessionTitle, string? title, string? cwd)
    {
        var name = !string.IsNullOrWhiteSpace(sessionTitle) ? sessionTitle.Trim() : (title ?? "").Trim();
        var detail = "[" + app.Trim() + "] " + name;
        return string.IsNullOrWhiteSpace(cwd) ? detail : detail + ContextSeparator + cwd.Trim();
    }

    /// <summary>A title that names a piece of work: three characters or more, with a letter,
    /// and not a placeholder in parentheses.</summary>
    public static bool IsMeaningfulTaskTitle(string? title)
    {
        var t = (title ?? "").Trim();
        if (t.Length < 3 || t.StartsWith('(')) return false;
        foreach (var c in t)
            if (char.IsLetter(c)) return true;
        return false;
    }
}
