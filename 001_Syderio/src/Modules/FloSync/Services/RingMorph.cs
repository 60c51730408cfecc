/*
 * Eases and interpolates between two ring layouts over a fixed 400 ms span. Ease turns progress in
 * [0,1] into a cubic ease-in-out fraction. Lerp builds an in-between RingLayout for a fraction u,
 * matching slots by id and clouds by key. SameStructure reports whether two layouts hold the same
 * ids in the same roles and order.
 */
#nullable enable
using System;
using System.Linq;

namespace Syderio.Modules.FloSync.Services;

/// <summary>
/// Easing and interpolation for the ring/grid switch.
/// </summary>
public static class RingMorph
{
    /// <summary>Total animation span.</summary>
    public static readonly TimeSpan Duration = TimeSpan.FromMilliseconds(400);

    /// <summary>Cubic ease-in-out over u in [0,1]; values outside are clamped to the endpoints.</summary>
    public static double Ease(double u)
        => u <= 0 ? 0 : u >= 1 ? 1 : (u < 0.5 ? 4 * u * u * u : 1 - Math.Pow(-2 * u + 2, 3) / 2);

    /// <summary>Interpolates two structurally identical layouts (same node sets); topology changes snap.</summary>
    public static RingLayout Lerp(RingLayout a, RingLayout b, double u)
    {
        // At or past either end the given layout object itself is returned, so u never
        // extrapolates.
        if (u <= 0) return a;
        if (u >= 1) return b;
        // Linear blend, e.g. x = 10, y = 30, u = 0.25 gives 15.
        double L(double x, double y) => x + (y - x) * u;
        double cx = L(a.Cx, b.Cx), cy = L(a.Cy, b.Cy), rx = L(a.Rx, b.Rx), ry = L(a.Ry, b.Ry);
        RingSlot Mix(RingSlot sb)
        {
            var sa = a.Find(sb.Id);
            // A slot missing from a has no start point: an ellipse slot keeps b's angle on the
            // current blended ellipse, a server follows the blended center, and others snap.
            if (sa is null)
                return sb.OnEllipse ? sb with { Point = RingGeometry.OnEllipse(cx, cy, rx, ry, sb.AngleDeg) }
                     : sb.Kind == RingSlotKind.Server ? sb with { Point = new RingPoint(cx, cy) }
                     : sb;
            // Blending the angle and re-placing the slot moves it along the ring instead of across
            // it, e.g. 30° to 90° at u = 0.5 gives 60°.
            if (sa.OnEllipse && sb.OnEllipse)
            {
                double ang = L(sa.AngleDeg, sb.AngleDeg);
                return sb with { AngleDeg = ang, Point = RingGeometry.OnEllipse(cx, cy, rx, ry, ang) };
            }
            return sb with { Point = RingPoint.Lerp(sa.Point, sb.Point, u) };
        }
        RingCloudSlot MixCloud(RingCloudSlot cb)
        {
            // An unmatched cloud snaps to its final point.
            var ca = a.Clouds.FirstOrDefault(x => x.Key == cb.Key);
            return ca is null ? cb : cb with { Point = RingPoint.Lerp(ca.Point, cb.Point, u) };
        }
        // Width comes straight from b. The lists follow b's order and members, so slots only in a
        // are dropped.
        return new RingLayout(
            Width: b.Width,
            Height: L(a.Height, b.Height),
            Cx: cx, Cy: cy, Rx: rx, Ry: ry,
            NodeW: L(a.NodeW, b.NodeW),
            Server: b.Server is null ? null : Mix(b.Server),
            Online: b.Online.Select(Mix).ToList(),
            Offline: b.Offline.Select(Mix).ToList(),
            Clouds: b.Clouds.Select(MixCloud).ToList());
    }

    /// <summary>Same ids in the same roles → safe to animate instead of snapping.</summary>
    public static bool SameStructure(RingLayout a, RingLayout b)
        => a.Server?.Id == b.Server?.Id
        && a.Online.Select(s => s.Id).SequenceEqual(b.Online.Select(s => s.Id), StringComparer.OrdinalIgnoreCase)
        && a.Offline.Select(s => s.Id).SequenceEqual(b.Offline.Select(s => s.Id), StringComparer.OrdinalIgnoreCase)
        && a.Clouds.Select(s => s.Key).SequenceEqual(b.Clouds.Select(s => s.Key));
}
