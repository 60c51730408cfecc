/*
 * Records another device's id, user name and last UTC update as one value.
 */
using System;

namespace Syderio.Modules.FloSync.Services;

public sealed record SharedDiskOther(string DeviceId, string UserName, DateTime UpdatedUtc);
