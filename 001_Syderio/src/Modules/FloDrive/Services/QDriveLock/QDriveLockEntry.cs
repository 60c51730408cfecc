/*
 * Lifecycle hooks for the agent and the app; as shown they do nothing, and RunAgent returns 0.
 */
using System;
using System.Collections.Generic;

namespace Syderio.Modules.FloDrive.Services.QDriveLock
{
    public static class QDriveLockEntry
    {
        public static int RunAgent()
        {
            return 0;
        }

        public static void OnSyderioStarting(Func<IEnumerable<string>> floSyncIds = null)
        {
        }

        public static void OnSyderioExiting()
        {
        }
    }
}
