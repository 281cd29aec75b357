
namespace Tierfamilie.Core.Account;

/// <summary>Verfolgt eigene Bild-Aufträge und meldet, wenn neue fertig sind.</summary>
public sealed class FigureService
{
    readonly FiguresApi _api;
    /// <summary>
    /// Last known status per job id. Only sign-out clears it; Forget leaves the entry in place.
    /// </summary>
    readonly Dictionary<string, string> _seen = new();
    /// <summary>
    /// Stops the first list after start or sign-in from announcing jobs that were already finished
    /// before anyone was watching.
    /// </summary>
    bool _first = true;

    /// <summary>Die zuletzt bekannten Aufträge, neueste zuerst.</summary>
    public IReadOnlyList<FigureJob> Jobs { get; private set; } = [];

    public FigureService(AccountService account)
    {
        _api = new FiguresApi(account);
        // Resets _first as well, so the next account's first list is not announced as newly
        // finished.
        account.SignedOut += () => { Jobs = []; Limits = null; _seen.Clear(); _first = true; Changed?.Invoke(); };
    }

    /// <summary>Die Verbindung zum Server für die Aufträge.</summary>
    public FiguresApi Api => _api;
    /// <summary>Ob der Server Aufträge annimmt. Null, bevor er sich gemeldet hat.</summary>
    public bool? Available { get; private set; }
    /// <summary>Die letzten bekannten Grenzen, etwa um die Wartezeit bis zum nächsten Auftrag zu zeigen.</summary>
    public FigureLimits Limits { get; private set; }

    /// <summary>Noch nicht angenommen.</summary>
    public IEnumerable<FigureJob> Open => Jobs.Where(j => j.Status != "angenommen");
    /// <summary>Ob gerade einer läuft, dann ist keine weitere Bestellung abzugeben.</summary>
    public bool Running => Jobs.Any(j => j.Running);

    /// <summary>Die Liste hat sich geändert.</summary>
    public event Action Changed;
    /// <summary>Ein Bild ist fertig geworden, seit wir hinsehen.</summary>
    public event Action<FigureJob> Finished;

    /// <summary>Fragt den Server. Still, wenn man nicht angemeldet ist oder er nicht antwortet.</summary>
    public async Task Refresh()
    {
        if (!_api.Account.IsSignedIn) return;
        // Ist die Funktion aus, gibt es keine Aufträge, und das Fenster sagt das.
        if (!Features.Figures)
        {
            // Raises Changed only when Available flips, so repeated refreshes while the feature is
            // off stay quiet. Limits are kept.
            if (Available != false) { Available = false; Jobs = []; Changed?.Invoke(); }
            return;
        }
        (IReadOnlyList<FigureJob> Jobs, FigureLimits Limits)? result;
        // ConfigureAwait(true) resumes on the captured context, so Take and its events run there.
        try { result = await _api.List().ConfigureAwait(true); }
        catch (ApiError) { return; /* Netz oder Anmeldung, beim nächsten Mal nochmal */ }
        if (result is not { } r) { Available = false; Jobs = []; Changed?.Invoke(); return; }
        Available = true;
        Take(r.Jobs, r.Limits);
    }

    /// <summary>Ein eben angelegter oder von der Verbindung gemeldeter Stand.</summary>
    public void Update(FigureJob job, FigureLimits? limits = null)
    {
        // Der neueste Stand kommt nach vorn; die älteren bleiben, als Verlauf.
        var all = Jobs.Where(j => j.Id != job.Id).Prepend(job).ToList();
        // Raises no Finished here, but the status still goes into _seen, so a later Refresh does
        // not announce this job again.
        Take(all, limits ?? Limits, announce: false);
    }

    /// <summary>Vergisst einen Auftrag, den man selbst gelöscht hat.</summary>
    public void Forget(string id) => Take(Jobs.Where(j => j.Id != id).ToList(), Limits, announce: false);

    void Take(IReadOnlyList<FigureJob> jobs, FigureLimits limits, bool announce = true)
    {
        foreach (var job in jobs)
        {
            var before = _seen.GetValueOrDefault(job.Id);
            // Fires once per change to "fertig". A job seen with another status and then "fertig"
            // is announced; the next list with "fertig" again is not. An id never seen before
            // counts as a change.
            if (announce && !_first && job.Status == "fertig" && before != "fertig") Finished?.Invoke(job);
            _seen[job.Id] = job.Status;
        }
        // Any Take ends the quiet first load, including unannounced ones from Update or Forget.
        _first = false;
        Jobs = jobs;
        Limits = limits;
        Changed?.Invoke();
    }
}
