namespace Tierfamilie.Core.Account;

/// <summary>Die Tierarten, die es in der Tierfamilie gibt.</summary>
public static class PetKinds
{
    /// <summary>In der Festlegung, und damit auf dem Bildschirm, diese Reihenfolge.</summary>
    public static readonly IReadOnlyList<string> All = ["katze", "hund"];

    /// <summary>Die Tierart im Satz, also wie sie angesprochen wird.</summary>
    public static string Label(string species) => species switch
    {
        "katze" => "Katzen",
        "hund" => "Hunde",
        _ => species,
    };
}

/// <summary>
/// Welche Tierarten es bei dir ab jetzt geben darf.
///
/// Unveränderlich: Wer die Wahl ändern will, bekommt mit <see cref="With"/> einen neuen Satz.
/// Der Server kennt "katzen", "hunde" und "beides"; für nichts gewählt hat er keinen Namen.
/// </summary>
public sealed class Household : IEquatable<Household>
{
    /// <summary>
    /// A set, so duplicates collapse and insertion order does not matter. The display order comes
    /// from PetKinds.All.
    /// </summary>
    readonly HashSet<string> _kinds;

    /// <summary>
    /// Copies into a fresh set, so later changes to the caller's sequence do not reach this
    /// instance.
    /// </summary>
    Household(IEnumerable<string> kinds) => _kinds = [.. kinds];

    /// <summary>Eine Hausgemeinschaft mit diesen Tierarten.</summary>
    public static Household Of(params IEnumerable<string> kinds) => new(kinds);

    /// <summary>Nur Katzen.</summary>
    public static Household Cats { get; } = Of("katze");
    /// <summary>Nur Hunde.</summary>
    public static Household Dogs { get; } = Of("hund");
    /// <summary>Beides.</summary>
    public static Household Both { get; } = Of("katze", "hund");
    /// <summary>Noch nichts gewählt. Zur Wahl steht das nicht.</summary>
    public static Household None { get; } = Of([]);

    /// <summary>Die gewählten Tierarten, in der Reihenfolge von <see cref="PetKinds.All"/>.</summary>
    public IReadOnlyList<string> Kinds => PetKinds.All.Where(_kinds.Contains).ToList();
    /// <summary>Ob diese Tierart dazugehört.</summary>
    public bool Has(string species) => _kinds.Contains(species);
    /// <summary>Noch nichts gewählt.</summary>
    public bool IsEmpty => _kinds.Count == 0;

    /// <summary>Die Wahl für eine Tierart geändert.</summary>
    public Household With(string species, bool on) =>
        on ? Of(_kinds.Append(species)) : Of(_kinds.Where(k => k != species));

    /// <summary>Was der Server dafür sagt. Null, wenn nichts gewählt ist.</summary>
    public string ToServer() => Has("katze")
        ? (Has("hund") ? "beides" : "katzen")
        : Has("hund") ? "hunde" : null;

    /// <summary>Was der Server sagt. Null bei Unbekanntem.</summary>
    public static Household FromServer(string s) => s switch
    {
        "katzen" => Cats,
        "hunde" => Dogs,
        "beides" => Both,
        _ => null,
    };

    /// <summary>
    /// This is set equality. Of("hund", "katze") equals Both, and With producing the same set
    /// equals the shared instance. A kind missing from PetKinds.All still counts here, even though
    /// Kinds and GetHashCode leave it out. That can make hashes collide but never differ for equal
    /// households.
    /// </summary>
    public bool Equals(Household other) => other is not null && _kinds.SetEquals(other._kinds);
    public override bool Equals(object obj) => Equals(obj as Household);
    /// <summary>Nach der Festlegung sortiert, damit zwei gleiche Haushalte auch einen gleichen Schlüssel haben.</summary>
    public override int GetHashCode() => string.Join(",", Kinds).GetHashCode(StringComparison.Ordinal);
    /// <summary>"Katzen und Hunde", wie auf der Seite. Leer, wenn nichts gewählt ist.</summary>
    public override string ToString() => string.Join(" und ", Kinds.Select(PetKinds.Label));
}

/// <summary>Die Reihenfolge der Seiten im Einrichten. Auf allen Plattformen gleich.</summary>
public enum OnboardingStep { Welcome, SignIn, Household, Pets, Autostart, Done }

/// <summary>
/// Einrichten: was es zeigt und wo man gerade steht. Das Fenster zeichnet nur.
/// </summary>
public sealed class Onboarding
{
    /// <summary>Die Texte der Seiten.</summary>
    public const string WelcomeTitle = "Willkommen bei der Tierfamilie";
    /// <summary>
    /// Same wording as the first page of OnboardingTexts.Tour. The two are separate constants.
    /// </summary>
    public const string WelcomeText =
        "Deine Tiere wohnen auf all deinen Geräten: Sie laufen über den Bildschirm, " +
        "wollen gefüttert und gestreichelt werden und ziehen dorthin, wo du gerade bist.";
    public const string AccountText =
        "Damit sie dich überall finden, brauchst du ein Konto. Es kostet nichts, wir fragen nur nach deiner E-Mail-Adresse.";
    public const string Start = "Los geht’s";
    /// <summary>
    /// Throws ArgumentException where Household.ToServer would return null, which happens when
    /// neither cat nor dog is chosen.
    /// </summary>
    public static string ToServer(Household h) => h.ToServer() ?? throw new ArgumentException("Keine Tierart gewählt.", nameof(h));
    /// <summary>
    /// Returns null, not None, for any name other than the three the server knows.
    /// </summary>
    public static Household FromServer(string s) => Household.FromServer(s);
    /// <summary>Wer zu der gewählten Haushaltslage einzieht.</summary>
    public static IEnumerable<string> SpeciesOf(Household h) => h.Kinds;
    public const string HouseholdQuestion = "Wer wohnt bei dir?";
    public const string PetsQuestion = "Wer zieht ein?";
    public const string OwnCat = "Eigene Katze anlegen";
    public const string OwnDog = "Eigenen Hund anlegen";
    public const string Next = "Weiter";
    public const string AutostartQuestion = "Soll die Tierfamilie bei jedem Start deines Computers automatisch starten?";
    public const string AutostartYes = "Ja, automatisch starten";
    public const string AutostartNo = "Nein";
    public const string AutostartLater = "Das kannst du jederzeit in den Einstellungen ändern.";
    public const string Opening = "Die Katzenklappe geht auf …";
    public const string AtLeastOne = "Wähle mindestens ein Tier oder lege ein eigenes an.";
    public const string PrivacyText = "Datenschutzerklärung";
    public const string PrivacyUrl = "https://pfotenfreunde.example/datenschutz/";

    /// <summary>Die gewählten Tierarten; anfangs nur Katzen.</summary>
    public Household Household { get; set; } = Household.Cats;

    /// <summary>Tierarten, deren Beispieltiere in diesem Lauf schon vorgewählt wurden.</summary>
    readonly HashSet<string> _preselected = new(StringComparer.Ordinal);
    /// <summary>Die Tierart jedes bekannten Beispieltiers, nach Kennung.</summary>
    readonly Dictionary<string, string> _sampleKinds = new(StringComparer.Ordinal);

    /// <summary>Welche Beispieltiere man sich ausgesucht hat.</summary>
    public HashSet<string> Chosen { get; } = new(StringComparer.Ordinal);
    /// <summary>Eigene Tiere, in der Reihenfolge: (Tierart, Name je Zeile).</summary>
    public List<(string Kind, string Name)> Own { get; } = [];
    /// <summary>Soll die Tierfamilie mit Windows starten.</summary>
    public bool StartWithWindows { get; set; } = true;

    /// <summary>
    /// AskAutostart is fixed for the whole run. Advance and Back read it to include or skip the
    /// Autostart step.
    /// </summary>
    public Onboarding(bool askAutostart) => AskAutostart = askAutostart;

    /// <summary>Ob die Autostart-Seite überhaupt vorkommt.</summary>
    public bool AskAutostart { get; }
    /// <summary>Wo wir stehen.</summary>
    public OnboardingStep Step { get; private set; }
    /// <summary>Wie viele Tiere es schon gab, als der Vorgang begann.</summary>
    public int Existing { get; set; }
    /// <summary>Ein Gerät, das schon bei einer Familie hängt.</summary>
    public bool SecondDevice { get; private set; }

    /// <summary>Die Beispieltiere der gewählten Tierarten.</summary>
    public IReadOnlyList<SamplePet> SamplesFor(IEnumerable<SamplePet> all) =>
        all.Where(s => Household.Has(s.Species)).ToList();

    /// <summary>
    /// Wählt für jede Tierart des Haushalts, die in diesem Lauf noch keine Vorauswahl hatte,
    /// alle ihre Beispieltiere vor, die noch nicht bei der Familie wohnen. Von Hand
    /// Geändertes bleibt; jede Tierart wird je Lauf nur einmal vorgewählt.
    /// </summary>
    public void Preselect(IEnumerable<SamplePet> all, IEnumerable<string> have)
    {
        // Records the kind of every sample first, so ChosenForHousehold can filter them even for
        // kinds not preselected yet.
        Know(all);
        // Keys of samples already living with the family. They are never preselected.
        var skip = have.ToHashSet(StringComparer.Ordinal);
        // Only handles kinds not yet done in this run. Example: choosing cats preselects the cat
        // samples. Switching to both later adds only the dog samples, and cat samples the user
        // unticked stay unticked.
        foreach (var kind in Household.Kinds.Where(k => !_preselected.Contains(k)).ToList())
        {
            // Chosen only grows here. Samples of a kind deselected later stay in Chosen and are
            // filtered out by ChosenForHousehold, so switching that kind back brings them back.
            foreach (var s in all.Where(s => s.Species == kind && !skip.Contains(s.Key))) Chosen.Add(s.Key);
            _preselected.Add(kind);
        }
    }
    /// <summary>Die eigenen Tiere, die gezählt werden: richtige Tierart, ausgefüllt, genau wie sie angelegt werden.</summary>
    public IEnumerable<(string Kind, string Name)> OwnPets() =>
        Own.Where(o => Household.Has(o.Kind) && !string.IsNullOrWhiteSpace(o.Name))
           .Select(o => (o.Kind, o.Name.Trim()));
    /// <summary>Wie viele Tiere es am Ende geben wird: die schon vorhandenen, die ausgewählten Beispieltiere und die eigenen.</summary>
    public int PetCount => Existing + ChosenForHousehold.Count + OwnPets().Count();
    /// <summary>Die ausgewählten Beispieltiere, die zur gewählten Haushaltslage passen.</summary>
    public IReadOnlyList<string> ChosenForHousehold =>
        Chosen.Where(k => !_sampleKinds.TryGetValue(k, out var kind) || Household.Has(kind)).ToList();

    /// <summary>Merkt sich, zu welcher Tierart jedes Beispieltier gehört.</summary>
    public void Know(IEnumerable<SamplePet> all)
    {
        // A later sample with the same key overwrites the earlier kind.
        foreach (var s in all) _sampleKinds[s.Key] = s.Species;
    }

    /// <summary>Ob man weitergehen darf.</summary>
    public bool CanGoOn(bool signedIn) => Step switch
    {
        OnboardingStep.Welcome => true,
        OnboardingStep.SignIn => signedIn,
        OnboardingStep.Household => !Household.IsEmpty,
        OnboardingStep.Pets => PetCount > 0,
        OnboardingStep.Autostart => true,
        _ => false,
    };

    /// <summary>Geht einen Schritt weiter, wenn das geht.</summary>
    public void Advance(bool signedIn, bool onboarded)
    {
        // Stays put silently when the current step is incomplete. From Done it never moves.
        if (!CanGoOn(signedIn)) return;
        // Welcome skips SignIn when already signed in.
        Step = Step switch
        {
            OnboardingStep.Welcome => signedIn ? AfterSignIn(onboarded) : OnboardingStep.SignIn,
            OnboardingStep.SignIn => AfterSignIn(onboarded),
            OnboardingStep.Household => OnboardingStep.Pets,
            OnboardingStep.Pets => AskAutostart ? OnboardingStep.Autostart : OnboardingStep.Done,
            _ => OnboardingStep.Done,
        };
    }

    /// <summary>
    /// Decides the path after sign-in. An account already onboarded elsewhere skips Household and
    /// Pets.
    /// </summary>
    OnboardingStep AfterSignIn(bool onboarded)
    {
        // Set on every pass, so going back to SignIn and through again evaluates it anew.
        SecondDevice = onboarded;
        if (!onboarded) return OnboardingStep.Household;
        return AskAutostart ? OnboardingStep.Autostart : OnboardingStep.Done;
    }

    /// <summary>Ob es einen Schritt zurückgeht.</summary>
    public bool CanGoBack(bool signedIn) => Step switch
    {
        OnboardingStep.SignIn => true,
        OnboardingStep.Household => !signedIn,
        OnboardingStep.Pets => true,
        OnboardingStep.Autostart => !SecondDevice,
        _ => false,
    };

    /// <summary>
    /// Household goes back to SignIn only when signed out, because a signed-in run never showed
    /// SignIn. Autostart goes back to Pets except on a second device, which never showed Pets.
    /// Welcome and Done have no way back.
    /// </summary>
    public void Back(bool signedIn)
    {
        if (!CanGoBack(signedIn)) return;
        Step = Step switch
        {
            OnboardingStep.SignIn => OnboardingStep.Welcome,
            OnboardingStep.Pets => OnboardingStep.Household,
            OnboardingStep.Autostart => OnboardingStep.Pets,
            _ => OnboardingStep.SignIn,
        };
    }
}
