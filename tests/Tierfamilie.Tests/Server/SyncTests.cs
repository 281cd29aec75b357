using Tierfamilie.Core.Account;
using Tierfamilie.Core.Model;
using Xunit;

namespace Tierfamilie.Tests.Server;

/// <summary>Two devices of one account keeping their pets in step through the stand-in.</summary>
public class SyncTests
{
    [Fact]
    public async Task AddedPetItsNeedsAndItsDeletionReachTheOtherDevice()
    {
        await using var server = await StandIn.Start();
        var needs = new Dictionary<string, double>();
        var laptopCats = new AppSettings();
        var laptop = await server.SignIn("du@example.com", "Laptop", laptopCats, _ => needs.Count > 0 ? needs : null);
        var officeCats = new AppSettings();
        var office = await server.SignIn("du@example.com", "Büro", officeCats);

        await laptop.AddCat("Minka");
        await office.Sync();
        var minka = Assert.Single(officeCats.Cats);
        Assert.Equal("Minka", minka.Name);

        needs[CatState.Hunger] = 0.25;
        await laptop.Sync();
        await office.Sync();
        Assert.Equal(0.25, office.ServerState(minka.Id)![CatState.Hunger]);

        laptopCats.Cats = [];
        await laptop.Sync();
        await office.Sync();
        Assert.Empty(officeCats.Cats);
        Assert.Null(laptop.LastError);
    }

    [Fact]
    public async Task AnEditMadeWhileASyncRunsIsPushedByTheNextSyncSoon()
    {
        await using var server = await StandIn.Start();
        var laptopCats = new AppSettings();
        var laptop = await server.SignIn("du@example.com", "Laptop", laptopCats);
        var officeCats = new AppSettings();
        var office = await server.SignIn("du@example.com", "Büro", officeCats);
        await laptop.AddCat("Minka");

        Task running;
        // The stand-in answers only once the edit is made.
        lock (server.State)
        {
            running = laptop.Sync();
            laptopCats.Cats = [laptopCats.Cats.Single() with { Name = "Mieze" }];
            // As the program's push timer does, while that sync still runs.
            laptop.SyncSoon();
        }
        await running;

        var synced = laptop.LastSync;
        laptop.SyncSoon();
        // Continuations run on other threads here, so a quick answer may end the sync before this line.
        Assert.True(laptop.Syncing || laptop.LastSync != synced);
        while (laptop.Syncing) await Task.Delay(10);
        await office.Sync();
        Assert.Equal("Mieze", Assert.Single(officeCats.Cats).Name);
    }
}
