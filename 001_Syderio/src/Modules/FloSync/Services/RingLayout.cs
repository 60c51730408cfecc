
namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// The colour part of a lit connection: one rule for every renderer, so what a peer
/// looks like on the members screen cannot drift between them.
/// </summary>
public static class RingLineStyles
{
    /// <summary>
    /// The colour of a paused line: #F87171, the tailwind red-400.
    /// </summary>
    public const string PausedRed = "#F87171";

    /// <summary>The line style for one lit connection, by its meaning rather than its rate.</summary>
    public static RingLineStyle For(RingLit lit)
        => lit.Paused ? RingLineStyle.Paused : RingLineStyle.Normal;
}

/// <summary>An axis-aligned rectangle, in the same field as the layout itself.</summary>
public readonly record struct RingRect(double L, double T, double R, double B)
{
    public double Width => R - L;
    public double Height => B - T;

    public RingRect Inflate(double d) => new(L - d, T - d, R + d, B + d);

    /// <summary>
    /// Strict comparisons, so boxes that only share an edge do not count as intersecting.
    /// </summary>
    public bool Intersects(RingRect o) => L < o.R && o.L < R && T < o.B && o.T < B;

    /// <summary>The area two rectangles share, zero when they only touch.</summary>
    public double OverlapArea(RingRect o)
    {
        var w = Math.Min(R, o.R) - Math.Max(L, o.L);
        var h = Math.Min(B, o.B) - Math.Max(T, o.T);
        // Written as !(w > 0) so that a NaN width or height also gives zero.
        return !(w > 0) || !(h > 0) ? 0 : w * h;
    }
}

/// <summary>One link label, set along its spoke where it does not run into anything.</summary>
public sealed record RingLabel(string Key, string[] Lines, RingRect Box, bool Clear)
{
    /// <summary>The wording everything else keeps comparing against.</summary>
    public string Text => string.Join("\n", Lines);
}

/// <summary>A spoke as a curve, with the point along it.</summary>
public static class RingPathMath
{
    /// <summary>The point at <paramref name="t"/> (0 at the start, 1 at the end).</summary>
    public static RingPoint PointAt(this RingPath p, double t)
    {
        t = Math.Clamp(t, 0d, 1d);
        switch (p.Kind)
        {
            case RingPathKind.Line:
                return RingPoint.Lerp(p.Start, p.End, t);
            case RingPathKind.Cubic:
                return new CloudCurve(p.Start, p.C1, p.C2, p.End).At(t);
            default:
                return ArcPoint(p, t);
        }
    }

    private static RingPoint ArcPoint(RingPath p, double t)
    {
        // The SVG endpoint form turned back into a centre: see e.g. the SVG 1.1 F.6.
        double x1 = p.Start.X, y1 = p.Start.Y, x2 = p.End.X, y2 = p.End.Y;
        double rx = Math.Abs(p.Rx), ry = Math.Abs(p.Ry);
        // A zero radius makes the arc a straight line, as SVG does.
        if (rx < 1e-9 || ry < 1e-9) return RingPoint.Lerp(p.Start, p.End, t);

        double dx = (x1 - x2) / 2, dy = (y1 - y2) / 2;
        var lam = dx * dx / (rx * rx) + dy * dy / (ry * ry);
        // Radii too small to span the endpoints are scaled up until they just do; then num is zero
        // and the centre sits midway.
        if (lam > 1) { rx *= Math.Sqrt(lam); ry *= Math.Sqrt(lam); }

        var num = rx * rx * ry * ry - rx * rx * dy * dy - ry * ry * dx * dx;
        var den = rx * rx * dy * dy + ry * ry * dx * dx;
        // Rounding can push num slightly below zero, so it is clamped before the square root; den
        // is kept off zero for coincident endpoints.
        var coef = (p.LargeArc != p.Clockwise ? 1 : -1) * Math.Sqrt(Math.Max(0d, num / Math.Max(den, 1e-12)));
        double cxp = coef * rx * dy / ry, cyp = coef * -(ry * dx / rx);
        double cx = cxp + (x1 + x2) / 2, cy = cyp + (y1 + y2) / 2;

        var t0 = Math.Atan2((dy - cyp) / ry, (dx - cxp) / rx);
        var sweep = Math.Atan2((-dy - cyp) / ry, (-dx - cxp) / rx) - t0;
        // The sweep is forced to the flagged direction. Example: an angle difference of +90° with
        // Clockwise false becomes -270°.
        if (!p.Clockwise && sweep > 0) sweep -= 2 * Math.PI;
        else if (p.Clockwise && sweep < 0) sweep += 2 * Math.PI;

        var th = t0 + sweep * t;
        return new RingPoint(cx + rx * Math.Cos(th), cy + ry * Math.Sin(th));
    }
}

/// <summary>
/// Where the link labels go. One label per lit connection, set alongside its spoke and
/// away from every obstacle and every label already placed.
/// </summary>
public static class RingLabelPlacer
{
    // The box drawn here is the size the label really takes, so the overlap test holds on
    // screen rather than only against an estimate.
    public const double CharWidth = 6.3;
    public const double LineHeight = 14;
    public const double PadX = 7;
    public const double PadY = 3;
    public const double Gap = 3;

    /// <summary>The box a label this size occupies.</summary>
    public static (double W, double H) SizeOf(string[] lines)
        => (lines.Max(l => l.Length) * CharWidth + PadX * 2, lines.Length * LineHeight + PadY * 2);

    // How far a candidate spot may have to move sideways to find room: a few label heights,
    // so a label still reads as belonging to the connection it names.
    private static readonly double[] Offsets = Enumerable.Range(0, 1).Select(_ => 0d)
        .Concat(Enumerable.Range(1, 16).SelectMany(i => new[] { i * LineHeight, -i * LineHeight })).ToArray();

    // How far a candidate may have to slide along its own spoke to find room, where a
    // sideways offset alone cannot clear what sits next to the line.
    private static readonly double[] Shifts = Enumerable.Range(0, 1).Select(_ => 0d)
        .Concat(Enumerable.Range(1, 8).SelectMany(i => new[] { i * 16d, -i * 16d })).ToArray();
    /// <summary>
    /// Every offset is paired with every shift (33 × 17 = 561 moves), tried nearest first by
    /// squared distance from the spoke point.
    /// </summary>
    private static readonly (double D, double Shift)[] Moves = Offsets
        .SelectMany(o => Shifts.Select(sh => (D: o, Shift: sh)))
        .OrderBy(m => m.D * m.D + m.Shift * m.Shift)
        .ThenBy(m => m.D < 0 ? 1 : 0) // same cost: the positive side first
        .ToArray();

    // Where along its own spoke a label would sit, the middle of it first. Away from an end
    // keeps even a sideways slide on this spoke.
    private static readonly double[] Fractions = { 0.5, 0.42, 0.58, 0.34, 0.66, 0.26, 0.74, 0.18, 0.82, 0.10, 0.90 };

    /// <summary>Places one label per item. Items are (key, text, spoke).</summary>
    public static List<RingLabel> Place(
        IEnumerable<(string Key, string Text, RingPath Path)> items,
        IReadOnlyList<RingRect> obstacles,
        RingRect bounds)
    {
        var placed = new List<RingLabel>();
        // Every block carries the same gutter.
        var blocks = obstacles.Select(o => o.Inflate(Gap)).ToList();

        // Labels are placed in key order, so the same set of items always gives the same layout
        // however the caller ordered them.
        foreach (var item in items.OrderBy(i => i.Key, StringComparer.Ordinal))
        {
            RingLabel? best = null;
            var bestOverlap = double.MaxValue;

            // Every spot is tried at every wording: the compact form takes over only at a
            // spot the full one cannot reach.
            var variants = LinkLabelText.Variants(item.Text);
            // Moves is the outer loop, so a clear spot close to the spoke in any wording beats a
            // far spot in the full wording.
            foreach (var (d, shift) in Moves)
            {
                foreach (var lines in variants)
                {
                    var (w, h) = SizeOf(lines);
                    foreach (var fr in Fractions)
                    {
                        var point = RingPathMath.PointAt(item.Path, fr);
                        var n = NormalAt(item.Path, fr);
                        // Out to the side by the offset, along the line by the shift.
                        var cx = point.X + n.X * d - n.Y * shift;
                        var cy = point.Y + n.Y * d + n.X * shift;
                        var box = new RingRect(cx - w / 2, cy - h / 2, cx + w / 2, cy + h / 2);
                        var overlap = OverlapOf(box, blocks, placed, bounds);
                        // The first spot with no overlap wins, and goto leaves all three nested
                        // loops at once.
                        if (overlap <= 0) { best = new RingLabel(item.Key, lines, box, Clear: true); goto next; }
                        if (overlap < bestOverlap)
                        {
                            bestOverlap = overlap;
                            // An overlapping best is kept only for comparison; it is never added
                            // to the result.
                            best = new RingLabel(item.Key, lines, box, Clear: false);
                        }
                    }
                }
            }
            next:
            if (best is not null && best.Clear) placed.Add(best);
            // A label that only ever found something to cover is left out rather than set on
            // top of a shape that says something else: an honest absence beats a false label.
        }
        return placed;
    }

    /// <summary>How much of the box this spot covers, with a penalty past the bounds.</summary>
    private static double OverlapOf(RingRect box, List<RingRect> blocks, List<RingLabel> placed, RingRect bounds)
    {
        double cost = 0;
        // The +1 makes even a sliver past the bounds cost something, so such a spot is never taken
        // as clear.
        if (box.L < bounds.L) cost += (bounds.L - box.L) * box.Height + 1;
        if (box.R > bounds.R) cost += (box.R - bounds.R) * box.Height + 1;
        if (box.T < bounds.T) cost += (bounds.T - box.T) * box.Width + 1;
        if (box.B > bounds.B) cost += (box.B - bounds.B) * box.Width + 1;
        foreach (var b in blocks) cost += box.OverlapArea(b);
        // Placed labels are tested with one extra unit around the box, so two labels that merely
        // touch still count as overlapping.
        foreach (var p in placed) cost += box.Inflate(1).OverlapArea(p.Box);
        return cost;
    }

    private static RingPoint NormalAt(RingPath p, double t)
    {
        // The tangent is taken over a small window on each side, clamped to the ends, so it also
        // works at fractions near 0 or 1.
        var a = RingPathMath.PointAt(p, Math.Max(0, t - 0.02));
        var b = RingPathMath.PointAt(p, Math.Min(1, t + 0.02));
        var dx = b.X - a.X; var dy = b.Y - a.Y;
        var len = Math.Sqrt(dx * dx + dy * dy);
        // A degenerate spoke falls back to straight up as its normal.
        return len < 1e-9 ? new RingPoint(0, -1) : new RingPoint(-dy / len, dx / len);
    }
}
