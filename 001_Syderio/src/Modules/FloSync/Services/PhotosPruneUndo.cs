/*
 * Two immutable records pair a relative path with size and modification time; ForeignStub adds an
 * identity.
 */
using System;
using System.Collections.Concurrent;

namespace Syderio.Modules.FloSync.Services;

public sealed record ForeignStub(string Rel, string Identity, long Size, DateTime ModifiedUtc);

public sealed record HeldName(string Rel, long Size, DateTime ModifiedUtc);
