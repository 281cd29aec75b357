using System.Text.Json;
using System.Text.Json.Nodes;
using Tierfamilie.Core.Art;
using Tierfamilie.Core.Model;

namespace Tierfamilie.Core.Account;

/// <summary>Die Anmeldung und der Abgleich der Tiere mit dem Server.</summary>
public sealed class AccountService
{
    private readonly ITokenStore _tokens;
    private readonly AppSettings _settings;
    private readonly Func<string, IReadOnlyDictionary<string, double>?> _catState;
    private SyncState _state;
    /// <summary>
    /// This is set while the service itself writes _settings.Cats, so the OnChange handler does not
    /// record those writes as local edits or deletions.
    /// </summary>
    private bool _applying;
    private Task? _pending;
    private bool _dirty;

    public const string ExpiredText = "Die Anmeldung ist abgelaufen. Bitte melde dich neu an.";
    public const string DeletedText = "Dein Konto wurde gelöscht.";
    public const string WithdrawnText = "Dein Konto bleibt bestehen.";
    public const string DeletionValidText = "Der Link gilt 24 Stunden.";
    public const string NoConnectionText = "Keine Verbindung";

    public AccountService(Api api, ITokenStore tokens, AppSettings settings, Func<string, IReadOnlyDictionary<string, double>?> catState, FigureCache? figures = null)
    {
        Figures = figures ?? new FigureCache(FigureCache.DefaultRoot);
        Api = api;
        _tokens = tokens;
        _settings = settings;
        _catState = catState;
        Stored? saved = null;
        // An unreadable or malformed account.json is treated like a missing one, and everything
        // starts empty.
        try
        {
            if (File.Exists(FilePath))
                saved = JsonSerializer.Deserialize<Stored>(File.ReadAllText(FilePath));
        }
        catch (Exception) { saved = null; }
        _state = saved?.Sync ?? new SyncState { };
        Email = saved?.Email;
        _deletionUntil = saved?.DeletionUntil;
        _deletionMail = saved?.DeletionMail;
        Household = saved?.Household;
        Onboarded = saved?.Onboarded ?? false;
        OtherPets = saved?.OtherPets ?? [];
        // Ohne Anmeldung gilt niemand als angemeldet; im Testlauf gegen localhost mit TF_TEST_TOKEN steht das Testkonto.
        if (Token is null && !TokenUnknown)
            Email = null;
        else if (Email is null && Api.Base.Host == "localhost"
            && Environment.GetEnvironmentVariable("TF_TEST_TOKEN") is { Length: > 0 })
            Email = "Testkonto (TF_TEST_TOKEN)";
        _settings.OnChange += cats =>
        {
            if (cats && !_applying) NoteLocalChanges();
        };
        // Only figures referenced by the signed-in account's state survive. When nobody is signed
        // in, everything is pruned.
        Figures.Prune(IsSignedIn ? _state.Figures.Values : []);
    }

    public Api Api { get; }

    /// <summary>Die E-Mail der angemeldeten Person. Null, solange niemand angemeldet ist.</summary>
    public string? Email { get; private set; }

    public DateTime? LastSync { get; private set; }
    public bool Syncing { get; private set; }

    public string? LastError { get; set; }

    public bool IsSignedIn => Email is not null && (Token is not null || TokenUnknown);

    /// <summary>Der Name dieses Geräts, den die Anmeldung dem Server mitteilt.</summary>
    public string? DeviceName { get; set; }

    /// <summary>Wie der Haushalt heißt. In account.json gespeichert und mit dem Server abgeglichen.</summary>
    public string? Household { get; private set; }

    /// <summary>Ob die Einrichtung beendet wurde. In account.json gespeichert und mit dem Server abgeglichen.</summary>
    public bool Onboarded { get; private set; }

    /// <summary>Das Token der Anmeldung. Gegen localhost gilt TF_TEST_TOKEN, sonst das gespeicherte.</summary>
    private string? Token
    {
        get
        {
            if (Api.Base.Host == "localhost" &&
                Environment.GetEnvironmentVariable("TF_TEST_TOKEN") is { Length: > 0 } overrideToken)
                return overrideToken;
            // The token is cached only after a successful read. The localhost override never
            // touches _token or _tokenRead.
            if (!_tokenRead) _token = ReadToken();
            return _token;
        }
    }

    private string? _token;
    private bool _tokenRead;

    /// <summary>Liest die Anmeldung. Liegt die Datei gerade einem Ersetzen im Weg, liest es nach.</summary>
    private string? ReadToken()
    {
        // There are three attempts in all. The first two IOExceptions wait 50 ms each on the
        // calling thread, so at most 100 ms. The third returns null without setting _tokenRead, so
        // the token stays unknown.
        for (int tries = 0; ; tries++)
            try { var t = _tokens.Read(); _tokenRead = true; return t; }
            catch (IOException) when (tries < 2) { Thread.Sleep(50); }
            catch (IOException) { return null; }
    }

    /// <summary>Die Anmeldung liegt in den Anmeldedaten, lässt sich dort aber nicht lesen. Dann sind wir angemeldet, und nur der Zugriff fehlt; die Ansicht muss das sagen.</summary>
    private bool TokenUnknown => !_tokenRead && Token is null;

    private static string FilePath => AppPaths.File("account.json");

    /// <summary>Der Stand jedes Tieres, wie der Server ihn zuletzt geschickt hat.</summary>
    private readonly Dictionary<string, JsonObject> _serverState = [];

    /// <summary>Die Tiere des Kontos, deren Art hier nicht angezeigt wird.</summary>
    public IReadOnlyList<OtherPet> OtherPets { get; private set; } = [];

    /// <summary>Die laufende Abmeldung beim Server; sie wird nicht abgewartet.</summary>
    public Task Logout { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// Only IOException is swallowed, and any other exception reaches the caller.
    /// </summary>
    private void Save()
    {
        try
        {
            AppPaths.WriteAllText(FilePath, JsonSerializer.Serialize(new Stored
            {
                Email = Email,
                Sync = _state,
                DeletionUntil = _deletionUntil,
                DeletionMail = _deletionMail,
                Household = Household,
                Onboarded = Onboarded,
                OtherPets = OtherPets.ToList()
            }));
        }
        catch (IOException) { }
    }

    private void Notify() => Changed?.Invoke();

    /// <summary>Lässt dem Server einen Code an die E-Mail-Adresse schicken.</summary>
    public async Task RequestCode(string email)
    {
        await Api.Call("POST", "auth/start", body: new JsonObject { ["email"] = email.Trim() }).ConfigureAwait(true);
    }

    /// <summary>Tauscht den Code gegen eine Anmeldung und holt den Stand dieses Geräts.</summary>
    public async Task Verify(string email, string code)
    {
        var body = new JsonObject { ["email"] = email.Trim(), ["code"] = code, ["client"] = "windows" };
        // Der Gerätename geht nur mit, wenn er bekannt ist.
        if (!string.IsNullOrWhiteSpace(DeviceName)) body["device"] = DeviceName;
        var res = await Api.Call("POST", "auth/verify", body: body).ConfigureAwait(true);
        var token = res.GetProperty("token").GetString()
            ?? throw new ApiError("Die Anmeldung hat kein Token geliefert.");
        var user = res.GetProperty("user");
        var mail = user.GetProperty("email").GetString() ?? email;
        _tokens.Save(token);
        _token = token;
        _tokenRead = true;
        // Frischer Abgleich: was hier schon liegt, geht beim ersten Abgleich mit.
        _state = new SyncState { Fresh = true };
        // Pets already on the device before sign-in are marked for pushing, so the first Sync
        // sends them instead of only fetching.
        _dirty = _settings.Cats.Count > 0;
        ApplyUser(user);
        Email = mail;
        LastError = null;
        Save();
        Notify();
        // Sync turns failures into LastError instead of throwing, so SignedIn is raised even when
        // this first sync failed.
        await Sync().ConfigureAwait(true);
        SignedIn?.Invoke();
    }

    /// <summary>Das Token für einen angemeldeten Aufruf; fehlt es, bricht der Aufruf mit einer Meldung ab.</summary>
    private string CurrentToken()
        => Token ?? throw (TokenUnknown
            ? new ApiError("Die Anmeldung lässt sich gerade nicht lesen.")
            : new ApiError("Nicht angemeldet.", 401));

    /// <summary>Stellt einen Aufruf unter die Anmeldung. Will der Server nicht mehr, ist man aus dem Konto geworfen, und die Ansicht erfährt es über <see cref="Changed"/>.</summary>
    public async Task<JsonElement> Authed(string method, string path, JsonNode? body = null)
    {
        // The token is taken outside the try. When nobody is signed in, CurrentToken throws a 401
        // ApiError, and that error must not pass through Expired and sign the device out again.
        var token = CurrentToken();
        try { return await Api.Call(method, path, body: body, token: token).ConfigureAwait(true); }
        catch (ApiError e) when (e.Status == 401) { Expired(); throw; }
    }

    /// <summary>Wie <see cref="Authed"/>, nur dass die rohen Bytes die Nutzlast sind, nicht ein JSON-Knoten; weitere Angaben gehen als HTTP-Kopfzeilen mit.</summary>
    public async Task<JsonElement> AuthedUpload(string path, byte[] data, string contentType, IEnumerable<KeyValuePair<string, string>>? headers = null)
    {
        var token = CurrentToken();
        try { return await Api.Upload(path, data, contentType, token, headers).ConfigureAwait(true); }
        catch (ApiError e) when (e.Status == 401) { Expired(); throw; }
    }

    /// <summary>Wie <see cref="Authed"/>, nur dass das Ergebnis rohe Bytes sind und kein JSON-Dokument.</summary>
    public async Task<byte[]> AuthedBytes(string path)
    {
        var token = CurrentToken();
        try { return await Api.Bytes(path, token).ConfigureAwait(true); }
        catch (ApiError e) when (e.Status == 401) { Expired(); throw; }
    }

    /// <summary>Nimmt eine Antwort des Servers entgegen, die den Stand der Tiere mitbringt.</summary>
    public async Task TakeSyncAnswer(JsonElement res)
    {
        if (ApplyServer(Parse(res))) await Sync().ConfigureAwait(true);
        await LoadFigures().ConfigureAwait(true);
        Notify();
    }

    /// <summary>Die Figur eines Tieres oder null: ohne Anmeldung oder ohne welche.</summary>
    public FigureRef? FigureOf(string catId) => _state.Figures.GetValueOrDefault(catId);

    /// <summary>Der lokale Ordner der Figur eines Tieres, sobald ihr Paket geladen ist; null, solange nicht.</summary>
    public string? FigureDir(string catId) => Features.Figures && FigureOf(catId) is { } f ? Figures.Dir(f) : null;

    /// <summary>Sammelt die Figuren, die über den Stand verweisen, und holt die Pakete, die es hier noch nicht gibt. Was fehlt, bleibt fehlen.</summary>
    public async Task LoadFigures()
    {
        if (!Features.Figures) return;
        bool got = false;
        // Distinct fetches a figure shared by several pets only once. The snapshot keeps the loop
        // valid while _state may be replaced during the awaits.
        foreach (var f in _state.Figures.Values.Distinct().ToList())
            if (Figures.Dir(f) is null)
            {
                // One failing package does not stop the others. Its folder stays missing, so the
                // next LoadFigures tries again.
                try { Figures.Write(f, await new FiguresApi(this).Package(f).ConfigureAwait(true)); got = true; }
                catch (Exception e) when (e is ApiError or IOException or UnauthorizedAccessException or FormatException or InvalidDataException or JsonException) { }
            }
        if (got) FiguresChanged?.Invoke();
    }

    /// <summary>Ein angemeldeter Aufruf, dessen Fehler nicht zählen; ohne Anmeldung unterbleibt er.</summary>
    public async Task Quietly(string method, string path)
    {
        if (Token is not { } token) return;
        // Errors and 401s are ignored here, so this call never signs anyone out. The continuation
        // may run off the UI thread.
        try { await Api.Call(method, path, token: token).ConfigureAwait(false); } catch (Exception) { }
    }

    /// <summary>Übernimmt Haushalt und Einrichtungsstand aus dem Konto des Servers.</summary>
    private void ApplyUser(JsonElement user)
    {
        // A reply that is not an object leaves both values unchanged.
        if (user.ValueKind != JsonValueKind.Object) return;
        // A household that is missing or not a string becomes null. Onboarded is true only for a
        // literal JSON true.
        Household = user.TryGetProperty("household", out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;
        Onboarded = user.TryGetProperty("onboarded", out var ob) && ob.ValueKind == JsonValueKind.True;
    }

    /// <summary>Holt das Konto neu vom Server.</summary>
    public async Task LoadUser()
    {
        var res = await Authed("GET", "me").ConfigureAwait(true);
        // The reply may wrap the account in "user" or be the account itself.
        ApplyUser(res.TryGetProperty("user", out var u) ? u : res);
        Save();
        Notify();
    }

    /// <summary>Ändert den Namen des Haushalts oder den Einrichtungsstand auf dem Server.</summary>
    public async Task UpdateUser(string? household = null, bool? onboarded = null)
    {
        var body = new JsonObject();
        // Only the arguments that were given go into the body. A null household is omitted, so it
        // cannot clear the name.
        if (household is not null) body["household"] = household;
        if (onboarded.HasValue) body["onboarded"] = onboarded.Value;
        var res = await Authed("PATCH", "me", body).ConfigureAwait(true);
        ApplyUser(res.TryGetProperty("user", out var u) ? u : res);
        // The requested values win over the server's echo. A reply that omits them does not undo
        // the change. Passing onboarded false leaves whatever the server answered.
        if (household is not null) Household = household;
        if (onboarded == true) Onboarded = true;
        Save();
        Notify();
    }

    /// <summary>Die Mustertiere, die der Server anbietet.</summary>
    public async Task<IReadOnlyList<SamplePet>> Samples()
    {
        var res = await Api.Call("GET", "samples").ConfigureAwait(true);
        if (!res.TryGetProperty("samples", out var list) || list.ValueKind != JsonValueKind.Array) return [];
        return list.EnumerateArray()
            .Where(e => e.ValueKind == JsonValueKind.Object && e.TryGetProperty("key", out var k) && k.ValueKind == JsonValueKind.String)
            .Select(e => new SamplePet(
                e.GetProperty("key").GetString()!,
                e.TryGetProperty("species", out var sp) && sp.ValueKind == JsonValueKind.String ? sp.GetString()! : "katze",
                e.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString()! : e.GetProperty("key").GetString()!,
                e.TryGetProperty("profile", out var pr) ? CatProfile.FromJson(pr, sp.ValueKind == JsonValueKind.String && sp.GetString() == "hund") : null,
                e.TryGetProperty("about", out var ab) && ab.ValueKind == JsonValueKind.String ? ab.GetString() : null))
            .ToList();
    }

    /// <summary>Holt Mustertiere auf dieses Konto und übernimmt den Stand, den die Antwort mitbringt.</summary>
    public async Task AddSamples(IEnumerable<string> keys)
    {
        var list = new JsonArray(keys.Select(k => (JsonNode?)JsonValue.Create(k)).ToArray());
        // An empty key list makes no request.
        if (list.Count == 0) return;
        var res = await Authed("POST", "pets/samples", new JsonObject { ["keys"] = list }).ConfigureAwait(true);
        ApplyServer(Parse(res));
        Notify();
    }

    /// <summary>Legt ein neues Tier an und gleicht es gleich ab.</summary>
    public async Task AddPet(string species, string name)
    {
        var cats = _settings.Cats.ToList();
        cats.Add(species == "hund"
            ? CatProfile.MakeNewDog(cats, name)
            : CatProfile.MakeNew(cats) with { Name = name.Trim() });
        _settings.Cats = cats;
        await Sync().ConfigureAwait(true);
        // Sync does not throw, so its error is rethrown here to let the caller see that the new
        // pet did not reach the server.
        if (LastError is not null) throw new ApiError(LastError);
    }

    /// <summary>Legt eine Katze an.</summary>
    public Task AddCat(string name) => AddPet("katze", name);

    /// <summary>Legt einen Hund an.</summary>
    public Task AddDog(string name) => AddPet("hund", name);

    private void Expired()
    {
        // A pending deletion counts as the cause of a 401 until an hour after it expires. For
        // example, if the request expires at 10:00, a 401 at 10:45 shows DeletedText, and one at
        // 11:15 shows ExpiredText. The check runs before SignOut because SignOut clears
        // _deletionUntil.
        var was = _deletionUntil is { } pending && pending > DateTimeOffset.Now.AddHours(-1);
        SignOut();
        LastError = was ? DeletedText : ExpiredText;
        Notify();
    }

    // ── Das Konto löschen ────────────────────────────────────────────────────

    /// <summary>Wohin der Antrag weist.</summary>
    public const string DeletionPath = "me/delete-request";

    private DateTimeOffset? _deletionUntil;
    private string? _deletionMail;

    /// <summary>Stellt den Antrag, das Konto zu löschen; bestätigt wird er über den Link in der E-Mail.</summary>
    /// <remarks>Der Ablaufzeitpunkt kommt vom Server; fehlt ein verständlicher, gelten 24 Stunden.</remarks>
    public async Task RequestDeletion()
    {
        try
        {
            var res = await Authed("POST", DeletionPath, new JsonObject()).ConfigureAwait(true);
            // The fallback of 24 hours matches DeletionValidText.
            _deletionUntil = ExpiresAt(res) ?? DateTimeOffset.Now.AddHours(24);
            _deletionMail = res.TryGetProperty("email", out var m) && m.ValueKind == JsonValueKind.String
                ? m.GetString() : Email;
        }
        catch (ApiError e) { throw DeletionError(e); }
        Save();
        Notify();
    }

    /// <summary>Zieht den Antrag zurück.</summary>
    public async Task WithdrawDeletion()
    {
        // The local request is cleared only after the server has accepted the withdrawal.
        try { await Authed("DELETE", DeletionPath).ConfigureAwait(true); }
        catch (ApiError e) { throw DeletionError(e); }
        _deletionUntil = null;
        _deletionMail = null;
        Save();
        Notify();
    }

    /// <summary>Fragt beim Server nach, ob der Antrag noch offen steht.</summary>
    public async Task RefreshDeletion()
    {
        if (!IsSignedIn) return;
        try
        {
            var res = await Authed("GET", DeletionPath).ConfigureAwait(true);
            bool pending = res.TryGetProperty("pending", out var p) && p.ValueKind == JsonValueKind.True;
            var until = pending ? ExpiresAt(res) ?? DateTimeOffset.Now.AddHours(24) : (DateTimeOffset?)null;
            // Unchanged state skips the save and the notification.
            if (until == _deletionUntil) return;
            _deletionUntil = until;
            _deletionMail = pending ? _deletionMail ?? Email : null;
            Save();
            Notify();
        }
        catch (ApiError) { }
    }

    /// <summary>Übersetzt Fehler des Antrags in verständliche Meldungen.</summary>
    private static ApiError DeletionError(ApiError e) => e.Status switch
    {
        0 => new ApiError(NoConnectionText, 0),
        429 => new ApiError("Zu viele Versuche. Bitte warte ein wenig.", 429),
        503 => new ApiError("Die E-Mail konnte gerade nicht verschickt werden. Bitte versuch es später noch einmal.", 503),
        _ => e
    };

    /// <summary>Der Zeitpunkt, an dem der Antrag abläuft, wie der Server ihn schickt: Millisekunden seit der Unix-Epoche.</summary>
    private static DateTimeOffset? ExpiresAt(JsonElement res)
        => res.ValueKind == JsonValueKind.Object && res.TryGetProperty("expiresAt", out var t) && t.ValueKind == JsonValueKind.Number && t.TryGetInt64(out var ms)
            ? DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime() : null;

    /// <summary>Der Satz zur E-Mail: sie kommt an dieses Konto, und gelöscht wird erst mit ihr.</summary>
    public string DeletionQuestion
        => $"Wir schicken dir eine E-Mail an {Email}. Erst wenn du den Link darin im Browser bestätigst, wird dein Konto mit allen Tieren, Akten und Dokumenten gelöscht.";

    /// <summary>Was die Ansicht zeigt, solange der Antrag offen steht; nichts, wenn keiner läuft.</summary>
    public string? DeletionNotice
        => DeletionPending
            ? $"Wir haben dir eine E-Mail an {_deletionMail ?? Email} geschickt. Klicke auf den Link darin und bestätige im Browser. Erst dann wird dein Konto gelöscht."
            : null;

    /// <summary>
    /// This is checked against the current time on each read, so it turns false on its own once the
    /// request expires.
    /// </summary>
    public bool DeletionPending => _deletionUntil is { } until && until > DateTimeOffset.Now;

    /// <summary>Der Speicher der geladenen Figuren.</summary>
    public FigureCache Figures { get; }

    /// <summary>Die Figuren haben sich geändert.</summary>
    public event Action? FiguresChanged;
    /// <summary>Der Stand hat sich geändert.</summary>
    public event Action? Changed;
    /// <summary>Jemand hat sich angemeldet.</summary>
    public event Action? SignedIn;
    /// <summary>Jemand hat sich abgemeldet.</summary>
    public event Action? SignedOut;

    /// <summary>Meldet dieses Gerät ab. Die Abmeldung beim Server wird nicht abgewartet.</summary>
    public void SignOut()
    {
        // Token and IsSignedIn are captured before anything is cleared. The logout call and the
        // SignedOut event depend on them.
        var token = Token;
        var was = IsSignedIn;
        _tokens.Delete();
        _token = null;
        // This marks the token as read, so the deleted token is not looked up again and
        // TokenUnknown stays false.
        _tokenRead = true;
        bool had = _state.Figures.Count > 0;
        // Der Abgleichstand gehört zum Konto und wird verworfen.
        _state = new SyncState { };
        _serverState.Clear();
        Figures.Clear();
        _dirty = false;
        _deletionUntil = null;
        _deletionMail = null;
        Email = null;
        LastSync = null;
        Household = null;
        Onboarded = false;
        OtherPets = [];
        // Emptying the pets here must not count as local deletions, because the state they would
        // go into has just been discarded.
        _applying = true; try { _settings.Cats = []; } finally { _applying = false; }
        Save();
        Notify();
        if (had) FiguresChanged?.Invoke();
        if (was) SignedOut?.Invoke();
        // Die Abmeldung beim Server läuft nebenher; ihr Ergebnis zählt nicht.
        if (token is not null)
            Logout = Api.Call("POST", "auth/logout", token: token).ContinueWith(_ => { }, TaskScheduler.Default);
    }

    /// <summary>Stößt einen Abgleich an, sofern nicht schon einer ansteht.</summary>
    public void SyncSoon()
    {
        // Calls are coalesced while one queued sync is outstanding.
        if (!IsSignedIn || _pending is not null) return;
        var run = RunPending();
        // A sync that ends at once (one is already running) has passed RunPending's finally
        // already, so it is not kept as the one outstanding.
        _pending = run.IsCompleted ? null : run;
    }

    private async Task RunPending()
    {
        try { await Sync().ConfigureAwait(true); }
        finally { _pending = null; }
    }

    private void NoteLocalChanges()
    {
        // Edits made while signed out are not recorded for syncing.
        if (!IsSignedIn) return;
        CatSync.CatsChanged(_state, _settings.Cats, CatSync.NowMs());
        _dirty = true;
        Save();
    }

    /// <summary>Gleicht die Tiere mit dem Server ab. Schlägt er fehl, bleibt der Stand auf diesem Gerät wie er war, und der nächste Versuch holt ihn nach.</summary>
    public async Task Sync()
    {
        // A call made during a running sync returns at once without waiting for it.
        if (!IsSignedIn || Syncing) return;
        Syncing = true;
        Notify();
        try
        {
            CatSync.CatsChanged(_state, _settings.Cats, CatSync.NowMs());
            var server = await Push().ConfigureAwait(true);
            // Meldet die Übernahme, dass noch etwas offen ist, geht der Stand ein zweites Mal hinüber.
            if (ApplyServer(server))
                ApplyServer(await Push().ConfigureAwait(true));
            LastSync = DateTime.Now;
            LastError = null;
            await LoadFigures().ConfigureAwait(true);
        }
        catch (ApiError e) when (e.Status == 401)
        {
            Expired();
        }
        catch (ApiError e)
        {
            LastError = e.Message;
        }
        catch (Exception e)
        {
            LastError = $"Kein Abgleich möglich ({e.Message}).";
        }
        finally
        {
            // The state is saved and the view notified on every outcome, including failure.
            Syncing = false;
            Save();
            Notify();
        }
    }

    /// <summary>Gibt die Katzen auf diesem Gerät her und nimmt die des Servers an.</summary>
    private async Task<List<ServerCat>> Push()
    {
        // Gesendet wird nur, wenn sich etwas geändert hat, etwas gelöscht wurde oder ein Tier einen Stand hat; sonst wird nur geholt.
        bool push = _dirty || _state.Tombstones.Count > 0
            || _settings.Cats.Any(c => _catState(c.Id) is not null);
        var token = CurrentToken();
        // Cleared before the call, so an edit made while it runs is pushed by the next Sync. If the
        // call throws, the flag is set again and the next Sync pushes again.
        var dirty = _dirty;
        _dirty = false;
        JsonElement res;
        try
        {
            res = push
                ? await Api.Call("PUT", "sync/pets",
                    body: CatSync.PushBody(_state, _settings.Cats, _catState, _serverState), token: token).ConfigureAwait(true)
                : await Api.Call("GET", "sync/pets", token: token).ConfigureAwait(true);
        }
        catch { _dirty |= dirty; throw; }
        return Parse(res);
    }

    /// <summary>
    /// A missing or non-array "pets" gives an empty list. Entries that ServerCat.Parse rejects are
    /// dropped.
    /// </summary>
    private static List<ServerCat> Parse(JsonElement res)
        => res.TryGetProperty("pets", out var pets) && pets.ValueKind == JsonValueKind.Array
            ? [.. pets.EnumerateArray().Select(ServerCat.Parse).Where(c => c is not null).Cast<ServerCat>()]
            : [];

    /// <summary>Der Stand eines Tieres, wie der Server ihn kennt.</summary>
    public IReadOnlyDictionary<string, double>? ServerState(string catId)
        => _serverState.TryGetValue(catId, out var o) ? CatState.Numbers(o) : null;

    /// <summary>
    /// The figures are sorted by pet id so the string does not depend on dictionary order. For
    /// example, {b→f2, a→f1} gives "a=f1,b=f2". Comparing this string before and after Apply
    /// detects figure changes.
    /// </summary>
    private string FigureSet()
        => string.Join(",", _state.Figures.OrderBy(kv => kv.Key).Select(kv => kv.Key + "=" + kv.Value.Folder));

    /// <summary>Übernimmt den Stand des Servers in die Tiere und meldet, ob noch einmal abzugleichen ist.</summary>
    private bool ApplyServer(List<ServerCat> server)
    {
        // Den Stand, den der Server je Tier schickt, merken.
        foreach (var s in server)
            if (s.Id is not null && s.State is not null) _serverState[s.Id] = s.State;
        // This list is rebuilt from each answer. It holds pets whose species is not shown and that
        // are not deleted, and the id falls back to PetId.
        OtherPets = [.. server.Where(s => !CatSync.Shown(s.Species) && !s.Deleted)
            .Select(s => new OtherPet(s.Id ?? s.PetId, s.Name, s.Species))];
        var before = FigureSet();
        var (list, changed) = CatSync.Apply(_state, _settings.Cats, server, CatSync.NowMs());
        if (before != FigureSet()) FiguresChanged?.Invoke();
        // Settings are only reassigned when the list really differs, and _applying marks the write
        // as coming from the server.
        if (!list.SequenceEqual(_settings.Cats))
        {
            _applying = true;
            try { _settings.Cats = list; }
            finally { _applying = false; }
        }
        Save();
        return changed;
    }

    /// <summary>Was in account.json gespeichert wird.</summary>
    private sealed class Stored
    {
        /// <summary>
        /// System.Text.Json matches these property names when it reads the file. A renamed property
        /// leaves the value in existing files unread.
        /// </summary>
        public string? Email { get; set; }
        public SyncState? Sync { get; set; }
        public DateTimeOffset? DeletionUntil { get; set; }
        public string? DeletionMail { get; set; }
        public string? Household { get; set; }
        public bool Onboarded { get; set; }
        public List<OtherPet>? OtherPets { get; set; }
    }
}
