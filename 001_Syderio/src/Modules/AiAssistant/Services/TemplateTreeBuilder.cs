using System;
using System.Collections.Generic;
using System.Linq;
using Syderio.Modules.AiAssistant.Models;

namespace Syderio.Modules.AiAssistant.Services;

/// <summary>
/// Builds the review tree a project structure is shown as.
/// </summary>
public static class TemplateTreeBuilder
{
    /// <summary>Turns a template's flat path list into root-level tree nodes, auto-creating any missing parent folder so
    /// every path projects even if the caller omitted an intermediate.</summary>
    public static List<TemplateTreeNode> Build(ProjectTemplate? template)
    {
        // A null template or a null folder list gives an empty tree, not an error.
        if (template?.Folders is null) return new List<TemplateTreeNode>();

        var roots = new List<TemplateTreeNode>();
        // Lookup ignores case, so "Admin" and "admin" become one node. The first spelling seen
        // sets its Name.
        var byPath = new Dictionary<string, TemplateTreeNode>(StringComparer.OrdinalIgnoreCase);

        // Sorting means parents usually come before their children. EnsureNode still creates any
        // missing parent without a purpose.
        foreach (var folder in template.Folders.OrderBy(f => f.Path, StringComparer.OrdinalIgnoreCase))
            EnsureNode(NormalisePath(folder.Path), folder.Purpose, roots, byPath);

        return roots;
    }

    private static TemplateTreeNode EnsureNode(string fullPath, string? purpose, List<TemplateTreeNode> roots,
        Dictionary<string, TemplateTreeNode> byPath)
    {
        // On a duplicate or later-listed path, an existing purpose is kept and a missing one is
        // filled in. This covers a parent that was auto-created earlier.
        if (byPath.TryGetValue(fullPath, out var existing))
        {
            if (existing.Purpose is null && purpose is not null) existing.Purpose = purpose;
            return existing;
        }

        var segments = fullPath.Split('/');
        var name = segments[^1];
        var parentPath = segments.Length > 1 ? string.Join('/', segments[..^1]) : null;

        var node = new TemplateTreeNode { Name = name, FullPath = fullPath, Purpose = purpose, IsRoot = parentPath is null };
        byPath[fullPath] = node;

        if (parentPath is null) roots.Add(node);
        else EnsureNode(parentPath, null, roots, byPath).Children.Add(node);
        return node;
    }

    /// <summary>
    /// Backslashes become slashes and outer slashes are stripped. A null or empty path becomes "",
    /// which then forms a root node with an empty name.
    /// </summary>
    private static string NormalisePath(string? path) => (path ?? "").Replace('\\', '/').Trim('/');
}
