using System;
using System.Collections.Generic;
using System.Linq;

namespace Syderio.Modules.FloSync.Services;

// Phones are small icons placed beside the pc they are attached to. Two phones on one pc sit one above
// the other. Phones on the server or on no known pc go into rows below the ring. Pure math over the
// ring layout.
public sealed record RingPhoneSlot(string TargetId, RingPoint Point, string AnchorId);

/// <summary>
/// Slots holds every placed phone; ExtraHeight is how much taller the ring area must grow to fit
/// the rows below it.
/// </summary>
public sealed record RingPhonePlacement(IReadOnlyList<RingPhoneSlot> Slots, double ExtraHeight)
{
    public static RingPhonePlacement None { get; } = new([], 0);

    /// <summary>
    /// Matching ignores case, and the first matching slot wins if a target appears twice.
    /// </summary>
    public RingPhoneSlot? Find(string targetId) =>
        Slots.FirstOrDefault(s => string.Equals(s.TargetId, targetId, StringComparison.OrdinalIgnoreCase));
}

public static class RingPhoneLayout
{
    public const double PhoneW = 16;
    public const double PhoneH = 24;
    public const double Gap = 4;
    public const double Stack = 26;                  // two phones on one pc sit this far apart
    public const int MaxBeside = 2;                  // a pair; a third phone moves below the ring
    public const double RowH = 52;                   // one row of phones below the ring, so none share space with the pcs above
    public const double SlotW = 72;
    public const double RowTopGap = 6;
    public const double Inset = 15;                  // stop each line this far short of the phone, away from the icon

    /// <summary>
    /// Phones are handled in list order, so the first two phones on a pc sit beside it and any
    /// later ones move below.
    /// </summary>
    public static RingPhonePlacement Place(RingLayout layout, IReadOnlyList<RingPhone>? phones)
    {
        if (phones is null || phones.Count == 0)
            return RingPhonePlacement.None;

        var slots = new List<RingPhoneSlot>();
        var perPc = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var overflow = new List<RingPhone>();

        foreach (var ph in phones)
        {
            // Phones with no anchor, an unknown anchor or a server anchor all end up in the rows
            // below.
            var pc = ph.AnchorId is null ? null : layout.Find(ph.AnchorId);
            if (pc is null || pc.Kind == RingSlotKind.Server)
                { overflow.Add(ph); continue; }

            perPc.TryGetValue(pc.Id, out var used);
            if (used >= MaxBeside)
                { overflow.Add(ph); continue; }

            perPc[pc.Id] = used + 1;
            // Sit beside the pc on the side away from the ring centre; offline pcs keep theirs on the left.
            var side = pc.Kind == RingSlotKind.Offline ? -1 : (pc.Point.X < layout.Cx - 1 ? -1 : 1);
            // The phone centre sits half an icon, the gap and 8 more from the pc centre; with
            // IconSize 40 that is 32 to the side.
            var px = pc.Point.X + side * (layout.IconSize / 2 + Gap + 8);
            slots.Add(new RingPhoneSlot(ph.TargetId, new RingPoint(px, pc.Point.Y), pc.Id));
        }

        // Two phones on one pc split above and below its centre.
        foreach (var grp in slots.GroupBy(s => s.AnchorId, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() == 2).ToList())
        {
            var pair = grp.ToList();
            // Records compare by value, so two identical slots would resolve to the same index
            // here.
            var i = slots.IndexOf(pair[0]);
            var j = slots.IndexOf(pair[1]);
            // Half of Stack each way puts the pair 26 apart: 13 above and 13 below the pc centre.
            slots[i] = pair[0] with { Point = new RingPoint(pair[0].Point.X, pair[0].Point.Y - Stack / 2) };
            slots[j] = pair[1] with { Point = new RingPoint(pair[1].Point.X, pair[1].Point.Y + Stack / 2) };
        }

        // Extra phones that cannot fit beside their machine go in a row under the ring, clear of the
        // pcs above; the ring grows by however many rows that takes.
        var extra = 0d;
        if (overflow.Count > 0)
        {
            // At least one phone fits per row even when the ring is narrower than a slot; a width
            // of 300 gives floor(284 / 72) = 3.
            var perRow = System.Math.Max(1, (int)System.Math.Floor((layout.Width - PhoneW) / SlotW));
            // Ceiling division: 7 phones at 3 per row need 3 rows.
            var rows = (overflow.Count + perRow - 1) / perRow;
            for (var k = 0; k < overflow.Count; k++)
            {
                var row = k / perRow;
                var col = k % perRow;
                var x = 44 + col * SlotW;
                // Rows start just under the ring, and PhoneH / 2 moves the point from the row top
                // to the icon centre.
                var y = layout.Height + RowTopGap + row * RowH + PhoneH / 2;
                slots.Add(new RingPhoneSlot(overflow[k].TargetId, new RingPoint(x, y), null));
            }
            extra = RowTopGap + rows * RowH;
        }

        return new RingPhonePlacement(slots, extra);
    }

    // The line runs from the edge of the server label to just short of the phone.
    // Null when the two are too close; the caller then draws nothing.
    public static RingPath? LineFromServer(RingPoint server, double serverLabelHalf, RingPoint phone)
    {
        // The shortest length kept must clear the label exit, the inset and 4 more, so a zero
        // length returns null before the divisions below.
        var len = server.DistanceTo(phone);
        var exit = RingGeometry.ExitDistance(server, phone, serverLabelHalf, 27);
        if (len <= exit + Inset + 4)
            return null;
        // Unit vector from server toward phone, used to pull both ends in along the line.
        var ux = (phone.X - server.X) / len;
        var uy = (phone.Y - server.Y) / len;
        return RingPath.Line(
            new RingPoint(server.X + ux * exit, server.Y + uy * exit),
            new RingPoint(phone.X - ux * Inset, phone.Y - uy * Inset));
    }
}
