/*
 * Guides a person through building an animal figure on a server: choosing or naming a pet,
 * consenting, picking photos, uploading them, having them checked, then drawing a preview and
 * movements before accepting or discarding the result. Server calls that change the job mostly go
 * through Run, which sets Busy, clears Message, turns ApiError into a message and raises Changed.
 * Take stores each returned job in Job and passes it, with any limits, to the service. StepFor
 * derives the step from the job's Status when resuming and during Poll, except while _editing
 * holds the person on the photo list. Picked photos stay in _local until they carry a server id,
 * and PhotoCount and CanCheck combine them with the server's photo list.
 */
using Tierfamilie.Core.Model;

namespace Tierfamilie.Core.Account;

/// <summary>
/// Führt durch die Figur:
///
///     Start → Tier → Hinweis → Einwilligung → Fotos → Prüfung → Vorschau → Bewegungen
///
/// Die Datenschutzfrage wird nur gestellt, wenn die Einwilligung noch nicht da ist.
///
/// Die gewählten Fotos liegen nur im Arbeitsspeicher. Wird eine offene Aufgabe
/// fortgesetzt, steigt der Ablauf beim Schritt ihres Zustands ein.
///
/// Der Server ist die Wahrheit.
/// </summary>
public sealed class FigureFlow
{
    /// <summary>
    /// Add enforces MaxPhotos against PhotoCount, which counts server photos plus local ones still
    /// waiting.
    /// </summary>
    public const int MaxPhotos = 10;
    /// <summary>
    /// MinPhotos counts only photos already on the server (CanCheck), and it is the base for the
    /// "too few" counts.
    /// </summary>
    public const int MinPhotos = 3;

    public static readonly TimeSpan PollEvery = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Built once from both default profile lists with ordinal comparison, so demo animals can be
    /// told apart from the person's own pets in OwnPets and IsSample.
    /// </summary>
    private static readonly HashSet<string> SampleIds = CatProfile.Defaults
        .Concat(CatProfile.DefaultDogs)
        .Select(p => p.Id)
        .ToHashSet(StringComparer.Ordinal);

    private readonly FigureService _service;
    private readonly AppSettings _settings;
    // Solange der Mensch sortiert, springt das Auffrischen nicht in einen anderen
    // Schritt – sonst würde eine hereinkommende Prüfung die Liste wegziehen.
    private bool _editing;
    /// <summary>
    /// Each entry keeps ServerId null until its upload succeeds. A failed upload sets Error
    /// instead.
    /// </summary>
    private readonly List<LocalPhoto> _local = [];

    /// <summary>
    /// Reached only through ForNew, ForPet and Resume, which set their extra state through object
    /// initializers.
    /// </summary>
    private FigureFlow(FigureService service, AppSettings settings)
    {
        _service = service;
        _settings = settings;
    }

    /// <summary>
    /// AskPet makes Next go from Start to the Pet step instead of Guide.
    /// </summary>
    public static FigureFlow ForNew(FigureService service, AppSettings settings) => new(service, settings)
    {
        AskPet = true
    };

    /// <summary>
    /// The pet is fixed up front, so Next goes from Start straight to Guide.
    /// </summary>
    public static FigureFlow ForPet(FigureService service, AppSettings settings, string catId) =>
        new(service, settings) { CatId = catId };

    /// <summary>
    /// Because Job is already set, StartJob later reuses this job instead of creating a second one.
    /// </summary>
    public static FigureFlow Resume(FigureService service, AppSettings settings, FigureJob job) =>
        new(service, settings) { Job = job, Step = StepFor(job) };

    // ----- Zustand ---------------------------------------------------------

    public FigureStep Step { get; private set; }
    public FigureJob? Job { get; private set; }
    public FigureLimits? Limits => _service.Limits;
    public bool Busy { get; private set; }
    public string? Message { get; private set; }
    /// <summary>Die Figur ist nicht eingerichtet.</summary>
    public bool Unavailable => _service.Available == false;
    public bool Closed { get; private set; }
    public bool Accepted { get; private set; }

    /// <summary>Ob dabei auch ein neues Tier aufgenommen wurde (Abschlussmeldung).</summary>
    public bool MovedIn { get; private set; }

    /// <summary>Liegt noch keine geförderte Aufgabe vor, soll zuerst die Frage nach
    /// dem Tier gestellt werden.</summary>
    public bool AskPet { get; private init; }

    /// <summary>Das gewählte Tier.</summary>
    public string? CatId { get; private set; }
    public bool NewPet { get; private set; }
    public bool NameMissing { get; private set; }

    /// <summary>Die Tiere, die im Gerät stehen und nicht zu Demo-Welt gehören.</summary>
    public IReadOnlyList<CatProfile> OwnPets =>
        _settings.Cats.Where(c => !SampleIds.Contains(c.Id)).ToList();

    public static bool IsSample(string catId) => SampleIds.Contains(catId);

    /// <summary>
    /// Looked up in the settings on every access, and null when CatId is not among the stored cats.
    /// </summary>
    private CatProfile? Pet => CatId is null ? null : _settings.Cats.FirstOrDefault(c => c.Id == CatId);

    /// <summary>
    /// Order of precedence: a non-empty job name, then the chosen pet's name, then the trimmed
    /// NewName, then the fallback. Example: with no job or pet and NewName " Mia ", the result is
    /// "Mia".
    /// </summary>
    public string Name => Job?.Name is { Length: > 0 } jobName
        ? jobName
        : Pet?.Name ?? (NewName.Trim().Length > 0 ? NewName.Trim() : "dein Tier");
    /// <summary>
    /// The job's species wins, then the stored pet's dog flag mapped to "hund"/"katze", then
    /// NewSpecies. IsDog depends on this exact string.
    /// </summary>
    public string Species => Job?.Species ?? (Pet is { } pet ? (pet.IsDog ? "hund" : "katze") : NewSpecies);
    public bool IsDog => Species == "hund";

    // ----- Was der Mensch vorbereitet ---------------------------------------

    public string NewSpecies { get; private set; } = "katze";
    /// <summary>Der Name für ein neues Tier; <see cref="SetName"/> setzt ihn mit Meldung.</summary>
    public string NewName { get; set; } = "";
    public bool Mail { get; set; } = true;

    public event Action? Changed;
    private void Notify() => Changed?.Invoke();

    /// <summary>Öffnet den Ablauf und frischt den Dienst auf, solange dessen Stand
    /// oder die Aufgabe fehlt.</summary>
    public async Task Open()
    {
        // Refreshes while the service state is unknown or no job exists yet. A resumed job with a
        // known service state skips the round trip.
        if (_service.Available is null || Job is null)
            await _service.Refresh();
        Notify();
    }

    public string? LeftText
    {
        get
        {
            var limits = Limits;
            // Stays null until the service has loaded limits.
            return limits is null ? null : FigureText.Left(limits.Left);
        }
    }

    // ----- Schritte ---------------------------------------------------------

    public void Next()
    {
        // Only the Start and Pet steps advance here. Later steps move through their own actions
        // such as ChoosePhotos or CheckPhotos.
        Message = null;
        switch (Step)
        {
            case FigureStep.Start:
                Step = AskPet ? FigureStep.Pet : FigureStep.Guide;
                break;

            case FigureStep.Pet:
                // A new pet without a non-blank name stays on Pet and flags NameMissing.
                if (NewPet && NewName.Trim().Length == 0)
                {
                    NameMissing = true;
                    break;
                }
                // When neither a new pet nor an existing one is chosen, the step stays on Pet
                // without any message.
                if (NewPet || CatId is not null)
                {
                    NameMissing = false;
                    Step = FigureStep.Guide;
                }
                break;
        }
        Notify();
    }

    /// <summary>
    /// Going back is allowed only from Pet, Guide or Consent, and never while a request is running.
    /// </summary>
    public bool CanGoBack => !Busy && Step is FigureStep.Pet or FigureStep.Guide or FigureStep.Consent;

    public void Back()
    {
        if (!CanGoBack) return;
        Message = null;
        // Consent goes back to Guide. Guide goes back to Pet only if the pet question was part of
        // this flow.
        Step = Step switch
        {
            FigureStep.Pet => FigureStep.Start,
            FigureStep.Guide => AskPet ? FigureStep.Pet : FigureStep.Start,
            _ => FigureStep.Guide,
        };
        Notify();
    }

    /// <summary>Das vorhandene Tier nehmen – das ist der normale Weg.</summary>
    public void ChoosePet(string catId)
    {
        CatId = catId;
        NewPet = false;
        NameMissing = false;
        Notify();
    }

    /// <summary>Ein neues Tier dieser Art aufnehmen.</summary>
    public void ChooseNew(string species)
    {
        NewPet = true;
        // Clearing CatId makes StartJob send no pet id, so the server creates the animal along
        // with the job.
        CatId = null;
        NewSpecies = species;
        Notify();
    }

    public void SetName(string name)
    {
        NewName = name;
        // A blank name does not set NameMissing here. Only Next sets it.
        if (name.Trim().Length > 0) NameMissing = false;
        Notify();
    }

    // ----- Fotos ------------------------------------------------------------

    /// <summary>Fragt zuerst nach der Einwilligung, falls sie fehlt; sonst beginnt die Aufgabe.</summary>
    public async Task ChoosePhotos()
    {
        // Without stored consent the flow stops at the Consent step. Agree then continues.
        if (!_settings.FigureConsent)
        {
            Step = FigureStep.Consent;
            Notify();
            return;
        }
        await StartJob();
    }

    /// <summary>Die einmalige Einwilligung – danach wird nicht noch einmal gefragt.</summary>
    public async Task Agree()
    {
        _settings.FigureConsent = true;
        // The consent is saved before the job starts, so it survives even if Create fails.
        _settings.Changed();
        await StartJob();
    }

    private async Task StartJob()
    {
        // An existing job, whether resumed or reached again by going back, is reused.
        if (Job is not null)
        {
            Step = FigureStep.Photos;
            Notify();
            return;
        }
        await Run(async () =>
        {
            // Neues Tier: gleich mit anlegen. Altes Tier: jetzt nur die Aufgabe.
            var (job, limits) = await _service.Api.Create(
                NewPet ? null : CatId,
                Species,
                Name);
            Take(job, limits);
            Step = FigureStep.Photos;
        });
    }

    /// <summary>Was noch übertragen werden muss.</summary>
    public IReadOnlyList<LocalPhoto> Pending => _local.Where(p => p.ServerId is null).ToList();
    /// <summary>Was im Server liegt – das, wonach die Prüfung rechnet.</summary>
    public IReadOnlyList<FigurePhoto> Uploaded => Job?.Photos ?? [];

    /// <summary>Fotos auf dem Server plus die, die noch hochgeladen werden sollen.</summary>
    public int PhotoCount => Uploaded.Count + _local.Count(
        p => p.ServerId is null && p.Error is null);

    /// <summary>
    /// Lets the photo list show a server photo from bytes still held locally. Returns null for
    /// photos uploaded in an earlier session.
    /// </summary>
    public byte[]? LocalBytes(string serverId) =>
        _local.FirstOrDefault(p => p.ServerId == serverId)?.Jpeg;

    /// <summary>Nimmt ein Foto in die Ablage; doppelte werden abgewiesen.</summary>
    public string? Add(string fileName, byte[] jpeg)
    {
        // The message text names the number that MaxPhotos holds.
        if (PhotoCount >= MaxPhotos) return "Mehr als 10 Fotos gehen nicht.";
        // Duplicates are detected by the SHA-256 of the bytes, not the file name. An entry whose
        // upload failed does not block adding the same image again.
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(jpeg));
        if (_local.Any(p => p.Hash == hash && p.Error is null))
            return "Dieses Foto hast du schon ausgewählt.";
        _local.Add(new LocalPhoto { FileName = fileName, Jpeg = jpeg, Hash = hash });
        // Marks the person as sorting, so Poll will not move the step away.
        _editing = true;
        Notify();
        return null;
    }

    public async Task UploadPending()
    {
        // Without a job the photos stay local until a later call.
        if (Job is null) return;
        // The ToList snapshot lets Notify handlers and Take run during the loop. Skipping photos
        // already uploading keeps a second call from sending one twice. Uploads run one after
        // another.
        foreach (var p in _local.Where(p => p.ServerId is null && p.Error is null
                                            && !p.Uploading).ToList())
        {
            p.Uploading = true;
            Notify();
            try
            {
                var (photo, job) = await _service.Api.Upload(Job.Id, p.Jpeg, p.FileName);
                p.ServerId = photo.Id;
                Take(job);
            }
            catch (ApiError e)
            {
                // Status 0 is treated as no connection. Any other status uses the server's error
                // code.
                p.Error = e.Status == 0 ? "Nicht hochgeladen." : FigureText.UploadError(e.Code);
                // Bei zu vielen Fotos hilft der gleiche Versuch nie.
                p.CanRetry = e.Status == 0 || e.Code is not "zu_viele_fotos";
            }
            finally
            {
                p.Uploading = false;
                Notify();
            }
        }
    }

    public async Task Retry(LocalPhoto p)
    {
        // Clearing the error makes UploadPending retry this photo along with every other waiting
        // one.
        if (!p.CanRetry) return;
        p.Error = null;
        await UploadPending();
    }

    public void Drop(LocalPhoto p)
    {
        // Removes the photo only from the device list. A copy already on the server stays there.
        _local.Remove(p);
        Notify();
    }

    public async Task Remove(string serverId)
    {
        if (Job is null) return;
        await Run(async () =>
        {
            var job = await _service.Api.RemovePhoto(Job.Id, serverId);
            Take(job);
            // The local copy goes too, so PhotoCount does not count the photo twice.
            _local.RemoveAll(p => p.ServerId == serverId);
            _editing = true;
        });
    }

    // ----- Prüfung ---------------------------------------------------------

    public bool CanCheck => !Busy
        && Uploaded.Count >= MinPhotos
        && _local.All(p => p.ServerId is not null || p.Error is not null) && !_local.Any(p => p.Uploading);

    /// <summary>Welche Blickwinkel die geprüften Fotos abdecken.</summary>
    public IReadOnlyDictionary<string, bool> Views => Job?.Check?.Views
                                                      ?? new Dictionary<string, bool>();

    public async Task CheckPhotos()
    {
        if (Job is null || !CanCheck) return;
        // The check ends the sorting phase, so Poll may change steps again.
        _editing = false;
        // Schon geprüft: nur in den passenden Schritt springen.
        if (Job.Status != "entwurf") { Step = StepFor(Job); Notify(); return; }
        await Run(async () =>
        {
            var (job, limits) = await _service.Api.Check(Job.Id);
            Take(job, limits);
            Step = FigureStep.Check;
        });
    }

    public void ChangePhotos()
    {
        _editing = true;
        Message = null;
        Step = FigureStep.Photos;
        Notify();
    }

    public string? CheckSummary
    {
        get
        {
            var check = Job?.Check;
            // Stays null while the check is still running ("pruefen").
            if (check is null || Job!.Status == "pruefen") return null;
            // Any problem other than too few photos takes precedence.
            var problem = check.Problems.FirstOrDefault(p => p != "zu_wenige_fotos");
            if (problem is not null)
                return FigureText.JobError(problem, Name, Species);
            if (!check.Ok || check.Problems.Contains("zu_wenige_fotos"))
                return FigureText.TooFew(Math.Max(1, MinPhotos - check.Valid));
            // Counts only photos explicitly marked not ok. A null Ok does not count.
            var bad = Job.Photos.Count(p => p.Ok == false);
            return bad == 0 ? FigureText.AllGood(Name) : FigureText.SomeBad(bad);
        }
    }

    /// <summary>Die Blickwinkel, die noch fehlen – leer, solange keine bestandene
    /// Prüfung vorliegt.</summary>
    public IReadOnlyList<string> MissingViews
    {
        get
        {
            var check = Job?.Check;
            // Views are reported only after a passed check.
            if (check is null || !check.Ok) return [];
            return FigureText.Views
                .Where(v => !check.Views.GetValueOrDefault(v.Aspekt))
                .Select(v => FigureText.MissingView(v.Aspekt, IsDog))
                .ToList();
        }
    }

    public IEnumerable<string> Reasons(FigurePhoto p) =>
        p.Problems.Concat(p.Warnings).Select(code => FigureText.Problem(code, Name, Species));

    /// <summary>Die Art, die die Prüfung stattdessen erkannt hat – nur bei einem
    /// neuen Tier.</summary>
    public string? OtherSpecies => Job is
    {
        // Applies only to a job without an existing pet, when the check flagged "andere_art" and
        // saw a species different from the job's.
        Pet: null,
        Check.Problems: { } problems,
        Check.Species: { } seen
    } && problems.Contains("andere_art") && seen != Job.Species ? seen : null;

    /// <summary>
    /// The current job is deleted and forgotten, and a new one is created for the recognised
    /// species under the same name. Local photos lose their server ids and errors, so the
    /// UploadPending after Run sends them all to the new job. If Create fails, Job stays null.
    /// </summary>
    public async Task CreateAsOther()
    {
        var sp = OtherSpecies;
        if (sp is null || Job is null) return;
        await Run(async () =>
        {
            var name = Job.Name;
            await _service.Api.Delete(Job.Id);
            _service.Forget(Job.Id);
            Job = null;

            NewPet = true;
            NewSpecies = sp;
            NewName = name;
            var (job, limits) = await _service.Api.Create(null, sp, name);
            Take(job, limits);

            foreach (var p in _local)
            {
                p.ServerId = null;
                p.Error = null;
            }
            _editing = true;
            Step = FigureStep.Photos;
        });
        await UploadPending();
    }

    // ----- Vorschau und Bewegungen ------------------------------------------

    public bool CanPreview => Job is { } j && (j.Status == "geprueft" && j.Check?.Ok == true
                                               || j.Status == "fehler" && j.Retry == "vorschau");

    /// <summary>
    /// Clamped at zero. Example: max 3 and 3 used gives 0, so CanRedraw is false.
    /// </summary>
    public int RedrawsLeft => Job is { } j ? Math.Max(0, j.PreviewsMax - j.PreviewsUsed) : 0;
    public bool CanRedraw => Job?.Status == "vorschau_fertig" && RedrawsLeft > 0;

    public async Task DrawPreview()
    {
        if (Job is null) return;
        await Run(async () =>
        {
            var (job, limits) = await _service.Api.Preview(Job.Id);
            Take(job, limits);
            Step = FigureStep.Preview;
        });
    }

    public async Task DrawMoves()
    {
        if (Job is null) return;
        await Run(async () =>
        {
            // The Mail setting goes along with the movement request.
            var (job, limits) = await _service.Api.Moves(Job.Id, Mail);
            Take(job, limits);
            Step = FigureStep.Moves;
        });
    }

    public async Task TryAgain()
    {
        if (Job is not { Status: "fehler" } j) return;
        // Re-runs the stage named by Retry. Any other value does nothing.
        switch (j.Retry)
        {
            case "vorschau":
                await DrawPreview();
                break;
            case "bewegungen":
                await DrawMoves();
                break;
            case "pruefen":
                await Run(async () =>
                {
                    var (job, limits) = await _service.Api.Check(j.Id);
                    Take(job, limits);
                    Step = FigureStep.Check;
                });
                break;
        }
    }

    public string? FailText => Job is { Status: "fehler" } j
        ? FigureText.JobError(j.Error, Name, Species, Limits) : null;

    public string? WaitingText => Job is { Waiting: true } ? FigureText.Waiting(Name) : null;

    /// <summary>
    /// ExpiresAt holds Unix milliseconds.
    /// </summary>
    public string? AcceptUntil => Job is { Status: "fertig", ExpiresAt: { } at }
        ? FigureText.AcceptUntil(Name, DateTimeOffset.FromUnixTimeMilliseconds(at))
        : null;

    public string? SubstituteText => Job is { Missing: { Count: > 0 } } j
        ? FigureText.Substitutes(j.Missing.Count, Name)
        : null;

    // ----- Übernahme und Abbruch -------------------------------------------

    public async Task Accept()
    {
        if (Job is not { Status: "fertig" } j) return;
        await Run(async () =>
        {
            // Ein vorhandenes Tier braucht keinen neuen Namen.
            var job = await _service.Api.Accept(j.Id, j.Pet is null ? Name : null);
            // If the server returns no job, a local copy marked "angenommen" stands in for it.
            Take(job ?? (j with { Status = "angenommen" }));
            Accepted = true;
            // Uses the job captured before the call, so MovedIn is true only when no existing pet
            // was attached.
            MovedIn = j.Pet is null;
            _local.Clear();
        });
    }

    public async Task Discard()
    {
        // Without a job there is nothing on the server, so the flow just closes.
        if (Job is null) { Closed = true; Notify(); return; }
        await Run(async () =>
        {
            await _service.Api.Delete(Job.Id);
            _service.Forget(Job.Id);
            Closed = true;
        });
    }

    public bool CanReport => Job?.Status is "vorschau_fertig" or "fertig" or "angenommen";

    /// <summary>Meldet die Figur. Sagt, ob es angekommen ist.</summary>
    public async Task<bool> Report(string reason, string text)
    {
        if (Job is null) return false;
        // Stays false when Run caught an error or skipped the call because another request was
        // running.
        var ok = false;
        await Run(async () =>
        {
            await _service.Api.Report(Job.Id, reason, text);
            ok = true;
        });
        return ok;
    }

    // ----- Auffrischen -----------------------------------------------------

    public bool ShouldPoll => Job is { } j && j.Running && !Busy;

    public async Task Poll()
    {
        // Skipped while busy. Run clears Busy before calling this after a state conflict.
        if (Job is null || Busy) return;
        try
        {
            var (job, limits) = await _service.Api.Get(Job.Id);
            var old = Job.Status;
            Take(job, limits);
            // Nur gehen lassen, was der Server sagt – und nicht, während ein
            // Mensch gerade sortiert.
            if (!_editing && (old != job.Status || Step != StepFor(job)))
                Step = StepFor(job);
            if (Message == "Keine Verbindung") Message = null;
        }
        catch (ApiError e) when (e.Status == 404)
        {
            // A missing job (404) closes the flow. ApiErrors with other statuses are not caught
            // here.
            Closed = true;
        }
        catch (ApiError e) when (e.Status == 0)
        {
            Message = "Keine Verbindung";
        }
        Notify();
    }

    // ----- Helfer ----------------------------------------------------------

    public static FigureStep StepFor(FigureJob job) => job.Status switch
    {
        "entwurf" => FigureStep.Photos,
        "pruefen" or "geprueft" => FigureStep.Check,
        "vorschau" or "vorschau_fertig" => FigureStep.Preview,
        "bewegungen" => FigureStep.Moves,
        "angenommen" or "fertig" => FigureStep.Done,
        _ => job.Retry switch
        {
            "pruefen" => FigureStep.Check,
            "vorschau" => FigureStep.Preview,
            "bewegungen" => FigureStep.Moves,
            _ => FigureStep.Photos,
        },
    };

    private void Take(FigureJob job, FigureLimits? limits = null)
    {
        Job = job;
        // The service receives every job update, including ones where limits is null.
        _service.Update(job, limits);
    }

    private async Task Run(Func<Task> step)
    {
        // A second action started while one is running is silently dropped.
        if (Busy) return;
        Busy = true;
        Message = null;
        Notify();
        try
        {
            await step();
        }
        catch (ApiError e) when (e.Code == "zustand" && Job is not null)
        {
            Busy = false;
            _editing = false;
            await Poll();
            return;
        }
        catch (ApiError e)
        {
            Message = e.Status == 0 ? "Keine Verbindung" : ErrorText(e);
        }
        finally
        {
            Busy = false;
            Notify();
        }
    }

    private string ErrorText(ApiError e)
    {
        // The error body can carry a reset time and a maximum. A missing "max" defaults to -1 and
        // is passed as null.
        var resetAt = Json.LongOrNull(e.Body, "resetAt");
        var max = Json.Int(e.Body, "max", -1);
        if (e.Code == "zu_wenige_fotos")
            return FigureText.TooFew(Math.Max(1, MinPhotos - (Job?.Photos.Count ?? 0)));
        return FigureText.JobError(
            e.Code,
            Name,
            Species,
            Limits,
            resetAt,
            max >= 0 ? max : null);
    }
}
