/*
 * Turns one pet entry from the server's JSON into a record, filling in defaults for missing or
 * mistyped fields; CatSync.Shown decides whether the profile is kept.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Tierfamilie.Core.Model;

namespace Tierfamilie.Core.Account;

/// <summary>Ein Tier, wie es der Server liefert — Katze oder Hund, mit Profil, Stand und Figur.</summary>
public sealed record ServerCat(
    string? Id,
    string PetId,
    string Name,
    CatProfile? Profile,
    long UpdatedAt,
    bool Deleted,
    JsonObject? State = null,
    string Species = "katze",
    FigureRef? Figure = null)
{
    /// <summary>
    /// Returns null when the element is not an object or lacks a string petId; every other field is
    /// optional.
    /// </summary>
    public static ServerCat? Parse(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Object) return null;
        if (!e.TryGetProperty("petId", out var petIdEl) ||
            petIdEl.ValueKind != JsonValueKind.String) return null;
        string? id = null;
        if (e.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.String)
            id = idEl.GetString();
        var name = e.TryGetProperty("name", out var nEl) && nEl.ValueKind == JsonValueKind.String
            ? nEl.GetString() : "Katze";
        // Eine unbekannte Art wird ohne Profil übernommen.
        var animal = e.TryGetProperty("species", out var spEl) && spEl.ValueKind == JsonValueKind.String
            ? spEl.GetString() : "katze";
        // A species other than katze or hund keeps its name but loses the profile, while state,
        // figure and deletion still come through.
        var shown = CatSync.Shown(animal!);
        var profile = e.TryGetProperty("profile", out var pEl)
            ? CatProfile.FromJson(pEl, animal == "hund") : null;
        // updatedAt must be a whole number that fits in a long; 1.5 or a string yields 0.
        var updatedAt = e.TryGetProperty("updatedAt", out var uEl) && uEl.ValueKind == JsonValueKind.Number && uEl.TryGetInt64(out var u)
            ? u : 0L;
        // Only a JSON true marks deletion; the string "true" or 1 does not.
        var deleted = e.TryGetProperty("deleted", out var dEl) && dEl.ValueKind == JsonValueKind.True;
        JsonObject? state = null;
        if (e.TryGetProperty("state", out var sEl) && sEl.ValueKind == JsonValueKind.Object)
            state = JsonObject.Create(sEl);
        var figure = e.TryGetProperty("figure", out var fiEl)
            ? FigureRef.Parse(fiEl) : null;
        return new ServerCat(id, petIdEl.GetString()!, name!,
                             shown ? profile : null, updatedAt, deleted, state, animal!, figure);
    }
}
