/*
 * Holds the fixed German wording for bowls, fountain, ball and walks, and maps each dog command to
 * the call word that Title returns and the matching status text that Status returns.
 */
namespace Tierfamilie.Core.Engine;

/// <summary>Texte rund um Hund, Näpfe und Brunnen -
/// der einzige Ort, an dem Texte noch fest im Code stehen.</summary>
public static class DogTexts
{
    // Schalen und Brunnen
    public const string CatBowl = "Katzennapf", DogBowl = "Hundenapf", Ball = "Bällchen";
    public const string BowlsSection = "Näpfe und Brunnen";
    public const string Fountain = "Trinkbrunnen";
    public const string OnlyThisDevice = "Gilt nur für dieses Gerät. Auf deinen anderen Geräten kannst du andere Näpfe aufstellen.";
    public const string CatBowlWhen = "Der Katzennapf steht, sobald eine Katze bei dir wohnt.";
    public const string DogBowlWhen = "Der Hundenapf steht, sobald ein Hund bei dir wohnt.";
    public const string PutUpCatBowl = "Katzennapf aufstellen";
    public const string PutUpDogBowl = "Hundenapf aufstellen";
    public const string Refill = "Futter nachfüllen", RefillBowls = "Näpfe auffüllen", RefillBowl = "Napf auffüllen";
    // Hund
    public const string Dogs = "Hunde", Come = "Komm!";
    public const string ThrowBall = "Bällchen werfen", Gassi = "Gassi gehen", Commands = "Kommandos", LetOut = "Rauslassen";
    public const string BallHint = "Zieh das Bällchen und lass los – dein Hund bringt es zurück.";
    public const string FetchesBall = "Holt den Ball", BringsBall = "Bringt den Ball";
    public const string WaitsForThrow = "Wartet auf den Wurf", CantReachBall = "Kommt nicht an den Ball";
    public const string Comes = "Kommt", AtHeel = "Bei Fuß", NoMood = "Hat gerade keine Lust";
    public const string MustGoOut = "Muss raus", WaitsAtFlap = "Wartet an der Klappe", BrieflyOut = "Kurz draußen";
    /// <summary>
    /// OnWalk has the same wording as the literal in the Status step that HeadOut queues for a dog
    /// going for a walk; the two are separate strings.
    /// </summary>
    public const string OnWalk = "Geht Gassi", AtGassi = "beim Gassi", GassiNotPossible = "Gassi geht gerade nicht.";
    /// <summary>Der Rückkehr-Hinweis, „zurück gegen 17:30"</summary>
    public static string BackAround(string time) => "zurück gegen " + time;
    /// <summary>
    /// GoesForAWalk and BackFromWalk put the pet's name before the fixed text, so "Bello" gives
    /// "Bello geht Gassi.".
    /// </summary>
    public static string GoesForAWalk(string pet) => pet + " geht Gassi.";
    public static string BackFromWalk(string pet) => pet + " ist vom Gassi zurück.";
    /// <summary>
    /// Levels up to .001 count as empty, up to .5 as half full, and above that as full; for example
    /// .0005 gives "leer", .3 gives "halb voll" and .8 gives "voll".
    /// </summary>
    public static string BowlLevel(string bowl, double level) => bowl + ", " +
        (level <= .001 ? "leer" : level <= .5 ? "halb voll" : "voll");
    public static string LetOutHelp(string pet) => "Antippen lässt " + pet + " raus";
    public const string BallHelp = "Ziehen und loslassen wirft es";
}

/// <summary>Die Kommandos an den Hund.</summary>
public static class DogCommands
{
    /// <summary>
    /// Lists the five commands that Title and Status handle; any other value makes both methods
    /// throw ArgumentOutOfRangeException.
    /// </summary>
    public static readonly DogCommand[] All =
        [DogCommand.Sit, DogCommand.Down, DogCommand.Paw, DogCommand.BegUp, DogCommand.Roll];

    /// <summary>Der Zuruf an den Hund.</summary>
    public static string Title(this DogCommand c) => c switch
    {
        DogCommand.Sit => "Sitz!", DogCommand.Down => "Platz!", DogCommand.Paw => "Pfote!",
        DogCommand.BegUp => "Männchen!", DogCommand.Roll => "Rolle!",
        _ => throw new ArgumentOutOfRangeException(nameof(c), c, null),
    };
    /// <summary>
    /// Uses the same cases as Title, so adding a command means adding a branch to both switches.
    /// </summary>
    public static string Status(this DogCommand c) => c switch
    {
        DogCommand.Sit => "Sitzt", DogCommand.Down => "Macht Platz", DogCommand.Paw => "Gibt Pfote",
        DogCommand.BegUp => "Macht Männchen", DogCommand.Roll => "Rollt sich",
        _ => throw new ArgumentOutOfRangeException(nameof(c), c, null),
    };
}
