namespace Tierfamilie.Core.Engine;

/// Das Futter — die fallenden Flocken und wer sie gerade hat. Frei von jedem UI.
/// Vorher Swift-`Food`-Klasse in der Szene; UI-Teile (`TreatView`) hängen daneben.
public sealed class Food
{
    public List<Treat> Treats { get; }

    private Scene _scene;
    private int _next;

    public Food(Scene scene)
    {
        _scene = scene;
        _next = 1;
        Treats = [];
    }

    /// Wirft eine Handvoll Flocken, die auseinanderstieben.
    public void Drop(Vec p, int count = 3)
    {
        for (var i = 0; i < count; i++)
        {
            // Spread ±6 × D sideways, launched upward at 80–260 × D (negative Y is up).
            var treat = new Treat(_next++, p + new Vec(Rnd.Range(-6.0, 6.0) * _scene.D, 0));
            treat.Body.Vel = new Vec(Rnd.Range(-170.0, 170.0) * _scene.D, -Rnd.Range(80.0, 260.0) * _scene.D);
            Treats.Add(treat);
            // Added fires once per treat, before the cats are told.
            Added?.Invoke(treat);
        }
        // Cats are told once, after the whole handful exists.
        foreach (var cat in _scene.Cats)
            cat.TreatsDropped();
    }

    // MARK: Abfrage

    public Treat? Get(int id) => Treats.FirstOrDefault(t => t.Id == id);

    /// <summary>
    /// True while any treat is still in the air or held.
    /// </summary>
    public bool HasFalling => Treats.Any(t => !t.Resting);

    /// Die, die für diese Katze noch in Frage kommen. Ids in `skipping` werden
    /// zusätzlich ausgeblendet; wer `skipping` weglässt, bekommt die ungefilterte Menge.
    public List<Treat> Available(Cat cat, IReadOnlySet<int>? skipping = null) =>
        Treats.Where(t => t.Resting
            && (t.ClaimedBy is null || t.ClaimedBy == cat)
            && !t.SnubbedBy.Contains(cat)
            && !(skipping?.Contains(t.Id) ?? false))
            .ToList();

    /// Alle vorigen Ansprüche dieser Katze werden aufgehoben.
    public void Claim(Treat t, Cat cat)
    {
        // A cat holds at most one claim; claiming a new treat drops the old one.
        foreach (var x in Treats)
            if (x.ClaimedBy == cat) x.ClaimedBy = null;
        t.ClaimedBy = cat;
    }

    /// Gibt alle Ansprüche dieser Katze frei.
    public void Release(Cat cat)
    {
        foreach (var x in Treats)
            if (x.ClaimedBy == cat) x.ClaimedBy = null;
    }

    /// Gegessen. Die Grafik verschwindet über `Removed`.
    public void Consume(int id)
    {
        // An unknown or already removed id does nothing.
        if (Get(id) is not { } t) return;
        Treats.Remove(t);
        Removed?.Invoke(t);
    }

    /// Ausgeschlagen. Einmal gemerkt, geht die ganze Gruppe.
    public void Snubbed(IEnumerable<int> ids, Cat cat)
    {
        // Ids not in the list are ignored; snubbing also frees any claim on the treat.
        foreach (var t in Treats.Where(t => ids.Contains(t.Id)))
        {
            t.SnubbedBy.Add(cat);
            t.ClaimedBy = null;
            // ??= keeps the first fade time, so snubbing again never postpones it.
            t.FadeAt ??= t.Age + 40;
        }
    }

    public void Tick(double dt)
    {
        // Half width for the world edges: 4 pixels of the S/3 scale.
        var hw = 4.0 * _scene.S / 3.0;
        // Iterates a copy because treats are removed inside the loop.
        foreach (var t in Treats.ToList())
        {
            t.Age += dt;
            t.Body.Step(_scene.World, dt, hw, _scene.Gravity);

            // With no cats, All is true, so the treat counts as passed over.
            var gone = _scene.Cats.All(c => c.Hidden || t.SnubbedBy.Contains(c));

            // Kept unless older than 300, past its fade time with every cat gone, or below 1e6.
            if (t.Age <= 300 && !(t.FadeAt is { } f && t.Age > f && gone) && t.Pos.Y <= 1e6)
                continue;

            Treats.Remove(t);
            Removed?.Invoke(t);
        }
    }

    public event Action<Treat>? Added;
    public event Action<Treat>? Removed;
}
