// Stand-in for the account server: sign-in by a code "mailed" to the address (printed on the
// console), the account (me) and the request to delete it.

using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Mvc;
using static TierfamilieServer.Body;

namespace TierfamilieServer;

public static class AccountRoutes
{
    /// <summary>How long a sign-in code holds, as the code page tells.</summary>
    const long CodeMs = 15 * 60 * 1000;

    /// <summary>How long the link to delete the account holds.</summary>
    const long DeletionMs = 24 * 60 * 60 * 1000;

    public const string WrongCode = "Der Code stimmt nicht oder ist abgelaufen. Lass dir einfach einen neuen schicken.";

    public static void Map(RouteGroupBuilder api)
    {
        api.MapPost("auth/start", (ServerState s, [FromBody] JsonObject? body) =>
        {
            if (Email(body) is not { } email) return BadEmail();
            string code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
            lock (s) s.Codes[email] = (code, s.NowMs + CodeMs);
            Console.WriteLine($"Anmeldecode für {email}: {code}");
            return Reply.Ok();
        });

        api.MapPost("auth/verify", (ServerState s, [FromBody] JsonObject? body) =>
        {
            if (Email(body) is not { } email) return BadEmail();
            lock (s)
            {
                if (!s.Codes.TryGetValue(email, out var sent) || sent.Code != Str(body, "code") || sent.Until < s.NowMs)
                    return Reply.Error(StatusCodes.Status400BadRequest, "code", WrongCode);
                s.Codes.Remove(email);
                if (!s.Accounts.TryGetValue(email, out var account))
                    s.Accounts[email] = account = new UserAccount { Email = email };
                var device = new Device { Client = Str(body, "client") ?? "web", Name = Str(body, "device") ?? "" };
                account.Devices.Add(device);
                string token = ServerState.NewId("", 48);
                s.Tokens[token] = new Caller(account, device);
                return Results.Json(new JsonObject { ["token"] = token, ["user"] = account.User() });
            }
        });

        api.MapPost("auth/logout", (HttpContext http, ServerState s) => s.Signed(http, c =>
        {
            foreach (var token in s.Tokens.Where(kv => kv.Value == c).Select(kv => kv.Key).ToList())
                s.Tokens.Remove(token);
            // A device signed out is stopped, as with home?leave=0: no pet is sent there.
            c.Account.Places.Visit(c.Device, running: false, c.Device.Idle, s.NowMs);
            return Reply.Ok();
        }));

        api.MapGet("me", (HttpContext http, ServerState s) => s.Signed(http, c => Me(c.Account)));

        api.MapPatch("me", (HttpContext http, ServerState s, [FromBody] JsonObject? body) => s.Signed(http, c =>
        {
            if (Str(body, "household") is { } household)
            {
                if (household is not ("katzen" or "hunde" or "beides"))
                    return Reply.Error(StatusCodes.Status400BadRequest, "household", "Diese Tierart kennen wir nicht.");
                c.Account.Household = household;
            }
            if (body?["onboarded"] is JsonValue v && v.TryGetValue(out bool onboarded)) c.Account.Onboarded = onboarded;
            return Me(c.Account);
        }));

        api.MapPost("me/delete-request", (HttpContext http, ServerState s) => s.Signed(http, c =>
        {
            c.Account.DeletionUntil = s.NowMs + DeletionMs;
            Console.WriteLine($"Link zum Löschen des Kontos {c.Account.Email} verschickt; er gilt 24 Stunden.");
            return Results.Json(new { ok = true, expiresAt = c.Account.DeletionUntil, email = c.Account.Email });
        }));

        api.MapGet("me/delete-request", (HttpContext http, ServerState s) => s.Signed(http, c =>
            c.Account.DeletionUntil is { } until && until > s.NowMs
                ? Results.Json(new { pending = true, expiresAt = until })
                : Results.Json(new { pending = false })));

        api.MapDelete("me/delete-request", (HttpContext http, ServerState s) => s.Signed(http, c =>
        {
            c.Account.DeletionUntil = null;
            return Reply.Ok();
        }));
    }

    static IResult Me(UserAccount account) => Results.Json(new JsonObject { ["user"] = account.User() });

    /// <summary>The address in the body, trimmed, if it looks like one.</summary>
    static string? Email(JsonObject? body)
        => Str(body, "email")?.Trim() is { } e && e.IndexOf('@') > 0 && e.IndexOf('@') < e.Length - 1 ? e : null;

    static IResult BadEmail()
        => Reply.Error(StatusCodes.Status400BadRequest, "email", "Bitte gib eine gültige E-Mail-Adresse ein.");
}
