/*
 * Tests the merge rules of CatSync. SyncState carries per-pet UpdatedAt times, canonical
 * snapshots, pet ids, tombstones and a Fresh flag. Apply merges server pets into the local list,
 * CatsChanged stamps local edits, and PushBody builds the "pets" array sent up. Each test compares
 * the times handed to these calls.
 */
using System.Text.Json.Nodes;
using Tierfamilie.Core.Account;
using Tierfamilie.Core.Model;
using Xunit;

namespace Tierfamilie.Tests.Server;

/// <summary>The merge rules of CatSync that the pet sync rests on.</summary>
public class CatSyncTests
{
    static readonly CatProfile Mara = CatProfile.Defaults[0];

    /// <summary>
    /// Builds a server pet with petId "p-" plus the profile id. An overriding name is written into
    /// both the name field and the profile.
    /// </summary>
    static ServerCat Server(CatProfile p, long at, bool deleted = false, string? name = null)
        => new(p.Id, "p-" + p.Id, name ?? p.Name, p with { Name = name ?? p.Name }, at, deleted);

    /// <summary>
    /// A state in which the profile was last changed locally at the given time, with its canonical
    /// JSON as snapshot.
    /// </summary>
    static SyncState Known(CatProfile p, long at)
        => new() { UpdatedAt = { [p.Id] = at }, Snapshot = { [p.Id] = p.CanonicalJson() } };

    [Fact]
    public void NewerServerChangeWinsAnOlderOneDoesNot()
    {
        // The local change is at 100. A server change at 200 replaces it, one at 50 is ignored;
        // 300 is the current time.
        var (newer, _) = CatSync.Apply(Known(Mara, 100), [Mara], [Server(Mara, 200, name: "Neu")], 300);
        var (older, _) = CatSync.Apply(Known(Mara, 100), [Mara], [Server(Mara, 50, name: "Alt")], 300);

        Assert.Equal("Neu", Assert.Single(newer).Name);
        Assert.Equal("Mara", Assert.Single(older).Name);
    }

    [Fact]
    public void ServerDeletionRemovesThePetUnlessItChangedHereLater()
    {
        var state = Known(Mara, 200);
        var (same, _) = CatSync.Apply(state, [Mara], [Server(Mara, 200, deleted: true)], 300);
        // A local change at 300 beats the server's deletion at 200, so the pet stays.
        var (later, _) = CatSync.Apply(Known(Mara, 300), [Mara], [Server(Mara, 200, deleted: true)], 400);

        Assert.Empty(same);
        Assert.False(state.UpdatedAt.ContainsKey(Mara.Id));
        Assert.Single(later);
    }

    [Fact]
    public void LocalDeletionIsPushedAsTombstoneBeatsOlderServerChangesAndEndsWhenTheServerDropsIt()
    {
        var state = Known(Mara, 100);
        // An empty pet list at 200 records Mara's deletion, which PushBody then sends as a
        // tombstone with updatedAt 200.
        CatSync.CatsChanged(state, [], 200);

        var push = CatSync.PushBody(state, [], _ => null)["pets"]!.AsArray().Single()!;
        Assert.Equal("""{"id":"mara","deleted":true,"updatedAt":200}""", push.ToJsonString());

        // A server version at 150 is older than the tombstone's 200, so the pet isn't restored and
        // the tombstone stays.
        var (kept, _) = CatSync.Apply(state, [], [Server(Mara, 150)], 300);
        Assert.Empty(kept);
        Assert.True(state.Tombstones.ContainsKey(Mara.Id));

        // Once the server list no longer has the pet, the tombstone is dropped.
        CatSync.Apply(state, [], [], 400);
        Assert.Empty(state.Tombstones);
    }

    [Fact]
    public void FirstRoundAfterSignInCountsLocalPetsAsOldLaterChangesAsNow()
    {
        var state = new SyncState { Fresh = true };
        CatSync.CatsChanged(state, [Mara], 500);
        // While Fresh, the first round stamps local pets with 0, so any server version wins. An
        // unchanged list keeps 0; an edit at 700 is stamped 700.
        Assert.Equal(0, state.UpdatedAt[Mara.Id]);

        CatSync.CatsChanged(state, [Mara], 600);
        Assert.Equal(0, state.UpdatedAt[Mara.Id]);
        CatSync.CatsChanged(state, [Mara with { Name = "Mia" }], 700);
        Assert.Equal(700, state.UpdatedAt[Mara.Id]);
    }

    [Fact]
    public void ServerPetWithoutIdIsBornHereOnceFromItsPetId()
    {
        var state = new SyncState();
        var pet = new ServerCat(null, "abcdefgh123456789012", "Tiger", null, 100, false);

        var (cats, added) = CatSync.Apply(state, [], [pet], 200);
        var (again, addedAgain) = CatSync.Apply(state, cats, [pet], 300);

        var born = Assert.Single(cats);
        // The new id is "pet-" plus the last 12 characters of the 20-character petId, here
        // "123456789012". The second Apply finds that pet already present and reports nothing
        // added.
        Assert.Equal(("pet-123456789012", "Tiger"), (born.Id, born.Name));
        Assert.True(added);
        Assert.Single(again);
        Assert.False(addedAgain);
    }

    [Fact]
    public void PushedNeedsAreClampedAndKeepTheServersOtherKeys()
    {
        var state = Known(Mara, 100);
        state.PetIds[Mara.Id] = "p-mara";
        var remote = new Dictionary<string, JsonObject> { [Mara.Id] = new() { ["hunger"] = 0.5, ["mood"] = 0.7 } };

        var item = CatSync.PushBody(state, [Mara], _ => new Dictionary<string, double> { ["hunger"] = 1.4, ["thirst"] = -0.2 }, remote)["pets"]![0]!;

        Assert.Equal("p-mara", (string?)item["petId"]);
        Assert.Equal(100, (long)item["updatedAt"]!);
        // Local hunger 1.4 is clamped to 1 and thirst -0.2 to 0, replacing remote hunger 0.5. The
        // server-only mood 0.7 is kept.
        Assert.Equal(new Dictionary<string, double> { ["hunger"] = 1, ["mood"] = 0.7, ["thirst"] = 0 },
            CatState.Numbers(item["state"]!.AsObject()));
    }
}
