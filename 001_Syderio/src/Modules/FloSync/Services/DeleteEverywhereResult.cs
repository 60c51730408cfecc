using System;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// The answer to a request to make folders gone for good: State says how far it got, Message is the one line said about
/// the outcome.
/// </summary>
public sealed record DeleteEverywhereResult(
    string Id,
    string State,
    string Message,
    DateTime UpdatedUtc);
