/*
 * Tests how one pet in a Room meets a need. A need is raised and a treat or prop is set up, then
 * the Room ticks until the pet has used it, and the need is checked as met. TF_PICKY is 0 for a
 * pet that eats a treat and 1 for one that snubs it. It is reset to null in finally so later tests
 * don't see it.
 */
using Tierfamilie.Core;
using Tierfamilie.Core.Art;
using Tierfamilie.Core.Engine;
using Xunit;

namespace Tierfamilie.Tests.Engine;

public class CareTests
{
    [Fact]
    public void TreatsDroppedAreEaten()
    {
        using var room = new Room(Room.Cat("mara"));
        room.Present("mara");
        var mara = room.Pet("mara");
        mara.Hunger = 0.95;
        Environment.SetEnvironmentVariable("TF_PICKY", "0");
        try
        {
            // The treat falls 300 px to whichever side keeps it on the 1920 wide screen. A pet at
            // x=1500 gets it at 1200, and a pet at 400 gets it at 700.
            room.Scene.Food.Drop(new Vec(mara.Pos.X < 960 ? mara.Pos.X + 300 : mara.Pos.X - 300, 800));
            Assert.True(room.RunUntil(() => room.Scene.Food.Treats.Count == 0, 120));
        }
        finally { Environment.SetEnvironmentVariable("TF_PICKY", null); }
        Assert.True(mara.Hunger < 0.1);
    }

    [Fact]
    public void AnEmptyBowlClickedIsRefilledAndEatenFrom()
    {
        using var room = new Room(Room.Cat("mara"));
        room.Present("mara");
        // An empty bowl, so the click below must refill it to 1.0.
        room.Scene.PropState.SetLevel(PropKind.Bowl, 0);
        room.Pet("mara").Hunger = 0.8;
        var bowl = room.Scene.PropOf(PropKind.Bowl)!;

        // A press and a release at the bowl's own position count as a click, not a drag.
        bowl.MouseDown(bowl.Body.Pos);
        bowl.MouseUp(bowl.Body.Pos);
        Assert.Equal(1.0, room.Scene.PropState.BowlLevel);

        // The level dropping below 1 shows the pet has eaten from the refilled bowl.
        Assert.True(room.RunUntil(() => room.Scene.PropState.BowlLevel < 1, 600));
        Assert.True(room.Pet("mara").Hunger < 0.3);
    }

    [Fact]
    public void TheFountainIsCleanedAndSwitched()
    {
        using var room = new Room(Room.Cat("mara"));
        room.Present("mara");
        var ps = room.Scene.PropState;
        ps.FountainDirt = 0.9;
        room.Pet("mara").Thirst = 0.8;

        room.Scene.CleanFountain();
        Assert.True(room.RunUntil(() => room.Pet("mara").Thirst == 0, 600));
        Assert.True(ps.FountainOn);
        // After cleaning and the drinking that follows, the dirt is expected at 0.012, compared to
        // 6 decimal places.
        Assert.Equal(0.012, ps.FountainDirt, 6);

        room.Scene.ToggleFountain();
        Assert.False(ps.FountainOn);
    }

    [Fact]
    public void TheLitterBoxIsUsedAndCleaned()
    {
        using var room = new Room(Room.Cat("mara"));
        room.Present("mara");
        room.Pet("mara").Bladder = 0.85;

        // Dirt above 0 is the sign the box has been used.
        Assert.True(room.RunUntil(() => room.Scene.PropState.LitterDirt > 0, 600));
        Assert.True(room.Pet("mara").Bladder < 0.1);

        room.Scene.CleanLitter();
        Assert.Equal(0, room.Scene.PropState.LitterDirt);
    }

    [Fact]
    public void ATreatOnAWindowTopIsReachedByAJump()
    {
        using var room = new Room(Room.Cat("pixie"));
        room.Present("pixie");
        // Window 7 spans x 700 to 1200 with its top at y=860, so a treat dropped at (950, 700)
        // comes to rest on that top.
        room.Windows.Add(new TrackedWindow(7, new Rect(700, 860, 500, 300)));
        var pixie = room.Pet("pixie");
        pixie.Hunger = 0.9;
        Environment.SetEnvironmentVariable("TF_PICKY", "0");
        try
        {
            room.Scene.Food.Drop(new Vec(950, 700), 1);
            Assert.True(room.RunUntil(() => room.Scene.Food.Treats.Count == 0, 30));
        }
        finally { Environment.SetEnvironmentVariable("TF_PICKY", null); }
        // Ending on platform 7 shows the pet jumped up onto the window top to eat.
        Assert.Equal(Support.Platform(7), pixie.Support);
    }

    [Fact]
    public void ASnubbedTreatIsScratchedOverAndLeftToFade()
    {
        using var room = new Room(Room.Cat("mara"));
        room.Present("mara");
        var mara = room.Pet("mara");
        double removedAtAge = 0;
        // Records the treat's Age when it is removed, so the test can tell a faded treat from an
        // eaten one.
        room.Scene.Food.Removed += t => removedAtAge = t.Age;
        Environment.SetEnvironmentVariable("TF_PICKY", "1");
        try
        {
            // Dropped 200 px to the screen-side of the pet. Expected next are a swat, then
            // grooming or looking around, then removal.
            room.Scene.Food.Drop(new Vec(mara.Pos.X < 960 ? mara.Pos.X + 200 : mara.Pos.X - 200, 900), 1);
            Assert.True(room.RunUntil(() => mara.Anim == AnimKind.Swat, 20));
            Assert.True(room.RunUntil(() => mara.Anim is AnimKind.Groom or AnimKind.LookAround, 20));
            Assert.True(room.RunUntil(() => room.Scene.Food.Treats.Count == 0, 60));
        }
        finally { Environment.SetEnvironmentVariable("TF_PICKY", null); }
        // An age above 40 means the treat lay there untouched until it faded.
        Assert.True(removedAtAge > 40);
    }
}
