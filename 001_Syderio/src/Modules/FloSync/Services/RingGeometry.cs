/*
 * Keeps line, elliptical-arc and cubic ring paths in one record, whose factories fill unused
 * fields with defaults and store the end direction; keyed records attach paths to faint, paused or
 * lit drawing.
 */
using System;

namespace Syderio.Modules.FloSync.Services
{
    public sealed record RingPath(RingPathKind Kind, RingPoint Start, RingPoint End, RingPoint C1, RingPoint C2,
        double Rx, double Ry, bool Clockwise, bool LargeArc, RingPoint EndDir)
    {
        public static RingPath Line(RingPoint a, RingPoint b)
        {
            // The 1e-9 floor avoids dividing by zero; a zero-length line gets direction (0,0).
            var len = Math.Max(a.DistanceTo(b), 1e-9);
            return new RingPath(RingPathKind.Line, a, b, a, b, 0, 0, true, false, new RingPoint((b.X - a.X) / len, (b.Y - a.Y) / len));
        }
        public static RingPath FromArc(RingArc arc, double rx, double ry)
            => new RingPath(RingPathKind.Arc, arc.Start, arc.End, arc.Start, arc.End, rx, ry, arc.Clockwise, arc.SweepDeg > 180, RingGeometry.TangentOnEllipse(arc.EndDeg, rx, ry, arc.Clockwise));
        public static RingPath FromCurve(CloudCurve c)
            => new RingPath(RingPathKind.Cubic, c.P0, c.P3, c.P1, c.P2, 0, 0, true, false, c.DirectionAt(1));

        /// <summary>
        /// EndDir is left out of the signature, so it depends only on kind, points, radii and
        /// flags.
        /// </summary>
        public string Signature => $"{Kind}|{RingGeometry.Sig(Start.X, Start.Y, End.X, End.Y, C1.X, C1.Y, C2.X, C2.Y, Rx, Ry)}{(Clockwise ? "|cw" : "|ccw")}{(LargeArc ? "|L" : "")}";
    }

    public sealed record RingFaint(string Key, RingPath Path);
    public sealed record RingPausedLine(string Key, RingLitKind Kind, RingPath Path, RingPoint Bolt, bool Lit);
    public sealed record RingLitPath(string Key, RingLitKind Kind, RingPath Path, double Rate, bool Arrow = true, string? Label = null, RingLineStyle Style = RingLineStyle.Normal);
}
