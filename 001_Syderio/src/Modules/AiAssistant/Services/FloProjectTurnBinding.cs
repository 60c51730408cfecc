/*
 * Works out which project a status question is about, and pins the project-memory tool to one
 * project. A name found in the latest message wins over the pinned project. That name is checked
 * against the known project names, and the matched name is used when it resolves. The binding step
 * wraps read_project_memory so its call ignores the arguments it is given and always reads the
 * bound project.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Syderio.Modules.AiAssistant.Services;

/// <summary>
/// Static project-turn security helper. Enforces the explicit-project /
/// pinned-project read scope for the chat surface.
/// </summary>
internal static class FloProjectTurnBinding
{
    /// <summary>
    /// Phrase order in this list does not matter, because the match ending furthest to the right
    /// wins. In "project status of Alder Road", "status of" ends later than "project status", so
    /// the query starts at "Alder Road".
    /// </summary>
    private static readonly string[] StatusLeadPhrases =
    {
        "what is happening on", "what's happening on", "whats happening on",
        "what is happening with", "what's happening with", "whats happening with",
        "what is going on with", "what's going on with", "whats going on with",
        "where are we on", "where do we stand on", "tell me about",
        "catch me up on", "what is the latest on", "what's the latest on",
        "whats the latest on", "status of", "status on", "update on",
        "project status", "project update"
    };

    /// <summary>
    /// Only a null knownProjects argument falls back to the app's project list. A passed empty list
    /// is used as it is. An unresolved name is returned as typed.
    /// </summary>
    internal static string? ResolveStatusProject(
        string? latestUserText,
        string? pinnedProject,
        IEnumerable<string>? knownProjects = null)
    {
        var explicitProject = ExtractExplicitProjectQuery(latestUserText);
        if (!string.IsNullOrWhiteSpace(explicitProject))
        {
            var known = knownProjects?.Where(p => !string.IsNullOrWhiteSpace(p)).ToList()
                ?? KnownProjectsFromCurrentApp();
            return FloToolRegistry.ResolveUniqueKnownProjectName(known, explicitProject) ?? explicitProject;
        }

        return string.IsNullOrWhiteSpace(pinnedProject) ? null : pinnedProject.Trim();
    }

    internal static IReadOnlyList<FloTool> BindReadProjectMemory(IReadOnlyList<FloTool> tools, string? projectName)
    {
        // When no tool is named read_project_memory, the original list instance is returned
        // unchanged.
        if (tools.Count == 0 || string.IsNullOrWhiteSpace(projectName)) return tools;
        var boundProject = projectName.Trim();
        var changed = false;
        var bound = new List<FloTool>(tools.Count);
        foreach (var tool in tools)
        {
            if (!string.Equals(tool.Name, "read_project_memory", StringComparison.Ordinal))
            {
                bound.Add(tool);
                continue;
            }

            changed = true;
            // The wrapper discards the model-supplied arguments and always passes the bound
            // project name.
            bound.Add(new FloTool
            {
                Name = tool.Name,
                Description = tool.Description,
                InputSchema = tool.InputSchema,
                Execute = _ => tool.Execute(JsonSerializer.SerializeToElement(new { projectName = boundProject }))
            });
        }

        return changed ? bound : tools;
    }

    internal static string? ExtractExplicitProjectQuery(string? latestUserText)
    {
        if (string.IsNullOrWhiteSpace(latestUserText)) return null;
        var text = latestUserText.Trim();
        var end = -1;
        foreach (var phrase in StatusLeadPhrases)
        {
            var idx = text.LastIndexOf(phrase, StringComparison.OrdinalIgnoreCase);
            if (idx >= 0)
            {
                var phraseEnd = idx + phrase.Length;
                if (phraseEnd > end) end = phraseEnd;
            }
        }

        // A phrase that ends the text leaves nothing after it, so the method returns null.
        if (end < 0 || end >= text.Length) return null;
        var query = text[end..];
        query = query.Trim(' ', '\t', ':', '-', '–', '—');
        // For example, "What's happening on the Alder Road project?" becomes "the Alder Road
        // project?". The leading "the" is then removed and the text is cut at "?". Finally "
        // project" and everything after it are dropped, which leaves "Alder Road".
        query = Regex.Replace(query, "^(?:the|die)\\s+", "", RegexOptions.IgnoreCase);
        query = Regex.Split(query, "[\\r\\n?!;]")[0].Trim();
        query = Regex.Replace(query, "\\s+(?:project|projek)\\b.*$", "", RegexOptions.IgnoreCase).Trim(' ', '\t', '.', ',');
        return query.Length == 0 ? null : query;
    }

    /// <summary>
    /// Any failure here yields an empty known list, and an empty list leaves the typed name
    /// unresolved.
    /// </summary>
    private static List<string> KnownProjectsFromCurrentApp()
    {
        try
        {
            if (System.Windows.Application.Current is App app
                && app.TimesheetSync != null
                && app.TimesheetSync.TryGetSharedProjectNames(out var names, out _))
                return names;
        }
        catch
        {
            // Read-only status continues against cloud tables if the host is not ready.
        }

        return new List<string>();
    }
}
