/*
 * Drives a Room of several pets through the scene's all-pets commands (sleep, wake, call) and
 * checks that every pet reacts within a time limit. The pets need not react on the same tick.
 */
using Tierfamilie.Core.Art;
using Tierfamilie.Core.Engine;
using Xunit;

namespace Tierfamilie.Tests.Engine;

public class AllPetsTests
{
    /// <summary>Ticks until every pet has been seen matching at least once.</summary>
    private static bool EachSeen(Room room, Func<Cat, bool> match, double seconds)
    {
        // The set holds profile ids, so a pet that matches on many ticks counts once, and two pets
        // that match on different ticks both count.
        var seen = new HashSet<string>();
        return room.RunUntil(() =>
        {
            seen.UnionWith(room.Scene.Cats.Where(match).Select(c => c.Profile.Id));
            return seen.Count == room.Scene.Cats.Count;
        }, seconds);
    }

    [Fact]
    public void SleepAllThenWakeAll()
    {
        using var room = new Room(Room.Cat("mara"), Room.Dog("balu"));
        room.Present("mara", "balu");

        room.Scene.SleepAll();
        Assert.True(EachSeen(room, c => c.IsSleeping, 10));

        room.Scene.WakeAll();
        Assert.True(EachSeen(room, c => c.Anim == AnimKind.Yawn, 15));
    }

    [Fact]
    public void CallAllBringsEveryPetOver()
    {
        using var room = new Room(Room.Cat("mara"), Room.Cat("donna"), Room.Dog("balu"));
        room.Present("mara", "donna", "balu");

        room.Scene.CallAll(600);

        // The pets are called to x=600, so within 200 px means between 400 and 800, and each must
        // also be seen meowing there.
        Assert.True(EachSeen(room, c => Math.Abs(c.Pos.X - 600) < 200 && c.Anim == AnimKind.Meow, 20));
    }
}
