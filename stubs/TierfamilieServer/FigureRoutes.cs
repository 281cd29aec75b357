// Stand-in for the account server: the figures made from photos, as FiguresApi calls them. A
// figure is created with the consent, gets its photos, is checked, previewed, drawn with all its
// moves and accepted; each of those steps runs until the next read of the figure (FigureState).
// Accepting gives the pet the figure, whose package the devices then fetch.

using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Mvc;
using Tierfamilie.Core.Account;
using Tierfamilie.Core.Art;
using Tierfamilie.Core.Model;
using static TierfamilieServer.Body;

namespace TierfamilieServer;

public static class FigureRoutes
{
    /// <summary>The largest photo taken, in bytes and in pixels on the longer side; the shorter
    /// side must show enough of the animal.</summary>
    const int MaxBytes = 10 << 20, MaxSide = 4096, MinSide = 256;

    public static void Map(RouteGroupBuilder api)
    {
        api.MapGet("figures", (HttpContext http, ServerState s) => s.Signed(http, c =>
        {
            foreach (var f in c.Account.Figures.All) f.Advance(s.NowMs);
            return Results.Json(new JsonObject
            {
                ["figures"] = new JsonArray([.. c.Account.Figures.All.Select(f => (JsonNode)f.ToJson())]),
                ["limits"] = c.Account.Figures.Limits(s.NowMs),
            });
        }));

        api.MapPost("figures", (HttpContext http, ServerState s, [FromBody] JsonObject? body) => s.Signed(http, c =>
        {
            if (!True(body, "consent"))
                return Reply.Error(StatusCodes.Status400BadRequest, "consent", "Ohne deine Einwilligung zeichnen wir nichts.");
            var figures = c.Account.Figures;
            if (figures.Used(s.NowMs) >= FigureState.MonthMax) return MonthFull(s.NowMs);
            FigureRecord figure;
            if (Str(body, "pet") is { } id)
            {
                if (!c.Account.Pets.TryGetValue(id, out var pet) || pet.Deleted)
                    return Reply.Error(StatusCodes.Status404NotFound, "tier", "Dieses Tier gibt es nicht.");
                figure = new FigureRecord { Pet = id, Species = pet.Species, Name = pet.Name };
            }
            else if (Str(body, "species") is not ("katze" or "hund") || Str(body, "name")?.Trim() is not { Length: > 0 })
                return Reply.Error(StatusCodes.Status400BadRequest, "tier", "Art und Name des Tieres fehlen.");
            else figure = new FigureRecord { Species = Str(body, "species")!, Name = Str(body, "name")!.Trim() };
            figures.All.Insert(0, figure);
            return Answer(s, c, figure);
        }));

        api.MapGet("figures/{id}", (string id, HttpContext http, ServerState s) => Of(http, s, id, (c, f) =>
        {
            f.Advance(s.NowMs);
            return Answer(s, c, f);
        }));

        api.MapDelete("figures/{id}", (string id, HttpContext http, ServerState s) => Of(http, s, id, (c, f) =>
        {
            // The figure goes whole: a pet wearing it is drawn from its looks again.
            c.Account.Figures.All.Remove(f);
            foreach (var pet in c.Account.Pets.Values.Where(p => Str(p.Figure, "id") == f.Id)) pet.Figure = null;
            return Reply.Ok();
        }));

        api.MapPost("figures/{id}/fotos", async (string id, HttpContext http, ServerState s) =>
        {
            using var read = new MemoryStream();
            await http.Request.Body.CopyToAsync(read);
            byte[] jpeg = read.ToArray();
            return Of(http, s, id, (c, f) =>
            {
                if (Locked(f)) return State();
                if (http.Request.ContentType?.Split(';')[0].Trim() != "image/jpeg")
                    return Reply.Error(StatusCodes.Status415UnsupportedMediaType, "dateityp", FigureText.Unreadable);
                if (jpeg.Length > MaxBytes) return Reply.Error(StatusCodes.Status413PayloadTooLarge, "zu_gross", FigureText.TooBig);
                if (f.Photos.Count >= FigureFlow.MaxPhotos)
                    return Reply.Error(StatusCodes.Status409Conflict, "zu_viele_fotos", FigureText.TooMany);
                var (width, height) = FigureDrawing.Size(jpeg) ?? (0, 0);
                var photo = new StoredPhoto { Jpeg = jpeg, Width = width, Height = height };
                if (f.Photos.Any(p => p.Hash == photo.Hash))
                    return Reply.Error(StatusCodes.Status409Conflict, "doppelt", FigureText.Twice);
                // What the header tells is judged now; whether the photo decodes, the check says.
                if (photo.Width > 0 && Math.Min(photo.Width, photo.Height) < MinSide)
                    return Reply.Error(StatusCodes.Status422UnprocessableEntity, "zu_klein", FigureText.TooSmall);
                if (Math.Max(photo.Width, photo.Height) > MaxSide)
                    return Reply.Error(StatusCodes.Status422UnprocessableEntity, "zu_gross_bild", FigureText.TooBig);
                f.Photos.Add(photo);
                Changed(f);
                return Results.Json(new JsonObject { ["photo"] = photo.ToJson(), ["figure"] = f.ToJson() });
            });
        });

        api.MapGet("figures/{id}/fotos/{photo}", (string id, string photo, HttpContext http, ServerState s) => Of(http, s, id, (c, f) =>
            f.Photos.FirstOrDefault(p => p.Id == photo) is { } p ? Results.Bytes(p.Jpeg, "image/jpeg") : NoPhoto()));

        api.MapDelete("figures/{id}/fotos/{photo}", (string id, string photo, HttpContext http, ServerState s) => Of(http, s, id, (c, f) =>
        {
            if (Locked(f)) return State();
            if (f.Photos.RemoveAll(p => p.Id == photo) == 0) return NoPhoto();
            Changed(f);
            return Results.Json(new JsonObject { ["figure"] = f.ToJson() });
        }));

        api.MapPost("figures/{id}/pruefen", (string id, HttpContext http, ServerState s) => Of(http, s, id, (c, f) =>
        {
            if (f.Status is not (FigureStatus.Draft or FigureStatus.Checked)) return State();
            if (f.Photos.Count < FigureState.MinPhotos)
                return Reply.Error(StatusCodes.Status400BadRequest, "zu_wenige_fotos", FigureText.TooFew(FigureState.MinPhotos - f.Photos.Count));
            f.Status = FigureStatus.Checking;
            return Answer(s, c, f);
        }));

        api.MapPost("figures/{id}/vorschau", (string id, HttpContext http, ServerState s) => Of(http, s, id, (c, f) =>
        {
            bool first = f.Status == FigureStatus.Checked && True(f.Check, "ok");
            if (!first && f.Status != FigureStatus.PreviewReady) return State();
            if (f.PreviewsUsed >= FigureState.PreviewsMax)
                return Reply.Error(StatusCodes.Status409Conflict, "limit_vorschau", "Neu zeichnen geht für diese Figur nicht mehr.");
            if (Busy(c) is { } busy) return busy;
            // The first preview is what counts for the month.
            if (f.PreviewsUsed == 0)
            {
                if (c.Account.Figures.Used(s.NowMs) >= FigureState.MonthMax) return MonthFull(s.NowMs);
                c.Account.Figures.Counted[FigureState.Month(s.NowMs)] = c.Account.Figures.Used(s.NowMs) + 1;
            }
            f.PreviewsUsed++;
            f.Status = FigureStatus.Preview;
            return Answer(s, c, f);
        }));

        api.MapPost("figures/{id}/bewegungen", (string id, HttpContext http, ServerState s, [FromBody] JsonObject? body) => Of(http, s, id, (c, f) =>
        {
            if (f.Status != FigureStatus.PreviewReady) return State();
            if (Busy(c) is { } busy) return busy;
            f.Mail = body?["mail"] is not JsonValue v || !v.TryGetValue(out bool mail) || mail;
            f.Status = FigureStatus.Moves;
            return Answer(s, c, f);
        }));

        api.MapPost("figures/{id}/annehmen", (string id, HttpContext http, ServerState s, [FromBody] JsonObject? body) => Of(http, s, id, (c, f) =>
        {
            if (f.Status != FigureStatus.Ready) return State();
            // The figure goes to its own pet; a figure for a new pet (or one whose pet is gone)
            // brings the pet along, named as the body's "pet" says, with looks of its own like any new one.
            var pet = Live(c.Account, f.Pet);
            if (pet is null)
            {
                var name = Str(body, "pet") ?? f.Name;
                var looks = f.IsDog ? CatProfile.MakeNewDog([], name) : CatProfile.MakeNew([]) with { Name = name };
                pet = c.Account.Pets[looks.Id] = new PetRecord
                {
                    Id = looks.Id, Species = f.Species, Name = name, Profile = looks.ToServerJson(), UpdatedAt = s.NowMs,
                };
            }
            pet.Figure = new JsonObject { ["id"] = f.Id, ["version"] = f.Version };
            f.Status = FigureStatus.Accepted;
            // Taken or discarded, the photos are deleted.
            f.Photos.Clear();
            return Results.Json(new JsonObject
            {
                ["pets"] = new JsonArray([.. c.Account.Pets.Values.Select(p => (JsonNode)p.ToJson())]),
                ["serverTime"] = s.NowMs,
                ["figure"] = f.ToJson(),
            });
        }));

        api.MapPost("figures/{id}/melden", (string id, HttpContext http, ServerState s, [FromBody] JsonObject? body) => Of(http, s, id, (c, f) =>
        {
            if (Str(body, "reason") is not { Length: > 0 } reason)
                return Reply.Error(StatusCodes.Status400BadRequest, "reason", "Sag uns, was nicht stimmt.");
            f.Reports.Add((reason, Str(body, "text")));
            return Reply.Ok();
        }));

        api.MapGet("figures/{id}/bild/{name}", (string id, string name, HttpContext http, ServerState s) => Of(http, s, id, (c, f) =>
            f.Pictures.TryGetValue(name, out var png) ? Results.Bytes(png, "image/png")
                : Reply.Error(StatusCodes.Status404NotFound, "bild", "Dieses Bild gibt es noch nicht.")));

        api.MapGet("figures/{id}/paket", (string id, int? v, HttpContext http, ServerState s) => Of(http, s, id, (c, f) =>
        {
            if (f.Version < 1 || v != f.Version)
                return Reply.Error(StatusCodes.Status404NotFound, "paket", "Diese Fassung der Figur gibt es nicht.");
            return Results.Json(new JsonObject
            {
                ["species"] = f.Species, ["frameWidth"] = FigureDrawing.Frame,
                ["fps"] = new JsonObject([.. f.Moves.Select(k => KeyValuePair.Create(k.FileName(), (JsonNode?)k.DefaultFps()))]),
                ["strips"] = new JsonObject([.. f.Moves.Select(k => KeyValuePair.Create(k.FileName(), (JsonNode?)Convert.ToBase64String(f.Pictures[k.FileName()])))]),
            });
        }));
    }

    /// <summary>Runs a route on one figure of the caller: 404 when the account has none by the id.</summary>
    static IResult Of(HttpContext http, ServerState s, string id, Func<Caller, FigureRecord, IResult> then) => s.Signed(http, c =>
        c.Account.Figures.All.FirstOrDefault(f => f.Id == id) is { } figure ? then(c, figure)
            : Reply.Error(StatusCodes.Status404NotFound, "figur", "Diese Figur gibt es nicht."));

    /// <summary>The figure with the limits, as most steps answer.</summary>
    static IResult Answer(ServerState s, Caller c, FigureRecord f) => Results.Json(new JsonObject
    {
        ["figure"] = f.ToJson(), ["limits"] = c.Account.Figures.Limits(s.NowMs),
    });

    /// <summary>Photos change only before the first preview and while nothing runs.</summary>
    static bool Locked(FigureRecord f) => FigureStatus.Running(f.Status) || f.PreviewsUsed > 0;

    /// <summary>Changed photos call for a new check.</summary>
    static void Changed(FigureRecord f)
    {
        f.Status = FigureStatus.Draft;
        f.Check = null;
        foreach (var p in f.Photos) { p.Ok = null; p.Problems.Clear(); }
    }

    /// <summary>Why no drawing can start now: another figure is being drawn.</summary>
    static IResult? Busy(Caller c) =>
        c.Account.Figures.Drawing ? Reply.Error(StatusCodes.Status409Conflict, "laeuft_schon", "Gerade wird schon eine Figur gezeichnet.")
        : null;

    static PetRecord? Live(UserAccount account, string? id)
        => id is not null && account.Pets.TryGetValue(id, out var pet) && !pet.Deleted ? pet : null;

    static IResult MonthFull(long now) => Results.Json(new JsonObject
    {
        ["error"] = "limit_monat", ["message"] = "Diesen Monat hast du alle Figuren erzeugt.",
        ["max"] = FigureState.MonthMax, ["resetAt"] = FigureState.ResetAt(now),
    }, statusCode: StatusCodes.Status429TooManyRequests);

    /// <summary>The step does not fit where the figure stands; the client reads it again.</summary>
    static IResult State() => Reply.Error(StatusCodes.Status409Conflict, "zustand", "Die Figur ist gerade woanders.");

    static IResult NoPhoto() => Reply.Error(StatusCodes.Status404NotFound, "foto", "Dieses Foto gibt es nicht.");
}
