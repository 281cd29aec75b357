/*
 * Supplies the fixed German strings for removing the program's data from this PC: a menu entry
 * with hint, a confirmation dialog with title, body and button labels, two variants for signed-in
 * and signed-out users, and a final message built around a folder path.
 */
namespace Tierfamilie.Core.Account;

/// <summary>Die Texte zum Entfernen des Programms von diesem PC.</summary>
public static class DeviceRemoval
{
    public const string Entry = "Alles von diesem PC entfernen …";
    public const string EntryHint = "Meldet dich ab und löscht alles, was die Tierfamilie auf diesem PC abgelegt hat. " +
                                    "Dein Konto auf petsync.example bleibt bestehen.";

    /// <summary>Bestätigung vor dem Entfernen.</summary>
    public const string Title = "Tierfamilie von diesem PC entfernen?";
    public const string Text = "Das löscht alles, was die Tierfamilie auf diesem PC abgelegt hat: Tiere und " +
                               "Einstellungen, eigene Sprites, Zwischenspeicher, die Anmeldung und den " +
                               "automatischen Start. Danach beendet sich die App.";

    /// <summary>
    /// Variant for a signed-in user, stressing that only the local sign-in ends while the account
    /// keeps its pets.
    /// </summary>
    public const string SignedIn = "Du wirst auf diesem PC abgemeldet. Dein Konto und deine Tiere " +
                                   "auf petsync.example bleiben bestehen; meldest du dich wieder an, " +
                                   "sind sie wieder da. Zum Löschen des Kontos gibt es „Konto löschen“.";
    public const string SignedOut =
        "Du bist nicht angemeldet. Was die Tierfamilie noch auf diesem PC abgelegt hat, ist danach weg.";

    public const string Confirm = "Alles entfernen";
    public const string Cancel = "Abbrechen";

    /// <summary>
    /// Appends the folder after a blank line, so for "D:\Tier" the text ends with "Tierfamilie:",
    /// an empty line, then "D:\Tier".
    /// </summary>
    public static string Done(string folder) =>
        "Alles andere ist entfernt. Lösch jetzt bitte noch den Ordner mit der Tierfamilie:\n\n" + folder;
}
