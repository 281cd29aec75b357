/*
 * Tests dogs in a Room: coming to the mouse when called, fetching a thrown ball, and walks through
 * the flap. Walks start either from Gassi with SetPresent or from a dog waiting at the flap.
 * Room.Left collects the ids the scene's PetLeft reports, which tells a dog that walked out from
 * one that came back on its own.
 */
using Tierfamilie.Core;
using Tierfamilie.Core.Engine;
using Xunit;

namespace Tierfamilie.Tests.Engine;

public class DogTests
{
    [Fact]
    public void DogsComeWhenCalled()
    {
        using var room = new Room(Room.Dog("balu"), Room.Dog("milo"));
        room.Present("balu", "milo");
        // The dogs are called to the mouse, so each must end at heel within 200 px of x=1500.
        room.Host.Mouse = new Vec(1500, 1000);

        room.Scene.CallDogs();

        Assert.True(room.RunUntil(() => room.Scene.Dogs.All(d => d.Status == DogTexts.AtHeel), 30));
        Assert.All(room.Scene.Dogs, d => Assert.InRange(d.Pos.X, 1300, 1700));
    }

    [Fact]
    public void AThrownBallIsFetchedAndBroughtBack()
    {
        using var room = new Room(Room.Dog("balu"));
        room.Present("balu");
        room.Host.Mouse = new Vec(1500, 800);
        var balu = room.Pet("balu");
        var ball = room.Scene.Ball!;

        // Thrown again while the dog would rather doze, as someone at the menu would.
        Assert.True(room.RunUntil(() =>
        {
            // Clock % 15 < Dt holds on one tick in each 15 simulated seconds, so the ball is
            // thrown again every 15 s until balu carries it.
            if (room.Scene.Clock % 15 < Room.Dt) room.Scene.ThrowBall();
            return ball.CarriedBy == balu;
        }, 300));
        // Brought back means dropped, lying on the floor and at rest, near the mouse at x=1500.
        Assert.True(room.RunUntil(() => ball.CarriedBy == null && ball.OnFloor && ball.Still, 60));
        Assert.InRange(ball.Pos.X, 1300, 1700);
    }

    [Fact]
    public void ADogSentForAWalkLeavesThroughTheFlapAndComesBack()
    {
        using var room = new Room(Room.Cat("mara"), Room.Dog("balu"));
        room.Present("mara", "balu");

        // Gassi takes the dogs going out and the dogs coming back. SetPresent then leaves balu out
        // of the pets present.
        room.Scene.Gassi(["balu"], []);
        room.Scene.SetPresent(["mara"]);
        Assert.True(room.RunUntil(() => room.Pet("balu").Status == DogTexts.OnWalk, 5));
        Assert.True(room.RunUntil(() => !room.Scene.Shows("balu"), 60));
        // Balu is in Left only once he has walked out through the flap.
        Assert.Equal(["balu"], room.Left);

        room.Scene.Gassi([], ["balu"]);
        room.Scene.SetPresent(["mara", "balu"]);
        Assert.True(room.RunUntil(() => room.Scene.Shows("balu"), 10));
        var balu = room.Pet("balu");
        // He comes back in at the flap, at most 20 px right of its x.
        Assert.InRange(balu.Pos.X, room.Scene.Flap.Pos.X, room.Scene.Flap.Pos.X + 20);
        // The walk is expected to empty the bladder and leave the dog thirsty at 0.5 or more.
        Assert.True(balu.Bladder < 0.001);
        Assert.True(balu.Thirst >= 0.5);
    }

    [Fact]
    public void ADogOnItsWayOutIsGoneOnceWhenTheRoomIsSetAtOnce()
    {
        using var room = new Room(Room.Cat("mara"), Room.Dog("balu"));
        room.Present("mara", "balu");
        var removed = new List<string>();
        room.Scene.CatRemoved += c => removed.Add(c.Profile.Id);
        room.Scene.Gassi(["balu"], []);
        room.Scene.SetPresent(["mara"]);
        Assert.True(room.RunUntil(() => room.Pet("balu").Status == DogTexts.OnWalk, 5));

        // The session is locked: nobody sees the walk out, so the room is set at once.
        room.Scene.SetPresent(["mara"], instant: true);
        // Runs past the scene's leave fallback, so a late removal would have happened by now. Balu
        // must still be removed exactly once, and Left stays empty because no walk out was seen.
        room.Run(Scene.LeaveFallbackSeconds + 5);

        Assert.Equal(["balu"], removed);
        Assert.Empty(room.Left);
    }

    [Fact]
    public void ADogWaitingAtTheFlapIsLetOutAndComesBack()
    {
        using var room = new Room(Room.Dog("balu"));
        room.Present("balu");
        room.Pet("balu").Bladder = 0.85;

        // A bladder of 0.85 sends the dog to wait at the flap. LetOutWaiting is then expected to
        // report that it let one out.
        Assert.True(room.RunUntil(() => room.Pet("balu").IsWaitingAtFlap, 60));
        Assert.True(room.Scene.LetOutWaiting());
        Assert.True(room.RunUntil(() => !room.Scene.Shows("balu"), 30));
        Assert.True(room.RunUntil(() => room.Scene.Shows("balu"), 60));
        Assert.True(room.Pet("balu").Bladder < 0.01);
        // This dog returned by itself, so nothing reaches Left, unlike the Gassi walk.
        Assert.Empty(room.Left);
    }
}
