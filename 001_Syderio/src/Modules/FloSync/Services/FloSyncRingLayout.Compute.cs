#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Pure layout for the FloSync mind map. Device slots sit on an axis-aligned
/// ellipse (center Cx,Cy; semi-axes Rx,Ry); clouds sit on a single row above the
/// ring and offline nodes in a column on the right. Every Y is already offset by the
/// surface padding, so geometry can be computed independently of any window. No WPF.
/// </summary>
public static class FloSyncRingLayout
{
    public const double Margin       = 8d;
    public const double IconSize     = 44d;
    public const double NodeH        = 82d;
    public const double CloudIconW   = 56d;
    public const double CloudIconH   = 44d;
    public const double CloudLabelH  = 58d;
    /// <summary>Space reserved for each cloud (icon + label block) when laid out in ONE horizontal line.</summary>
    public const double CloudSpacing = 116d;

    /// <summary>Fixed vertical stub between the top of the ring and the cloud row line.</summary>
    public const double NeckLength = 53d;

    /// <summary>Extra gap between the cloud row line and the cloud icons.</summary>
    public const double CloudAnchorGap = 5.0;

    const double ColumnPad = 8, ColumnGap = 10, RowGap = 12;
    /// <summary>Surface padding; content starts twice this far from the edge.</summary>
    const double Pad = 4;
    /// <summary>Cap on the vertical semi-axis while the ring grows to avoid overlaps.</summary>
    const double MaxRy = 560;

    /// <summary>Computes the ring for a panel of the given width, narrowing the nodes until it fits.</summary>
    public static RingLayout Compute(double width,
                                     IReadOnlyList<string> online,
                                     IReadOnlyList<string> offline,
                                     string? serverId,
                                     IReadOnlyList<string> clouds)
    {
        // Panels narrower than 300 are laid out as if 300 wide, so the ring math never works with
        // a tiny or negative area.
        width = Math.Max(width, 300);
        // Narrower nodes on narrow panels, with a small floor.
        double nodeW = width < 560 ? 94 : 104;
        // Each try overwrites the fallback, so if no width fits, the narrowest try (64) is
        // returned rather than null.
        RingLayout? fallback = null;
        // Node width steps down by 5 from 94 or 104 to 64; the first width whose ring fits under
        // MaxRy wins.
        for (double w = nodeW; w >= 64; w -= 5)
        {
            var (layout, fits) = Try(width, w, online, offline, serverId, clouds);
            fallback = layout;
            if (fits) return layout;
        }
        // The loop always runs at least once because nodeW starts at 94 or more, so fallback is
        // set here.
        return fallback!;
    }

    /// <summary>Convenience overload that synthesizes stable names from counts.</summary>
    public static RingLayout Compute(double width, int online, int offline, int clouds, bool hasServer)
        => Compute(width, Names("pc", online), Names("off", offline), hasServer ? "server" : null, Names("cloud", clouds));

    static List<string> Names(string prefix, int n)
        => Enumerable.Range(0, Math.Max(n, 0)).Select(i => prefix + i.ToString("00", System.Globalization.CultureInfo.InvariantCulture)).ToList();

    static (RingLayout Layout, bool Fits) Try(double width, double nodeW,
        IReadOnlyList<string> online, IReadOnlyList<string> offline,
        string? serverId, IReadOnlyList<string> clouds)
    {
        int n = online.Count, m = offline.Count, c = clouds.Count;
        bool hasServer = serverId is not null;

        // The offline column takes the node width plus padding on both sides; with no offline
        // nodes it takes no space.
        double gridW = m > 0 ? nodeW + 2 * ColumnPad : 0;
        double ringAreaW = width - gridW - (m > 0 ? ColumnGap : 0);
        double cx = ringAreaW / 2;
        // The 8 keeps ring nodes clear of the column; rx never drops below 30 even on cramped
        // panels.
        double rx = Math.Max(30, (ringAreaW - nodeW) / 2 - 8);   // keep the ellipse inside the left column

        double[] slots = RingGeometry.SlotAngles(n, 1.35);
        // Ry follows about half of rx, clamped to 70..170; with no online nodes it is 40.
        double ry = n == 0 ? 40 : Math.Clamp(rx * 0.53, 70, 170);
        // With a server and PCs, keep a minimum vertical radius.
        if (hasServer && n > 0) ry = Math.Max(ry, 81);
        bool fitsCap = true;

        // Grow until no slots overlap or the vertical cap is reached.
        List<RingPoint> ring = new();
        // A lone PC with no server sits at the center instead of on the ring, and has no angle.
        bool singleCenter = n == 1 && !hasServer;
        if (singleCenter)
            ring = new List<RingPoint> { new RingPoint(0, 0) };
        else if (n > 0)
            while (true)
            {
                ring = slots.Select(a => RingGeometry.OnEllipse(0, 0, rx, ry, a)).ToList();
                if (!Overlaps(ring, hasServer, nodeW)) break;
                // Hitting MaxRy reports the layout as not fitting, which makes Compute try a
                // narrower node.
                if (ry >= MaxRy) { fitsCap = false; break; }   // at the vertical cap
                // Ry grows 4 at a time, so from 170 it takes about 98 steps to reach the 560 cap.
                ry += 4;
            }

        // Compute bounds
        double top = double.PositiveInfinity, bottom = double.NegativeInfinity;
        void Span(double t, double b) { top = Math.Min(top, t); bottom = Math.Max(bottom, b); }
        // With two or more PCs the full ellipse height counts toward the bounds, even where no
        // node sits at its top or bottom.
        if (n >= 2) Span(-ry, ry);
        foreach (var p in ring) Span(p.Y - IconSize / 2, p.Y - IconSize / 2 + NodeH);   // PC nodes (bubble + label)
        if (hasServer)   Span(-IconSize / 2, -IconSize / 2 + NodeH);     // server dot + label beneath
        // The cloud line sits a fixed neck above the top of the ellipse, so clouds move up as ry
        // grows.
        double cloudLineY = -ry - NeckLength;                                              // ONE horizontal cloud line
        double cloudY    = cloudLineY - CloudAnchorGap - CloudIconH / 2;
        if (c > 0)
            Span(cloudY - CloudIconH / 2 - CloudLabelH, cloudLineY);
        // Offline nodes line up with the topmost online node, or with the server height when no PC
        // is online.
        double firstOffTop = online.Count > 0 ? ring.Min(p => p.Y) - IconSize / 2 : -IconSize / 2;
        if (m > 0)
            Span(firstOffTop, firstOffTop + m * NodeH + (m - 1) * RowGap);
        // With nothing to draw, the bounds stay infinite; they collapse to zero so the height is
        // just the padding.
        if (double.IsPositiveInfinity(top)) { top = 0; bottom = 0; }     // empty panel

        // Shifting every Y by padY puts the top of the content at 2*Pad; for example, top -200
        // gives padY 208.
        double padY = 2 * Pad - top;                              // shift so content starts at the padding
        double height = bottom + padY + 2 * Pad;

        RingSlot? server = hasServer ? new RingSlot(serverId!, new RingPoint(cx, padY), double.NaN, RingSlotKind.Server) : null;
        var onlineSlots = new List<RingSlot>();
        for (int idx = 0; idx < n; idx++)
            onlineSlots.Add(new RingSlot(online[idx], new RingPoint(cx + ring[idx].X, padY + ring[idx].Y),
                singleCenter ? double.NaN : slots[idx], RingSlotKind.Online));

        var offlineSlots = new List<RingSlot>();
        for (int idx = 0; idx < m; idx++)
            offlineSlots.Add(new RingSlot(offline[idx], new RingPoint(width - gridW / 2, padY + firstOffTop + idx * (NodeH + RowGap) + IconSize / 2), double.NaN, RingSlotKind.Offline));

        var cloudSlots = new List<RingCloudSlot>();
        for (int idx = 0; idx < c; idx++)
            cloudSlots.Add(new RingCloudSlot(clouds[idx], new RingPoint(cx + (idx - (c - 1) / 2.0) * CloudSpacing, padY + cloudY)));

        return (new RingLayout(width, height, cx, padY, rx, ry, nodeW, server, onlineSlots, offlineSlots, cloudSlots), fitsCap);
    }

    /// <summary>
    /// Nodes are compared as boxes with a 4-unit gap; the server counts as a node at the ring
    /// center.
    /// </summary>
    static bool Overlaps(List<RingPoint> ring, bool hasServer, double nodeW)
    {
        var all = new List<RingPoint>(ring);
        if (hasServer) all.Add(new RingPoint(0, 0));
        for (int i = 0; i < all.Count; i++)
            for (int j = i + 1; j < all.Count; j++)
                if (Math.Abs(all[i].X - all[j].X) < nodeW + 4 && Math.Abs(all[i].Y - all[j].Y) < NodeH + 4) return true;
        return false;
    }
}
