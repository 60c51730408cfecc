/*
 * Holds the one-day grace that PurgeAfterUtc waits after KeepDays is lowered.
 */
using System;
using System.Text.Json.Nodes;

namespace Syderio.Modules.FloSync.Services;

partial class DeletedBox
{
    public static readonly TimeSpan LoweredKeepGrace = TimeSpan.FromDays(1);
}
