/*
 * Tests PlacesService between two signed-in devices of one account, built by TwoDevices. Both
 * share one server clock, Now, which tests move forward to expire walks and leaves. A move
 * generally runs in a fixed order: one side starts it (Send, Call, Gassi or CallArrival), and the
 * holding device learns of it by Poll. That device then reports Left, and the receiving side's
 * Poll makes the pet present there. Side records each Moved message and counts PresentChanged, so
 * tests can check what the tray would show.
 */
using Xunit;

namespace Tierfamilie.Tests.Places;

/// <summary>Between devices: PlacesService driven as TrayApp drives it, on two devices of one account.</summary>
public class PlacesJobTests
{
    [Fact]
    public async Task PollListsTheDevicesAndWhereEachPetIs()
    {
        await using var home = await TwoDevices.Start();
        var (laptop, buero) = (home.Laptop.Places, home.Buero.Places);

        // The first poll makes the places known; before any call, each pet reads "draußen".
        await laptop.Poll();
        Assert.True(laptop.Known);
        Assert.Equal("draußen", laptop.PlaceText("mara"));
        await laptop.Call("mara");
        // The Büro device polls only with idle: true, and the device list below shows it as not
        // active with no pets.
        await buero.Poll(idle: true);
        await laptop.Poll();

        Assert.Equal("hier", laptop.PlaceText("mara"));
        Assert.Equal("auf Laptop", buero.PlaceText("mara"));
        Assert.Equal("draußen", buero.PlaceText("balu"));
        Assert.Equal("Laptop", laptop.Device?.Name);
        // The tuples are (Name, Here, Active, Pets); Here marks the device doing the asking.
        Assert.Equal(new[] { ("Laptop", true, true, 1), ("Büro", false, false, 0) },
            laptop.Devices.Select(d => (d.Name, d.Here, d.Active, d.Pets)));
    }

    [Fact]
    public async Task ArrivalAfterTheWelcomeBringsThePetsHere()
    {
        await using var home = await TwoDevices.Start();
        var (laptop, buero) = (home.Laptop.Places, home.Buero.Places);

        await laptop.Poll();
        await laptop.CallArrival();
        Assert.Equal(new[] { "balu", "mara" }, laptop.Present.Order());
        // After the poll and the arrival, PresentChanged reads 2. No Moved message is recorded for
        // an arrival.
        Assert.Equal(2, home.Laptop.PresentChanged);
        Assert.Empty(home.Laptop.Moved);

        // The welcome on the second device: the pets on the laptop follow by themselves.
        await buero.Poll();
        // A welcome on the second device while the pets sit on the laptop. The laptop marks both
        // pets as leaving, and Büro shows they will follow by themselves.
        await buero.CallArrival();
        await laptop.Poll();
        Assert.Equal("auf Laptop · Mara kommt bald von selbst", buero.PlaceText("mara"));
        Assert.Equal(new[] { "balu", "mara" }, laptop.LeavingIds.Order());
    }

    [Fact]
    public async Task SentAwayThePetLeavesAndTheOtherDeviceHasIt()
    {
        await using var home = await TwoDevices.Start();
        var (laptop, buero) = (home.Laptop.Places, home.Buero.Places);
        await home.PetsOnLaptop();
        // Büro's PresentChanged count is taken before the move, so only the raise caused by this
        // move is checked.
        int shown = home.Buero.PresentChanged;

        await laptop.Send("mara");
        // Send takes effect locally at once: the pet is leaving and no longer present, before any
        // Left or poll.
        Assert.True(laptop.IsLeaving("mara"));
        Assert.DoesNotContain("mara", laptop.Present);
        Assert.Equal("hier · unterwegs zu Büro", laptop.PlaceText("mara"));
        await laptop.Left("mara");
        // The Moved message and Büro's presence appear only after the laptop reports Left and Büro
        // polls.
        await buero.Poll();

        Assert.Equal(new[] { "Mara ist jetzt auf Büro." }, home.Laptop.Moved);
        Assert.Equal(new[] { "balu" }, laptop.Present);
        Assert.Equal(new[] { "mara" }, buero.Present);
        Assert.Equal(shown + 1, home.Buero.PresentChanged);
    }

    [Fact]
    public async Task APetIsCalledHereFromTheOtherDevice()
    {
        await using var home = await TwoDevices.Start();
        var (laptop, buero) = (home.Laptop.Places, home.Buero.Places);
        await home.PetsOnLaptop();

        await buero.Call("mara");
        Assert.Equal("auf Laptop · Mara kommt gleich", buero.PlaceText("mara"));
        // The laptop sees the call only on its next poll, and from then on shows the pet on its
        // way to Büro.
        await laptop.Poll();
        Assert.Equal("hier · unterwegs zu Büro", laptop.PlaceText("mara"));
        await laptop.Left("mara");
        await buero.Poll();

        Assert.Equal(new[] { "mara" }, buero.Present);
        Assert.Equal("hier", buero.PlaceText("mara"));
        Assert.Equal("auf Büro", laptop.PlaceText("mara"));
    }

    [Fact]
    public async Task ADogGoesForAWalkAndComesBack()
    {
        await using var home = await TwoDevices.Start();
        var laptop = home.Laptop.Places;
        await home.PetsOnLaptop();

        // A null answer means the walk was accepted. Balu is then leaving for Gassi until the
        // laptop reports Left.
        Assert.Null(await laptop.Gassi(["balu"], 90));
        Assert.Equal(new[] { "balu" }, laptop.GassiLeaving);
        Assert.Equal("hier · geht gleich Gassi", laptop.PlaceText("balu"));
        await laptop.Left("balu");
        Assert.Equal(new[] { "Balu geht Gassi." }, home.Laptop.Moved);
        long back = laptop.Pet("balu")!.WalkUntil!.Value;
        // The return time, WalkUntil, is Now plus 3,600,000 ms (60 minutes), even though 90 was
        // passed.
        Assert.Equal(home.Now + 60 * 60_000, back);
        Assert.Equal("beim Gassi, zurück gegen " + laptop.LocalTime(back), laptop.PlaceText("balu"));

        // Moving the clock to the return time makes the next poll bring the dog back.
        home.Now = back;
        await laptop.Poll();
        Assert.Contains("balu", laptop.Present);
        Assert.Equal(new[] { "balu" }, laptop.TakeBackFromGassi());
        // TakeBackFromGassi hands out a returned dog only once; a second call is empty.
        Assert.Empty(laptop.TakeBackFromGassi());
        Assert.Equal("Balu ist vom Gassi zurück.", home.Laptop.Moved.Last());
    }

    [Fact]
    public async Task RenameThisDeviceAndGoOfflineAndBack()
    {
        await using var home = await TwoDevices.Start();
        var (laptop, buero) = (home.Laptop.Places, home.Buero.Places);
        await laptop.Poll();

        await laptop.Rename("Arbeitszimmer");
        await buero.Poll();
        Assert.Equal("Arbeitszimmer", laptop.Device?.Name);
        Assert.Contains(buero.Devices, d => d is { Name: "Arbeitszimmer", Here: false });

        int changed = 0;
        // Counts Changed events from here on, to show that a connection lost across two polls
        // raises it only once.
        laptop.Changed += () => changed++;
        home.Laptop.Line.Down = true;
        await laptop.Poll();
        await laptop.Poll();
        Assert.True(laptop.Offline);
        Assert.Equal(1, changed);
        home.Laptop.Line.Down = false;
        await laptop.Poll();
        Assert.False(laptop.Offline);
    }

    [Fact]
    public async Task ALeaveNeverReportedCompletesByItself()
    {
        await using var home = await TwoDevices.Start();
        var (laptop, buero) = (home.Laptop.Places, home.Buero.Places);
        await home.PetsOnLaptop();
        await buero.Call("mara");
        await laptop.Poll();
        Assert.True(laptop.IsLeaving("mara"));

        // Left is never called. Advancing the clock by LeaveMs lets the polls complete the move
        // without it.
        home.Now += TierfamilieServer.PlacesState.LeaveMs;
        await buero.Poll();
        await laptop.Poll();

        Assert.Contains("mara", buero.Present);
        Assert.Equal(new[] { "Mara ist jetzt auf Büro." }, home.Laptop.Moved);
    }
}
