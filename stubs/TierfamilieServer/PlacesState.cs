// Stand-in for the account server: the places of an account's pets. Each pet is on one device of
// the household or outside; it moves only by the places calls (call, send, left, gassi) and when a
// time limit runs out (a leave not reported, the end of a walk). The version rises with each change.

using System.Text.Json.Nodes;

namespace TierfamilieServer;

public sealed partial class UserAccount
{
    public PlacesState Places { get; } = new();
}

public sealed partial class Device
{
    /// <summary>The program runs there and lets pets leave (<c>leave=1</c>); <c>leave=0</c> stops it.</summary>
    public bool Running { get; set; }
    /// <summary>Nobody used the device for a while (<c>idle=1</c>).</summary>
    public bool Idle { get; set; }
    /// <summary>When the device was last called while in use, in Unix milliseconds.</summary>
    public long LastActive { get; set; }
}

/// <summary>A move under way: to a device or, with none, outside. <c>At</c> is when it is due at
/// the latest; a walk (why "gassi") carries its length in minutes until it starts.</summary>
public sealed record Move(Device? To, long At, string Why, int Minutes = 0);

/// <summary>Where one pet is (no device: outside), since when, and where it is going.</summary>
public sealed class Spot
{
    public Device? On { get; set; }
    public long Since { get; set; }
    /// <summary>The device it is on is asked to let it go, by <c>Until</c> at the latest.</summary>
    public (long Since, long Until)? Leave { get; set; }
    public Move? Move { get; set; }
    /// <summary>On a walk until then; <see cref="Move"/> leads back to the device it left.</summary>
    public long? WalkUntil { get; set; }
}

public sealed class PlacesState
{
    /// <summary>How long a device has to let a pet go before the move completes by itself.</summary>
    public const long LeaveMs = 60_000;
    const long MinuteMs = 60_000;
    public const string Gassi = "gassi";

    readonly Dictionary<string, Spot> _spots = new(StringComparer.Ordinal);

    public long Version { get; private set; } = 1;

    /// <summary>Marks the calling device running or stopped, idle or in use.</summary>
    public void Visit(Device device, bool running, bool idle, long now)
    {
        if (!idle) device.LastActive = now;
        if (device.Running == running && device.Idle == idle) return;
        (device.Running, device.Idle) = (running, idle);
        Version++;
    }

    public void Rename(Device device, string name)
    {
        if (device.Name == name) return;
        device.Name = name;
        Version++;
    }

    /// <summary>
    /// Brings the places up to now: a new pet starts outside, a deleted one is gone, a leave past
    /// its limit completes, a walk past its end comes back to the device it left.
    /// </summary>
    public void Settle(UserAccount account, long now)
    {
        foreach (var id in _spots.Keys.Where(id => account.Pets.GetValueOrDefault(id) is not { Deleted: false }).ToList())
        {
            _spots.Remove(id);
            Version++;
        }
        foreach (var pet in account.Pets.Values.Where(p => !p.Deleted && !_spots.ContainsKey(p.Id)))
        {
            _spots[pet.Id] = new Spot { Since = now };
            Version++;
        }
        foreach (var spot in _spots.Values)
        {
            if (spot.Leave is { } leave && leave.Until <= now) Complete(spot, leave.Until);
            if (spot.WalkUntil is { } back && back <= now)
            {
                spot.On = spot.Move?.To;
                spot.Since = back;
                spot.WalkUntil = null;
                spot.Move = null;
                Version++;
            }
        }
    }

    /// <summary>
    /// Calls pets to the device: one outside comes at once, one leaving here stays, one on another
    /// device is let go there (why "ruf", or "folgt" when the welcome brings everyone).
    /// </summary>
    public void Call(Device caller, IEnumerable<string> ids, bool arrival, long now)
    {
        foreach (var spot in Spots(ids))
        {
            if (spot.On == caller)
            {
                if (spot.Leave is null) continue;
                spot.Leave = null;
                spot.Move = null;
            }
            else if (spot.On is null)
            {
                spot.On = caller;
                spot.Since = now;
                spot.Move = null;
                spot.WalkUntil = null;
            }
            else
            {
                spot.Leave ??= (now, now + LeaveMs);
                spot.Move = new Move(caller, spot.Leave.Value.Until, arrival ? "folgt" : "ruf");
            }
            Version++;
        }
    }

    /// <summary>Sends pets here away: to the other running device used last, else outside.</summary>
    public void Send(UserAccount account, Device caller, IEnumerable<string> ids, long now)
    {
        var to = account.Devices.Where(d => d != caller && d.Running).MaxBy(d => d.LastActive);
        foreach (var spot in Spots(ids).Where(s => s.On == caller && s.Leave is null))
            Leave(spot, new Move(to, now + LeaveMs, "schick"), now);
    }

    /// <summary>Dogs here go for a walk of the given minutes; false when none of them can.</summary>
    public bool Walk(UserAccount account, Device caller, IEnumerable<string> ids, int minutes, long now)
    {
        var dogs = ids.Where(id => account.Pets.GetValueOrDefault(id)?.Species == "hund").ToList();
        var walkers = Spots(dogs).Where(s => s.On == caller && s.Leave is null && s.WalkUntil is null).ToList();
        foreach (var spot in walkers)
            Leave(spot, new Move(null, now + LeaveMs, Gassi, minutes), now);
        return walkers.Count > 0;
    }

    /// <summary>The device reports the pets gone from its screen: their moves complete.</summary>
    public void Left(Device caller, IEnumerable<string> ids, long now)
    {
        foreach (var spot in Spots(ids).Where(s => s.On == caller && s.Leave is not null))
            Complete(spot, now);
    }

    void Leave(Spot spot, Move move, long now)
    {
        spot.Leave = (now, move.At);
        spot.Move = move;
        Version++;
    }

    /// <summary>The pet arrives where its move leads; a dog going for a walk is then outside
    /// until the walk ends, on its way back to the device it left.</summary>
    void Complete(Spot spot, long at)
    {
        var (from, move) = (spot.On, spot.Move);
        spot.On = move?.To;
        spot.Since = at;
        spot.Leave = null;
        spot.Move = null;
        if (move?.Why == Gassi)
        {
            spot.WalkUntil = at + move.Minutes * MinuteMs;
            spot.Move = new Move(from, spot.WalkUntil.Value, Gassi);
        }
        Version++;
    }

    IEnumerable<Spot> Spots(IEnumerable<string> ids)
        => ids.Distinct().Select(id => _spots.GetValueOrDefault(id)).OfType<Spot>();

    /// <summary>The snapshot as the calling device sees it (HomeInfo).</summary>
    public JsonObject Snapshot(UserAccount account, Device caller, long now) => new()
    {
        ["device"] = Named(caller),
        ["pets"] = new JsonArray([.. account.Pets.Values.Where(p => _spots.ContainsKey(p.Id)).Select(p => (JsonNode)Pet(p, _spots[p.Id], caller))]),
        ["devices"] = new JsonArray([.. account.Devices.Select(d => (JsonNode)new JsonObject
        {
            ["id"] = d.Id, ["client"] = d.Client, ["name"] = d.Name, ["here"] = d == caller,
            ["active"] = d.Running && !d.Idle, ["lastActive"] = d.LastActive,
            ["pets"] = _spots.Values.Count(s => s.On == d),
        })]),
        ["version"] = Version,
        ["serverTime"] = now,
    };

    static JsonObject Pet(PetRecord pet, Spot spot, Device caller)
    {
        var json = new JsonObject
        {
            ["id"] = pet.Id, ["name"] = pet.Name, ["species"] = pet.Species,
            ["here"] = spot.On == caller, ["place"] = spot.On is { } on ? Named(on) : null, ["since"] = spot.Since,
        };
        if (spot.Move is { } m)
            json["move"] = new JsonObject { ["to"] = m.To is { } to ? Named(to) : null, ["here"] = m.To == caller, ["at"] = m.At, ["why"] = m.Why };
        if (spot.Leave is { } leave) json["leave"] = new JsonObject { ["since"] = leave.Since, ["until"] = leave.Until };
        if (spot.WalkUntil is { } until) json["walk"] = new JsonObject { ["until"] = until };
        return json;
    }

    static JsonObject Named(Device d) => new() { ["id"] = d.Id, ["client"] = d.Client, ["name"] = d.Name };
}
