/*
 * Result of setting a project's cloud status: changed, already there, not found, or failed.
 */
using System.Runtime.Versioning;
using Syderio.Shell;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;

namespace Syderio.Modules.TimeTracker.Services
{
    public enum ProjectCloudStatusOutcome { Changed, AlreadyThere, NotFound, Failed }
}
