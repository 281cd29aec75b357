/*
 * Wraps the account's figure endpoints and turns their JSON replies into FigureJob and
 * FigureLimits records. Every request goes through the AccountService given to the constructor.
 * Most POST endpoints answer with a "figure" object and an optional "limits" object, which the
 * shared Read helper splits into a tuple. The Parse methods fill absent or wrongly typed
 * properties with the same defaults the record initializers use, so a sparse reply still gives a
 * usable record.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Tierfamilie.Core.Account;

/// <summary>
/// An immutable snapshot of one figure as the server reports it; the property initializers are the
/// defaults when the record is built directly instead of through Parse.
/// </summary>
public sealed record FigureJob
{
    public string Id { get; init; } = "";
    public string Species { get; init; } = "katze";
    public string Name { get; init; } = "";
    public string? Pet { get; init; }
    public string Status { get; init; } = "entwurf";
    public string? Error { get; init; }
    public string? Retry { get; init; }
    public bool Waiting { get; init; }
    public IReadOnlyList<FigurePhoto>? Photos { get; init; } = [];
    public FigureCheck? Check { get; init; }
    public (int Done, int Total)? Progress { get; init; }
    public int PreviewsUsed { get; init; }
    public int PreviewsMax { get; init; } = 3;
    public int Version { get; init; }
    public IReadOnlyList<string>? Ready { get; init; } = [];
    public IReadOnlyList<string>? Missing { get; init; } = [];
    public bool Mail { get; init; } = true;
    public long? ExpiresAt { get; init; }

    /// <summary>
    /// Compares exactly and case-sensitively, so any species other than "hund", including the
    /// default "katze", reads as false.
    /// </summary>
    public bool IsDog => Species == "hund";
    public bool Running => FigureStatus.Running(Status);

    public static FigureJob? Parse(JsonElement e)
    {
        // Returns null for a non-object element or when Json.Str yields null for "id", which lets
        // List skip such entries.
        if (e.ValueKind != JsonValueKind.Object || Json.Str(e, "id") is not { } id) return null;
        // Progress stays null, rather than (0, 0), when "progress" is absent or not an object, so
        // callers can tell "unknown" from "nothing done".
        var p = e.TryGetProperty("progress", out var pr) && pr.ValueKind == JsonValueKind.Object
            ? (Json.Int(pr, "done"), Json.Int(pr, "total")) : ((int, int)?)null;
        // A default JsonElement has ValueKind Undefined, so the checks below fall back to 0 used
        // and 3 max when "previews" is missing.
        var pv = e.TryGetProperty("previews", out var x) && x.ValueKind == JsonValueKind.Object ? x : default;
        // Non-object array entries are dropped before FigurePhoto.Parse runs, so [1, {…}] yields a
        // single photo.
        var photos = e.TryGetProperty("photos", out var fe) && fe.ValueKind == JsonValueKind.Array
            ? fe.EnumerateArray().Where(f => f.ValueKind == JsonValueKind.Object)
                .Select(FigurePhoto.Parse).ToList()
            : [];
        // Waiting is true only for a JSON true, while Mail is false only for a JSON false, so an
        // absent or non-boolean "mail" keeps the true default.
        return new FigureJob
        {
            Id = id, Species = Json.Str(e, "species") ?? "katze", Name = Json.Str(e, "name") ?? "", Pet = Json.Str(e, "pet"),
            Status = Json.Str(e, "status") ?? "entwurf", Error = Json.Str(e, "error"), Retry = Json.Str(e, "retry"),
            Waiting = e.TryGetProperty("waiting", out var w) && w.ValueKind == JsonValueKind.True, Photos = photos,
            Check = e.TryGetProperty("check", out var c) ? FigureCheck.Parse(c) : null,
            Progress = p, PreviewsUsed = pv.ValueKind == JsonValueKind.Object ? Json.Int(pv, "used") : 0,
            PreviewsMax = pv.ValueKind == JsonValueKind.Object ? Json.Int(pv, "max", 3) : 3,
            Version = Json.Int(e, "version"), Ready = Json.Strings(e, "ready"), Missing = Json.Strings(e, "missing"),
            Mail = !e.TryGetProperty("mail", out var ma) || ma.ValueKind != JsonValueKind.False, ExpiresAt = Json.LongOrNull(e, "expiresAt")
        };
    }
}

public sealed record FigureLimits(int Used, int Max, long ResetAt, bool Running, bool Paused)
{
    /// <summary>
    /// Clamped at zero: Used 5 and Max 2 give 0, not -3.
    /// </summary>
    public int Left => Math.Max(0, Max - Used);

    public static FigureLimits? Parse(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Object) return null;
        // Without a "month" object the quota falls back to 0 used and 2 max.
        var m = e.TryGetProperty("month", out var mo) && mo.ValueKind == JsonValueKind.Object ? mo : default;
        return new FigureLimits(m.ValueKind == JsonValueKind.Object ? Json.Int(m, "used") : 0,
            m.ValueKind == JsonValueKind.Object ? Json.Int(m, "max", 2) : 2, Json.Long(m, "resetAt"),
            e.TryGetProperty("running", out var r) && r.ValueKind == JsonValueKind.True,
            e.TryGetProperty("paused", out var p) && p.ValueKind == JsonValueKind.True);
    }
}

/// <summary>Figuren im Konto.</summary>
public sealed class FiguresApi
{
    public FiguresApi(AccountService account) => Account = account;
    public AccountService Account { get; }

    /// <summary>Schickt der Client das Dateinamen-Etikett mit? Für einen bestimmten Host
    /// standardmäßig nicht.</summary>
    public bool SendFileNames { get; set; } = !string.Equals(Api.Base.Host, "legacy-backend.example", StringComparison.OrdinalIgnoreCase);

    /// <summary>Löscht die Figur.</summary>
    public Task Delete(string id) => Account.Authed("DELETE", $"figures/{id}", null);

    /// <summary>Meldet die Figur; ein Text wird getrimmt und auf 500 Zeichen gekürzt.</summary>
    public Task Report(string id, string reason, string? text)
    {
        var j = new JsonObject { ["reason"] = reason };
        // The text is trimmed before its length is checked: "  abc  " is sent as "abc", and 600
        // characters after trimming become the first 500; null or whitespace-only text leaves the
        // key out.
        if (!string.IsNullOrWhiteSpace(text)) j["text"] = text.Trim().Length > 500 ? text.Trim()[..500] : text.Trim();
        return Account.Authed("POST", $"figures/{id}/melden", j);
    }

    /// <summary>Liste + Limits. <c>null</c>, wenn der Server den Endpunkt nicht kennt (404).</summary>
    public async Task<(IReadOnlyList<FigureJob> Figures, FigureLimits? Limits)?> List()
    {
        JsonElement res;
        // Only a 404 ApiError becomes null; every other failure propagates to the caller.
        try { res = await Account.Authed("GET", "figures", null); }
        catch (ApiError e) when (e.Status == 404) { return null; }
        // Entries rejected by FigureJob.Parse are skipped instead of failing the whole list, and a
        // missing or non-array "figures" gives an empty list.
        var list = res.TryGetProperty("figures", out var l) && l.ValueKind == JsonValueKind.Array
            ? l.EnumerateArray().Select(FigureJob.Parse).Where(j => j is not null).Select(j => j!).ToList() : [];
        return (list, res.TryGetProperty("limits", out var lim) ? FigureLimits.Parse(lim) : null);
    }

    public async Task<(FigureJob Figure, FigureLimits? Limits)> Get(string id)
        => Read(await Account.Authed("GET", $"figures/{id}", null));

    /// <summary>Legt eine Figur an — zu einem vorhandenen Tier oder mit Art und Name.</summary>
    public async Task<(FigureJob Figure, FigureLimits? Limits)> Create(string? pet, string species, string name)
    {
        // When pet is given, species and name are not sent at all, and name is trimmed only in the
        // other branch.
        var j = new JsonObject { ["consent"] = true };
        if (pet is not null) j["pet"] = pet;
        else
        {
            j["species"] = species;
            j["name"] = name.Trim();
        }
        return Read(await Account.Authed("POST", "figures", j));
    }

    /// <summary>Ein Bild der Figur; mit <c>version</c> &gt; 0 wird <c>?v=N</c> angehängt.</summary>
    public Task<byte[]> Picture(string id, string name, int version = 0) =>
        Account.AuthedBytes($"figures/{id}/bild/{name}" + (version > 0 ? $"?v={version}" : ""));

    /// <summary>Das Paket der Figur in der angegebenen Version.</summary>
    public Task<JsonElement> Package(FigureRef f) => Account.Authed("GET", $"figures/{f.Id}/paket?v={f.Version}", null);

    /// <summary>Lädt ein Foto hoch. Das Dateinamen-Etikett geht nur mit, wenn
    /// <c>SendFileNames</c> gesetzt ist.</summary>
    public async Task<(FigurePhoto? Photo, FigureJob Figure)> Upload(string id, byte[] jpeg, string? fileName)
    {
        // The header is added only when fileName is non-null and SendFileNames is set;
        // Uri.EscapeDataString turns "mein foto.jpg" into "mein%20foto.jpg".
        var extra = fileName is null || !SendFileNames ? null
            : (IEnumerable<KeyValuePair<string, string>>)new[] { new KeyValuePair<string, string>("X-Filename", Uri.EscapeDataString(fileName)) };
        var res = await Account.AuthedUpload($"figures/{id}/fotos", jpeg, "image/jpeg", extra);
        // GetProperty throws KeyNotFoundException if the reply lacks "photo" or "figure".
        return (FigurePhoto.Parse(res.GetProperty("photo")), FigureJob.Parse(res.GetProperty("figure"))!);
    }

    /// <summary>Löscht ein Foto; die Antwort trägt die Figur.</summary>
    public async Task<FigureJob?> RemovePhoto(string id, string photo)
        => FigureJob.Parse((await Account.Authed("DELETE", $"figures/{id}/fotos/{photo}", null)).GetProperty("figure"));

    /// <summary>Das Originalfoto.</summary>
    public Task<byte[]> Photo(string id, string photo) => Account.AuthedBytes($"figures/{id}/fotos/{photo}");

    public async Task<(FigureJob Figure, FigureLimits? Limits)> Check(string id)
        => Read(await Account.Authed("POST", $"figures/{id}/pruefen", null));

    public async Task<(FigureJob Figure, FigureLimits? Limits)> Preview(string id)
        => Read(await Account.Authed("POST", $"figures/{id}/vorschau", null));

    /// <summary>
    /// The mail flag travels in the body as {"mail": true} or {"mail": false}.
    /// </summary>
    public async Task<(FigureJob Figure, FigureLimits? Limits)> Moves(string id, bool mail)
        => Read(await Account.Authed("POST", $"figures/{id}/bewegungen", new JsonObject { ["mail"] = mail }));

    /// <summary>Nimmt die Figur an, optional für ein bestimmtes Tier; die Sync-Antwort des
    /// Servers wird übernommen.</summary>
    public async Task<FigureJob?> Accept(string id, string? pet = null)
    {
        // An empty JSON object is still sent as the body when no pet is given.
        var j = new JsonObject();
        if (pet is not null) j["pet"] = pet;
        var res = await Account.Authed("POST", $"figures/{id}/annehmen", j);
        // The sync answer is applied before the figure is read, so it takes effect even when the
        // reply carries no "figure" and null is returned.
        await Account.TakeSyncAnswer(res);
        return res.TryGetProperty("figure", out var f) ? FigureJob.Parse(f) : null;
    }

    /// <summary>
    /// "figure" is required, and GetProperty throws if it is missing, while "limits" is optional
    /// and becomes null when absent.
    /// </summary>
    static (FigureJob Figure, FigureLimits? Limits) Read(JsonElement res) =>
        (FigureJob.Parse(res.GetProperty("figure"))!, res.TryGetProperty("limits", out var l) ? FigureLimits.Parse(l) : null);
}
