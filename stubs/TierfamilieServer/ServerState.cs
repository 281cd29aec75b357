// Stand-in for the account server: everything it knows, in memory. Accounts with their devices
// and pets, the sign-in codes it "mailed", and the tokens it gave out. Later parts hang their own
// state on an account or a device in a file of their own (the classes are partial).

using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace TierfamilieServer;

/// <summary>Who is calling: the account and the device that a bearer token stands for.</summary>
public sealed record Caller(UserAccount Account, Device Device);

public sealed partial class ServerState
{
    /// <summary>The accounts, by e-mail address in lower case.</summary>
    public Dictionary<string, UserAccount> Accounts { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Each token given out, with whom it signs in.</summary>
    public Dictionary<string, Caller> Tokens { get; } = new(StringComparer.Ordinal);

    /// <summary>The codes sent and not yet used, by e-mail address.</summary>
    public Dictionary<string, (string Code, long Until)> Codes { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The clock, in Unix milliseconds like every time the client sees.</summary>
    public Func<long> Clock { get; set; } = () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public long NowMs => Clock();

    /// <summary>The code last "mailed" to this address and not yet used.</summary>
    public string? CodeFor(string email) => Codes.TryGetValue(email.Trim(), out var c) ? c.Code : null;

    /// <summary>A random id with a prefix, e.g. <c>u_3f9a…</c>.</summary>
    public static string NewId(string prefix, int length = 16)
        => prefix + Convert.ToHexString(RandomNumberGenerator.GetBytes(length / 2)).ToLowerInvariant();

    /// <summary>Finds the caller of the bearer token in the request, or null.</summary>
    public Caller? Find(HttpContext http)
    {
        string header = http.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            && Tokens.TryGetValue(header[7..].Trim(), out var caller) ? caller : null;
    }

    /// <summary>Runs a route that needs the account: 401 without a known token, else the work
    /// under the state's lock.</summary>
    public IResult Signed(HttpContext http, Func<Caller, IResult> then)
    {
        lock (this)
            return Find(http) is { } caller ? then(caller) : Reply.Unauthorized();
    }
}

public sealed partial class UserAccount
{
    public string Id { get; } = ServerState.NewId("u_");
    public required string Email { get; init; }
    /// <summary>"katzen", "hunde" or "beides"; null until chosen.</summary>
    public string? Household { get; set; }
    public bool Onboarded { get; set; }
    /// <summary>Until when a request to delete the account is open, in Unix milliseconds.</summary>
    public long? DeletionUntil { get; set; }
    public List<Device> Devices { get; } = [];
    /// <summary>The pets, by the id the devices give them, deleted ones kept as such.</summary>
    public Dictionary<string, PetRecord> Pets { get; } = new(StringComparer.Ordinal);

    /// <summary>The account as <c>me</c> and <c>auth/verify</c> answer it.</summary>
    public JsonObject User() => new()
    {
        ["id"] = Id, ["email"] = Email, ["household"] = Household, ["onboarded"] = Onboarded,
    };
}

public sealed partial class Device
{
    public string Id { get; } = ServerState.NewId("d_");
    /// <summary>"windows", "mac", "ios", "android" or "web".</summary>
    public required string Client { get; init; }
    public string Name { get; set; } = "";
}

/// <summary>One pet of an account as the sync answer carries it.</summary>
public sealed class PetRecord
{
    public required string Id { get; init; }
    public string PetId { get; } = ServerState.NewId("", 20);
    public string Species { get; set; } = "katze";
    public string Name { get; set; } = "";
    public JsonObject? Profile { get; set; }
    public long UpdatedAt { get; set; }
    public bool Deleted { get; set; }
    /// <summary>The needs, as the devices last sent them.</summary>
    public JsonObject? State { get; set; }
    /// <summary>The pet's figure, <c>{ id, version }</c>, once it has one.</summary>
    public JsonObject? Figure { get; set; }

    public JsonObject ToJson()
    {
        var json = new JsonObject
        {
            ["id"] = Id, ["petId"] = PetId, ["species"] = Species, ["name"] = Name,
            ["updatedAt"] = UpdatedAt, ["deleted"] = Deleted,
        };
        if (Deleted) return json;
        if (Profile is not null) json["profile"] = Profile.DeepClone();
        if (State is not null) json["state"] = State.DeepClone();
        if (Figure is not null) json["figure"] = Figure.DeepClone();
        return json;
    }
}
