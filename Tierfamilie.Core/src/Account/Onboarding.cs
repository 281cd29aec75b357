namespace Tierfamilie.Core.Account;

/// <summary>Die Bilder, die die Seiten des Rundgangs zeigen. Jede Plattform malt selbst.</summary>
public enum OnboardingPage
{
    /// <summary>Die Tiere sitzen nebeneinander.</summary>
    Welcome,
    /// <summary>Was die Tiere machen.</summary>
    Character,
    /// <summary>Ein Tier geht durch die Katzenklappe und kommt zurück.</summary>
    Travel,
    /// <summary>Die Kärtchen zur Tierpflege.</summary>
    Care,
    /// <summary>Die Anmeldeseite.</summary>
    Account,
    /// <summary>Die Code-Eingabe.</summary>
    Code,
    /// <summary>Die Tiere des Haushalts.</summary>
    Household,
    /// <summary>Die Tiere, die einziehen.</summary>
    Pets,
    /// <summary>Der Autostart.</summary>
    Autostart,
    /// <summary>Fertig.</summary>
    Done,
}

/// <summary>Eine Rundgang-Seite: welche Anzeige, welcher Text.</summary>
public sealed record TourPage(OnboardingPage Page, string Title, string Text);

/// <summary>Ein Abschnitt einer Fortschrittsanzeige.</summary>
/// <param name="Filled">Wie weit er voll ist, 0 bis 1.</param>
public sealed record ProgressSection(string Label, double Filled);

/// <summary>
/// Was im Einrichten steht. Auf allen Plattformen gleich.
/// </summary>
public static class OnboardingTexts
{
    /// <summary>Schaltfläche Zurück, auf allen Plattformen gleich.</summary>
    public const string Back = "Zurück";

    /// <summary>Die Abkürzung auf der Anmeldeseite, damit Wiederkehrende die paar Seiten
    /// des Rundgangs nicht noch einmal durchgehen müssen.</summary>
    public const string HaveAccount = "Ich habe schon ein Konto";

    /// <summary>Die Anleitung auf der Willkommensseite; auf allen Plattformen gleich wörtlich.</summary>
    public const string TryIt = "Klick eins an!";

    /// <summary>
    /// Texts of the account page and the code page, roughly in the order they appear.
    /// </summary>
    public const string AccountTitle = "Ein Konto für alle Geräte";
    public const string EmailField = "E-Mail-Adresse";
    /// <summary>
    /// The privacy link text goes between PrivacyNoteBefore and PrivacyNoteAfter. Before ends with
    /// a space, and After adds only the full stop.
    /// </summary>
    public const string PrivacyNoteBefore = "Deine Adresse nutzen wir nur für dein Konto. Mehr dazu in der ";
    public const string PrivacyNoteAfter = ".";
    public const string SendCode = "Code schicken";
    /// <summary>
    /// Shown in place of SendCode while the request runs. SigningIn does the same for SignIn.
    /// </summary>
    public const string SendingCode = "Schickt Code …";
    public const string EmailMissing = "Bitte gib deine E-Mail-Adresse ein.";
    /// <summary>
    /// Covers a missing connection, kept apart from EmailMissing and CodeDigits, which are about
    /// the input.
    /// </summary>
    public const string Offline = "Keine Verbindung. Prüf dein Internet und versuch es noch einmal.";
    public const string CodeTitle = "Schau in dein Postfach";
    /// <summary>
    /// Both this and CodeDigits say six digits, and nothing here checks the length, so keep the two
    /// in step.
    /// </summary>
    public const string CodeField = "Code, 6 Ziffern";
    public const string SignIn = "Anmelden";
    public const string SigningIn = "Meldet an …";
    public const string SpamHint = "Nichts angekommen? Schau auch im Spam-Ordner nach.";
    /// <summary>
    /// Resent confirms a resend. ResendIn counts down the seconds until the next one may be
    /// requested.
    /// </summary>
    public const string Resend = "Code neu schicken";
    public const string Resent = "Ein neuer Code ist unterwegs.";
    public const string OtherAddress = "Andere Adresse";
    public const string CodeDigits = "Der Code hat 6 Ziffern.";

    /// <summary>Der Hinweis auf der Tierartseite.</summary>
    public const string HouseholdHint = "Wähl aus, wer bei dir wohnt. Das kannst du später jederzeit ändern.";

    /// <summary>Warum es ohne Tierart nicht weitergeht.</summary>
    public const string NeedOneKind = "Wähl mindestens eine Tierart aus.";

    /// <summary>Der Tipp auf der Tierseite.</summary>
    public const string TipTitle = "Unser Tipp: Fang mit den Beispieltieren an.";
    /// <summary>
    /// Points to the settings for own pets and for removing samples later. The pets page itself can
    /// still take own pets through OwnCat and OwnDog.
    /// </summary>
    public const string TipText = "Deine eigenen Tiere legst du später in den Einstellungen an, nach dem Vorbild deiner echten. Beispieltiere kannst du dort auch wieder entfernen.";
    /// <summary>
    /// General hint on the pets page, shown next to the TipTitle/TipText pair.
    /// </summary>
    public const string PetsHint = "Such dir Tiere aus oder gestalte deine eigenen, nach dem Vorbild deiner echten.";
    public const string AlreadyHere = "Wohnt schon bei dir";
    public const string Retry = "Noch einmal versuchen";
    public const string Loading = "Die Tiere werden geholt …";
    public const string OwnName = "Name";
    /// <summary>
    /// Names the Windows settings, matching Onboarding.StartWithWindows.
    /// </summary>
    public const string AutostartSettings = "In den Windows-Einstellungen einschalten";

    /// <summary>Die Seiten des Rundgangs, in der Reihenfolge, in der sie kommen.</summary>
    public static readonly IReadOnlyList<TourPage> Tour =
    [
        new(OnboardingPage.Welcome, "Willkommen bei der Tierfamilie",
            "Deine Tiere wohnen auf all deinen Geräten: Sie laufen über den Bildschirm, wollen gefüttert und gestreichelt werden und ziehen dorthin, wo du gerade bist."),
        new(OnboardingPage.Character, "Jedes Tier hat seinen eigenen Kopf",
            "Sie schlafen, putzen sich, toben herum und holen sich ihre Streicheleinheiten ab. Was sie als Nächstes tun, entscheiden sie selbst."),
        new(OnboardingPage.Travel, "Sie folgen dir überallhin",
            "Durch die Katzenklappe ziehen deine Tiere dorthin, wo du gerade bist, vom Handy auf den Computer und zurück. Ruf sie her oder schick sie raus: Sie kommen, wenn ihnen danach ist."),
        new(OnboardingPage.Care, "Gut versorgt, jeden Tag",
            "Tierärzte in deiner Nähe, auch im Notdienst: suchen, merken, anrufen."),
    ];

    /// <summary>Die Kärtchen auf der Pflegeseite.</summary>
    public static readonly IReadOnlyList<string> CareCards = ["Tierarzt", "Notdienst"];

    /// <summary>Was ein Konto bringt.</summary>
    public static readonly IReadOnlyList<string> AccountPoints =
    [
        "Kein Passwort: Du bekommst einen Code per E-Mail.",
        "Deine Tiere sind auf jedem Gerät dieselben.",
        "Dein Konto kannst du jederzeit löschen.",
    ];

    /// <summary>Wo man im Einrichten steht.</summary>
    public static string Progress(int n, int of) => $"Schritt {n} von {of}";

    /// <summary>Der Hinweis auf der Codeseite.</summary>
    public static string CodeSent(string email) => $"Wir haben dir einen Code an {email} geschickt. Er gilt 15 Minuten.";

    /// <summary>Die Wartezeit, bis der nächste Code bestellt werden kann.</summary>
    public static string ResendIn(int seconds) => $"Neuer Code in {seconds} s";

    /// <summary>Wer einzieht; ohne Auswahl die Bitte, eines zu wählen.</summary>
    public static string MovingIn(IReadOnlyList<string> names) => names.Count switch
    {
        0 => "Wähl mindestens ein Tier aus.",
        1 => $"{names[0]} zieht ein",
        2 => $"{names[0]} und {names[1]} ziehen ein",
        _ => $"{names.Count} Tiere ziehen ein",
    };

    /// <summary>Die Beschreibung, die ein Bildschirmleser zu der Seite ansagt.</summary>
    public static string StageLabel(OnboardingPage page, bool dogs = true) => page switch
    {
        OnboardingPage.Welcome => dogs
            ? "Mara, Donna und Pixie sitzen nebeneinander, Balu kommt dazu."
            : "Mara, Donna und Pixie sitzen nebeneinander.",
        OnboardingPage.Character => "Donna schläft, Pixie putzt sich, Mara läuft hin und her.",
        OnboardingPage.Travel => "Mara geht durch die Katzenklappe auf ein anderes Gerät und kommt wieder zurück.",
        OnboardingPage.Care => "Balu sitzt zwischen Kärtchen für Tierarzt und Notdienst.",
        OnboardingPage.Account or OnboardingPage.Code => "Die Tiere sitzen beieinander und warten.",
        OnboardingPage.Household => "Die Tiere deines Haushalts.",
        OnboardingPage.Pets => "Die Tiere, die einziehen.",
        OnboardingPage.Autostart => "Deine Tiere schlafen, bis der Computer startet.",
        _ => "Die Katzenklappe geht auf, deine Tiere gehen hindurch auf den Bildschirm.",
    };
}
