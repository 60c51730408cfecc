/*
 * Which cloud storage provider is in use, if any: none, OneDrive, Google Drive or Dropbox.
 */
using System.Text.Json;
using Syderio.Shell;
using Microsoft.Data.Sqlite;

namespace Syderio.Modules.TimeTracker.ProjectSetup.Services
{
    public enum CloudProvider { None, OneDrive, GoogleDrive, Dropbox }
}
