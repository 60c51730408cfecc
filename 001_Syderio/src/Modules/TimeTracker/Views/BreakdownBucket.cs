/*
 * Immutable record pairing a kind and name with a minutes value and its SplitEvidence items.
 */
using System.Collections.Generic;
using Syderio.Modules.AiAssistant.Services;

namespace Syderio.Modules.TimeTracker.Views
{
    public sealed record BreakdownBucket(string Kind, string Name, double Minutes, IReadOnlyList<SplitEvidence> Items);
}
