/*
 * Tests World's geometry: window tops become platforms, cut where windows in front cover them. A
 * fall lands on the highest surface it crosses, and each display has its own floor at its work
 * area's bottom. Windows are passed front first, so each later window lies behind the earlier
 * ones.
 */
using Tierfamilie.Core;
using Tierfamilie.Core.Engine;
using Xunit;

namespace Tierfamilie.Tests.Engine;

public class WorldTests
{
    private static readonly Display Main = new(new Rect(0, 0, 1920, 1080), new Rect(0, 0, 1920, 1040));

    private static World With(params TrackedWindow[] frontFirst)
    {
        var world = new World();
        world.Update([Main], frontFirst, null);
        return world;
    }

    [Fact]
    public void AFallLandsOnTheHighestSurfaceItCrosses()
    {
        // Window 8, top at 900, is in front of window 7, whose top at 760 spans 700 to 1400.
        var world = With(new TrackedWindow(8, new Rect(800, 900, 300, 200)), new TrackedWindow(7, new Rect(700, 760, 700, 400)));

        // Landing(x, from, to) takes the first surface the fall crosses. From 700 to 1100 at x=900
        // it hits 760. From 780 it is already past 760 and lands on 900.
        Assert.Equal(new LandingHit(760, Support.Platform(7)), world.Landing(900, 700, 1100));
        Assert.Equal(new LandingHit(900, Support.Platform(8)), world.Landing(900, 780, 1100));
        // A fall starting 0.3 px below a top still lands on that top.
        Assert.Equal(new LandingHit(760, Support.Platform(7)), world.Landing(900, 760.3, 770));
        // At x=600 no window lies below, so 700 to 800 hits nothing and 700 to 1100 reaches the
        // floor at 1040.
        Assert.Null(world.Landing(600, 700, 800));
        Assert.Equal(new LandingHit(1040, Support.Floor), world.Landing(600, 700, 1100));
        // At x=1200 the fall from 770 is past window 7's top, and window 8 ends at 1100, so it
        // reaches the floor.
        Assert.Equal(new LandingHit(1040, Support.Floor), world.Landing(1200, 770, 1100));
        Assert.Equal(new LandingHit(760, Support.Platform(7)), world.SurfaceBelow(new Vec(1300, 100)));
    }

    [Fact]
    public void WindowsInFrontCutThePlatformsBehind()
    {
        var world = With(
            new TrackedWindow(1, new Rect(900, 700, 200, 300)),    // in front, over the top of 2
            new TrackedWindow(3, new Rect(1300, 680, 80, 50)),      // in front, hanging just above the top of 2
            new TrackedWindow(2, new Rect(600, 760, 800, 200)),
            new TrackedWindow(4, new Rect(100, 30, 300, 300)),      // no room above it
            new TrackedWindow(5, new Rect(1500, 500, 200, 200)));   // behind 1, 3 and 2 but clear of them

        // Window 2's top is 606 to 1394, inset 6 px at each end. It loses 896 to 1104 under window
        // 1 and everything from 1296 under window 3, which hangs 30 px above it.
        Assert.Equal([new Span(606, 896), new Span(1104, 1296)], world.Platforms[2].Segments);
        // The edge segment keeps the uncut span, 606 to 1394.
        Assert.Equal(new Span(606, 1394), world.EdgeSegment(2));
        Assert.Equal([new Span(906, 1094)], world.Platforms[1].Segments);
        Assert.False(world.Platforms.ContainsKey(4));
        Assert.Equal([new Span(1506, 1694)], world.Platforms[5].Segments);
        // At x=700 a 20 px stretch is open, while x=1000 lies under window 1.
        Assert.True(world.IsUncovered(2, 700, 20));
        Assert.False(world.IsUncovered(2, 1000, 0));
        Assert.Equal(new Span(1104, 1296), world.Segment(2, 1250));

        // A window covering all but a sliver leaves the one behind without a platform, keeping its edge.
        var covered = With(new TrackedWindow(1, new Rect(580, 700, 790, 300)), new TrackedWindow(2, new Rect(600, 760, 800, 200)));
        Assert.False(covered.Platforms.ContainsKey(2));
        Assert.NotNull(covered.EdgeSegment(2));
    }

    [Fact]
    public void EachDisplayHasItsOwnFloor()
    {
        var world = new World();
        var right = new Display(new Rect(1920, 200, 1280, 1024), new Rect(1920, 200, 1280, 1024));
        var above = new Display(new Rect(0, -1080, 1920, 1080), new Rect(0, -1080, 1920, 1080));
        world.Update([Main, right, above], [], null);

        // FloorY gives the floor of the display holding the point: 1040 on main, and 200+1024=1224
        // on the right display.
        Assert.Equal(1040, world.FloorY(500, 600));
        Assert.Equal(1224, world.FloorY(2500, 600));
        Assert.Equal(1224, world.FloorY(2500, 1500));
        // Points at y=-500 and y=0 belong to the display above, whose floor is 0, while y=2 is
        // already on main.
        Assert.Equal(0, world.FloorY(500, -500));
        Assert.Equal(0, world.FloorY(500, 0));
        Assert.Equal(1040, world.FloorY(500, 2));
        // x=3400 lies past the right display's edge at 3200, yet it still gets that display's
        // floor, 1224.
        Assert.Equal(1224, world.FloorY(3400, 0));
        Assert.Equal(above.Work, world.Room(new Vec(500, 0)));
        Assert.Equal(right.Work, world.Room(new Vec(2500, 1224)));
        Assert.Equal(new Span(1920, 3200), world.FloorSegment(new Vec(3000, 1224)));
        Assert.Equal(new LandingHit(1224, Support.Floor), world.Landing(2500, 1000, 1300));

        // No displays in an update keeps the last known ones.
        world.Update([], [], null);
        Assert.Equal(3, world.Displays.Count);
    }
}
