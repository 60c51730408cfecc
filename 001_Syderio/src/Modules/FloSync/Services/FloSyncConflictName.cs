/*
 * Record of the parts of a conflict-copy file name; OriginalFileName rejoins the base name and
 * extension.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Syderio.Modules.FloSync.Services;

public sealed record FloSyncConflictName(string BaseName, string Ext, DateTime Time, string ShortId)
{
    public string OriginalFileName => BaseName + Ext;
}
