// Stand-in for the account server's vet directory: a few made-up practices from vets.json,
// filtered by the query (name, city or postcode) and by emergency service, cut to the limit.

using System.Text.Json.Nodes;
using static TierfamilieServer.Body;

namespace TierfamilieServer;

public static class VetRoutes
{
    static readonly JsonArray Vets = JsonNode.Parse(typeof(VetRoutes).Assembly.GetManifestResourceStream("vets.json")!)!["vets"]!.AsArray();

    public static void Map(RouteGroupBuilder api)
    {
        api.MapGet("vets", (string? q, int? limit, string? notdienst) =>
        {
            string query = q?.Trim() ?? "";
            var found = Vets.OfType<JsonObject>()
                .Where(v => query.Length == 0 || new[] { "name", "city", "postcode" }
                    .Any(k => Str(v, k)?.Contains(query, StringComparison.OrdinalIgnoreCase) == true))
                .Where(v => notdienst != "1" || True(v, "emergency"))
                .Take(Math.Clamp(limit ?? 40, 1, 100));
            return Results.Json(new JsonObject { ["vets"] = new JsonArray([.. found.Select(v => v.DeepClone())]) });
        });
    }
}
