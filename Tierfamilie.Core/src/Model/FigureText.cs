/*
 * Collects every German text of the create-a-figure-from-photos flow as constants and small
 * functions, in the order the screens appear: hint, settings group, start page, pet choice, photo
 * guide, consent, upload, check, preview, moves, result, report and removal. Functions insert the
 * pet's name, a count or the species wording. Other functions turn server codes for upload errors,
 * photo problems, job errors, job statuses and move ids into sentences, with a generic fallback
 * for unknown codes. JobError and AcceptUntil share Date for German day-and-month output.
 */
using System;
using System.Globalization;
using Tierfamilie.Core.Account;

namespace Tierfamilie.Core.Model
{
    // Alles, was der Kunde auf der Figur-Seite liest.
    public static class FigureText
    {
        /// <summary>
        /// Ends in an ellipsis, so it reads as an action that opens a further dialog.
        /// </summary>
        public const string FromPhotos = "Aus Fotos …";

        /// <summary>
        /// Texts of the one-time hint that offers the feature, with a button to try it now or
        /// later.
        /// </summary>
        public const string HintTitle = "Neu: dein Tier als Pixel-Figur";
        public const string HintText = "Lade ein paar Fotos hoch, und wir zeichnen dein Tier so, wie es wirklich aussieht.";
        public const string HintTry = "Ausprobieren";
        public const string HintLater = "Später";

        /// <summary>
        /// Labels of the figure group on the pet's settings page.
        /// </summary>
        public const string GroupTitle = "Figur";
        public const string NewFigure = "Neue Figur aus Fotos";
        public const string RemoveFigure = "Eigene Figur entfernen";
        public const string MakeFigure = "Figur aus Fotos erzeugen";
        /// <summary>
        /// Singular for exactly one; every other n, including 0, uses the plural sentence with the
        /// number.
        /// </summary>
        public static string Left(int n) => n == 1
            ? "Diesen Monat kannst du noch eine Figur erzeugen."
            : $"Diesen Monat kannst du noch {n} Figuren erzeugen.";

        /// <summary>
        /// Texts of the start page that explains the feature before any photo is chosen.
        /// </summary>
        public const string StartTitle = "Dein Tier als Pixel-Figur";
        public const string StartText = "Aus ein paar Fotos zeichnen wir eine Pixel-Figur, die aussieht wie dein Tier. Sie läuft, schläft und spielt wie alle Tiere der Tierfamilie, auf all deinen Geräten.";
        public const string HowTitle = "So geht’s";
        /// <summary>
        /// The four steps of the flow, shown as an ordered list on the start page.
        /// </summary>
        public static readonly string[] How = {
            "Fotos aussuchen",
            "Wir prüfen die Fotos",
            "Vorschau ansehen",
            "Alle Bewegungen zeichnen lassen (etwa 15 Minuten)",
        };
        // Ein Satz vorab: Die Figur entsteht serverseitig (KI bei Google), nicht im
        // Spiel. Die ausfuehrlichen Angaben - Fotos verkleinern, Aufnahmeort
        // entfernen, 30 Tage - stehen im Einwilligungsschritt.
        public const string Cloud = "Gezeichnet wird in der Cloud auf unserem Server, nicht auf deinem Gerät.";
        public const string Go = "Los geht’s";
        public const string Cancel = "Abbrechen";

        /// <summary>
        /// Texts of the step that picks an existing pet or creates a new one with a name.
        /// </summary>
        public const string PetTitle = "Für welches Tier?";
        public const string NewPet = "Neues Tier";
        /// <summary>
        /// Only the exact code "hund" gives the dog wording; any other value gives the cat wording,
        /// the same rule used by Problem and JobError.
        /// </summary>
        public static string CreateAs(string species) =>
            species == "hund" ? "Als Hund anlegen" : "Als Katze anlegen";
        public const string Cat = "Katze";
        public const string Dog = "Hund";
        public const string NameLabel = "Name";
        public const string NamePlaceholder = "Wie heißt dein Tier?";
        public const string NameMissing = "Gib deinem Tier einen Namen.";
        public const string Next = "Weiter";

        /// <summary>
        /// Texts of the photo guide shown before choosing photos.
        /// </summary>
        public const string GuideTitle = "So gelingen die Fotos";
        public static string GuideText(string name) =>
            "Je besser die Fotos, desto ähnlicher wird " + name + ".";
        /// <summary>
        /// The photo rules, with the pet's name inserted into the first one; a new array is built
        /// on every call.
        /// </summary>
        public static string[] Rules(string name) => new[]
        {
            "Nur " + name + ", keine anderen Tiere und keine Menschen",
            "Hell, am besten Tageslicht, ohne Blitz",
            "Scharf und nah genug",
            "Auf Augenhöhe deines Tiers",
            "Echte Farben: keine Filter, keine Sticker",
            "Ruhiger Hintergrund, der sich vom Fell abhebt",
            "3 bis 10 Fotos, am besten 5 bis 8, aus verschiedenen Richtungen",
        };
        public const string MoreTips = "Mehr Tipps";
        public const string ChoosePhotos = "Fotos auswählen";

        /// <summary>
        /// Pairs of aspect key and short title for the four viewing directions; the keys match the
        /// four required Tiles and the cases of MissingView.
        /// </summary>
        public static readonly (string Aspekt, string Titel)[] Views =
        {
            ("seite", "Seite"),
            ("vorne", "Vorne"),
            ("kopf", "Kopf"),
            ("hinten", "Hinten"),
        };
        /// <summary>
        /// Example tiles: four required viewing directions followed by eight optional
        /// counterexamples, each with a key, a required flag, a title and a hint. The dog flag only
        /// swaps the tail word in two hints.
        /// </summary>
        public static IReadOnlyList<(string Aspekt, bool Pflicht, string Titel, string Hinweis)>
            Tiles(bool dog) =>
            [
                ("seite", true, "Von der Seite", dog ? "Ganzer Körper, von der Nase bis zur Rutenspitze." : "Ganzer Körper, von der Nase bis zur Schwanzspitze."),
                ("vorne", true, "Von vorne", "Gesicht und Brust."),
                ("kopf", true, "Kopf nah", "Augen, Nase, Ohren und Zeichnung im Gesicht."),
                ("hinten", true, "Von hinten", dog ? "Rücken und Rute." : "Rücken und Schwanz."),
                ("dunkel", false, "Zu dunkel", "Im Dunkeln sehen wir die Farben nicht."),
                ("gegenlicht", false, "Gegenlicht", "Vor dem Fenster wird dein Tier zum Schatten."),
                ("unscharf", false, "Unscharf", "Halt still oder warte, bis dein Tier ruhig ist."),
                ("mehrere", false, "Mehrere Tiere", "Nur ein Tier aufs Foto."),
                ("mensch", false, "Mit Menschen", "Keine Menschen, auch keine Hände."),
                ("abgeschnitten", false, "Abgeschnitten", "Der ganze Körper muss drauf sein."),
                ("weit", false, "Zu weit weg", "Geh näher heran."),
                ("filter", false, "Mit Filter", "Echte Farben, keine Sticker."),
            ];

        /// <summary>
        /// Texts of the consent step that explains where the photos go and when they are deleted.
        /// </summary>
        public const string ConsentTitle = "Deine Fotos gehen in die Cloud";
        public static string ConsentText(string name) =>
            "Damit wir " + name + " zeichnen können, schicken wir deine Fotos an unseren Server und von dort an Gemini, einen KI-Dienst von Google. Google nutzt sie nicht, um seine KI zu trainieren. Auf deinem Gerät wird nichts gezeichnet.";
        public const string ConsentShrink = "Vor dem Hochladen verkleinern wir die Fotos und entfernen Angaben wie den Aufnahmeort.";
        public const string ConsentDelete = "Sobald du die Figur übernimmst oder verwirfst, löschen wir die Fotos, spätestens nach 30 Tagen.";
        public const string Privacy = "Datenschutzerklärung";
        /// <summary>
        /// Built on each access. Because the path starts with "/", it replaces any path of Api.Base
        /// and keeps only its scheme and host plus the fragment.
        /// </summary>
        public static Uri PrivacyUrl => new(Api.Base, "/datenschutz/#figur-aus-fotos");
        public const string Agree = "Einverstanden";

        /// <summary>
        /// Texts of the upload step, including the per-photo errors that UploadError selects.
        /// </summary>
        public static string PhotosTitle(string name) => "Fotos von " + name;
        public const string PhotoHint = "Mindestens 3, am besten 5 bis 8.";
        /// <summary>
        /// The upper limit of 10 is fixed in the text, as in TooMany and the guide rules.
        /// </summary>
        public static string PhotoCount(int n) => $"{n} von 10 Fotos";
        public const string AddPhotos = "Fotos auswählen …";
        public const string DropHere = "Oder zieh Fotos hierher.";
        public const string Uploading = "Wird hochgeladen …";
        public const string NotUploaded = "Nicht hochgeladen.";
        public const string TryAgain = "Erneut versuchen";
        public const string RemovePhoto = "Foto entfernen";
        public const string CheckPhotos = "Fotos prüfen";
        public const string TooSmall = "Dieses Foto ist zu klein.";
        public const string TooBig = "Dieses Foto ist zu groß.";
        public const string Twice = "Dieses Foto hast du schon ausgewählt.";
        public const string Unreadable = "Dieses Format können wir nicht öffnen.";
        public const string TooMany = "Mehr als 10 Fotos gehen nicht.";
        /// <summary>
        /// Texts shown while the photos are checked and for the result of that check.
        /// </summary>
        public const string Checking = "Wir schauen uns die Fotos an …";
        public const string DrawPreview = "Vorschau zeichnen";
        public const string ChangePhotos = "Fotos ändern";
        public static string AllGood(string name) => "Passt! Auf allen Fotos ist " + name + ".";
        /// <summary>
        /// Singular for one rejected photo, otherwise the count k is spelled as a number.
        /// </summary>
        public static string SomeBad(int k) => k == 1
            ? "Ein Foto nehmen wir nicht, die anderen passen."
            : $"{k} Fotos nehmen wir nicht, die anderen passen.";
        /// <summary>
        /// n is the number of good photos still missing, not the total required.
        /// </summary>
        public static string TooFew(int n) => $"Wir brauchen mindestens 3 gute Fotos. Es fehlen noch {n}.";

        /// <summary>
        /// The three named views get their own sentence; "hinten" and any unknown view fall to the
        /// back-view text, whose tail word depends on the dog flag.
        /// </summary>
        public static string MissingView(string view, bool dog) => view switch
        {
            "seite" => "Es fehlt noch ein Foto von der Seite. Es geht auch ohne; den ganzen Körper raten wir dann.",
            "vorne" => "Es fehlt noch ein Foto von vorne. Es geht auch ohne; Gesicht und Brust raten wir dann.",
            "kopf" => "Es fehlt noch ein Foto vom Kopf. Es geht auch ohne; Augen, Nase und Ohren raten wir dann.",
            _ => "Es fehlt noch ein Foto von hinten. Es geht auch ohne; Rücken und " + (dog ? "Rute" : "Schwanz") + " raten wir dann.",
        };

        /// <summary>
        /// Translates a per-photo check code into a sentence. Only "zu_weit" uses the name, and
        /// only "andere_art" uses the species, naming the opposite animal. Unknown codes get a
        /// general rejection.
        /// </summary>
        public static string Problem(string code, string name, string species) => code switch
        {
            "kein_tier" => "Auf diesem Foto finden wir kein Tier.",
            "andere_art" => species == "hund" ? "Auf diesem Foto ist eine Katze, kein Hund." : "Auf diesem Foto ist ein Hund, keine Katze.",
            "mehrere_tiere" => "Auf diesem Foto sind mehrere Tiere.",
            "mensch" => "Auf diesem Foto ist ein Mensch zu sehen.",
            "zu_dunkel" => "Dieses Foto ist zu dunkel.",
            "unscharf" => "Dieses Foto ist unscharf.",
            "zu_weit" => name + " ist auf diesem Foto zu klein. Geh näher heran.",
            "bearbeitet" => "Dieses Foto ist bearbeitet (Filter oder Sticker).",
            "kein_foto" => "Das ist kein Foto, sondern eine Zeichnung oder ein Bildschirmfoto.",
            "anderes_tier" => "Dieses Foto zeigt ein anderes Tier als die übrigen.",
            "doppelt" => "Dieses Foto ist doppelt.",
            "abgeschnitten" => "Nicht ganz im Bild. Als Nahaufnahme ist das in Ordnung.",
            _ => "Dieses Foto nehmen wir nicht.",
        };

        // Was der Server bei einem einzelnen Foto ablehnt, sagt sofort, woran es
        // liegt.
        public static string UploadError(string code) => code switch
        {
            "zu_klein" => TooSmall,
            "zu_gross_bild" or "zu_gross" => TooBig,
            "dateityp" => Unreadable,
            "doppelt" => Twice,
            "zu_viele_fotos" => TooMany,
            _ => NotUploaded,
        };

        /// <summary>
        /// Translates a job-level error code. For the monthly limit, the maximum comes from max,
        /// else limits.Max, else 2, and the reset time from resetAt, else limits.ResetAt, formatted
        /// by Date. Three codes get a variant saying the attempt does not count for the month.
        /// </summary>
        public static string JobError(string code, string name, string species,
            FigureLimits? limits = null, long? resetAt = null, int? max = null) => code switch
        {
            "verschiedene_tiere" => "Die Fotos zeigen nicht alle dasselbe Tier. Nimm nur Fotos von " + name + ".",
            "andere_art" => species == "hund" ? "Auf den Fotos ist eine Katze, kein Hund." : "Auf den Fotos ist ein Hund, keine Katze.",
            "limit_monat" => $"Diesen Monat hast du alle {max ?? limits?.Max ?? 2} Figuren erzeugt. Ab dem {Date(DateTimeOffset.FromUnixTimeMilliseconds(resetAt ?? limits?.ResetAt ?? 0))} geht es wieder.",
            "limit_vorschau" => "Neu zeichnen geht für diese Figur nicht mehr. Versuch es mit anderen Fotos.",
            "laeuft_schon" => "Gerade wird schon eine Figur gezeichnet. Warte, bis sie fertig ist.",
            "figur_pause" => "Gerade zeichnen sehr viele. Versuch es in ein paar Stunden noch einmal.",
            "zu_viele" => "Das geht gerade nicht mehr. Versuch es morgen noch einmal.",
            "abgelehnt" => "Aus diesen Fotos können wir keine Figur zeichnen. Versuch es mit anderen Fotos.",
            "gemini" or "bild" or "zeit" => "Das hat leider nicht geklappt. Es zählt nicht für diesen Monat. Versuch es gleich noch einmal.",
            _ => "Das hat leider nicht geklappt. Versuch es gleich noch einmal.",
        };

        /// <summary>
        /// Titles of the three parts drawn for the preview.
        /// </summary>
        public static readonly string[] PreviewParts = { "Aussehen", "Laufen", "Sitzen" };
        /// <summary>
        /// Texts of the waiting and preview screens.
        /// </summary>
        public static string Drawing(string name) => "Wir zeichnen " + name + " …";
        public static string IsThis(string name) => "Ist das " + name + "?";
        public static string Counts(int max) => $"Das zählt als eine deiner {max} Figuren in diesem Monat.";
        /// <summary>
        /// n is the number of redraws still allowed, shown in the button label.
        /// </summary>
        public static string Redraw(int n) => $"Neu zeichnen (noch {n}-mal)";
        /// <summary>
        /// Aspect keys with labels for the report form's reasons.
        /// </summary>
        public static readonly (string Aspekt, string Grund)[] Reasons =
        {
            ("aehnlich", "Sieht nicht aus wie mein Tier"),
            ("unpassend", "Etwas Unpassendes ist zu sehen"),
            ("anderes", "Etwas anderes"),
        };

        /// <summary>
        /// Texts of the step that draws all moves, which can run without the app open.
        /// </summary>
        public static string MovesTitle(string name) => name + " lernt laufen, schlafen und spielen";
        /// <summary>
        /// Built by string concatenation, so the numbers appear without culture formatting.
        /// </summary>
        public static string MovesCount(int done, int total) => done + " von " + total + " Bewegungen";
        public static string MailMe(string name) => "Schick mir eine E-Mail, wenn " + name + " fertig ist.";
        public const string MovesTime = "Das dauert etwa 15 Minuten. Du kannst die App schließen.";
        public const string Close = "Schließen";
        public static string Waiting(string name) => "Gerade zeichnen viele. " + name + " ist gleich dran.";
        public const string PreviewTime = "Das dauert ein bis zwei Minuten.";
        public const string PreviewClose = "Du kannst die App schließen. Die Vorschau wartet dann in deiner Tierliste.";
        public const string CancelQuestion = "Abbrechen? Die Figur zählt trotzdem für diesen Monat.";

        /// <summary>
        /// Texts of the result screen once the figure is finished.
        /// </summary>
        public static string DoneTitle(string name) => name + " ist fertig!";
        /// <summary>
        /// k is the number of moves that a similar move stands in for.
        /// </summary>
        public static string Substitutes(int k, string name) => $"Für {k} Bewegungen nimmt {name} eine ähnliche.";
        /// <summary>
        /// Shows the deadline as a German day and month through Date, for example "bis zum 5.
        /// März".
        /// </summary>
        public static string AcceptUntil(string name, DateTimeOffset until) => $"Übernimm {name} bis zum {Date(until)}. Danach löschen wir die Figur.";
        public static string Accept(string name) => name + " übernehmen";
        public const string SmallDifferences = "Kleine Abweichungen sind normal: Die Figur ist Pixel-Art, kein Foto.";
        public const string DrawAll = "Ja, alle Bewegungen zeichnen";
        public const string Discard = "Verwerfen";
        public const string MadeWithAi = "Mit KI aus deinen Fotos gezeichnet.";
        public static string Wears(string name) => name + " trägt jetzt die neue Figur, auf all deinen Geräten.";
        public static string Finished(string name) => "Die Figur von " + name + " ist fertig.";
        public static string MovesIn(string name) => name + " zieht ein";

        /// <summary>
        /// Texts of the report and discard dialogs.
        /// </summary>
        public const string Report = "Stimmt etwas nicht? Melden";
        public const string DiscardQuestion = "Figur verwerfen? Die Fotos und die Figur werden gelöscht.";
        public const string Keep = "Behalten";
        public const string ReportTitle = "Was stimmt nicht?";
        public const string ReportMore = "Magst du mehr erzählen?";
        public const string ReportThanks = "Danke! Wir schauen uns das an.";

        /// <summary>
        /// Texts shown on the settings page while a pet wears its own figure.
        /// </summary>
        public static string HasFigure(string name) =>
            name + " trägt eine eigene Figur, mit KI aus deinen Fotos gezeichnet.";
        public static string RemoveQuestion(string name) =>
            "Eigene Figur entfernen? " + name + " wird dann wieder nach Fell und Farben gezeichnet.";
        public static string LooksFooter(string name) =>
            "Fell und Farben gelten nur, solange " + name + " keine eigene Figur trägt, und für ältere App-Versionen.";

        /// <summary>
        /// Builds the one-line status of a job in the pet list. Progress falls back to (0, 0), but
        /// counts are printed only when Progress is present. The three draft and checking statuses
        /// share one text, and the two drawing statuses share another. Unknown statuses show just
        /// the name.
        /// </summary>
        public static string Row(FigureJob j)
        {
            var (done, total) = j.Progress ?? (0, 0);
            return j.Status switch
            {
                "entwurf" or "geprueft" or "pruefen" => "Figur von " + j.Name + ": Fotos warten auf die Prüfung",
                "vorschau" or "bewegungen" => j.Progress is null
                    ? "Figur von " + j.Name + ": wird gezeichnet"
                    : $"Figur von {j.Name}: wird gezeichnet ({done} von {total})",
                "vorschau_fertig" => "Figur von " + j.Name + ": Vorschau ist fertig",
                "fertig" => "Figur von " + j.Name + ": fertig, jetzt ansehen",
                "fehler" => "Figur von " + j.Name + ": hat nicht geklappt",
                _ => "Figur von " + j.Name
            };
        }
        /// <summary>
        /// Shown when the server cannot be reached.
        /// </summary>
        public const string NoConnection = "Keine Verbindung";
        /// <summary>
        /// Maps internal move ids to German names for display. Unknown ids are returned unchanged,
        /// so new moves still show something.
        /// </summary>
        public static string MoveName(string move) => move switch
        {
            "idle" => "Sitzen",
            "lookAround" => "Umschauen",
            "walk" => "Laufen",
            "run" => "Rennen",
            "loaf" => "Liegen (Brotlaib)",
            "sleep" => "Schlafen",
            "stretch" => "Strecken",
            "groom" => "Putzen",
            "yawn" => "Gähnen",
            "happy" => "Freuen",
            "meow" => "Miauen",
            "crouch" => "Lauern / Landen",
            "jump" => "Springen",
            "fall" => "Fallen",
            "dragged" => "Hochgehoben",
            "climb" => "Klettern",
            "eat" => "Fressen",
            "knead" => "Treteln",
            "groomLeg" => "Hinten putzen",
            "arch" => "Katzenbuckel",
            "swat" => "Pfotenhieb",
            "dig" => "Scharren",
            "squat" => "Aufs Klo",
            "slide" => "Runterrutschen",
            "struggle" => "Zappeln",
            "leapUp" => "Hochspringen",
            "leapDown" => "Runterspringen",
            "roll" => "Auf dem Rücken",
            "hang" => "Unter dem Fenster hangeln",
            "wag" => "Wedeln",
            "pant" => "Hecheln",
            "sniff" => "Schnüffeln",
            "carry" => "Ball tragen",
            "beg" => "Männchen machen",
            "shake" => "Schütteln",
            "waitDoor" => "An der Klappe warten",
            "catchBall" => "Ball fangen",
            _ => move
        };
        /// <summary>
        /// Converts to the device's local time and formats as day and full German month name, for
        /// example "5. März".
        /// </summary>
        public static string Date(DateTimeOffset t) => t.ToLocalTime().ToString("d. MMMM", German);
        /// <summary>
        /// The culture used by Date for German month names, regardless of the device language.
        /// </summary>
        private static readonly CultureInfo German = CultureInfo.GetCultureInfo("de-DE");
    }
}
