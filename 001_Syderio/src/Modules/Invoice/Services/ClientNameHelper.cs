using System;

namespace Syderio.Modules.Invoice.Services;

/// <summary>
/// Resolves which client name to prefill on the invoice FROM: block, falling back
/// to the project name's client prefix.
///
/// Project names follow <c>Client - Site - Project</c>; the client is the segment
/// before the first " - ".
/// </summary>
public static class ClientNameHelper
{
    /// <summary>
    /// Spaces on both sides are part of the separator, so "A-B" or "A -B" is not split.
    /// </summary>
    private const string Separator = " - ";

    /// <summary>Client segment of <paramref name="projectName"/>, or the whole name when not prefixed.</summary>
    public static string FromProjectName(string? projectName)
    {
        if (string.IsNullOrWhiteSpace(projectName))
            return string.Empty;

        var t = projectName.Trim();
        // Ordinal match finds the first separator; "Acme - North - Pump" yields "Acme".
        var idx = t.IndexOf(Separator, StringComparison.Ordinal);
        if (idx < 0)
            return t;   // whole name counts as the client when nothing follows

        var head = t[..idx].Trim();
        // A name that starts with the separator after trimming, such as "- X" with a leading space
        // trimmed off, has an empty head and falls back to the whole trimmed name.
        return string.IsNullOrEmpty(head) ? t : head;
    }

    /// <summary>
    /// Prefill for the FROM box: the stored client when present, else the project's client prefix.
    /// </summary>
    public static string Resolve(string? storedClient, string? projectName)
    {
        if (!string.IsNullOrWhiteSpace(storedClient))
            return storedClient.Trim();

        return FromProjectName(projectName);
    }

    /// <summary>
    /// True when the dialog is allowed to overwrite the FROM box with an
    /// auto-prefilled value — i.e. the user has NOT hand-edited it.
    /// </summary>
    public static bool ShouldAutoFill(string? currentText, string? lastAutoValue, bool userEdited)
    {
        if (string.IsNullOrWhiteSpace(currentText))
            return true;

        // Until the user types, auto values may always overwrite the box.
        if (!userEdited)
            return true;

        // After an edit, overwriting is allowed only if the text still equals the last auto value,
        // ignoring outer whitespace but not case.
        return string.Equals(
            currentText.Trim(),
            (lastAutoValue ?? string.Empty).Trim(),
            StringComparison.Ordinal);
    }

    /// <summary>
    /// Shared `invoices.client_name`: store null when the entered name equals the project
    /// fallback; store the value only when the entry differs from that fallback.
    /// </summary>
    public static string? ToStoredValue(string? enteredClient, string? projectName)
    {
        if (string.IsNullOrWhiteSpace(enteredClient))
            return null;

        var entered = enteredClient.Trim();
        var fromProject = FromProjectName(projectName);
        // Ordinal comparison: "acme" against the fallback "Acme" is stored as "acme".
        if (!string.Equals(entered, fromProject, StringComparison.Ordinal))
            return entered;

        return null;
    }
}
