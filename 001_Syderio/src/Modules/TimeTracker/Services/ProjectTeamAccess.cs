/*
 * Pure static helpers for project team access: name-to-id maps, the set of profiles that cannot be
 * dropped, permission checks and merging a person selection into per-person project sets. Every
 * method builds new collections and leaves its inputs unchanged. Names are trimmed and compared
 * case insensitively throughout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Syderio.Services;

namespace Syderio.Modules.TimeTracker.Services;

internal static class ProjectTeamAccess
{
    /// <summary>
    /// Blank names are skipped, and a name shared by two projects, such as "Alpha" and "alpha ", is
    /// dropped entirely, so a lookup never picks one of them arbitrarily.
    /// </summary>
    internal static Dictionary<string, Guid> BuildUniqueProjectNameMap(
        IEnumerable<ProjectCloudReference> projects)
        => projects.Where(project => !string.IsNullOrWhiteSpace(project.Name))
            .GroupBy(project => project.Name.Trim(), StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() == 1)
            .ToDictionary(group => group.Key, group => group.Single().ProjectId,
                StringComparer.OrdinalIgnoreCase);

    internal static Dictionary<string, Guid> BuildUniqueProfileNameMap(
        IEnumerable<ProjectAssignablePerson> people)
        => people.Where(person => !string.IsNullOrWhiteSpace(person.Name))
            .GroupBy(person => person.Name.Trim(), StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() == 1)
            .ToDictionary(group => group.Key, group => group.Single().ProfileId,
                StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A refresh result applies only when no later refresh has changed the generation since this
    /// one started.
    /// </summary>
    internal static bool IsCurrentRefresh(int requestGeneration, int currentGeneration)
        => requestGeneration == currentGeneration;

    /// <summary>
    /// A person whose checkbox cannot be edited is always kept for saving, even when unchecked.
    /// </summary>
    internal static bool IsSelectedForSave(bool isChecked, bool isEditable)
        => isChecked || !isEditable;

    internal static HashSet<Guid> BuildProtectedProfileIds(
        IEnumerable<ProjectMembershipReference> memberships,
        IEnumerable<Guid> humanProjectManagerIds)
    {
        // Every membership whose role is anything but "User", in any letter case, is protected.
        var protectedIds = memberships
            .Where(membership => !membership.Role.Equals("User",
                StringComparison.OrdinalIgnoreCase))
            .Select(membership => membership.ProfileId)
            .ToHashSet();
        // Empty ids are left out, so an unset manager id never protects anyone.
        protectedIds.UnionWith(humanProjectManagerIds.Where(profileId =>
            profileId != Guid.Empty));
        return protectedIds;
    }

    internal static bool CanManageTeam(
        bool isOwner,
        bool isManager,
        bool isAdmin,
        bool isExactCloudProjectManager)
        => isOwner || isManager || isAdmin || isExactCloudProjectManager;

    internal static bool CanEditProjectDetails(
        bool isOwner,
        bool isManager,
        bool isAdmin)
        => isOwner || isManager || isAdmin;

    /// <summary>
    /// The union means names assigned when opened stay selected even if the current selection
    /// leaves them out.
    /// </summary>
    internal static HashSet<string> PreserveExistingSelection(
        IEnumerable<string> assignedAtOpen,
        IEnumerable<string> currentlySelected)
    {
        var selected = currentlySelected
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        selected.UnionWith(assignedAtOpen
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name.Trim()));
        return selected;
    }

    internal static Dictionary<string, HashSet<int>> ApplyVisibleSelection(
        IReadOnlyDictionary<string, HashSet<int>> existing,
        int projectId,
        IEnumerable<string> visiblePeople,
        IEnumerable<string> selectedPeople)
    {
        // Each set is copied, so changes here never reach the caller's dictionary.
        var updated = existing.ToDictionary(pair => pair.Key,
            pair => new HashSet<int>(pair.Value), StringComparer.OrdinalIgnoreCase);
        var visible = visiblePeople.Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var selected = selectedPeople.Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only people who were visible lose the project first; hidden people keep it. With Ann
        // holding {3}, project 3 and nothing selected, Ann ends with {} if visible, {3} if not.
        foreach (var name in visible)
            if (updated.TryGetValue(name, out var projects)) projects.Remove(projectId);
        foreach (var name in selected)
        {
            if (!updated.TryGetValue(name, out var projects))
            {
                projects = [];
                updated[name] = projects;
            }
            projects.Add(projectId);
        }
        return updated;
    }
}
