namespace Syderio.Modules.FloSync.Services;

/// <summary>A point on the scene's canvas.</summary>
public readonly record struct RingPoint(double X, double Y)
{
    /// <summary>
    /// Linear interpolation: u = 0 gives a, u = 1 gives b, u = 0.5 the midpoint; u outside 0..1
    /// extrapolates past the ends.
    /// </summary>
    public static RingPoint Lerp(RingPoint a, RingPoint b, double u) => new(a.X + (b.X - a.X) * u, a.Y + (b.Y - a.Y) * u);
    public double DistanceTo(RingPoint o) => Math.Sqrt((X - o.X) * (X - o.X) + (Y - o.Y) * (Y - o.Y));
}

/// <summary>
/// The whole picture as geometry: `model` on `layout`, in canvas
/// units: the faint lines, the lit paths, their labels and the
/// paused lines.
/// </summary>
public sealed record RingScene(
    bool ShowEllipse,
    IReadOnlyList<RingFaint> Faint,
    IReadOnlyList<RingLitPath> Lit,
    IReadOnlyList<RingLabel>? Labels = null,
    IReadOnlyList<RingPausedLine>? Paused = null)
{
    /// <summary>
    /// Side of the square around a paused line's bolt, which labels keep clear of.
    /// </summary>
    public const double BoltSize = 15.0;

    /// <summary>The key of the trunk that the VIA_SERVER cloud lines share.</summary>
    public const string TrunkKey = "cloud-trunk";

    /// <summary>Assemble the picture — pure, JSON-testable.</summary>
    /// <remarks>
    /// Grey from the model alone (never from the lit animations):
    /// server→online PC spokes, the cloud trunk, each cloud's curve
    /// and the lines to online phones. `includeLit` switches on the
    /// packet lighting and the labels.
    /// </remarks>
    public static RingScene Build(RingLayout layout, RingModel model, bool includeLit)
    {
        var faint = new List<RingFaint>();
        // Half-widths per node id so chords trim to the label footprint.
        var half = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var pc in model.AllPcs)
        {
            // TryAdd keeps the first label for a duplicate id; later PCs with the same id, in any
            // case, are ignored.
            half.TryAdd(pc.Id, RingGeometry.LabelHalfWidth(pc.Label, pc.SubLabel, layout.NodeW));
        }
        // Unknown ids, such as the server when it is not in AllPcs, trim with a half-width of 0.
        double HalfW(string id) => half.TryGetValue(id, out var w) ? w : 0;

        // Faint spokes down from the server, an online PC with each.
        if (layout.Server is not null && model.Server is { Online: true })
        {
            foreach (var pc in layout.Online)
            {
                if (RingGeometry.Chord(
                    layout.Server.Point, pc.Point,
                    27, HalfW(layout.Server.Id), HalfW(pc.Id)) is var (a, b))
                {
                    faint.Add(new RingFaint("spoke|" + pc.Id, RingPath.Line(a, b)));
                }
            }
        }

        // The trunk every cloud line shares.
        var trunk = TrunkFor(layout, model);
        if (trunk is not null)
        {
            faint.Add(new RingFaint(TrunkKey, trunk));
        }

        // Each cloud's link, wherever it has a curve.
        foreach (var cloud in model.Clouds)
        {
            if (CloudCurveFor(layout, cloud, model) is { } curve)
            {
                faint.Add(new RingFaint("cloud|" + CloudProviderInfo.Key(cloud.Provider),
                    RingPath.FromCurve(curve)));
            }
        }

        // Every online phone with a placed slot gets a line from the server.
        var phonePlaces = RingPhoneLayout.Place(layout, model.Phones);
        if (layout.Server is not null && model.Server is { Online: true })
        {
            foreach (var phone in model.Phones.Where(p => p.Online))
            {
                // A phone the placer gave no slot is left without a line rather than drawn to a
                // guessed point.
                if (phonePlaces.Find(phone.TargetId) is not { } slot)
                {
                    continue;
                }

                if (RingPhoneLayout.LineFromServer(
                        layout.Server.Point,
                        HalfW(layout.Server.Id),
                        slot.Point) is { } spoke)
                {
                    faint.Add(new RingFaint("phone|" + phone.TargetId, spoke));
                }
            }
        }

        var lit = new List<RingLitPath>();
        if (includeLit)
        {
            var angles = layout.OnlineAngles;
            foreach (var l in model.Lit)
            {
                RingPath? path = null;
                switch (l.Kind)
                {
                    case RingLitKind.Chord:
                    case RingLitKind.Spoke:
                        var a = layout.Find(l.FromId);
                        var b = layout.Find(l.ToId);
                        if (a is not null && b is not null
                            && RingGeometry.Chord(
                                a.Point, b.Point,
                                27, HalfW(l.FromId), HalfW(l.ToId))
                            is var (pa, pb))
                        {
                            path = RingPath.Line(pa, pb);
                        }

                        break;
                    case RingLitKind.Arc:
                        // Arcs need ring positions, so both ends must be online slots; an id
                        // missing from the ring leaves the path null and the entry is dropped.
                        var fi = IndexOf(layout.Online, l.FromId);
                        var ti = IndexOf(layout.Online, l.ToId);
                        if (fi >= 0 && ti >= 0
                            && RingGeometry.NeighbourArc(
                                    angles, fi, ti, layout.Cx, layout.Cy,
                                    layout.Rx, layout.Ry, 27,
                                    HalfW(l.FromId), HalfW(l.ToId))
                                is { } arc)
                        {
                            path = RingPath.FromArc(arc, layout.Rx, layout.Ry);
                        }

                        break;
                    case RingLitKind.CloudLine:
                        // The first cloud with a matching provider wins; further clouds of the
                        // same provider are not looked at.
                        var src = model.Clouds.FirstOrDefault(c => c.Provider == l.Provider);
                        if (src is not null
                            && CloudCurveFor(layout, src, model) is { } curve)
                        {
                            path = RingPath.FromCurve(curve);
                        }

                        break;
                    case RingLitKind.Phone:
                        if (layout.Server is not null
                            && phonePlaces.Find(l.ToId) is { } ps
                            && RingPhoneLayout.LineFromServer(
                                layout.Server.Point,
                                HalfW(layout.Server.Id),
                                ps.Point) is { } phoneSpoke)
                        {
                            path = phoneSpoke;
                        }

                        break;
                }

                // Entries whose geometry cannot be built are silently left out of the scene.
                if (path is not null)
                {
                    lit.Add(new RingLitPath(l.Key, l.Kind, path, l.Rate, true, l.Label, RingLineStyles.For(l)));
                }
            }

            // The trunk lights at the highest rate of its drawn VIA_SERVER cloud lines.
            if (trunk is not null)
            {
                // -1 marks "no drawn VIA_SERVER line yet"; any real rate, zero included, lifts it
                // to at least 0 so the trunk lights.
                var viaRate = -1.0;
                foreach (var l in model.Lit)
                {
                    if (l.Kind != RingLitKind.CloudLine)
                    {
                        continue;
                    }

                    var src = model.Clouds.FirstOrDefault(c => c.Provider == l.Provider);
                    // Only lines that actually produced a path count, so a cloud line with no
                    // curve cannot light the trunk on its own.
                    if (src?.Plan is { Kind: CloudLinkKind.ViaServer }
                        && lit.Any(x => x.Key == l.Key))
                    {
                        viaRate = Math.Max(viaRate, l.Rate);
                    }
                }

                if (viaRate >= 0)
                {
                    // The trunk is added after the loop over model.Lit, so its key never collides
                    // with a lit cloud line and it carries no label.
                    lit.Add(new RingLitPath(TrunkKey, RingLitKind.CloudTrunk, trunk, viaRate, false, null, RingLineStyle.Normal));
                }
            }
        }

        // A paused line replaces the faint line of the same key
        // instead of being drawn over it.
        var paused = PausedLines(layout, model, lit, HalfW);
        if (paused.Count > 0)
        {
            // Keys compare ordinally here, so a paused key must match its faint key exactly in
            // case; the "spoke|" and "arc|" keys are built the same way on both sides.
            var red = paused.Select(p => p.Key).ToHashSet(StringComparer.Ordinal);
            faint = faint.Where(f => !red.Contains(f.Key)).ToList();
        }

        // Labels are placed only when the lit paths are drawn.
        var labels = includeLit ? PlaceLabels(layout, model, lit, phonePlaces, paused) : [];
        // The ellipse is shown only with two or more online PCs, when there is a ring to trace.
        return new RingScene(
            layout.Online.Count >= 2,
            faint,
            lit,
            labels,
            paused);
    }

    /// <summary>
    /// The lines to draw as paused: every lit path styled as paused, plus
    /// the server spoke and the neighbour arcs of each paused online PC,
    /// each key once.
    /// </summary>
    public static IReadOnlyList<RingPausedLine> PausedLines(
        RingLayout layout, RingModel model, IReadOnlyList<RingLitPath> lit,
        Func<string, double>? half = null)
    {
        // Paused ids match case-insensitively, unlike the ordinal key set built below.
        var paused = model.Online
            .Where(p => p.Paused)
            .Select(p => p.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (paused.Count == 0)
        {
            return [];
        }

        // Without width lookups every node counts as a point, so trims use only the fixed 27
        // margin.
        half ??= _ => 0;
        var lines = new List<RingPausedLine>();
        var main = new HashSet<string>(StringComparer.Ordinal);
        foreach (var p in lit)
        {
            if (p.Style == RingLineStyle.Paused && main.Add(p.Key))
            {
                // The bolt sits at the path's midpoint (t = 0.5); PlaceLabels later fences a
                // BoltSize square around it.
                lines.Add(new RingPausedLine(p.Key, p.Kind, p.Path, RingPathMath.PointAt(p.Path, 0.5), true));
            }
        }

        var viaServer = layout.Server is not null && model.Server is { Online: true };
        var angles = layout.OnlineAngles;
        var n = layout.Online.Count;
        for (var i = 0; i < n; i++)
        {
            var slot = layout.Online[i];
            if (!paused.Contains(slot.Id))
            {
                continue;
            }

            // The spoke key is reserved before the chord is tried; if Chord returns nothing the
            // key stays taken and no spoke is drawn for it.
            if (viaServer && main.Add("spoke|" + slot.Id)
                && layout.Server is { } server
                && RingGeometry.Chord(
                    server.Point, slot.Point,
                    27, half(server.Id), half(slot.Id))
                is var (a, b))
            {
                var path = RingPath.Line(a, b);
                lines.Add(new RingPausedLine("spoke|" + slot.Id, RingLitKind.Spoke, path, RingPathMath.PointAt(path, 0.5), false));
            }

            if (n >= 2)
            {
                // Both ring neighbours, deduplicated: with n = 2 the next and previous index are
                // the same PC, giving one arc; with n = 1 the only candidate equals i and is
                // dropped by the guard at 266.
                foreach (var j in new[] { (i + 1) % n, (i - 1 + n) % n }.Where(j => j != i).Distinct())
                {
                    // Ids are upper-cased and ordered so the arc key is the same from either end;
                    // a paused PC and its paused neighbour then yield one "arc|A|B" line, not two.
                    var idA = slot.Id.ToUpperInvariant();
                    var idB = layout.Online[j].Id.ToUpperInvariant();
                    var lo = string.CompareOrdinal(idA, idB) <= 0 ? idA : idB;
                    var hi = lo == idA ? idB : idA;
                    var key = "arc|" + lo + "|" + hi;
                    // main.Add runs first, so a key already taken by a lit paused path or an
                    // earlier neighbour is skipped before any geometry is computed.
                    if (!main.Add(key)
                        || RingGeometry.NeighbourArc(
                            angles, i, j, layout.Cx, layout.Cy,
                            layout.Rx, layout.Ry, 27,
                            half(slot.Id), half(layout.Online[j].Id))
                        is not { } arc)
                    {
                        continue;
                    }

                    var path = RingPath.FromArc(arc, layout.Rx, layout.Ry);
                    lines.Add(new RingPausedLine(key, RingLitKind.Arc, path, RingPathMath.PointAt(path, 0.5), false));
                }
            }
        }

        return lines;
    }

    /// <summary>
    /// Every footprint a label tries not to cover: the nodes, the cloud
    /// boxes and the phones, read out here so <see cref="RingLabelPlacer.Place"/> stays
    /// independent of the layout.
    /// </summary>
    public static List<RingRect> Obstacles(RingLayout layout, RingPhonePlacement phonePlaces)
    {
        var obstacles = new List<RingRect>();
        foreach (var node in layout.Nodes)
        {
            var (fl, ft, fr, fb) = layout.Footprint(node.Point);
            obstacles.Add(new RingRect(fl, ft, fr, fb));
        }

        foreach (var cloud in layout.Clouds)
        {
            var (fl, ft, fr, fb) = layout.CloudFootprint(cloud.Point);
            obstacles.Add(new RingRect(fl, ft, fr, fb));
        }

        foreach (var slot in phonePlaces.Slots)
        {
            // A slot with no anchor gets the large 72×48 box; an anchored phone only a 20×26 one.
            var anchored = slot.AnchorId is null;
            var w = anchored ? 72 : 20.0;
            var h = anchored ? 48 : 26.0;
            // The box starts 13 units above the slot point (12 plus 1) and runs h down, so for an
            // unanchored slot at (100, 50) it spans x 64..136, y 37..85.
            obstacles.Add(new RingRect(
                slot.Point.X - w / 2, slot.Point.Y - 12 - 1,
                slot.Point.X - w / 2 + w, slot.Point.Y - 12 - 1 + h));
        }

        return obstacles;
    }

    private static IReadOnlyList<RingLabel> PlaceLabels(
        RingLayout layout,
        RingModel model,
        List<RingLitPath> lit,
        RingPhonePlacement phonePlaces,
        IReadOnlyList<RingPausedLine>? paused = null)
    {
        // Each labelled chord, spoke or arc asks for a place along its drawn path.
        var demands = lit
            .Where(l => l.Label is not null
                && l.Kind is RingLitKind.Chord or RingLitKind.Spoke or RingLitKind.Arc)
            .Select(l => (l.Key, l.Label!, l.Path))
            .ToList();
        if (demands.Count == 0)
        {
            return [];
        }

        var obstacles = Obstacles(layout, phonePlaces);
        // Bolts are obstacles too, so a label never covers the pause mark of a paused line.
        foreach (var p in paused ?? [])
        {
            obstacles.Add(new RingRect(p.Bolt.X - BoltSize / 2, p.Bolt.Y - BoltSize / 2,
                p.Bolt.X + BoltSize / 2, p.Bolt.Y + BoltSize / 2));
        }

        return RingLabelPlacer.Place(
            demands,
            obstacles,
            new RingRect(0, 0, layout.Width, layout.Height + phonePlaces.ExtraHeight));
    }

    /// <summary>
    /// The trunk from the server card down to the nearest VIA_SERVER cloud
    /// anchor; <c>null</c> when there is none.
    /// </summary>
    public static RingPath? TrunkFor(RingLayout layout, RingModel model)
    {
        if (layout.Server is null)
        {
            return null;
        }

        double? targetTop = null;
        foreach (var cloud in model.Clouds
                     .Where(c => c.Plan.Kind == CloudLinkKind.ViaServer))
        {
            if (layout.Clouds.FirstOrDefault(c => c.Key == CloudProviderInfo.Key(cloud.Provider))
                is not { } slot)
            {
                continue;
            }

            var top = layout.CloudAnchor(slot).Y;
            // The highest anchor (smallest Y) wins, so the trunk stops at the first cloud it meets
            // and every branch starts at or above its own cloud.
            targetTop = targetTop is { } t ? Math.Min(t, top) : top;
        }

        // No VIA_SERVER cloud with a placed slot means no trunk at all.
        if (targetTop is not { } topY)
        {
            return null;
        }

        var (a, b) = RingGeometry.ViaServerTrunk(layout.Server.Point.X, layout.ServerTopY, topY);
        return RingPath.Line(a, b);
    }

    /// <summary>
    /// Where the trunk ends, so the VIA_SERVER branches start from it;
    /// `null` without a model or without a trunk.
    /// </summary>
    private static RingPoint? SplitFor(RingLayout layout, RingModel? model) =>
        model is null ? null : TrunkFor(layout, model)?.End;

    private static int IndexOf(IReadOnlyList<RingSlot> slots, string id)
    {
        for (var i = 0; i < slots.Count; i++)
        {
            // Case-insensitive, matching how half-widths and paused ids are keyed.
            if (string.Equals(slots[i].Id, id, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// A cloud's curve on the live ring — the faint line and the lit
    /// line both ask this, so they trace the identical path.
    /// </summary>
    public static CloudCurve? CloudCurveFor(RingLayout layout, RingCloud cloud, RingModel? model = null)
    {
        if (layout.Clouds.FirstOrDefault(c => c.Key == CloudProviderInfo.Key(cloud.Provider))
            is not { } slot)
        {
            return null;
        }

        var anchor = layout.CloudAnchor(slot);
        switch (cloud.Plan.Kind)
        {
            case CloudLinkKind.ViaServer:
                // VIA_SERVER needs a server; without one the cloud has no curve and returns null.
                if (layout.Server is null)
                {
                    break;
                }

                // The curve branches off at the trunk's foot; without a
                // trunk it runs the whole way from the server.
                return SplitFor(layout, model) is { } split
                    ? RingGeometry.ViaServerBranch(split, layout.ServerTopY, anchor)
                    : RingGeometry.ViaServerCurve(layout.Server.Point.X, layout.ServerTopY, anchor);
            case CloudLinkKind.ToPc:
                if (cloud.Plan.PcId is { } pcId
                    && layout.Online.FirstOrDefault(p => string.Equals(p.Id, pcId, StringComparison.OrdinalIgnoreCase))
                    is { } pcSlot)
                {
                    // A ToPc cloud whose PC is offline or unknown has no slot on the ring and so
                    // gets no curve.
                    return RingGeometry.ToPcCurve(pcSlot.Point, anchor, layout.CloudSide(slot), 27);
                }

                break;
        }

        return null;
    }
}
