using Tierfamilie.Core.Model;

namespace Tierfamilie.Core.Account;

/// <summary>
/// Die Einrichtung als eine höhere Schicht über <see cref="Onboarding"/>.
///
/// Sie hält, was die Eingabe braucht: den Code in Kästchen, den
/// Fehlversuchszähler, die Sperre gegen Doppelabsendung und den Zustand der
/// Anmeldung. Alles reine Logik, damit die Oberfläche nichts als anzeigen
/// muss.
/// </summary>
public sealed class OnboardingFlow
{
    private readonly AccountService _account;
    private readonly AppSettings _settings;
    private readonly IAutostartSwitch _autostart;
    private readonly Func<DateTimeOffset> _now;

    public OnboardingFlow(AccountService account, AppSettings settings, IAutostartSwitch autostart,
        Func<DateTimeOffset>? now = null)
    {
        _account = account;
        _settings = settings;
        _autostart = autostart;
        _now = now ?? (() => DateTimeOffset.Now);

        // AutostartAsked is set once the autostart step is answered, so later runs start without
        // that question.
        State = new Onboarding(!settings.AutostartAsked);

        // Wer schon angemeldet ist, macht an der Stelle weiter, die noch offen
        // ist. Wer den Rundgang schon gesehen hat, beginnt bei der Anmeldung.
        if (account.IsSignedIn)
        {
            var household = Onboarding.FromServer(account.Household);
            if (household is not null) State.Household = household;
            State.Advance(true, account.Onboarded);
        }
        else if (settings.IntroSeen)
        {
            State.Advance(false, false);
            // The last slide is set so that going back from sign-in shows the end of the tour.
            Slide = OnboardingTexts.Tour.Count - 1;
        }
    }

    public Onboarding State { get; }
    public OnboardingStep Step => State.Step;
    public bool SignedIn => _account.IsSignedIn;

    /// <summary>Die eingegebene E-Mail-Adresse.</summary>
    public string Email { get; set; } = "";

    /// <summary>
    /// Wo der Rundgang steht. Ein Merker der Ansicht, kein Schritt der
    /// Einrichtung.
    /// </summary>
    public int Slide { get; private set; }

    /// <summary>Der Code, der sich aus den Kästchen ergibt.</summary>
    public string Code
    {
        // Blank boxes hold spaces and are dropped, so a gap shortens the code: boxes "12 456" give
        // "12456", five digits, and sign-in is not triggered.
        get => string.Concat(_codeBoxes.Where(char.IsAsciiDigit));
        // Goes through CodeDigitsOf, so the boxes never hold more than six digits, and only ASCII
        // ones. Input goes on after the digits it holds, so emptied boxes take it from the first.
        set { _codeBoxes = Boxes(CodeDigitsOf(value)); CodeFocus = Math.Min(Code.Length, CodeLength - 1); }
    }

    /// <summary>
    /// Ein Eingabefeld je Stelle; leere Stellen stehen als Leerzeichen.
    /// </summary>
    private char[] _codeBoxes = Boxes("");

    /// <summary>Der Inhalt der Kästchen, in der Reihenfolge, in der sie stehen.</summary>
    public string CodeBoxes => new(_codeBoxes);

    public const int CodeLength = 6;

    /// <summary>Das Kästchen, in dem die Eingabe weitergeht.</summary>
    public int CodeFocus { get; private set; }

    /// <summary>
    /// Tastendruck in ein Kästchen. Aus einem eingefügten Code werden mehrere
    /// Ziffern auf einmal; ist der Code voll, wird angemeldet.
    /// </summary>
    public async Task<int> EnterCode(int box, string text)
    {
        box = Math.Clamp(box, 0, CodeBoxes.Length - 1);
        var digits = CodeDigitsOf(text);
        // Pasting text without digits, a tap while a request runs, or any page other than code
        // entry leaves the boxes untouched and returns the clamped box.
        if (digits.Length == 0 || Busy || Page != OnboardingPage.Code) return box;

        // Ein voller Code kommt von vorn an, selbst wenn es gerade das vierte
        // Kästchen war: so ist auch Einfügen und Autofill überall an derselben
        // Stelle.
        if (digits.Length == CodeLength) box = 0;
        foreach (var digit in digits)
        {
            // Digits past the last box are dropped: "789" typed into box 4 fills boxes 4 and 5 and
            // loses the 9.
            if (box >= CodeLength) break;
            _codeBoxes[box++] = digit;
        }

        // Focus stays on the last box once the boxes are full, so it is never 6.
        CodeFocus = Math.Min(box, CodeLength - 1);
        Notify();
        // Submits on its own only when all six boxes hold a digit. Next sets Busy at once, so
        // further keystrokes are ignored until it returns; a refused code empties the boxes, and
        // the focus returned is then the first.
        if (Code.Length == CodeLength) await Next();
        return CodeFocus;
    }

    /// <summary>
    /// Löscht ein Kästchen; ein leeres Kästchen löscht das davor.
    /// </summary>
    public int EraseCode(int box)
    {
        box = Math.Clamp(box, 0, CodeBoxes.Length - 1);
        if (Busy) return box;
        // Erasing an empty box clears the box before it. On box 0 the box simply stays empty.
        if (_codeBoxes[box] == ' ' && box > 0) box--;
        _codeBoxes[box] = ' ';
        CodeFocus = box;
        Notify();
        return box;
    }

    /// <summary>Wohin der Code geschickt wurde, solange er noch aussteht.</summary>
    public string? CodeSentTo { get; private set; }

    public DateTimeOffset? ResendAt { get; private set; }

    /// <summary>
    /// Wie oft ein Code abgelehnt wurde.
    /// </summary>
    public int CodeRejected { get; private set; }

    /// <summary>
    /// Eine Meldung zum Schritt: ein Fehler oder, mit
    /// <see cref="MessageIsInfo"/>, ein Hinweis.
    /// </summary>
    public string? Message { get; private set; }
    public bool MessageIsInfo { get; private set; }
    public bool Busy { get; private set; }

    public IReadOnlyList<SamplePet>? Samples { get; private set; }
    public bool IsCompleted { get; private set; }
    public bool CanSwitchAutostart => _autostart.CanSwitch;

    // ---- Ansicht ----

    /// <summary>
    /// Die Seite, die gerade zu sehen ist. Sie ergibt sich aus dem Rundgang
    /// und aus dem Schritt im Hintergrund.
    /// </summary>
    public OnboardingPage Page => Step switch
    {
        OnboardingStep.Welcome => OnboardingTexts.Tour[Slide].Page,
        OnboardingStep.SignIn => CodeSentTo is null ? OnboardingPage.Account : OnboardingPage.Code,
        OnboardingStep.Household => OnboardingPage.Household,
        OnboardingStep.Pets => OnboardingPage.Pets,
        OnboardingStep.Autostart => OnboardingPage.Autostart,
        _ => OnboardingPage.Done,
    };

    /// <summary>Die Tour-Seite, die gerade zu sehen ist, sonst nichts.</summary>
    public TourPage? Tour => Step == OnboardingStep.Welcome ? OnboardingTexts.Tour[Slide] : null;

    /// <summary>Wie viele Seiten die Einrichtung hat, vom Rundgang bis zum Abschied.</summary>
    public int PageCount => 6 + (State.SecondDevice ? 0 : 2) + (State.AskAutostart ? 1 : 0);

    /// <summary>Die Nummer der Seite, die gerade zu sehen ist, der Abschied eingerechnet.</summary>
    public int PageNumber => Page switch
    {
        <= OnboardingPage.Code => (int)Page + 1,
        OnboardingPage.Household => 7,
        OnboardingPage.Pets => 8,
        OnboardingPage.Autostart => State.SecondDevice ? 7 : 9,
        _ => PageCount,
    };

    /// <summary>
    /// Die drei Kapitel des Fortschrittsbalkens, jedes als Anteil zwischen 0
    /// und 1.
    /// </summary>
    public IReadOnlyList<ProgressSection> Sections
    {
        get
        {
            // Am Abschied zählt auch dieser Schritt mit, damit der Balken dort voll ist.
            var reached = Page == OnboardingPage.Done ? PageCount + 1 : PageNumber;
            // The pages after code entry. With 9 pages on the Pets page (number 8), the last
            // section is (8 - 6) / 3 ≈ 0.67.
            var pets = PageCount - 6;
            return
            [
                new("Kennenlernen", Math.Clamp(reached / 4.0, 0, 1)),
                new("Konto", Math.Clamp((reached - 4) / 2.0, 0, 1)),
                new("Einzug", pets == 0 ? reached > 6 ? 1 : 0 : Math.Clamp((reached - 6) / (double)pets, 0, 1)),
            ];
        }
    }

    /// <summary>Der Betätiger unten, in der Sprache dessen, was als Nächstes kommt.</summary>
    public string? PrimaryText => Page switch
    {
        OnboardingPage.Welcome => "Los geht’s",
        OnboardingPage.Account => Busy ? "Schickt Code …" : "Code schicken",
        OnboardingPage.Code => Busy ? "Meldet an …" : "Anmelden",
        OnboardingPage.Autostart when _autostart.CanSwitch && Message is null => "Ja, automatisch starten",
        _ when Message is not null && !MessageIsInfo
            // Der Hinweis, dass noch kein Tier gewählt ist, ist kein Fehler
            // zum Wiederholen.
            && !(Page == OnboardingPage.Pets && Message == OnboardingTexts.MovingIn([])) => "Noch einmal versuchen",
        _ => "Weiter",
    };

    public bool PrimaryVisible => Page != OnboardingPage.Done || Message is not null;

    /// <summary>Ohne eine gewählte Art wird kein Einzug angeboten.</summary>
    public bool PrimaryEnabled => !Busy && Page switch
    {
        OnboardingPage.Household => !State.Household.IsEmpty,
        // Erst wenn die Beispieltiere geladen sind oder schon Tiere da sind.
        OnboardingPage.Pets => Samples is not null || PetCount > 0,
        _ => true,
    };

    /// <summary>
    /// Die stehende Meldung, solange noch keine Tierart angekreuzt ist.
    /// </summary>
    public string? HouseholdError => Page == OnboardingPage.Household && State.Household.IsEmpty
        ? "Wähl mindestens eine Tierart aus."
        : null;

    /// <summary>Der Rundgang lässt sich überspringen, solange man darauf steht.</summary>
    public bool CanSkipTour => Step == OnboardingStep.Welcome && !Busy;

    /// <summary>Darf zum vorigen Schritt zurück?</summary>
    public bool CanGoBack => !Busy && Page switch
    {
        OnboardingPage.Welcome => false,
        // Auf dem Rundgang geht es ein Blatt zurück.
        < OnboardingPage.Account => true,
        // Vor der Anmeldung geht es zurück, angemeldet nicht mehr.
        OnboardingPage.Account or OnboardingPage.Code => !SignedIn,
        _ => State.CanGoBack(SignedIn),
    };

    /// <summary>Die eigene Beschriftung des Zurück-Knopfs.</summary>
    public string BackText => Page == OnboardingPage.Code ? "Andere Adresse" : "Zurück";

    /// <summary>
    /// Rounds up, so 0.2 s left shows as 1. It never goes below 0.
    /// </summary>
    public int ResendSecondsLeft => ResendAt is { } at
        ? Math.Max(0, (int)Math.Ceiling((at - _now()).TotalSeconds))
        : 0;

    public const int ResendSeconds = 30;
    public bool CanResend => CodeSentTo is not null && !Busy && ResendSecondsLeft == 0;

    /// <summary>
    /// Die Beispieltiere, gefiltert auf die Arten des Haushalts.
    /// </summary>
    public IReadOnlyList<SamplePet> SamplesForHousehold => State.SamplesFor(Samples ?? []);

    /// <summary>
    /// Die Arten des Haushalts, für die je ein eigenes Tier angegeben werden
    /// kann; für jede Art wird <see cref="OwnChosen"/> einzeln gelesen.
    /// </summary>
    public IEnumerable<string> OwnSpecies => State.Household.Kinds;
    public bool OwnChosen(string species) => _ownNames.ContainsKey(species);

    /// <summary>Der Name des eigenen Tiers einer Art.</summary>
    public string OwnName(string species) => _ownNames.GetValueOrDefault(species, "");

    /// <summary>Die Namen der eigenen Tiere, nach Art.</summary>
    private readonly Dictionary<string, string> _ownNames =
        new(StringComparer.Ordinal);

    /// <summary>Wie viele Tiere am Ende geführt werden.</summary>
    public int PetCount => ExistingPets.Count + NamesMovingIn.Count;

    /// <summary>
    /// Schon bekannte Tiere: die eingerichteten Katzen und die übrigen Tiere
    /// des Kontos.
    /// </summary>
    public IReadOnlyList<string> ExistingPets =>
        _settings.Cats.Select(c => c.Name).Concat(_account.OtherPets.Select(p => p.Name)).ToList();

    /// <summary>
    /// Tiere, die ausgewählt sind oder deren Name schon angegeben ist.
    /// </summary>
    public IReadOnlyList<string> NamesMovingIn =>
        SamplesForHousehold.Where(s => State.Chosen.Contains(s.Key)).Select(s => s.Name)
            .Concat(OwnSpecies.Select(OwnName).Where(n => n.Trim().Length > 0).Select(n => n.Trim()))
            .ToList();

    /// <summary>
    /// No text when nothing new moves in but pets already exist.
    /// </summary>
    public string? MovingInText => NamesMovingIn.Count == 0 && ExistingPets.Count > 0
        ? null
        : OnboardingTexts.MovingIn(NamesMovingIn);

    // ---- Aktionen ----

    public void ToggleKind(string species, bool on)
    {
        State.Household = State.Household.With(species, on);
        Message = null;
        Notify();
    }

    /// <summary>Der erste Schritt nimmt einen ganzen Haushalt an.</summary>
    public void Choose(Household h)
    {
        State.Household = h;
        Message = null;
        Notify();
    }

    public void Toggle(string sampleKey, bool on)
    {
        if (on) State.Chosen.Add(sampleKey); else State.Chosen.Remove(sampleKey);
        // Clears only the "nothing chosen" hint, not other errors.
        if (Message == OnboardingTexts.MovingIn([])) Message = null;
        Notify();
    }

    public void ToggleOwn(string species, bool on)
    {
        // TryAdd keeps a name already typed when the species is switched on again. Switching it
        // off discards the name.
        if (on) _ownNames.TryAdd(species, "");
        else _ownNames.Remove(species);
        Notify();
    }

    public void SetOwnName(string species, string name)
    {
        _ownNames[species] = name;
        // The hint goes only once a non-blank name is typed.
        if (Message == OnboardingTexts.MovingIn([]) && name.Trim().Length > 0) Message = null;
        Notify();
    }

    public void SkipTour()
    {
        if (!CanSkipTour) return;
        MarkIntroSeen();
        Slide = OnboardingTexts.Tour.Count - 1;
        State.Advance(false, false);
        Notify();
    }

    /// <summary>Ein Sprung an eine beliebige Stelle des Rundgangs.</summary>
    public void GoToSlide(int i)
    {
        // Out-of-range indices and the current slide are ignored.
        if (Step != OnboardingStep.Welcome || i < 0 || i >= OnboardingTexts.Tour.Count || i == Slide) return;
        // Leaving the first slide marks the tour as seen, so the next start begins at sign-in.
        if (Slide == 0) MarkIntroSeen();
        Slide = i;
        Notify();
    }

    public void Back()
    {
        if (!CanGoBack) return;
        Message = null;
        switch (Page)
        {
            case < OnboardingPage.Account:
                // Auf dem Rundgang ein Blatt zurück.
                Slide--;
                break;
            case OnboardingPage.Account:
                // Von der Anmeldung zurück steht wieder der Rundgang, am
                // letzten Blatt: wer nicht unterschreibt, liest nicht noch
                // einmal ganz von vorn.
                State.Back(SignedIn);
                Slide = OnboardingTexts.Tour.Count - 1;
                break;
            case OnboardingPage.Code:
                // Vom Code zurück heißt: eine andere Adresse angeben.
                OtherAddress();
                return;
            default:
                State.Back(SignedIn);
                break;
        }
        Notify();
    }

    /// <summary>
    /// Eine andere Adresse: zurück in die Anmeldung, aber die angegebene
    /// bleibt stehen.
    /// </summary>
    public void OtherAddress()
    {
        if (CodeSentTo is null || Busy) return;
        CodeSentTo = null;
        Code = "";
        ResendAt = null;
        Message = null;
        Notify();
    }

    public Task AnswerAutostart(bool on)
    {
        State.StartWithWindows = on;
        return Next();
    }

    /// <summary>
    /// Der Betätiger «Weiter». Auf dem Rundgang blättert er weiter, an dessen
    /// Ende geht es zur Anmeldung; in der Einrichtung schickt er den Schritt
    /// ab und zeigt im Fehlerfall eine Meldung.
    /// </summary>
    public async Task Next()
    {
        if (Busy || IsCompleted) return;

        if (Step == OnboardingStep.Welcome)
        {
            // The tour only pages locally. There is no server call and no Busy state.
            if (Slide == 0) MarkIntroSeen();
            if (Slide < OnboardingTexts.Tour.Count - 1) Slide++;
            else State.Advance(false, false);
            Notify();
            return;
        }

        // Busy is set before the first await, so a second tap or the automatic submit returns
        // early at the guard above.
        Message = null;
        Busy = true;
        Notify();
        try
        {
            switch (Step)
            {
                // When already signed in, this case is skipped and default moves on to the next
                // open step.
                case OnboardingStep.SignIn when !SignedIn:
                    if (CodeSentTo is null) await SendCode();
                    else await Verify();
                    break;

                case OnboardingStep.Household:
                    var wire = State.Household.ToServer();
                    if (wire is null)
                    {
                        Say("Wähl mindestens eine Tierart aus.");
                        break;
                    }
                    // Kinds are saved before advancing. If saving throws, the step stays at
                    // Household and the error becomes the message.
                    await _account.UpdateUser(household: wire);
                    State.Advance(true, false);
                    await LoadSamples();
                    // Samples are preselected only after they are loaded, using the ids of the
                    // configured cats and the account's other pets.
                    State.Preselect(Samples ?? [], _settings.Cats.Select(c => c.Id)
                        .Concat(_account.OtherPets.Select(p => p.Id)));
                    break;

                case OnboardingStep.Pets:
                    // Typed names and the count of known pets are refreshed before CanGoOn, so
                    // both count toward being allowed to go on.
                    ReadOwnNames();
                    State.Existing = ExistingPets.Count;
                    if (!State.CanGoOn(true))
                    {
                        Say(OnboardingTexts.MovingIn([]));
                        break;
                    }
                    await CreatePets();
                    State.Advance(true, false);
                    break;

                case OnboardingStep.Autostart:
                    // The answer is applied only where the switch is possible. AutostartAsked is
                    // recorded either way, so the question is not offered again.
                    if (_autostart.CanSwitch) _autostart.Set(State.StartWithWindows);
                    _settings.AutostartAsked = true;
                    _settings.Changed();
                    State.Advance(true, _account.Onboarded);
                    break;

                case OnboardingStep.Done:
                    break;

                default:
                    // Schon angemeldet: weiter zum nächsten offenen Schritt.
                    State.Advance(SignedIn, _account.Onboarded);
                    if (Step == OnboardingStep.Pets) await LoadSamples();
                    break;
            }

            // A step that set a message does not finish, even if it reached Done.
            if (Step == OnboardingStep.Done && Message is null)
            {
                await Finish();
            }
        }
        catch (Exception e)
        {
            Say(Friendly(e));
        }
        finally
        {
            Busy = false;
            Notify();
        }

        // Raised after the finally block, so listeners see Busy cleared. An exception from a
        // handler reaches the caller instead of becoming a message.
        if (IsCompleted) Completed?.Invoke();
    }

    /// <summary>Schickt einen neuen Code und sperrt das erneute Schicken für eine Weile.</summary>
    public async Task Resend()
    {
        if (!CanResend) return;
        Busy = true;
        Message = null;
        Notify();
        try
        {
            await _account.RequestCode(CodeSentTo!);
            // The 30-second wait restarts from the moment of this send.
            ResendAt = _now().AddSeconds(ResendSeconds);
            Code = "";
            Say("Ein neuer Code ist unterwegs.", info: true);
        }
        catch (Exception e)
        {
            Say(Friendly(e));
        }
        finally
        {
            Busy = false;
            Notify();
        }
    }

    /// <summary>
    /// Welche Beispieltiere zur Wahl stehen. Einmal geholt; angezeigt wird
    /// nur, was zur eigenen Art passt.
    /// </summary>
    public async Task LoadSamples()
    {
        // Fetched once. An ApiError leaves an empty list, which still enables the button on the
        // Pets page. Other exceptions reach the caller.
        if (Samples is not null) return;
        try
        {
            Samples = await _account.Samples();
        }
        catch (ApiError)
        {
            Samples = [];
        }
        Notify();
    }

    // ---- Schritte ----

    private void MarkIntroSeen()
    {
        if (_settings.IntroSeen) return;
        _settings.IntroSeen = true;
        _settings.Changed();
    }

    /// <summary>
    /// Die Ziffern des Textes, wie sie in die Kästchen passen: höchstens
    /// sechs, als ASCII-Ziffern.
    /// </summary>
    public static string CodeDigitsOf(string? text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var digits = new System.Text.StringBuilder(CodeLength);
        foreach (var ch in text)
        {
            // char.IsDigit accepts any Unicode decimal digit. GetNumericValue maps it to ASCII, so
            // a full-width '３' becomes '3'.
            if (!char.IsDigit(ch)) continue;
            digits.Append((char)('0' + char.GetNumericValue(ch)));
            if (digits.Length == CodeLength) break;
        }
        return digits.ToString();
    }

    private static char[] Boxes(string digits)
    {
        var boxes = new char[CodeLength];
        // Shorter input is padded with spaces, and the array always has CodeLength entries.
        for (var i = 0; i < CodeLength; i++) boxes[i] = i < digits.Length ? digits[i] : ' ';
        return boxes;
    }

    private async Task SendCode()
    {
        var email = Email.Trim();
        // Only an empty address or one without '@' is stopped here. The server judges the rest.
        if (email.Length == 0 || !email.Contains('@'))
        {
            Say("Bitte gib deine E-Mail-Adresse ein.");
            return;
        }
        await _account.RequestCode(email);
        // Set only after the request succeeds, so a failed send keeps the address page.
        CodeSentTo = email;
        Code = "";
        ResendAt = _now().AddSeconds(ResendSeconds);
    }

    private async Task Verify()
    {
        var code = new string(Code.Where(char.IsDigit).ToArray());
        if (code.Length != CodeLength)
        {
            Say("Der Code hat 6 Ziffern.");
            return;
        }
        // Ein abgelehnter Code leert die Kästchen und zählt als Fehlversuch;
        // der Fehler selbst geht weiter an die Meldung.
        try
        {
            await _account.Verify(CodeSentTo!, code);
        }
        catch (ApiError e) when (e.Status != 0)
        {
            Code = "";
            CodeRejected++;
            throw;
        }
        // Clearing the address leaves the code page behind, so a later return to SignIn starts at
        // address entry.
        CodeSentTo = null;
        Code = "";
        ResendAt = null;

        // Der Zugang steht; der gespeicherte Haushalt wird übernommen.
        var household = Onboarding.FromServer(_account.Household);
        if (household is not null) State.Household = household;
        State.Advance(true, _account.Onboarded);
    }

    private async Task CreatePets()
    {
        // Erst die ausgewählten Beispieltiere, dann die eigenen.
        if (State.ChosenForHousehold.Count > 0)
            await _account.AddSamples([.. State.ChosenForHousehold]);

        foreach (var (species, name) in State.OwnPets())
            await _account.AddPet(species, name);

        // Die eingegebenen Namen nicht noch einmal anzeigen, falls der
        // Benutzer zurückgeht und sie ändert.
        State.Chosen.Clear();
        State.Own.Clear();
        _ownNames.Clear();
        State.Existing = ExistingPets.Count;
    }

    private async Task Finish()
    {
        // Das Konto einmal als eingerichtet markieren.
        if (!_account.Onboarded)
            await _account.UpdateUser(onboarded: true);
        IsCompleted = true;
    }

    private void ReadOwnNames()
    {
        State.Own.Clear();
        // Blank names are skipped, and names are stored untrimmed.
        foreach (var (species, name) in _ownNames)
            if (name.Trim().Length > 0) State.Own.Add((species, name));
    }

    private string Friendly(Exception e)
    {
        if (e is ApiError { Status: 0 })
            return "Keine Verbindung. Prüf dein Internet und versuch es noch einmal.";
        // Past sign-in but no longer signed in, the message asks for a new sign-in instead of
        // showing the raw exception text.
        if (!SignedIn && Step > OnboardingStep.SignIn)
            return "Die Anmeldung ist abgelaufen. Bitte melde dich neu an.";
        return e.Message;
    }

    private void Say(string text, bool info = false)
    {
        Message = text;
        MessageIsInfo = info;
    }

    private void Notify() => Changed?.Invoke();

    public event Action? Changed;

    /// <summary>Die Einrichtung ist abgeschlossen.</summary>
    public event Action? Completed;
}
