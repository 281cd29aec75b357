using Tierfamilie.Core;
using Tierfamilie.Core.Art;
using Tierfamilie.Core.Engine;
using Xunit;

namespace Tierfamilie.Tests.Engine;

public class PetTests
{
    [Fact]
    public void APetSetPresentWalksInAndGetsOntoAWindowTop()
    {
        using var room = new Room(Room.Cat("pixie"));
        room.Scene.SetPresent(["pixie"]);

        Assert.True(room.RunUntil(() => room.Scene.Shows("pixie") && room.Pet("pixie").Support == Support.Floor, 10));
        Assert.Equal(Room.Main.Work.Bottom, room.Pet("pixie").Pos.Y);

        room.Windows.Add(new TrackedWindow(7, new Rect(700, 760, 700, 400)));
        Assert.True(room.RunUntil(() => room.Pet("pixie").Support == Support.Platform(7), 3600));
        Assert.Equal(760, room.Pet("pixie").Pos.Y);
    }

    [Fact]
    public void APetPutOnATallWindowTopJumpsDownToTheFloor()
    {
        using var room = new Room(Room.Dog("balu"));
        room.Present("balu");
        room.Windows.Add(new TrackedWindow(7, new Rect(700, 640, 500, 400)));
        room.Update();
        var balu = room.Pet("balu");

        room.PutOn(balu, new Vec(950, 640));
        Assert.Equal(Support.Platform(7), balu.Support);

        Assert.True(room.RunUntil(() => balu.Support == Support.Floor, 60));
    }

    [Fact]
    public void APetOnAWindowTopThatIsNoLongerHereLeavesThroughTheFlap()
    {
        using var room = new Room(Room.Cat("pixie"));
        room.Present("pixie");
        room.Windows.Add(new TrackedWindow(7, new Rect(700, 640, 500, 400)));
        room.Update();
        var pixie = room.Pet("pixie");
        room.PutOn(pixie, new Vec(950, 640));

        room.Scene.SetPresent([]);

        Assert.True(room.RunUntil(() => pixie.Exited, 30));
        Assert.True(room.RunUntil(() => room.Left.Contains("pixie"), 5));
    }

    [Fact]
    public void APetOnAWindowAboveTheLitterBoxGetsDownToIt()
    {
        using var room = new Room(Room.Cat("mara"));
        var litter = room.Scene.PropOf(PropKind.Litter)!.Body.Pos.X;
        room.Windows.Add(new TrackedWindow(7, new Rect(litter - 150, 900, 300, 140)));
        room.Scene.SetPresent(["mara"], instant: true);
        var mara = room.Pet("mara");
        mara.Pos = new Vec(litter, 850);
        Assert.True(room.RunUntil(() => mara.IsGrounded, 5));
        Assert.Equal(Support.Platform(7), mara.Support);
        mara.Bladder = 0.95;

        // Down over the window's edge, not through its top.
        Assert.True(room.RunUntil(() => mara.Support == Support.Floor, 120));
        Assert.False(new Span(litter - 150, litter + 150).Contains(mara.Pos.X));
        Assert.True(room.RunUntil(() => room.Scene.PropState.LitterDirt > 0, 120));
    }

    [Fact]
    public void APetOnAWindowAboveATreatGetsDownToIt()
    {
        using var room = new Room(Room.Cat("pixie"));
        room.Present("pixie");
        room.Windows.Add(new TrackedWindow(7, new Rect(700, 640, 500, 400)));
        room.Update();
        var pixie = room.Pet("pixie");
        room.PutOn(pixie, new Vec(950, 640));
        pixie.Hunger = 0.95;
        Environment.SetEnvironmentVariable("TF_PICKY", "0");
        try
        {
            room.Scene.Food.Drop(new Vec(900, 1000), 1);
            Assert.True(room.RunUntil(() => room.Scene.Food.Treats.Count == 0, 60));
        }
        finally { Environment.SetEnvironmentVariable("TF_PICKY", null); }
        Assert.Equal(Support.Floor, pixie.Support);
    }
}
