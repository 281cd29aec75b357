using System;
using System.Collections.Generic;
using System.Linq;

namespace Tierfamilie.Core.Engine;

/// Eine Fensteroberkante als begehbarer Streifen: Segmente im Bildschirmmaß,
/// überdeckte Spannen bereits abgezogen.
public sealed record Platform(long WindowId, double Y, IReadOnlyList<Span> Segments);

public readonly record struct LandingHit(double Y, Support Support);

/// The desktop's physics surface: floor, window tops, walls.
public sealed class World
{
    public IReadOnlyList<Display> Displays { get; private set; } =
        [new Display(new Rect(0, 0, 1920, 1080), new Rect(0, 0, 1920, 1040))];
    /// <summary>
    /// Replaced wholesale on every Update; duplicate ids in this list are not collapsed here, only
    /// in the lookup below.
    /// </summary>
    public IReadOnlyList<TrackedWindow> Windows { get; private set; } = Array.Empty<TrackedWindow>();
    public IReadOnlyDictionary<long, Platform> Platforms { get; private set; } =
        new Dictionary<long, Platform>();
    /// Each window's whole top span, without carving out the windows in front of it.
    public IReadOnlyDictionary<long, Platform> Edges { get; private set; } =
        new Dictionary<long, Platform>();
    /// Scale factor for the platform thresholds.
    public double S { get; set; } = 3.0;
    public long? ActiveWindowId { get; private set; }

    public void Update(IReadOnlyList<Display> monitors, IReadOnlyList<TrackedWindow> windows,
        long? active)
    {
        // Nie die letzte bekannte Anordnung überschreiben, wenn die Statusabfrage
        // gerade mal nichts liefert.
        if (monitors.Count > 0) Displays = monitors;
        Windows = windows;
        _byId = new Dictionary<long, TrackedWindow>();
        // TryAdd keeps the first entry for a repeated id, so Window(id) returns the front-most
        // one.
        foreach (var w in windows) _byId.TryAdd(w.Id, w);
        // Platforms must be rebuilt before the active id is checked against them.
        ComputePlatforms();
        // The active window is kept only while it still has an uncovered platform; otherwise it is
        // null.
        ActiveWindowId = active is { } a && Platforms.ContainsKey(a) ? a : null;
    }

    // The screen logic below: one room per monitor, each clamped to its own work area.

    /// Which screen holds the point. Off-screen → the nearest one.
    public Display ScreenFor(Vec p)
    {
        // Knapp über der Sohle zuerst – wer auf der Unterkante eines Monitors steht,
        // gehört zu diesem Monitor.
        var below = p with { Y = p.Y - 1 };
        foreach (var m in Displays)
            if (m.Bounds.Contains(below)) return m;
        foreach (var m in Displays)
            if (m.Bounds.Contains(p)) return m;
        // Beside every monitor vertically but within one's columns: take the monitor whose
        // vertical middle is closest.
        var over = Displays.Where(m => p.X >= m.Bounds.Left && p.X < m.Bounds.Right).ToList();
        if (over.Count > 0) return over.MinBy(m => Math.Abs(m.Bounds.MidY - p.Y));
        return Displays.MinBy(m =>
        {
            // Distance from the point to the rectangle, zero along an axis where the point lies
            // inside its range. Example: x=2000 beside a 0..1920 monitor gives dx=80.
            var dx = Math.Max(Math.Max(m.Bounds.Left - p.X, 0), p.X - m.Bounds.Right);
            var dy = Math.Max(Math.Max(m.Bounds.Top - p.Y, 0), p.Y - m.Bounds.Bottom);
            return Math.Sqrt(dx * dx + dy * dy);
        });
    }

    public Display? ScreenContaining(Vec p) => Displays.FirstOrDefault(m => m.Bounds.Contains(p));

    public Rect Room(Vec p) => ScreenFor(p).Work;

    /// The floor is the nearest work-area bottom below the point among the monitors over x;
    /// below all of them the lowest one; beside every monitor the bottom of the nearest screen.
    public double FloorY(double x, double y)
    {
        var floors = Displays.Where(m => x >= m.Work.Left && x < m.Work.Right)
            .Select(m => m.Work.Bottom).ToList();
        if (floors.Count == 0) return ScreenFor(new Vec(x, y)).Work.Bottom;
        // The one-pixel slack lets a creature standing exactly on a floor keep that floor.
        // Example: bottoms 1040 and 2120, y=1040 gives 1040, y=1500 gives 2120, y=2200 gives 2120.
        var room = floors.Where(f => f >= y - 1).ToList();
        return room.Count > 0 ? room.Min() : floors.Max();
    }

    /// Floor segment at the point – the whole work area width of its room.
    public Span FloorSegment(Vec p)
    {
        var r = Room(p);
        return new Span(r.Left, r.Right);
    }

    public void KeepInRoom(ref Vec pos, ref Vec vel, double hw, double bounce)
    {
        var room = Room(pos);
        // Clamp only where the edge beyond the half-width is off every screen, so creatures can
        // walk across into an adjacent monitor.
        if (pos.X < room.Left + hw && ScreenContaining(new Vec(pos.X - hw, pos.Y)) is null)
        { pos.X = room.Left + hw; vel.X = Math.Abs(vel.X) * bounce; }
        else if (pos.X > room.Right - hw && ScreenContaining(new Vec(pos.X + hw, pos.Y)) is null)
        { pos.X = room.Right - hw; vel.X = -Math.Abs(vel.X) * bounce; }
    }

    /// Windows as platforms: the top edge of each window on a monitor, with every
    /// window in front of it (earlier in the list) that reaches its top cutting
    /// its span out. Edges keep the whole span.
    private void ComputePlatforms()
    {
        var byZ = new Dictionary<long, Platform>();
        var edges = new Dictionary<long, Platform>();
        // With S=3 this is 96: tops need 52.8 of headroom below the work-area top, and in-front
        // windows count if they reach within 43.2 above the top.
        double station = S * 32;
        for (int i = 0; i < Windows.Count; i++)
        {
            var w = Windows[i];
            var top = w.Frame.Top;
            // Sampled 2 below the top at mid-width, so a top lying on a monitor boundary belongs
            // to the monitor it is inside.
            var d = ScreenContaining(new Vec(w.Frame.MidX, top + 2));
            if (d is null) continue;
            var win = d.Work;
            // Tops too close to the upper edge of the work area (no room above) or
            // to its floor mark nothing.
            if (top < win.Top + station * 0.55 || top >= win.Bottom - 20) continue;
            // Inset 6 from each frame side and clipped to the work area; spans of 40 or less are
            // dropped.
            var left = Math.Max(w.Frame.Left + 6, win.Left);
            var right = Math.Min(w.Frame.Right - 6, win.Right);
            if (right - left <= 40) continue;
            // Recorded before carving, so a window can keep an edge without having a platform.
            edges[w.Id] = new Platform(w.Id, top, [new Span(left, right)]);
            var segs = new List<Span> { new Span(left, right) };
            for (int j = 0; j < i; j++)
            {
                var o = Windows[j].Frame;
                // Only earlier windows, which are in front. One hanging just above the top also
                // blocks it; each cut is padded by 4 on both sides.
                if (o.Top < top + 2 && o.Bottom > top - station * 0.45)
                    segs = Subtract(segs, o.Left - 4, o.Right + 4);
            }
            // Fragments shorter than 40 are dropped; if none remain, the window gets no platform.
            segs = segs.Where(s => s.Length >= 40).ToList();
            if (segs.Count > 0) byZ[w.Id] = new Platform(w.Id, top, segs);
        }
        Platforms = byZ;
        Edges = edges;
    }

    /// Removes [a, b] from the segments.
    public static List<Span> Subtract(List<Span> segs, double a, double b)
    {
        var outp = new List<Span>();
        foreach (var s in segs)
        {
            // Touching at an end counts as no overlap. Example: [100,500] minus [200,300] gives
            // [100,200] and [300,500].
            if (b <= s.Lo || a >= s.Hi) { outp.Add(s); continue; }
            if (a > s.Lo) outp.Add(new Span(s.Lo, a));
            if (b < s.Hi) outp.Add(new Span(b, s.Hi));
        }
        return outp;
    }

    /// A tracked window by id.
    public TrackedWindow? Window(long id) => _byId.GetValueOrDefault(id);

    /// The highest surface between fromY and toY under x: a window top, or the
    /// floor when it's higher.
    public LandingHit? Landing(double x, double fromY, double toY)
    {
        LandingHit? best = null;
        foreach (var p in Platforms.Values)
        {
            // The 0.5 slack admits a surface level with the starting height.
            if (p.Y < fromY - 0.5 || p.Y > toY) continue;
            if (!p.Segments.Any(s => s.Contains(x))) continue;
            // The smallest Y is the highest surface; on equal Y the first one found is kept.
            if (best is { } b && p.Y >= b.Y) continue;
            best = new LandingHit(p.Y, Support.Platform(p.WindowId));
        }
        var floor = FloorY(x, fromY);
        // The floor wins only if the range reaches it and it lies strictly above the best window
        // top.
        if (toY >= floor && (best is null || floor < best.Value.Y)) best = new LandingHit(floor, Support.Floor);
        return best;
    }

    public LandingHit SurfaceBelow(Vec p) =>
        Landing(p.X, p.Y, 1e9) ?? new LandingHit(FloorY(p.X, p.Y), Support.Floor);

    public LandingHit? NearbyPlatform(double x, double y, double tolerance)
    {
        (double Gap, LandingHit Hit)? best = null;
        foreach (var p in Platforms.Values)
        {
            if (!p.Segments.Any(s => s.Contains(x))) continue;
            // Either direction counts; on an equal gap the first one found is kept.
            var gap = Math.Abs(p.Y - y);
            if (gap > tolerance) continue;
            if (best is null || gap < best.Value.Gap)
                best = (gap, new LandingHit(p.Y, Support.Platform(p.WindowId)));
        }
        return best?.Hit;
    }

    /// A window's whole top span, without carving.
    public Span? EdgeSegment(long id) =>
        Edges.TryGetValue(id, out var p) ? p.Segments[0] : null;

    /// Whether x lies on an uncovered segment of the window's top, at least
    /// inset away from the segment's ends.
    public bool IsUncovered(long id, double x, double inset) =>
        Platforms.TryGetValue(id, out var p) &&
        p.Segments.Any(s => x >= s.Lo + inset && x <= s.Hi - inset);

    /// The window's segment closest to x (tie → the first).
    public Span? Segment(long id, double x) =>
        Platforms.TryGetValue(id, out var p) ? p.Segments.MinBy(s => s.Gap(x)) : null;

    private Dictionary<long, TrackedWindow> _byId = new Dictionary<long, TrackedWindow>();
}
