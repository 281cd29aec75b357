/*
 * Turns one JSON object into a household device entry, returning null for anything that is not an
 * object or has no id.
 */
using System.Text.Json;

namespace Tierfamilie.Core.Account;

/// <summary>Ein Eintrag in der Liste der Geräte des Haushalts.</summary>
public sealed record DeviceInfo(string Id, string Client, string Name, bool Here, bool Active,
    long LastActive, int Pets)
{
    public static DeviceInfo? Parse(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Object) return null;
        var id = Json.Str(e, "id");
        // A null or empty id drops the entry, so callers can skip it.
        if (id is null or "") return null;
        // Null client or name become empty strings; pets is read as a long and cast to int.
        return new DeviceInfo(id, Json.Str(e, "client") ?? "", Json.Str(e, "name") ?? "",
            Json.True(e, "here"), Json.True(e, "active"), Json.Long(e, "lastActive"),
            (int)Json.Long(e, "pets"));
    }

    /// <summary>
    /// Unknown client codes pass through unchanged, so "linux" stays "linux".
    /// </summary>
    public string ClientName => Client switch
    {
        "windows" => "Windows",
        "mac" => "Mac",
        "ios" => "iPhone",
        "android" => "Android",
        "web" => "Browser",
        _ => Client,
    };
}
