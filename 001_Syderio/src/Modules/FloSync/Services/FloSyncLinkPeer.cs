
namespace Syderio.Modules.FloSync.Services;

/// <summary>A peer as the hub snapshot reports it, with this satellite's live rates for it.</summary>
/// <remarks>
/// The rates are per connection, so the UI can light up the right spokes. The counter
/// fields are what the hub reported in this satellite's own slot: what is still to be
/// delivered. They stay zero when this satellite never sent them, so a link shows
/// nothing there rather than a made-up count.
/// </remarks>
public sealed record FloSyncLinkPeer(
    string PeerId,
    bool Connected,
    double InBytesPerSec,
    double OutBytesPerSec,
    long OutFiles = 0,
    long OutBytes = 0,
    long BatchFiles = 0,
    long BatchBytes = 0)
{
    /// <summary>Whether any of the counts is set on this link.</summary>
    public bool HasCounts => OutFiles > 0 || OutBytes > 0 || BatchFiles > 0 || BatchBytes > 0;

    /// <summary>The counts as one value, for the shared <c>LinkLabelText</c>.</summary>
    public LinkCount Count => new(OutFiles, OutBytes, BatchFiles, BatchBytes);
}
