using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Tierfamilie.Core.Model;

namespace Tierfamilie.Core.Account;

/// <summary>Der Abgleich der Tiere zwischen Gerät und Server.</summary>
public static class CatSync
{
    /// Arten, die abgeglichen werden.
    public static bool Shown(string species) =>
        species == "katze" || species == "hund";

    /// <summary>
    /// Unix milliseconds, the unit used for all UpdatedAt and tombstone times.
    /// </summary>
    public static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// Einen neuen lokalen Stand vermerken: Geänderte Profile bekommen einen neuen Zeitstempel,
    /// verschwundene werden als gelöscht vorgemerkt.
    /// </summary>
    public static void CatsChanged(SyncState state, IReadOnlyList<CatProfile> cats, long now)
    {
        // Direkt nach der Anmeldung zählt der lokale Stand als alt, damit der Server gewinnt.
        var at = state.Fresh == true ? 0 : now;
        // Fresh is cleared on the first call, so only that one change gets time 0 and loses to the
        // server.
        state.Fresh = null;
        foreach (var c in cats)
        {
            var mirror = c.CanonicalJson();
            // A profile with no snapshot entry always counts as changed. Unchanged ones keep their
            // old time.
            if (state.Snapshot.GetValueOrDefault(c.Id) != mirror)
            {
                state.UpdatedAt[c.Id] = at;
                state.Snapshot[c.Id] = mirror;
            }
        }
        var ids = cats.Select(c => c.Id).ToHashSet();
        // Copied to a list because the snapshot is modified inside the loop. Deletions share the
        // time of the changes.
        foreach (var gone in state.Snapshot.Keys.Where(id => !ids.Contains(id)).ToList())
        {
            state.Tombstones[gone] = at;
            state.Snapshot.Remove(gone);
        }
    }

    /// <summary>
    /// Den body fuer den <c>POST /data/push</c> bauen.
    /// Jedes Profil mit Art, Zeitstempel und gegebenenfalls petId und Stand, dazu Löschungen mit deleted.
    /// <c>remote</c> haelt Schluessel des Stands, die das Gerät nicht kennt; sie bleiben erhalten.
    /// </summary>
    public static JsonObject PushBody(
        SyncState state, IReadOnlyList<CatProfile> cats,
        Func<string, IReadOnlyDictionary<string, double>?> catState,
        IReadOnlyDictionary<string, JsonObject>? remote = null)
    {
        var arr = new JsonArray();
        foreach (var c in cats)
        {
            var item = new JsonObject
            {
                ["id"] = c.Id,
                ["species"] = c.IsDog ? "hund" : "katze",
                ["profile"] = c.ToServerJson(),
                ["updatedAt"] = state.UpdatedAt.GetValueOrDefault(c.Id)
            };
            if (state.PetIds.TryGetValue(c.Id, out var petId)) item["petId"] = petId;
            if (catState(c.Id) is { } s)
            {
                // Keys the server holds stay in place. Local values overwrite them, clamped to
                // 0..1, so 1.4 becomes 1 and -0.2 becomes 0.
                var merged = remote is not null && remote.TryGetValue(c.Id, out var old)
                    ? (JsonObject)old.DeepClone() : new JsonObject();
                foreach (var (key, value) in s) merged[key] = Math.Clamp(value, 0, 1);
                // The state is left out when both the server state and the local state are empty.
                if (merged.Count > 0) item["state"] = merged;
            }
            arr.Add(item);
        }
        // Tombstones follow the profiles and carry only id, deleted and time.
        foreach (var (id, at) in state.Tombstones)
            arr.Add(new JsonObject { ["id"] = id, ["deleted"] = true, ["updatedAt"] = at });
        return new JsonObject { ["pets"] = arr };
    }

    /// <summary>
    /// Den Stand des Servers ins Gerät zusammenführen. Neue Tiere ohne eigene ID bekommen eine
    /// aus ihrer petId; <c>added</c> meldet, dass solche Tiere hinzugekommen sind.
    /// </summary>
    public static (List<CatProfile> cats, bool added)
        Apply(SyncState state, IReadOnlyList<CatProfile> local,
              IReadOnlyList<ServerCat> server, long now)
    {
        var cats = local.ToList();
        var added = false;
        // Seeded with the known petIds, so one server pet yields at most one new local pet per
        // call.
        var known = new HashSet<string>(state.PetIds.Values, StringComparer.Ordinal);
        foreach (var s in server.Where(x => Shown(x.Species)))
        {
            if (s.Id is null)
            {
                // Noch unbekanntes Tier: neu anlegen, mit Art und Name vom Server.
                if (!known.Contains(s.PetId))
                {
                    var profile =
                        s.Species == "hund"
                            ? CatProfile.MakeNewDog(cats, null, null)
                            : CatProfile.MakeNew(cats);
                    // The local id uses the last 12 characters of petId. A 20-character petId
                    // gives "pet-" plus characters 9 to 20; shorter ones are used whole.
                    var tail = s.PetId.Length <= 12 ? s.PetId : s.PetId.Substring(s.PetId.Length - 12);
                    var born = profile with { Id = "pet-" + tail, Name = s.Name };
                    cats.Add(born);
                    state.PetIds[born.Id] = s.PetId;
                    state.UpdatedAt[born.Id] = now;
                    known.Add(s.PetId);
                    added = true;
                }
                continue;
            }
            // The mapping is recorded before the deletion check, so deleted pets keep their petId
            // too.
            state.PetIds[s.Id] = s.PetId;
            var index = cats.FindIndex(c => c.Id == s.Id);
            if (s.Deleted)
            {
                // Gelöscht, außer das Tier wurde hier danach noch geändert.
                state.Tombstones.Remove(s.Id);
                // When times are equal the server wins. A missing local time counts as 0.
                if (index < 0 || state.UpdatedAt.GetValueOrDefault(s.Id) <= s.UpdatedAt)
                {
                    if (index >= 0)
                    {
                        cats.RemoveAt(index);
                    }
                    state.UpdatedAt.Remove(s.Id);
                }
                continue;
            }
            // The default of -1 lets a server time of 0 apply. The entry is skipped only when the
            // pet exists locally.
            if (s.UpdatedAt <= state.UpdatedAt.GetValueOrDefault(s.Id, -1) && index >= 0) continue;
            // Hier später gelöscht: die Löschung gewinnt.
            if (state.Tombstones.TryGetValue(s.Id, out var t) && t >= s.UpdatedAt) continue;
            if (s.Profile is { } remoteProfile)
            {
                var incoming = remoteProfile with { Id = s.Id };
                if (index >= 0)
                    cats[index] = incoming;
                else
                    cats.Add(incoming);
            }
            else if (index >= 0)
            {
                // Ohne Profil wird nur der Name übernommen.
                cats[index] = cats[index] with { Name = s.Name };
            }
            else if (s.Species == "hund")
            {
                cats.Add(CatProfile.MakeNewDog(cats, s.Name, s.Id) with { Id = s.Id });
            }
            // Also recorded when nothing was added, for example a cat without a profile.
            state.UpdatedAt[s.Id] = s.UpdatedAt;
        }
        // Figuren vom Server übernehmen, bei gelöschten oder figurlosen Tieren entfernen.
        foreach (var s in server.Where(x => Shown(x.Species)))
        {
            // Pets without an id are matched through their petId. If no entry matches, the result
            // is null and the pet is skipped.
            var id = s.Id ?? state.PetIds.FirstOrDefault(kv => kv.Value == s.PetId).Key;
            if (id is null) continue;
            if (s.Figure is not null && !s.Deleted)
                state.Figures[id] = s.Figure;
            else
                state.Figures.Remove(id);
        }
        var have = cats.Select(c => c.Id).ToHashSet();
        // Drops figures of pets that are no longer in the list, including ones removed above.
        foreach (var stale in state.Figures.Keys.Where(k => !have.Contains(k)).ToList())
        {
            state.Figures.Remove(stale);
        }
        // Löschvermerke, die der Server nicht mehr führt, verwerfen.
        var serverIds = server.Where(s => s.Id is not null).Select(s => s.Id!).ToHashSet();
        // Keeps only the tombstones whose id appears in this server response.
        foreach (var stale in state.Tombstones.Keys.Where(k => !serverIds.Contains(k)).ToList())
        {
            state.Tombstones.Remove(stale);
        }
        // Rebuilt so that the next CatsChanged does not treat server data as local changes.
        state.Snapshot = cats.ToDictionary(c => c.Id, c => c.CanonicalJson());
        return (cats, added);
    }
}
