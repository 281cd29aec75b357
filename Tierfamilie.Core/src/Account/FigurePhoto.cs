/*
 * Reads JSON from the account endpoints into two records: one photo the reader sent with its
 * verdict, and the check of the whole figure. Absent fields get defaults, such as an empty id, a
 * zero size or a null view.
 */
namespace Tierfamilie.Core.Account;

using System.Text.Json;

/// <summary>A photo the reader sent, and whether the check thinks it will do.</summary>
public sealed record FigurePhoto(
    string Id,
    int Width,
    int Height,
    bool? Ok,
    string?View,
    IReadOnlyList<string> Problems,
    IReadOnlyList<string> Warnings)
{
    public static FigurePhoto Parse(JsonElement e)
    {
        // Ok stays null unless "ok" is a JSON boolean, so a photo not yet checked stays distinct
        // from one that failed.
        bool? ok = e.TryGetProperty("ok", out var o) &&
                   o.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? o.GetBoolean()
            : null;

        return new FigurePhoto(
            Id: Json.Str(e, "id") ?? "",
            Width: Json.Int(e, "width", 0),
            Height: Json.Int(e, "height", 0),
            Ok: ok,
            View: Json.Str(e, "view"),
            Problems: Json.Strings(e, "problems"),
            Warnings: Json.Strings(e, "warnings"));
    }
}

/// <summary>Whether the figure is good enough to draw.</summary>
public sealed record FigureCheck(
    bool Ok,
    int Valid,
    string?Species,
    IReadOnlyDictionary<string, bool> Views,
    IReadOnlyList<string> Problems)
{
    public static FigureCheck?Parse(JsonElement e)
    {
        // A non-object input yields null rather than a check.
        if (e.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var views = new Dictionary<string, bool>();
        if (e.TryGetProperty("views", out var v) && v.ValueKind == JsonValueKind.Object)
        {
            foreach (var p in v.EnumerateObject())
            {
                // Any value other than true, including false, null or a string, marks that view as
                // not met; a repeated name keeps its last value.
                views[p.Name] = p.Value.ValueKind == JsonValueKind.True;
            }
        }

        // Unlike a photo's Ok, this Ok is a plain bool: a missing or non-true "ok" reads as false.
        return new FigureCheck(
            Ok: e.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True,
            Valid: Json.Int(e, "valid", 0),
            Species: Json.Str(e, "species"),
            Views: views,
            Problems: Json.Strings(e, "problems"));
    }
}
