/*
 * Checks that a pet's needs, the fountain switch, the bowl level, the litter dirt and the dragged
 * bowl's position outlast the scene. A second Room over the same data folder and settings must
 * read them all back.
 */
using Tierfamilie.Core.Engine;
using Xunit;

namespace Tierfamilie.Tests.Engine;

public class NeedsTests
{
    [Fact]
    public void NeedsAndPropStateSurviveANewScene()
    {
        using var room = new Room(Room.Cat("mara"));
        room.Present("mara");
        var mara = room.Pet("mara");
        (mara.Hunger, mara.Thirst, mara.Bladder, mara.Affection) = (0.2, 0.1, 0.3, 0.8);
        room.Scene.ToggleFountain();
        room.Scene.PropState.SetLevel(PropKind.Bowl, 0.4);
        room.Scene.PropState.LitterDirt = 0.5;
        var bowl = room.Scene.PropOf(PropKind.Bowl)!;
        bowl.MouseDown(bowl.Body.Pos);
        // Dragging the bowl to x=800 moves the prop, and that position must come back in the next
        // scene.
        bowl.MouseDragged(bowl.Body.Pos with { X = 800 });
        bowl.MouseUp(bowl.Body.Pos with { X = 800 });
        // The scene saves once a minute.
        room.Run(61);
        // Taken after 61 simulated seconds, so the needs have drifted: hunger has risen above its
        // starting 0.2.
        var saved = mara.State();

        using var next = new Room(room);
        next.Present("mara");

        var again = next.Pet("mara").State();
        Assert.True(saved["hunger"] > 0.2);
        // Each need must match within 0.005, which allows for the ticks Present runs in the new
        // room.
        Assert.All(saved, kv => Assert.True(Math.Abs(kv.Value - again[kv.Key]) < 0.005, $"{kv.Key} {kv.Value} {again[kv.Key]}"));
        Assert.False(next.Scene.PropState.FountainOn);
        Assert.Equal(0.4, next.Scene.PropState.BowlLevel);
        Assert.Equal(0.5, next.Scene.PropState.LitterDirt);
        Assert.Equal(800, next.Scene.PropOf(PropKind.Bowl)!.Body.Pos.X);
    }
}
