/*
 * Tests sign-in by mailed code, shared user fields, the deletion request and lost tokens. Each
 * device is an AccountService signed in against the in-process StandIn server, whose ServerState
 * tests read and change directly.
 */
using Tierfamilie.Core.Account;
using Xunit;

namespace Tierfamilie.Tests.Server;

/// <summary>Sign-in, the account and the request to delete it, through the stand-in.</summary>
public class SignInTests
{
    [Fact]
    public async Task CodeSignsInAWrongCodeIsRefusedAndSignOutEndsIt()
    {
        await using var server = await StandIn.Start();
        var account = server.Device("Laptop");

        // The address is given with spaces, yet the code is found under the trimmed address.
        await account.RequestCode(" du@example.com ");
        string code = server.CodeFor("du@example.com");
        // Picks a six-digit code certain to differ from the real one.
        var wrong = await Assert.ThrowsAsync<ApiError>(() => account.Verify("du@example.com", code == "000000" ? "000001" : "000000"));
        Assert.Equal((400, "code", TierfamilieServer.AccountRoutes.WrongCode), (wrong.Status, wrong.Code, wrong.Message));
        Assert.False(account.IsSignedIn);

        await account.Verify("du@example.com", code);
        Assert.True(account.IsSignedIn);
        Assert.Equal("du@example.com", account.Email);
        Assert.Equal("Laptop", server.State.Accounts["du@example.com"].Devices.Single().Name);

        account.SignOut();
        // SignOut only starts the logout. Awaiting Logout is needed before checking that the
        // server holds no tokens.
        await account.Logout;
        Assert.False(account.IsSignedIn);
        Assert.Empty(server.State.Tokens);
    }

    [Fact]
    public async Task UpdateUserIsWhatLoadUserReadsOnAnotherDevice()
    {
        await using var server = await StandIn.Start();
        var one = await server.SignIn("du@example.com", "Laptop");
        var two = await server.SignIn("du@example.com", "Büro");

        // Values written by one device are read back on the second device via LoadUser.
        await one.UpdateUser(household: "beides", onboarded: true);
        await two.LoadUser();

        Assert.Equal(("beides", true), (two.Household, two.Onboarded));
    }

    [Fact]
    public async Task DeletionRequestIsPendingUntilWithdrawn()
    {
        await using var server = await StandIn.Start();
        var one = await server.SignIn("du@example.com", "Laptop");
        var two = await server.SignIn("du@example.com", "Büro");

        await one.RequestDeletion();
        Assert.True(one.DeletionPending);
        Assert.Contains("du@example.com", one.DeletionNotice);
        await two.RefreshDeletion();
        Assert.True(two.DeletionPending);

        await two.WithdrawDeletion();
        Assert.False(two.DeletionPending);
        await one.RefreshDeletion();
        Assert.False(one.DeletionPending);
    }

    [Fact]
    public async Task ATokenTheServerNoLongerKnowsSignsTheDeviceOutAndSaysWhy()
    {
        await using var server = await StandIn.Start();
        var leaving = await server.SignIn("du@example.com", "Laptop");
        var other = await server.SignIn("du@example.com", "Büro");
        await leaving.RequestDeletion();

        // Clearing every token makes both devices' next Sync fail as signed out. The device with a
        // pending deletion gets DeletedText, the other ExpiredText.
        server.State.Tokens.Clear();
        await leaving.Sync();
        await other.Sync();

        Assert.False(leaving.IsSignedIn || other.IsSignedIn);
        Assert.Equal(AccountService.DeletedText, leaving.LastError);
        Assert.Equal(AccountService.ExpiredText, other.LastError);
    }
}
