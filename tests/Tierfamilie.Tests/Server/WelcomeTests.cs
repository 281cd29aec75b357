using Tierfamilie.Core.Account;
using Tierfamilie.Core.Model;
using Xunit;

namespace Tierfamilie.Tests.Server;

/// <summary>The welcome (OnboardingFlow) from the first page to done, through the stand-in.</summary>
public class WelcomeTests
{
    /// <summary>
    /// On stays null until the flow calls Set, so asserting it true proves the autostart answer was
    /// applied.
    /// </summary>
    sealed class Autostart : IAutostartSwitch
    {
        public bool? On;
        public bool CanSwitch => true;
        public void Set(bool on) => On = on;
    }

    [Fact]
    public async Task WelcomeSetsUpTheHouseholdAndASecondDeviceOnlyAnswersWhatIsLeft()
    {
        await using var server = await StandIn.Start();
        var settings = new AppSettings();
        var account = server.Device("Laptop", settings);
        var autostart = new Autostart();
        var flow = new OnboardingFlow(account, settings, autostart);

        while (flow.Page != OnboardingPage.Account) await flow.Next();
        flow.Email = "du@example.com";
        await flow.Next();
        Assert.Equal(OnboardingPage.Code, flow.Page);
        await flow.EnterCode(0, server.CodeFor("du@example.com"));
        Assert.Equal(OnboardingPage.Household, flow.Page);
        flow.Choose(Household.Both);
        await flow.Next();
        Assert.Equal(OnboardingPage.Pets, flow.Page);
        // Unticks every suggested sample except mara and balu and then adds one own cat, so
        // exactly three pets should be saved.
        foreach (var sample in flow.SamplesForHousehold.Where(s => s.Key is not ("mara" or "balu")))
            flow.Toggle(sample.Key, false);
        flow.ToggleOwn("katze", true);
        flow.SetOwnName("katze", "Minka");
        await flow.Next();
        Assert.Equal(OnboardingPage.Autostart, flow.Page);
        await flow.AnswerAutostart(true);

        Assert.Null(flow.Message);
        Assert.True(flow.IsCompleted);
        Assert.True(autostart.On);
        Assert.True(account.Onboarded);
        Assert.Equal(new[] { "Balu", "Mara", "Minka" }, settings.Cats.Select(c => c.Name).Order());
        Assert.True(server.State.Accounts["du@example.com"].Onboarded);

        var settings2 = new AppSettings();
        var flow2 = new OnboardingFlow(server.Device("Büro", settings2), settings2, new Autostart());
        flow2.SkipTour();
        flow2.Email = "du@example.com";
        await flow2.Next();
        await flow2.EnterCode(0, server.CodeFor("du@example.com"));

        Assert.Equal(OnboardingPage.Autostart, flow2.Page);
        Assert.Equal(new[] { "Balu", "Mara", "Minka" }, settings2.Cats.Select(c => c.Name).Order());
        await flow2.AnswerAutostart(false);
        Assert.True(flow2.IsCompleted);
    }

    [Fact]
    public async Task ARefusedCodeEmptiesTheBoxesAndTheInputStartsAgainInTheFirst()
    {
        await using var server = await StandIn.Start();
        var settings = new AppSettings();
        var flow = new OnboardingFlow(server.Device("Laptop", settings), settings, new Autostart());
        flow.SkipTour();
        flow.Email = "du@example.com";
        await flow.Next();
        // Picks whichever of two six-digit codes differs from the issued one, so the entry is
        // always refused.
        var wrong = server.CodeFor("du@example.com") == "000000" ? "111111" : "000000";

        var focus = await flow.EnterCode(0, wrong);

        Assert.Equal(OnboardingPage.Code, flow.Page);
        Assert.NotNull(flow.Message);
        Assert.Equal("", flow.Code);
        Assert.Equal(0, focus);
        Assert.Equal(0, flow.CodeFocus);
    }
}
