using Tierfamilie.Core;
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
}
