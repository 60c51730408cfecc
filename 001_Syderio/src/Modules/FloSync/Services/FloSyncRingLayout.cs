using System;
using System.Collections.Generic;
using System.Linq;

namespace Syderio.Modules.FloSync.Services;

// The FloSync constellation: "This PC", the connected computers and the cloud
// storages placed around it.

/// <summary>A located node: its centre, where on the band it sits, and what it is.</summary>
public sealed record RingSlot(string Id, RingPoint Point, double AngleDeg, RingSlotKind Kind)
{
    /// <summary>False when the node has no angle on the band (<see cref="AngleDeg"/> is NaN).</summary>
    public bool OnEllipse => !double.IsNaN(AngleDeg);
}

/// <summary>A cloud logo's resting centre, keyed by its canonical name.</summary>
public sealed record RingCloudSlot(string Key, RingPoint Point);

/// <summary>Everything a renderer needs, computed once, with the real geometry named.</summary>
public sealed record RingLayout(
    double Width, double Height,
    double Cx, double Cy, double Rx, double Ry,
    double NodeW,
    RingSlot Server,
    IReadOnlyList<RingSlot> Online,
    IReadOnlyList<RingSlot> Offline,
    IReadOnlyList<RingCloudSlot> Clouds)
{
    // Node and icon sizes.
    public double NodeH => 82;                 // glyph 16 + icon 44 + gap 8 + label 14
    /// <summary>
    /// The 22 used by the cloud footprint and anchor is half of this icon size.
    /// </summary>
    public double IconSize => 44;
    /// <summary>The top of the server node's icon; measured from the centre when there
    /// is no server.</summary>
    public double ServerTopY => (Server?.Point.Y ?? Cy) - IconSize / 2;

    /// <summary>The connected band's angles.</summary>
    public IReadOnlyList<double> OnlineAngles => Online.Select(s => s.AngleDeg).ToList();

    /// <summary>
    /// Yields the server first, then online nodes, then offline nodes. Any node lookup follows this
    /// order.
    /// </summary>
    public IEnumerable<RingSlot> Nodes
    {
        get
        {
            // With no server, the sequence starts at the online nodes.
            if (Server is not null) yield return Server;
            foreach (var n in Online) yield return n;
            foreach (var n in Offline) yield return n;
        }
    }

    /// <summary>
    /// Ids compare without case. If two nodes share an id, the first in Nodes order wins, so the
    /// server shadows the others.
    /// </summary>
    public RingSlot? Find(string id)
        => Nodes.FirstOrDefault(s => string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>A node's full footprint given its ICON centre: glyph above the icon, then
    /// the icon, then the label, all centred on the same x. Four corners.</summary>
    public (double left, double top, double right, double bottom) Footprint(RingPoint iconCentre)
        => (iconCentre.X - NodeW / 2, iconCentre.Y - IconSize / 2,
            iconCentre.X + NodeW / 2, iconCentre.Y - IconSize / 2 + NodeH);

    /// <summary>A cloud logo's full footprint, given its LOGO CENTRE. Four corners.</summary>
    public (double left, double top, double right, double bottom) CloudFootprint(RingPoint logoCentre)
        => (logoCentre.X - NodeW / 2, logoCentre.Y - 22 - 58, logoCentre.X + NodeW / 2, logoCentre.Y + 22);

    /// <summary>The point just below a cloud logo, given its resting centre.</summary>
    public RingPoint CloudAnchor(RingCloudSlot c) => new(c.Point.X, c.Point.Y + 22 + 5);

    /// <summary>Which side of the This PC line a cloud sits on: +1 right, -1 left, 0 on it.</summary>
    public int CloudSide(RingCloudSlot c) => Math.Abs(c.Point.X - Cx) < 1 ? 0 : (c.Point.X < Cx ? -1 : 1);
}
