/*
 * Two result types report the outcome of loading projects and of confirming one. The load result
 * is itself a read-only list of name and ID pairs, passing every list call to a wrapped list. The
 * confirmation record carries a success flag, IsPm, an ID, a canonical name and an error.
 */
using System;
using System.Collections.Generic;

namespace Syderio.Modules.AiAssistant.Services;

internal sealed class PmProjectLoadResult : IReadOnlyList<(string Name, Guid ProjectId)>
{
    private readonly IReadOnlyList<(string Name, Guid ProjectId)> _projects;

    /// <summary>
    /// Private, so instances come only from Success or Failure, which keep Succeeded and Error
    /// consistent.
    /// </summary>
    private PmProjectLoadResult(bool succeeded, IReadOnlyList<(string Name, Guid ProjectId)> projects, string error)
    {
        Succeeded = succeeded; _projects = projects; Error = error;
    }

    public bool Succeeded { get; }
    public string Error { get; }
    public int Count => _projects.Count;
    public (string Name, Guid ProjectId) this[int index] => _projects[index];
    public IEnumerator<(string Name, Guid ProjectId)> GetEnumerator() => _projects.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    public static PmProjectLoadResult Success(IReadOnlyList<(string Name, Guid ProjectId)> projects) => new(true, projects, "");
    /// <summary>
    /// An empty array rather than null means a failed result still enumerates safely, with Count 0.
    /// </summary>
    public static PmProjectLoadResult Failure(string error) => new(false, Array.Empty<(string Name, Guid ProjectId)>(), error);
}

internal sealed record PmProjectConfirmationResult(
    bool Succeeded,
    bool IsPm,
    Guid ProjectId,
    string CanonicalName,
    string Error)
{
    public static PmProjectConfirmationResult Failure(string error) => new(false, false, Guid.Empty, "", error);
    /// <summary>
    /// The defaults give Guid.Empty and an empty name when only isPm is passed.
    /// </summary>
    public static PmProjectConfirmationResult Confirmed(bool isPm, Guid projectId = default, string canonicalName = "") =>
        new(true, isPm, projectId, canonicalName, "");
}
