/*
 * Keeps the signed-in account's picture of which pets are home, where they are and which devices
 * exist, and turns it into short German status texts. Each request except StopReporting goes
 * through the AccountService's authenticated call and hands the JSON answer to Apply. Apply
 * replaces Pets, Devices and Version together, raises Changed, then raises PresentChanged if the
 * present set differs, then raises one Moved message per pet that left or came back from a walk. A
 * failure with status 0 sets Offline until the next successful answer, and signing out clears all
 * state.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Tierfamilie.Core.Engine;
namespace Tierfamilie.Core.Account;

public sealed class PlacesService
{
    public const string HereText = "hier";
    public const string OutsideText = "draußen";
    public const string CallText = "Hierher rufen";
    public const string SendText = "Wegschicken";
    public const string NoConnection = "Keine Verbindung";
    public const string Opening = "Die Katzenklappe geht auf …";
    public const string DevicesTitle = "Geräte";
    public const string ThisDevice = "Dieses Gerät";
    public const string NameTitle = "Name dieses Geräts";
    public const string RemoveOnWebsite = "Geräte entfernst du auf konto-portal.example im Konto.";
    public const string GassiWhy = "gassi";
    /// <summary>
    /// DogSpecies is compared exactly with PetPlace.Species in CanGassi.
    /// </summary>
    public const string DogSpecies = "hund";

    private readonly AccountService _account;
    /// <summary>
    /// Set to 1 while a Poll request is in flight; Poll claims it with Interlocked.CompareExchange,
    /// so overlapping polls are dropped rather than queued.
    /// </summary>
    private int _busy;

    public IReadOnlyList<PetPlace> Pets { get; private set; } = Array.Empty<PetPlace>();
    public IReadOnlyList<DeviceInfo> Devices { get; private set; } = Array.Empty<DeviceInfo>();
    /// <summary>
    /// Ids of pets that Apply saw come home from a walk, kept until a caller drains them with
    /// TakeBackFromGassi.
    /// </summary>
    private readonly HashSet<string> _backFromGassi = new(StringComparer.Ordinal);

    public PlacesService(AccountService account)
    {
        _account = account;
        // Clear then runs on every sign-out, so no pet data from one account carries into the
        // next.
        account.SignedOut += Clear;
    }

    public DeviceInfo? Device { get; private set; }
    /// <summary>
    /// Apply drops answers with a lower Version once Known is true.
    /// </summary>
    public long Version { get; private set; }
    /// <summary>
    /// Server clock minus local clock in milliseconds; a server running 5000 ms ahead gives 5000.
    /// </summary>
    public long ClockOffset { get; private set; }
    public bool Offline { get; private set; }
    public bool Known { get; private set; }

    public event Action? Changed;
    public event Action? PresentChanged;
    public event Action<string>? Moved;

    /// <summary>
    /// A pet with a pending Leave is already left out, and a new set is built on every read, so
    /// Apply can hold a snapshot.
    /// </summary>
    public IReadOnlySet<string> Present => Pets.Where(p => p.Here && p.Leave is null)
        .Select(p => p.Id).ToHashSet(StringComparer.Ordinal);

    private IReadOnlySet<string> HereIds => Pets.Where(p => p.Here)
        .Select(p => p.Id).ToHashSet(StringComparer.Ordinal);

    public IEnumerable<string> LeavingIds => Pets.Where(p => p.Leaving).Select(p => p.Id);

    public bool IsLeaving(string id) => Pet(id)?.Leaving ?? false;

    public PetPlace? Pet(string id) => Pets.FirstOrDefault(p => p.Id == id);

    public bool IsHere(string id) => Pet(id)?.Here ?? false;

    public static string FollowsText(string name) => $"{name} kommt bald von selbst";

    /// <summary>
    /// Checks cases in order: an unknown id gives an empty string, then leaving on a walk, then
    /// leaving elsewhere, then away on a walk with no place, then any pending move.
    /// </summary>
    public string PlaceText(string id)
    {
        var pet = Pet(id);
        if (pet is null)
        {
            return "";
        }
        var place = pet.Here ? HereText : pet.Place is { } at ? $"auf {at.Name}" : OutsideText;
        if (pet.Leaving && pet.OnWalk)
        {
            return $"{place} · geht gleich Gassi";
        }
        if (pet.Leaving)
        {
            return pet.Move?.To is { } target
                ? $"{place} · unterwegs zu {target.Name}"
                : $"{place} · geht gleich nach draußen";
        }
        if (!pet.Here && pet.Place is null && pet.OnWalk)
        {
            // The return time comes from WalkUntil, or else from the move's At stamp; 0 or below
            // means no time is known, so only the bare walk text is shown.
            return (pet.WalkUntil ?? pet.Move?.At ?? 0) is var t && t > 0
                ? "beim Gassi, " + DogTexts.BackAround(LocalTime(t))
                : "beim Gassi";
        }

        // A move toward home adds text only while the pet is still away; Why "folgt" gets
        // FollowsText and any other reason gets the generic arrival text.
        var move = pet.Move;
        return move is null
            ? place
            : move.Here
                ? pet.Here
                    ? place
                    : move.Why switch
                    {
                        "folgt" => $"{place} · {FollowsText(pet.Name)}",
                        _ => $"{place} · {pet.Name} kommt gleich",
                    }
                : move.To is { } destination
                    ? $"{place} · geht gleich auf {destination.Name}"
                    : $"{place} · geht gleich nach draußen";
    }

    public static string MovedText(PetPlace p)
    {
        if (p.Place is { } at)
        {
            return $"{p.Name} ist jetzt auf {at.Name}.";
        }
        return p.OnWalk ? DogTexts.GoesForAWalk(p.Name) : $"{p.Name} ist jetzt draußen.";
    }

    public string LocalTime(long serverMs)
    {
        // A server stamp is shifted back by ClockOffset before formatting; an offset of 60000
        // moves it one minute earlier.
        var t = DateTimeOffset.FromUnixTimeMilliseconds(serverMs - ClockOffset).ToLocalTime();
        return t.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
    }

    public bool CanGassi(string id) => _account.IsSignedIn && !Offline
                                       && Pet(id) is { } p && p.Here && p.Leave is null
                                       && p.WalkUntil is null && p.Species == DogSpecies;

    public IReadOnlySet<string> GassiLeaving => Pets
        .Where(p => p.Leaving && p.OnWalk)
        .Select(p => p.Id)
        .ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Returns a copy and empties the set, so each return is handed out once.
    /// </summary>
    public IReadOnlySet<string> TakeBackFromGassi()
    {
        var ids = _backFromGassi.ToHashSet(StringComparer.Ordinal);
        _backFromGassi.Clear();
        return ids;
    }

    public async Task<string?> Gassi(IEnumerable<string> ids, int? minutes = null)
    {
        // Ids that fail CanGassi are dropped silently. If none are left, the method returns
        // NoConnection when offline and otherwise returns null.
        var list = ids.Where(CanGassi).Distinct().ToList();
        if (list.Count == 0)
        {
            return Offline ? NoConnection : null;
        }
        var body = new JsonObject { ["pets"] = new JsonArray(list.Select(id => (JsonNode)id).ToArray()) };
        if (minutes is { } mins)
        {
            // A value of 90 becomes 60, and a value of 2 becomes 5.
            body["minutes"] = Math.Clamp(mins, 5, 60);
        }
        try
        {
            Apply(await _account.Authed("POST", "home/gassi?leave=1", body).ConfigureAwait(true));
            return null;
        }
        catch (ApiError e) when (e.Status == 404)
        {
            // A 404 skips Failed, so it never marks the service offline.
            return "Gassi geht gerade nicht.";
        }
        catch (ApiError e)
        {
            Failed(e);
            // Status 0 means no response was received.
            return e.Status == 0 ? NoConnection : "Gassi geht gerade nicht.";
        }
    }

    /// <summary>
    /// A pet can be called while it is leaving, or while it is away, unless a move home with Why
    /// "ruf" is already pending.
    /// </summary>
    public bool CanCall(string id) => _account.IsSignedIn && !Offline
                                      && Pet(id) is { } p
                                      && (p.Leaving
                                          || (!p.Here && p.Move is not { Here: true, Why: "ruf" }));

    /// <summary>
    /// Unlike CanSend, this ignores sign-in and Offline state.
    /// </summary>
    public bool ShowsSend(string id) => Pet(id) is { Here: true, Leave: null };

    public bool CanSend(string id) => _account.IsSignedIn && !Offline
                                      && Pet(id) is { Here: true, Leave: null };

    public async Task Poll(bool idle = false)
    {
        // A skipped poll is not retried; the next call has to come from the caller.
        if (!_account.IsSignedIn || Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
        {
            return;
        }
        try
        {
            Apply(await _account.Authed("GET", idle ? "home?idle=1&leave=1" : "home?leave=1").ConfigureAwait(true));
        }
        catch (ApiError e)
        {
            Failed(e);
        }
        finally
        {
            // Reset in finally, so a failed request does not block later polls.
            _busy = 0;
        }
    }

    public async Task Call(string id)
    {
        if (!CanCall(id))
        {
            return;
        }
        var body = new JsonObject { ["pets"] = new JsonArray(id) };
        // The device name is sent only when it is not blank.
        if (!string.IsNullOrWhiteSpace(_account.DeviceName))
        {
            body["name"] = _account.DeviceName;
        }
        try
        {
            Apply(await _account.Authed("POST", "home/call?leave=1", body).ConfigureAwait(true));
        }
        catch (ApiError e)
        {
            Failed(e);
        }
    }

    public async Task CallArrival()
    {
        // Known is required so that Pets holds a real answer; if every pet is here, no request is
        // sent.
        if (!_account.IsSignedIn || Offline || !Known)
        {
            return;
        }
        var gone = Pets.Where(p => !p.Here).Select(p => p.Id).ToList();
        if (gone.Count == 0)
        {
            return;
        }
        var body = new JsonObject
        {
            ["pets"] = new JsonArray(gone.Select(id => (JsonNode)id).ToArray()),
            ["arrival"] = true,
        };
        if (!string.IsNullOrWhiteSpace(_account.DeviceName))
        {
            body["name"] = _account.DeviceName;
        }
        try
        {
            Apply(await _account.Authed("POST", "home/call?leave=1", body).ConfigureAwait(true));
        }
        catch (ApiError e)
        {
            Failed(e);
        }
    }

    public async Task Send(string id)
    {
        if (!CanSend(id))
        {
            return;
        }
        try
        {
            Apply(await _account.Authed("POST", "home/send?leave=1",
                new JsonObject { ["pets"] = new JsonArray(id) }).ConfigureAwait(true));
        }
        catch (ApiError e)
        {
            Failed(e);
        }
    }

    public async Task Left(string id)
    {
        // Unlike the other actions, Offline is not checked here.
        if (!_account.IsSignedIn || !IsLeaving(id))
        {
            return;
        }
        try
        {
            Apply(await _account.Authed("POST", "home/left?leave=1",
                new JsonObject { ["pets"] = new JsonArray(id) }).ConfigureAwait(true));
        }
        catch (ApiError e)
        {
            Failed(e);
        }
    }

    public async Task StopReporting()
    {
        if (_account.IsSignedIn)
        {
            // The answer is not applied, so no state changes; leave=0 is sent here while every
            // other request sends leave=1.
            await _account.Quietly("GET", "home?idle=1&leave=0").ConfigureAwait(false);
        }
    }

    public async Task Rename(string name)
    {
        // The name is stored locally before the request and stays even if the request fails; the
        // error is rethrown after Failed so the caller can show it.
        _account.DeviceName = name;
        try
        {
            Apply(await _account.Authed("PUT", "home/device?leave=1",
                new JsonObject { ["name"] = name }).ConfigureAwait(true));
        }
        catch (ApiError e)
        {
            Failed(e);
            throw;
        }
    }

    /// <summary>
    /// Null or blank input falls back to the computer name, then to "Windows-PC"; a 70-character
    /// name is cut to its first 60 characters.
    /// </summary>
    public static string CleanName(string? typed, string? computerName)
    {
        var name = (typed ?? "").Trim();
        if (name.Length == 0)
        {
            name = (computerName ?? "").Trim();
        }
        if (name.Length == 0)
        {
            name = "Windows-PC";
        }
        return name.Length > 60 ? name[..60] : name;
    }

    private void Failed(ApiError e)
    {
        // Only status 0 switches to offline, and only on the transition, so Changed fires once;
        // other errors leave Offline unchanged.
        if (e.Status != 0 || Offline)
        {
            return;
        }
        Offline = true;
        Changed?.Invoke();
    }

    private void Apply(JsonElement res)
    {
        // An answer that arrives after sign-out is ignored, so the empty state left by Clear is
        // not refilled.
        if (!_account.IsSignedIn)
        {
            return;
        }
        var info = HomeInfo.Parse(res);
        if (Known && info.Version < Version)
        {
            return; // an answer that started before one we already used
        }
        // Snapshots are taken before Pets is replaced, including away pets with a walk move
        // heading home, so changes can be found afterwards.
        var before = Present;
        var here = HereIds;
        var gassiReturning = Pets
            .Where(p => !p.Here && p.Move?.IsGassi == true && p.Move.Here)
            .Select(p => p.Id)
            .ToHashSet(StringComparer.Ordinal);
        Version = info.Version;
        Pets = info.Pets;
        Devices = info.Devices;
        // The previous Device is kept when the answer has none.
        Device = info.Device ?? Device;
        if (info.ServerTime > 0)
        {
            // A server time of 1700000005000 with a local time of 1700000000000 gives an offset of
            // 5000.
            ClockOffset = info.ServerTime - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }
        Offline = false;
        var first = !Known;
        Known = true;
        // Changed fires before the diffs, so PresentChanged and Moved handlers already see the new
        // Pets.
        Changed?.Invoke();
        var after = Present;
        if (!first)
        {
            foreach (var id in gassiReturning.Where(id => Pet(id) is { Here: true }))
            {
                _backFromGassi.Add(id);
            }
        }
        // The first answer always raises PresentChanged, even if the set looks unchanged.
        if (first || !before.SetEquals(after))
        {
            PresentChanged?.Invoke();
        }

        if (first)
        {
            return; // starting up is not news — everyone is where they say they are
        }
        foreach (var id in gassiReturning.Where(id => Pet(id) is { Here: true }))
        {
            if (Pet(id) is { } p)
            {
                Moved?.Invoke(DogTexts.BackFromWalk(p.Name));
            }
        }

        var hereNow = HereIds;
        // Each pet that was here and no longer is gets one Moved text describing its new state,
        // such as its new place or being outside.
        foreach (var id in here.Where(id => !hereNow.Contains(id)))
        {
            if (Pet(id) is { } p)
            {
                Moved?.Invoke(MovedText(p));
            }
        }
    }

    /// <summary>
    /// Both events fire so that listeners empty their views.
    /// </summary>
    private void Clear()
    {
        Pets = Array.Empty<PetPlace>();
        Devices = Array.Empty<DeviceInfo>();
        Device = null;
        _backFromGassi.Clear();
        Version = 0;
        Known = false;
        Offline = false;
        Changed?.Invoke();
        PresentChanged?.Invoke();
    }
}
