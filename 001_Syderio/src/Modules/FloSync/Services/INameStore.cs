/*
 * Reads device names keyed by device id and sets one name, recording who changed it and when.
 */
using System;
using System.Collections.Generic;

namespace Syderio.Modules.FloSync.Services
{
    public interface INameStore
    {
        IReadOnlyDictionary<string, FloSyncNameEntry> Read();
        void Set(string deviceId, string name, string changedBy, DateTime nowUtc);
    }
}
