using System.Text.Json;
using System.Text.Json.Serialization;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// A personal cloud link: which service it is, its name, the local folder it syncs, and when it was made.
/// </summary>
public sealed record PersonalLink(string Id, CloudProvider Provider, string Name, string LocalPath, DateTime CreatedUtc)
{
    /// <summary>The folder this link uses in the cloud: one per name under FloSync.</summary>
    public string CloudPath => "FloSync/" + Name;
}
