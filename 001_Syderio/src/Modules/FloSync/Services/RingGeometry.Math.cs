using System;
using System.Collections.Generic;
using System.Globalization;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Visible part of an arc between two neighbouring nodes on the ring ellipse.
/// </summary>
public sealed record RingArc(double StartDeg, double EndDeg, bool Clockwise, double SweepDeg,
    RingPoint Start, RingPoint End);

public sealed record CloudCurve(RingPoint P0, RingPoint P1, RingPoint P2, RingPoint P3)
{
    /// <summary>Point on the cubic Bézier at parameter t∈[0,1].</summary>
    public RingPoint At(double t)
    {
        double mt = 1 - t;
        double a = mt * mt * mt, b = 3 * mt * mt * t, c = 3 * mt * t * t, d = t * t * t;
        return new RingPoint(a * P0.X + b * P1.X + c * P2.X + d * P3.X,
                             a * P0.Y + b * P1.Y + c * P2.Y + d * P3.Y);
    }

    /// <summary>Tangent direction at t, unit vector.</summary>
    public RingPoint DirectionAt(double t)
    {
        double mt = 1 - t;
        double dx = 3 * mt * mt * (P1.X - P0.X) + 6 * mt * t * (P2.X - P1.X) + 3 * t * t * (P3.X - P2.X);
        double dy = 3 * mt * mt * (P1.Y - P0.Y) + 6 * mt * t * (P2.Y - P1.Y) + 3 * t * t * (P3.Y - P2.Y);
        double len = Math.Sqrt(dx * dx + dy * dy);
        // A degenerate tangent (all control points coinciding at t) falls back to pointing
        // straight up in screen coordinates.
        return len < 1e-9 ? new RingPoint(0, -1) : new RingPoint(dx / len, dy / len);
    }

    /// <summary>
    /// Parameter t at which the curve first crosses height y, searched in
    /// 400 steps and interpolated linearly within the crossing step; null
    /// if the curve never reaches y.
    /// </summary>
    public double? TAtY(double y)
    {
        const int steps = 400;
        double prevT = 0;
        double prevY = P0.Y;
        for (int i = 1; i <= steps; i++)
        {
            double t = i / (double)steps;
            double cy = At(t).Y;
            // A sign change or an exact hit between two samples marks the crossing; when P0
            // already lies on y, the first step returns t = 0.
            if ((prevY - y) * (cy - y) <= 0)
            {
                // A flat step (both samples at the same height) would divide by zero, so the start
                // of the step is taken instead.
                double f = Math.Abs(cy - prevY) < 1e-12 ? 0 : (y - prevY) / (cy - prevY);
                return prevT + (t - prevT) * f;
            }
            prevT = t;
            prevY = cy;
        }
        return null;
    }
}

public static class RingGeometry
{
    /// <summary>
    /// Width of the empty slot above the top of the ring, in units of the
    /// regular slot spacing (see SlotAngles).
    /// </summary>
    public const double TopGapFactor = 1.35;

    /// Radius of a node's visible icon circle. Segment endpoints are offset
    /// inward by this radius, so lines start exactly at the icon's edge.
    public const double IconInset = 27;

    /// Sideways offset of the S-curve's second control point from the trunk.
    public const double CurveNeckHalf = 13;

    /// Share of the height between server top and cloud that the trunk covers
    /// before it splits.
    public const double TrunkShare = 1.0 / 3.0;

    /// Vertical extent of a node's label card, measured downwards from the
    /// node centre.
    public const double LabelTop = 21;
    public const double LabelBottom = 62;

    /// <summary>
    /// Estimated rendered width (px) of a label at the given font size.
    /// Glyph widths are a per-character table in units of the font size:
    /// uppercase 0.66, digits 0.56, narrow glyphs (i l j t f) 0.32,
    /// space 0.28, period 0.25, hyphen 0.33, m/w 0.78, rest 0.52; semi-bold
    /// adds 0.4 px/char on top. Slightly generous — over-estimating only
    /// widens the free zone around a wire.
    /// </summary>
    public static double TextWidth(string text, double fontSize, bool semiBold)
    {
        double w = 0;
        // A null text counts as empty, giving width 0.
        foreach (char c in text ?? "")
            w += char.IsUpper(c) ? 0.66
               : c is 'i' or 'l' or 'j' or 't' or 'f' ? 0.32
               : c == '.' ? 0.25
               : c == ' ' ? 0.28
               : char.IsDigit(c) ? 0.56
               : c is 'm' or 'w' ? 0.78
               : c == '-' ? 0.33
               : 0.52;
        // The semi-bold surcharge is per character, independent of font size; for example "Ab" at
        // 12 px semi-bold gives (0.66 + 0.52) · 12 + 0.8 = 14.96.
        return w * fontSize + (semiBold ? 0.4 * (text?.Length ?? 0) : 0);
    }

    /// <summary>Half-width of a node's label card: the wider of name (12 px,
    /// semi-bold) and sub-label (10.5 px) plus 6 px margin, at least 20 px and
    /// at most half the node width less one.</summary>
    public static double LabelHalfWidth(string name, string sub, double nodeW) =>
        Math.Clamp(Math.Max(TextWidth(name, 12, true), TextWidth(sub, 10.5, false)) / 2 + 6,
                   20, Math.Max(20, nodeW / 2 - 1));

    /// <summary>
    /// Is the point (dx, dy) from a node's centre inside the node's outline,
    /// i.e. inside the icon circle or inside the label card below it? Wire
    /// endpoints must lie outside this outline so a line never runs through
    /// the icon or its label.
    /// </summary>
    public static bool InsideOutline(double dx, double dy, double labelHalf, double iconRadius = IconInset) =>
        dx * dx + dy * dy < iconRadius * iconRadius ||
        (labelHalf > 0 && Math.Abs(dx) <= labelHalf && dy >= LabelTop && dy <= LabelBottom);

    /// <summary>
    /// Distance from the centre to the free outline of the node on the
    /// ray towards <paramref name="toward"/>: the icon radius, widened
    /// to the label card's crossing (in 0.5 px steps). If both points
    /// coincide, the icon radius is returned.
    /// </summary>
    public static double ExitDistance(RingPoint centre, RingPoint toward, double labelHalf,
        double iconRadius = IconInset)
    {
        if (labelHalf <= 0) return iconRadius;
        double n = centre.DistanceTo(toward);
        if (n < 1e-6) return iconRadius;
        double ux = (toward.X - centre.X) / n, uy = (toward.Y - centre.Y) / n;
        double last = 0;
        // The scan never runs past the other point, and never past the bottom of the card plus the
        // icon radius and 60 px of slack.
        double limit = Math.Min(n, LabelBottom + iconRadius + 60);
        // Keeps the farthest half-pixel step still inside the label card, not the first step out
        // of it, so a ray that grazes the card still exits beyond it.
        for (double t = 0; t <= limit; t += 0.5)
            if (Math.Abs(ux * t) <= labelHalf && uy * t >= LabelTop && uy * t <= LabelBottom)
                last = t;
        // If the ray never meets the card, last stays 0 and only the icon radius counts.
        return Math.Max(last > 0 ? last + 0.5 : 0, iconRadius);
    }

    /// <summary>
    /// Angle offset an arc leaving <paramref name="angleDeg"/> needs so its
    /// point on the ellipse clears the icon and the label card.
    /// </summary>
    public static double ArcExitDegrees(double angleDeg, bool increasing, double cx, double cy, double rx, double ry,
        double labelHalf, double iconRadius = IconInset)
    {
        double baseInset = InsetDegrees(angleDeg, rx, ry, iconRadius);
        if (labelHalf <= 0) return baseInset;
        RingPoint centre = OnEllipse(cx, cy, rx, ry, angleDeg);
        double extra = 0;
        // Scans up to 40° in quarter-degree steps and keeps the last step still inside the
        // outline, so a label card that the ellipse leaves and re-enters still pushes the exit
        // past its far side.
        for (double d = 0.25; d <= 40; d += 0.25)
        {
            RingPoint p = OnEllipse(cx, cy, rx, ry, angleDeg + (increasing ? d : -d));
            if (InsideOutline(p.X - centre.X, p.Y - centre.Y, labelHalf, iconRadius))
                extra = d;
        }
        // The quarter degree moves the result one step past the last point found inside the
        // outline.
        return Math.Max(baseInset, extra + 0.25);
    }

    /// <summary>Normalises an angle to [0°, 360°).</summary>
    public static double Mod360(double deg) => ((deg % 360) + 360) % 360;

    /// <summary>
    /// Angles of the n slots for the ring's nodes:
    /// slot spacing a = 360 / (n - 1 + topGap), start angle = -90° + topGap·a/2,
    /// so the gap above the top is topGap slots wide.
    /// </summary>
    public static double[] SlotAngles(int n, double topGapFactor = TopGapFactor)
    {
        // Zero or negative counts give no slots; n = 1 gives a single slot opposite the top gap.
        if (n <= 0) return Array.Empty<double>();
        // Example: n = 4 with the default 1.35 gives a = 360 / 4.35 ≈ 82.76°; the start is -90 +
        // 55.86 ≈ -34.14°, so the top gap spans 1.35 slots (≈ 111.7°) centred on -90°.
        double a = 360.0 / (n - 1 + topGapFactor);
        double start = -90 + topGapFactor * a / 2;
        var angles = new double[n];
        for (int i = 0; i < n; i++) angles[i] = start + i * a;
        return angles;
    }

    /// <summary>Position on the ellipse at angle θ (°).</summary>
    public static RingPoint OnEllipse(double cx, double cy, double rx, double ry, double angleDeg)
    {
        double t = angleDeg * Math.PI / 180;
        return new RingPoint(cx + rx * Math.Cos(t), cy + ry * Math.Sin(t));
    }

    /// <summary>
    /// Direction of travel (unit vector) along the ellipse at angle θ (°).
    /// </summary>
    public static RingPoint TangentOnEllipse(double angleDeg, double rx, double ry, bool clockwise)
    {
        double t = angleDeg * Math.PI / 180;
        double tx = -rx * Math.Sin(t), ty = ry * Math.Cos(t);
        double len = Math.Sqrt(tx * tx + ty * ty);
        if (len < 1e-9) return new RingPoint(1, 0);
        return clockwise ? new RingPoint(tx / len, ty / len) : new RingPoint(-tx / len, -ty / len);
    }

    /// <summary>
    /// Angle (°) that covers px along the ellipse at angle θ, so arcs can
    /// start right at the icon's edge.
    /// </summary>
    public static double InsetDegrees(double angleDeg, double rx, double ry, double px)
    {
        double t = angleDeg * Math.PI / 180;
        // This is the length of the ellipse's derivative per radian; dividing px by it turns an
        // arc length into an angle, valid for small px.
        double inner = Math.Sqrt(rx * rx * Math.Sin(t) * Math.Sin(t) + ry * ry * Math.Cos(t) * Math.Cos(t));
        return inner < 1e-9 ? 0 : (px / inner) * 180 / Math.PI;
    }

    /// <summary>
    /// Are i and j neighbours on the circle (cyclically adjacent)? With 2 nodes
    /// both count as neighbours of each other.
    /// </summary>
    public static bool AreNeighbours(int n, int i, int j)
    {
        // Out-of-range or equal indices, and rings of fewer than two nodes, never count as
        // neighbours.
        if (n < 2 || i == j || i < 0 || j < 0 || i >= n || j >= n) return false;
        int d = Math.Abs(i - j);
        // The wrap case d == n - 1 links the last slot to the first across the top gap.
        return d == 1 || d == n - 1;
    }

    /// <summary>
    /// Arc from node i to its neighbour j on the ellipse: towards the next
    /// node clockwise, towards the previous node counter-clockwise. With
    /// 2 nodes (prev == next) the shorter direction is used. Endpoints
    /// are inset outside both nodes' outlines; null if less than 1° remains.
    /// </summary>
    public static RingArc? NeighbourArc(IReadOnlyList<double> slotAngles, int from, int to,
        double cx, double cy, double rx, double ry, double insetPx = IconInset,
        double fromLabelHalf = 0, double toLabelHalf = 0)
    {
        int n = slotAngles.Count;
        if (!AreNeighbours(n, from, to)) return null;
        double a0 = slotAngles[from], a1 = slotAngles[to];
        bool isNext = to == (from + 1) % n, isPrev = to == (from - 1 + n) % n;
        double cw = Mod360(a1 - a0), ccw = 360 - cw;
        // With exactly two nodes, next and previous are the same node, so both flags are true and
        // the shorter way round wins; a tie (180°) goes clockwise.
        bool clockwise = isNext && isPrev ? cw <= ccw : isNext;
        double sweep = clockwise ? cw : ccw;
        double sign = clockwise ? +1 : -1;
        // The end at the target is inset against its own direction of approach, hence the opposite
        // flag for the second call.
        double insetFrom = ArcExitDegrees(a0, sign > 0, cx, cy, rx, ry, fromLabelHalf, insetPx);
        double insetTo = ArcExitDegrees(a1, sign < 0, cx, cy, rx, ry, toLabelHalf, insetPx);
        // Both insets are taken from the full sweep; if together they eat all but one degree, the
        // nodes are too close for a visible arc and null is returned.
        double visible = sweep - insetFrom - insetTo;
        if (visible < 1) return null;
        double fromAngle = a0 + sign * insetFrom;
        // The end angle is derived from the start and the visible sweep rather than from a1, so it
        // stays correct when the sweep wraps past 360°.
        double toAngle = fromAngle + sign * visible;
        return new RingArc(fromAngle, toAngle, clockwise, visible,
            OnEllipse(cx, cy, rx, ry, fromAngle),
            OnEllipse(cx, cy, rx, ry, toAngle));
    }

    /// <summary>
    /// Straight segment between two node centres, shortened at each end by
    /// that node's ExitDistance; null if less than 4 px would remain.
    /// </summary>
    public static (RingPoint from, RingPoint to)? Chord(RingPoint a, RingPoint b,
        double insetPx = IconInset, double aLabelHalf = 0, double bLabelHalf = 0)
    {
        double dist = a.DistanceTo(b);
        double exitA = ExitDistance(a, b, aLabelHalf, insetPx);
        double exitB = ExitDistance(b, a, bLabelHalf, insetPx);
        // The 4 px extra keeps very short stubs from being drawn when the two outlines almost
        // touch.
        if (dist <= exitA + exitB + 4) return null;
        double ux = (b.X - a.X) / dist, uy = (b.Y - a.Y) / dist;
        return (new RingPoint(a.X + ux * exitA, a.Y + uy * exitA),
                new RingPoint(b.X - ux * exitB, b.Y - uy * exitB));
    }

    /// <summary>Split point on the trunk: TrunkShare of the way from the
    /// server top towards the cloud (at least 20 px span).</summary>
    public static RingPoint ViaServerSplit(double serverX, double serverTopY, double cloudY)
    {
        // The 20 px floor keeps the split above the server top even when the cloud sits level with
        // or below it.
        double span = Math.Max(serverTopY - cloudY, 20);
        return new RingPoint(serverX, serverTopY - TrunkShare * span);
    }

    /// <summary>
    /// Vertical trunk from the server top to the split point.
    /// </summary>
    public static (RingPoint from, RingPoint to) ViaServerTrunk(double serverX, double serverTopY, double cloudY)
        => (new RingPoint(serverX, serverTopY), ViaServerSplit(serverX, serverTopY, cloudY));

    /// <summary>
    /// Curve from the trunk's split point to the cloud anchor.
    /// </summary>
    public static CloudCurve ViaServerCurve(double serverX, double serverTopY, RingPoint cloudAnchor)
        => ViaServerBranch(ViaServerSplit(serverX, serverTopY, cloudAnchor.Y), serverTopY, cloudAnchor);

    /// <summary>
    /// S-curve from <paramref name="split"/> on the trunk to the cloud
    /// anchor: it first rises straight up, then bends CurveNeckHalf to the
    /// side of the anchor and ends exactly on it.
    /// </summary>
    public static CloudCurve ViaServerBranch(RingPoint split, double serverTopY, RingPoint cloudAnchor)
    {
        // With the anchor straight above the split, dir is 0 and the curve becomes a straight
        // vertical rise.
        double dir = Math.Sign(cloudAnchor.X - split.X);
        double span = Math.Max(serverTopY - cloudAnchor.Y, 20);
        // The clearance is at least 10 px, so p1 still rises above the split when the anchor sits
        // level with or below it.
        double clearance = Math.Max(split.Y - cloudAnchor.Y, 10);
        var p1 = new RingPoint(split.X, split.Y - 0.45 * clearance);
        var p2 = new RingPoint(split.X + dir * CurveNeckHalf,
            Math.Min(cloudAnchor.Y + 0.22 * span, p1.Y));
        return new CloudCurve(split, p1, p2, cloudAnchor);
    }

    /// <summary>
    /// Curve from a PC icon to its cloud anchor.
    /// side = -1/0/+1 shifts the start and bows the curve to one side
    /// so several lines don't stack on top of each other.
    /// </summary>
    public static CloudCurve ToPcCurve(RingPoint pcCentre, RingPoint cloudAnchor, int side,
        double insetPx = IconInset)
    {
        double dx = cloudAnchor.X - pcCentre.X, dy = cloudAnchor.Y - pcCentre.Y;
        // The 1 px floor avoids division by zero when the PC centre coincides with the anchor.
        double dist = Math.Max(Math.Sqrt(dx * dx + dy * dy), 1);
        double ux = dx / dist, uy = dy / dist;
        double nx = -uy, ny = ux;
        // The start sits on the icon edge and is nudged 5 px sideways per side step; the normal is
        // the direction vector turned a quarter turn.
        var from = new RingPoint(
            pcCentre.X + ux * insetPx + nx * side * 5,
            pcCentre.Y + uy * insetPx + ny * side * 5);
        double dx2 = cloudAnchor.X - from.X, dy2 = cloudAnchor.Y - from.Y;
        double d2 = Math.Max(Math.Sqrt(dx2 * dx2 + dy2 * dy2), 1);
        double u2x = dx2 / d2, u2y = dy2 / d2, n2x = -u2y, n2y = u2x;
        // The bow grows with distance: 14 % of the remaining length per side step, applied to both
        // inner control points.
        double off = side * 0.14 * d2;
        var c1 = new RingPoint(from.X + u2x * d2 / 3 + n2x * off, from.Y + u2y * d2 / 3 + n2y * off);
        var c2 = new RingPoint(from.X + u2x * 2 * d2 / 3 + n2x * off, from.Y + u2y * 2 * d2 / 3 + n2y * off);
        return new CloudCurve(from, c1, c2, cloudAnchor);
    }

    /// <summary>
    /// Transfer-rate bucket (0 = slow, 1 = medium, 2 = high);
    /// thresholds in bytes/s.
    /// </summary>
    public static int RateBucket(double bytesPerSec) =>
        bytesPerSec < 64 * 1024 ? 0 : bytesPerSec < 1024 * 1024 ? 1 : 2;

    /// <summary>
    /// Change signature: the values rounded to one decimal and joined by commas.
    /// </summary>
    public static string Sig(params double[] v) =>
        string.Join(",", System.Linq.Enumerable.Select(v, x => Math.Round(x, 1).ToString("0.#", CultureInfo.InvariantCulture)));
}
