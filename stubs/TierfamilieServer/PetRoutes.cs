// Stand-in for the account server: the sample pets (the core's own default cats and dogs), taking
// samples onto an account, and the pet sync between the devices of an account.

using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Mvc;
using Tierfamilie.Core.Model;
using static TierfamilieServer.Body;

namespace TierfamilieServer;

public static class PetRoutes
{
    /// <summary>The samples on offer; each key is the id the pet gets on an account.</summary>
    static IEnumerable<CatProfile> Samples => CatProfile.Defaults.Concat(CatProfile.DefaultDogs);

    public static void Map(RouteGroupBuilder api)
    {
        api.MapGet("samples", () => Results.Json(new JsonObject
        {
            ["samples"] = new JsonArray([.. Samples.Select(p => (JsonNode)new JsonObject
            {
                ["key"] = p.Id, ["species"] = p.IsDog ? "hund" : "katze", ["name"] = p.Name, ["profile"] = p.ToServerJson(),
            })]),
        }));

        api.MapPost("pets/samples", (HttpContext http, ServerState s, [FromBody] JsonObject? body) => s.Signed(http, c =>
        {
            if (body?["keys"] is not JsonArray keys)
                return Reply.Error(StatusCodes.Status400BadRequest, "keys", "Es wurde kein Tier ausgewählt.");
            foreach (var sample in Samples.Where(p => keys.Any(k => k is JsonValue v && v.TryGetValue(out string? key) && key == p.Id)))
            {
                // A sample already living on the account stays as it is; a deleted one comes back.
                if (c.Account.Pets.TryGetValue(sample.Id, out var pet) && !pet.Deleted) continue;
                pet ??= c.Account.Pets[sample.Id] = new PetRecord { Id = sample.Id };
                Take(pet, sample.IsDog ? "hund" : "katze", sample.ToServerJson(), s.NowMs);
            }
            return Answer(c.Account, s.NowMs);
        }));

        api.MapGet("sync/pets", (HttpContext http, ServerState s) => s.Signed(http, c => Answer(c.Account, s.NowMs)));

        api.MapPut("sync/pets", (HttpContext http, ServerState s, [FromBody] JsonObject? body) => s.Signed(http, c =>
        {
            if (body?["pets"] is not JsonArray pets)
                return Reply.Error(StatusCodes.Status400BadRequest, "pets", "Die Tiere fehlen in der Anfrage.");
            Merge(c.Account, pets);
            return Answer(c.Account, s.NowMs);
        }));
    }

    /// <summary>The sync answer: every pet of the account, deleted ones as such, and the time.</summary>
    public static IResult Answer(UserAccount account, long now) => Results.Json(new JsonObject
    {
        ["pets"] = new JsonArray([.. account.Pets.Values.Select(p => (JsonNode)p.ToJson())]),
        ["serverTime"] = now,
    });

    /// <summary>
    /// Takes what a device sends into the account, by id and updatedAt: a change wins when it is
    /// newer, a deletion also at the same time. A pet not known yet is added. The needs a device
    /// sends are taken as they come, since the device merged them with the server's already.
    /// </summary>
    public static void Merge(UserAccount account, JsonArray pets)
    {
        foreach (var item in pets.OfType<JsonObject>())
        {
            if (Str(item, "id") is not { Length: > 0 } id) continue;
            long at = Long(item, "updatedAt");
            account.Pets.TryGetValue(id, out var pet);
            if (True(item, "deleted"))
            {
                if (pet is { Deleted: false } && at >= pet.UpdatedAt)
                {
                    pet.Deleted = true;
                    pet.UpdatedAt = at;
                    pet.State = null;
                }
                continue;
            }
            if (pet is null || at > pet.UpdatedAt)
            {
                pet ??= account.Pets[id] = new PetRecord { Id = id };
                Take(pet, Str(item, "species") ?? "katze", item["profile"] as JsonObject, at);
            }
            if (!pet.Deleted && item["state"] is JsonObject state) pet.State = (JsonObject)state.DeepClone();
        }
    }

    static void Take(PetRecord pet, string species, JsonObject? profile, long at)
    {
        pet.Species = species;
        pet.Profile = (JsonObject?)profile?.DeepClone();
        pet.Name = Str(profile, "name") ?? (pet.Name.Length > 0 ? pet.Name : species == "hund" ? "Hund" : "Katze");
        pet.UpdatedAt = at;
        pet.Deleted = false;
    }
}
