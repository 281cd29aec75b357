// Stand-in for the account server: how it answers a failure, as the client's Api reads it, and
// how it reads the members of a JSON body.

using System.Text.Json.Nodes;

namespace TierfamilieServer;

public static class Reply
{
    /// <summary><c>{ "error": code, "message": text }</c> with the status.</summary>
    public static IResult Error(int status, string code, string message)
        => Results.Json(new { error = code, message }, statusCode: status);

    /// <summary>A route that needs the account, called without a known token.</summary>
    public static IResult Unauthorized()
        => Error(StatusCodes.Status401Unauthorized, "unauthorized", "Bitte melde dich an.");

    public static IResult Ok() => Results.Json(new { ok = true });
}

/// <summary>Members of a JSON body, read the way the client writes them.</summary>
public static class Body
{
    public static string? Str(JsonNode? node, string key)
        => node is JsonObject o && o[key] is JsonValue v && v.TryGetValue(out string? text) ? text : null;

    public static long Long(JsonNode? node, string key)
        => node is JsonObject o && o[key] is JsonValue v && v.TryGetValue(out long n) ? n : 0;

    public static bool True(JsonNode? node, string key)
        => node is JsonObject o && o[key] is JsonValue v && v.TryGetValue(out bool b) && b;
}
