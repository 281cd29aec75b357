using Tierfamilie.Core.Art;
using Xunit;

namespace Tierfamilie.Tests.Engine;

public class AllPetsTests
{
    [Fact]
    public void SleepAllThenWakeAll()
    {
        using var room = new Room(Room.Cat("mara"), Room.Dog("balu"));
        room.Present("mara", "balu");

        room.Scene.SleepAll();
        Assert.True(room.RunUntil(() => room.Scene.Cats.All(c => c.IsSleeping), 5));

        room.Scene.WakeAll();
        var yawned = new HashSet<string>();
        Assert.True(room.RunUntil(() =>
        {
            yawned.UnionWith(room.Scene.Cats.Where(c => c.Anim == AnimKind.Yawn).Select(c => c.Profile.Id));
            return yawned.Count == 2;
        }, 15));
    }

    [Fact]
    public void CallAllBringsEveryPetOver()
    {
        using var room = new Room(Room.Cat("mara"), Room.Cat("donna"), Room.Dog("balu"));
        room.Present("mara", "donna", "balu");

        room.Scene.CallAll(600);

        Assert.True(room.RunUntil(() => room.Scene.Cats.All(c => Math.Abs(c.Pos.X - 600) < 120), 20));
    }
}
