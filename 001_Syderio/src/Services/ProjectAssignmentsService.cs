/*
 * Immutable records for project membership work: project and person references, the outcome of
 * resolving names to profile ids, and the counts returned by sync and reconcile runs.
 */
using System;
using System.Collections.Generic;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Syderio.Services
{
    public sealed record ProjectCloudReference(Guid ProjectId, string Name);

    public sealed record ProjectMembershipReference(Guid ProfileId, string Role);

    public sealed record ProjectAssignablePerson(Guid ProfileId, string Name, string Email);

    public sealed record ProjectProfileResolution(
        IReadOnlyDictionary<string, Guid> ProfilesByName,
        IReadOnlyList<string> Errors)
    {
        /// <summary>
        /// True exactly when Errors is empty; ProfilesByName is not checked, so an empty map with
        /// no errors still counts as success.
        /// </summary>
        public bool Success => Errors.Count == 0;
    }

    public sealed record ProjectMembershipSyncResult(
        int Added,
        int AlreadyPresent,
        int Unmapped,
        string? Error)
    {
    }

    /// <summary>
    /// Adds Removed and Protected counts to the fields of the sync result.
    /// </summary>
    public sealed record ProjectMembershipReconcileResult(
        int Added,
        int AlreadyPresent,
        int Removed,
        int Protected,
        int Unmapped,
        string? Error)
    {
    }
}
