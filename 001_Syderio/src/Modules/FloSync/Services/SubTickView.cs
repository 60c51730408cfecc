using System.Collections.Generic;

namespace Syderio.Modules.FloSync.Services
{
    /// <summary>One folder's surface, ready to draw.</summary>
    public sealed record SubTickView(
        string Path,
        IReadOnlyList<SubTickPerson> People,
        int Count,
        int PartCount,
        string Text,
        string Tip);
}
