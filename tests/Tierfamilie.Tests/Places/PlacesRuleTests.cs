using Tierfamilie.Core.Account;
using Xunit;

namespace Tierfamilie.Tests.Places;

/// <summary>The rules the places jobs rest on: what can be called, sent and walked, and which
/// answers are applied.</summary>
public class PlacesRuleTests
{
    [Fact]
    public async Task WhatEachDeviceMayCallSendOrWalk()
    {
        await using var home = await TwoDevices.Start();
        var (laptop, buero) = (home.Laptop.Places, home.Buero.Places);
        await home.PetsOnLaptop();

        // Here and staying: sent or walked from here, called from elsewhere; a cat never walks.
        Assert.True(laptop.CanSend("mara") && laptop.CanGassi("balu"));
        Assert.False(laptop.CanCall("mara") || laptop.CanGassi("mara"));
        Assert.True(buero.CanCall("mara"));
        Assert.False(buero.CanSend("mara") || buero.CanGassi("balu"));

        // Following by itself it may still be called; once called, not again.
        await buero.CallArrival();
        Assert.True(buero.CanCall("balu"));
        await buero.Call("balu");
        Assert.False(buero.CanCall("balu"));

        // Leaving, it is called back rather than sent or walked, and then stays.
        await laptop.Poll();
        Assert.True(laptop.CanCall("balu"));
        Assert.False(laptop.CanSend("balu") || laptop.CanGassi("balu"));
        await laptop.Call("balu");
        Assert.Contains("balu", laptop.Present);

        // Offline nothing is offered.
        home.Laptop.Line.Down = true;
        await laptop.Poll();
        Assert.False(laptop.CanSend("balu") || laptop.CanGassi("balu") || laptop.CanCall("balu"));
    }

    [Fact]
    public async Task GassiTellsOnlyWhatStopsIt()
    {
        await using var home = await TwoDevices.Start();
        var (laptop, buero) = (home.Laptop.Places, home.Buero.Places);
        await home.PetsOnLaptop();

        // A cat is left out without asking; the dog was called away before the laptop saw it.
        Assert.Null(await laptop.Gassi(["mara"]));
        await buero.Call("balu");
        Assert.Equal("Gassi geht gerade nicht.", await laptop.Gassi(["balu"]));
        Assert.False(laptop.Offline);

        home.Laptop.Line.Down = true;
        await laptop.Poll();
        Assert.Equal(PlacesService.NoConnection, await laptop.Gassi(["balu"]));
    }

    [Fact]
    public async Task SentAwayWithNoOtherDeviceRunningThePetGoesOutside()
    {
        await using var home = await TwoDevices.Start();
        var laptop = home.Laptop.Places;
        await home.PetsOnLaptop();
        await home.Buero.Places.StopReporting();

        await laptop.Send("mara");
        Assert.Equal("hier · geht gleich nach draußen", laptop.PlaceText("mara"));
        await laptop.Left("mara");

        Assert.Equal(new[] { "Mara ist jetzt draußen." }, home.Laptop.Moved);
        Assert.Equal("draußen", laptop.PlaceText("mara"));
    }

    [Fact]
    public async Task AnOlderAnswerIsNotApplied()
    {
        await using var home = await TwoDevices.Start();
        var laptop = home.Laptop.Places;
        await home.PetsOnLaptop();

        var (answered, release) = home.Laptop.Line.HoldNext();
        var poll = laptop.Poll();
        await answered.Task;
        await laptop.Send("mara");
        release.SetResult();
        await poll;

        Assert.True(laptop.IsLeaving("mara"));
    }

    [Fact]
    public async Task ADeviceSignedOutIsNoPlaceToSendTo()
    {
        await using var home = await TwoDevices.Start();
        var laptop = home.Laptop.Places;
        await home.PetsOnLaptop();

        home.Buero.Account.SignOut();
        await home.Buero.Account.Logout;
        await laptop.Send("mara");
        await laptop.Left("mara");

        Assert.Equal("draußen", laptop.PlaceText("mara"));
    }
}
