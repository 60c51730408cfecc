using System;
using System.Collections.Generic;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// What was asked of a member's FloSync Service to make folders gone for good, on every server and drive they are on.
/// </summary>
public sealed record DeleteEverywhereRequest(
    string Id,
    List<string> Paths,
    string By,
    string Machine,
    DateTime RequestedUtc,
    long Files = 0,
    long Bytes = 0);
