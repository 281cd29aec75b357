/*
 * Tests how pets move between the floor and window tops in a Room. They walk in and climb up, jump
 * down from a tall window, leave through the flap when no longer present, and get down to a litter
 * box or a treat below. Support tells where a pet stands: the floor, or a window's platform by the
 * window id.
 */
using Tierfamilie.Core;
using Tierfamilie.Core.Art;
using Tierfamilie.Core.Engine;
using Xunit;

namespace Tierfamilie.Tests.Engine;

public class PetTests
{
    /// <summary>
    /// The pet picked up with the mouse and let go slowly over a window top 400 px above the
    /// floor: it lands on it.
    /// </summary>
    private static Cat OnATallWindow(Room room, string id)
    {
        room.Present(id);
        room.Windows.Add(new TrackedWindow(7, new Rect(700, 640, 500, 400)));
        room.Update();
        var pet = room.Pet(id);
        // The window's top at y=640 lies 400 px above the floor at 1040. The hand is held 23 scale
        // units above that top, so the slow release drops the pet onto it.
        var hand = new Vec(950, 640 - 23 * room.Scene.S);
        pet.MouseDown(pet.Pos, room.Scene.Clock);
        pet.MouseDragged(hand, room.Scene.Clock + 0.5);
        pet.MouseUp(hand, room.Scene.Clock + 0.7);
        Assert.Equal(Support.Platform(7), pet.Support);
        return pet;
    }

    [Fact]
    public void APetSetPresentWalksInAndGetsOntoAWindowTop()
    {
        using var room = new Room(Room.Cat("pixie"));
        room.Scene.SetPresent(["pixie"]);

        Assert.True(room.RunUntil(() => room.Scene.Shows("pixie") && room.Pet("pixie").Support == Support.Floor, 10));
        // Having walked in, she stands on the work area's bottom, y=1040.
        Assert.Equal(Room.Main.Work.Bottom, room.Pet("pixie").Pos.Y);

        room.Windows.Add(new TrackedWindow(7, new Rect(700, 760, 700, 400)));
        // Up to a simulated hour for her to decide to climb the window whose top is at y=760.
        Assert.True(room.RunUntil(() => room.Pet("pixie").Support == Support.Platform(7), 3600));
        Assert.Equal(760, room.Pet("pixie").Pos.Y);
    }

    [Fact]
    public void APetPutOnATallWindowTopJumpsDownToTheFloor()
    {
        using var room = new Room(Room.Dog("balu"));
        var balu = OnATallWindow(room, "balu");

        Assert.True(room.RunUntil(() => balu.Support == Support.Floor, 60));
    }

    [Fact]
    public void APetOnAWindowTopThatIsNoLongerHereLeavesThroughTheFlap()
    {
        using var room = new Room(Room.Cat("pixie"));
        var pixie = OnATallWindow(room, "pixie");

        // With no pet present, the pet on the window top must first be Exited and then be reported
        // in Left.
        room.Scene.SetPresent([]);

        Assert.True(room.RunUntil(() => pixie.Exited, 30));
        Assert.True(room.RunUntil(() => room.Left.Contains("pixie"), 5));
    }

    [Fact]
    public void APetOnAWindowAboveTheLitterBoxGetsDownToIt()
    {
        using var room = new Room(Room.Cat("mara"));
        var litter = room.Scene.PropOf(PropKind.Litter)!.Body.Pos.X;
        // A window 300 px wide centred over the litter box, its top at y=900.
        room.Windows.Add(new TrackedWindow(7, new Rect(litter - 150, 900, 300, 140)));
        room.Scene.SetPresent(["mara"], instant: true);
        var mara = room.Pet("mara");
        // Coming in from above the window, she lands on its top.
        mara.Pos = new Vec(litter, 850);
        Assert.True(room.RunUntil(() => mara.IsGrounded, 5));
        Assert.Equal(Support.Platform(7), mara.Support);
        mara.Bladder = 0.95;

        // Down over the window's edge, not through its top.
        Assert.True(room.RunUntil(() => mara.Support == Support.Floor, 120));
        // She must end beside the window, outside its 300 px span, having come down over its edge.
        Assert.False(new Span(litter - 150, litter + 150).Contains(mara.Pos.X));
        Assert.True(room.RunUntil(() => room.Scene.PropState.LitterDirt > 0, 120));
    }

    [Fact]
    public void APetOnAWindowAboveATreatGetsDownToIt()
    {
        using var room = new Room(Room.Cat("pixie"));
        var pixie = OnATallWindow(room, "pixie");
        pixie.Hunger = 0.95;
        Environment.SetEnvironmentVariable("TF_PICKY", "0");
        try
        {
            // The treat lies on the floor at x=900, under the window that spans 700 to 1200.
            room.Scene.Food.Drop(new Vec(900, 1000), 1);
            Assert.True(room.RunUntil(() => room.Scene.Food.Treats.Count == 0, 60));
        }
        finally { Environment.SetEnvironmentVariable("TF_PICKY", null); }
        Assert.Equal(Support.Floor, pixie.Support);
    }
}
