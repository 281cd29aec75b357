// Stand-in for the account server: the places routes (home...), which device of the household each
// pet is on. Every call marks the calling device running (leave=1) or stopped (leave=0), settles
// the time limits and answers the snapshot the client's HomeInfo reads.

using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Mvc;
using static TierfamilieServer.Body;

namespace TierfamilieServer;

public static class PlacesRoutes
{
    /// <summary>A walk without a length given.</summary>
    const int WalkMinutes = 30;

    public static void Map(RouteGroupBuilder api)
    {
        api.MapGet("home", (HttpContext http, ServerState s) => s.Signed(http, c => Home(http, s, c, (_, _) => null)));

        api.MapPost("home/call", (HttpContext http, ServerState s, [FromBody] JsonObject? body) => s.Signed(http, c => Home(http, s, c, (places, now) =>
        {
            if (Str(body, "name")?.Trim() is { Length: > 0 } name) places.Rename(c.Device, name);
            places.Call(c.Device, Ids(body), True(body, "arrival"), now);
            return null;
        })));

        api.MapPost("home/send", (HttpContext http, ServerState s, [FromBody] JsonObject? body) => s.Signed(http, c => Home(http, s, c, (places, now) =>
        {
            places.Send(c.Account, c.Device, Ids(body), now);
            return null;
        })));

        api.MapPost("home/left", (HttpContext http, ServerState s, [FromBody] JsonObject? body) => s.Signed(http, c => Home(http, s, c, (places, now) =>
        {
            places.Left(c.Device, Ids(body), now);
            return null;
        })));

        api.MapPost("home/gassi", (HttpContext http, ServerState s, [FromBody] JsonObject? body) => s.Signed(http, c => Home(http, s, c, (places, now) =>
        {
            int minutes = body?["minutes"] is JsonValue v && v.TryGetValue(out int m) ? Math.Clamp(m, 5, 60) : WalkMinutes;
            return places.Walk(c.Account, c.Device, Ids(body), minutes, now) ? null
                : Reply.Error(StatusCodes.Status404NotFound, "gassi", "Kein Hund hier kann gerade Gassi gehen.");
        })));

        api.MapPut("home/device", (HttpContext http, ServerState s, [FromBody] JsonObject? body) => s.Signed(http, c => Home(http, s, c, (places, _) =>
        {
            if (Str(body, "name")?.Trim() is not { Length: > 0 } name)
                return Reply.Error(StatusCodes.Status400BadRequest, "name", "Bitte gib dem Gerät einen Namen.");
            places.Rename(c.Device, name);
            return null;
        })));
    }

    /// <summary>Marks the device, settles the time limits, does the work and answers the
    /// snapshot, or the work's error.</summary>
    static IResult Home(HttpContext http, ServerState s, Caller c, Func<PlacesState, long, IResult?> work)
    {
        long now = s.NowMs;
        var places = c.Account.Places;
        places.Visit(c.Device, http.Request.Query["leave"] != "0", http.Request.Query["idle"] == "1", now);
        places.Settle(c.Account, now);
        return work(places, now) ?? Results.Json(places.Snapshot(c.Account, c.Device, now));
    }

    /// <summary>The pet ids in the body's "pets".</summary>
    static IEnumerable<string> Ids(JsonObject? body)
        => body?["pets"] is JsonArray pets ? pets.OfType<JsonValue>().Select(v => v.TryGetValue(out string? id) ? id : null).OfType<string>() : [];
}
