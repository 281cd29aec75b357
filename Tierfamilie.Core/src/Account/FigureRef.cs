namespace Tierfamilie.Core.Account;

using System.Text.Json;

/// <summary>
/// The global figure id everything references. Its folder is named <c>{Id}-v{Version}</c>.
/// </summary>
public sealed record FigureRef(string Id, int Version)
{
    /// <summary>The folder name, built from the id and the version.</summary>
    public string Folder => $"{Id}-v{Version}";

    /// <summary>The reference the account endpoints carry, or null when it is absent.</summary>
    public static FigureRef?Parse(JsonElement e)
    {
        // Only an object with a string "id" counts; a numeric id gives null.
        if (e.ValueKind != JsonValueKind.Object ||
            !e.TryGetProperty("id", out var i) || i.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        var v = Json.Int(e, "version", 0);
        // A version below 1 gives null; id "ab" with version 3 names the folder "ab-v3".
        return v > 0 ? new FigureRef(i.GetString()!, v) : null;
    }
}
