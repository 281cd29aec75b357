using Tierfamilie.Core.Model;

namespace Tierfamilie.Core.Engine;

/// <summary>
/// The little world: bowls, fountain, litter box, ball and the pets. Advanced by Tick, which
/// also saves periodically.
/// </summary>
public sealed class Scene
{
    public World World { get; } = new World();
    public AppSettings Settings { get; }
    public IHost Host { get; }
    public Food Food { get; }
    public List<Cat> Cats { get; } = new List<Cat>();
    public List<Prop> Props { get; } = new List<Prop>();

    /// <summary>Soll ein Requisit liegen: richtige Art da, Stand angehakt.</summary>
    public bool Enabled(PropKind k)
    {
        switch (k)
        {
            case PropKind.Bowl: return Settings.CatBowl && HasCats;
            case PropKind.DogBowl: return Settings.DogBowl && HasDogs;
            case PropKind.Fountain: return Settings.Fountain;
            case PropKind.Litter: return Settings.LitterBox;
            default: throw new ArgumentOutOfRangeException(nameof(k), k, "Neues Requisit: hier einen eigenen Fall anlegen.");
        }
    }

    public void PutAway(PropKind k)
    {
        switch (k)
        {
            case PropKind.Bowl: Settings.CatBowl = false; break;
            case PropKind.DogBowl: Settings.DogBowl = false; break;
            case PropKind.Fountain: Settings.Fountain = false; break;
            case PropKind.Litter: Settings.LitterBox = false; break;
            default: throw new ArgumentOutOfRangeException(nameof(k), k, null);
        }
        // This only switches the setting off and reports it. The prop itself is left in place by
        // this call.
        Settings.Changed();
    }

    /// <summary>Set up again after the displays changed: back onto whatever floor there now is.</summary>
    public void DisplaysChanged()
    {
        // Displays[0] is taken as the main screen, so at least one display must exist here.
        Rect main = World.Displays[0].Work;
        foreach (Prop p in Props)
        {
            // A prop being dragged keeps the position the mouse gives it.
            if (p.Dragging) continue;
            double x = p.Body.Pos.X;
            // The probe is 2 px above the stored position. If no screen contains that point, the
            // prop is off every screen now and moves to its default x on the main screen.
            if (World.ScreenContaining(new Vec(x, p.Body.Pos.Y - 2)) == null)
                x = DefaultPropX(p.Kind, main);
            // This checks again with the possibly new x and the old y. If it is still off-screen,
            // the floor is searched from the main screen's bottom, 5 px up.
            double bottom = World.ScreenContaining(new Vec(x, p.Body.Pos.Y - 2)) != null
                ? p.Body.Pos.Y - 5
                : main.Bottom - 5;
            p.Body.Pos = new Vec(x, World.FloorY(x, bottom));
            // Velocity and support are reset, so a re-placed prop does not carry old motion into
            // the new floor.
            p.Body.Vel = Vec.Zero;
            p.Body.Support = Support.Floor;
        }
        SyncProps();
    }

    /// <summary>
    /// Example on a 1920 px main screen at Left 0 with D = 1: bowl 345.6, fountain 415.6, dog bowl
    /// 485.6 (or 345.6 with no cat bowl), litter box 1920 − 268.8 = 1651.2.
    /// </summary>
    private double DefaultPropX(PropKind k, Rect main)
    {
        switch (k)
        {
            case PropKind.Bowl: return main.Left + main.Width * 0.18;
            // The dog bowl moves 140·D to the right only while the cat bowl is out, so the two
            // never share a spot.
            case PropKind.DogBowl: return main.Left + main.Width * 0.18 + (Enabled(PropKind.Bowl) ? 140 * D : 0);
            case PropKind.Fountain: return main.Left + main.Width * 0.18 + 70 * D;
            case PropKind.Litter: return main.Right - main.Width * 0.14;
            default: throw new ArgumentOutOfRangeException(nameof(k), k, "Neues Requisit: hier einen eigenen Fall anlegen.");
        }
    }

    /// <summary>
    /// Reconcile the placed props with the settings and the current style choice (after settings
    /// changed or a prop was swapped). A swapped prop is re-placed on the floor. Public so the
    /// settings window can offer the choice live.
    /// </summary>
    public void SyncProps()
    {
        // The ball follows the dogs, so it is reconciled together with the props.
        SyncBall();
        // A prop is replaced when its kind is off or its style differs from the current choice.
        // ToList is needed because Props is changed inside the loop. The pet using the prop is
        // told before the prop disappears.
        foreach (Prop p in Props.Where(p => !Enabled(p.Kind) || p.Style != Variants.Chosen(p.Kind, Settings).Id).ToList())
        {
            p.UsedBy?.PropTakenAway();
            Props.Remove(p);
            PropRemoved?.Invoke(p);
        }
        Rect main = World.Displays[0].Work;
        foreach (PropKind k in Enum.GetValues<PropKind>())
        {
            // There is at most one prop per kind. Kinds that already exist keep their place.
            if (!Enabled(k) || PropOf(k) != null) continue;
            string style = Variants.Chosen(k, Settings).Id;
            (int w, int h) = Host.PropSize(k, style);
            // A saved x is used only if some screen contains it at the main floor height.
            // Otherwise the default spot is used.
            double where = Needs.PropX(k) is double saved && World.ScreenContaining(new Vec(saved, main.Bottom - 2)) != null
                ? saved : DefaultPropX(k, main);
            var prop = new Prop(this, k, new Vec(where, World.FloorY(where, main.Bottom - 5)), w, h) { Style = style };
            prop.Body.Support = Support.Floor;
            Props.Add(prop);
            PropAdded?.Invoke(prop);
        }
    }

    /// <summary>Throw all props away and place them again with the current choice.</summary>
    public void RebuildProps()
    {
        Needs.Save(this);   // keep the positions, so nothing is lost with what's thrown away
        foreach (Prop p in Props.ToList())
        {
            p.UsedBy?.PropTakenAway();
            Props.Remove(p);
            PropRemoved?.Invoke(p);
        }
        SyncProps();
    }

    public Prop? PropOf(PropKind k) => Props.FirstOrDefault(p => p.Kind == k);
    /// <summary>
    /// This is true with no profiles at all, so a fresh setup still shows the cat bowl.
    /// </summary>
    public bool HasCats => Settings.Cats.Any(c => !c.IsDog) || Settings.Cats.Count == 0;
    public bool HasDogs => Settings.Cats.Any(c => c.IsDog);
    public PropVariants Variants { get; set; } = PropVariants.Builtin;
    public PropState PropState { get; private set; } = new PropState();

    // Replaced when a saved state is loaded.
    internal void LoadPropState(PropState st) => PropState = st;
    /// <summary>
    /// D multiplies pixel distances and speeds throughout (spacings, gravity, throw speed), and S
    /// combines it with the user's Scale.
    /// </summary>
    public double D { get; set; } = 1.0;
    public double Clock { get; private set; }

    public double S => Settings.Scale * D;
    public double Gravity => 2600 * D;

    public event Action<Cat>? CatAdded;
    public event Action<Cat>? CatRemoved;
    public event Action<Prop>? PropAdded;
    public event Action<Prop>? PropRemoved;

    public Scene(AppSettings settings, IHost host)
    {
        Settings = settings;
        Host = host;
        Food = new Food(this);
        // World.S is seeded here and refreshed on every Tick.
        World.S = S;
    }

    /// <summary>Pets added or removed in the settings take effect immediately.</summary>
    public void SyncCats()
    {
        // While arrivals, departures or a Present selection are in progress, SyncCatsAtHome
        // handles them and nothing more happens here.
        if (!SyncCatsAtHome()) return;

        // With Present null, every enabled profile is wanted.
        var wanted = Settings.Cats.Where(c => c.Enabled && (Present?.Contains(c.Id) ?? true)).ToList();
        foreach (Cat c in Cats.ToList())
        {
            // Pets are matched by Id. A different profile instance with the same Id is passed to
            // UpdateProfile rather than respawning the pet.
            CatProfile? p = wanted.FirstOrDefault(w => w.Id == c.Profile.Id);
            if (p == null)
            {
                Cats.Remove(c);
                c.Removed();
                CatRemoved?.Invoke(c);
            }
            else if (p != c.Profile)
                c.UpdateProfile(p);
        }
        foreach (CatProfile p in wanted.Where(w => Cats.All(c => c.Profile.Id != w.Id)))
        {
            var c = new Cat(this, p);
            // Saved needs are restored before the pet is added and spawned, so it appears with its
            // stored state.
            Needs.Restore(c);
            Cats.Add(c);
            c.Spawn();
            CatAdded?.Invoke(c);
        }
    }

    public void ReloadSprites()
    {
        foreach (Cat c in Cats) c.ReloadSprites();
    }

    // ----------------------------------------------------------------
    // Front door: the cat flap at the edge of the screen.
    // ----------------------------------------------------------------

    public HomeMode Home { get; private set; }

    /// <summary>Wer zum Spaziergang (Gassi) rausgeht.</summary>
    private readonly HashSet<string> _gassiOut = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>Wer vom Spaziergang zurückkommt.</summary>
    private readonly HashSet<string> _gassiBack = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>
    /// The leaving set is replaced on each call, but the back set accumulates until each pet
    /// actually comes in.
    /// </summary>
    public void Gassi(IEnumerable<string> leaving, IEnumerable<string> back)
    {
        _gassiOut.Clear(); _gassiOut.UnionWith(leaving);
        _gassiBack.UnionWith(back);
    }

    /// <summary>Tür auf: wer an der Klappe wartet, wird rausgelassen.</summary>
    public bool LetOutWaiting()
    {
        bool any = false;
        foreach (Cat c in Cats.Where(c => c.IsWaitingAtFlap).ToList())
            any |= c.LetOut();
        return any;
    }
    /// <summary>
    /// _homeTime advances even while paused, unlike Clock. All leave, arrival, walk and flap times
    /// are measured against it.
    /// </summary>
    private double _homeTime;
    private readonly List<CatProfile> _arrivals = new List<CatProfile>();
    private readonly Dictionary<Cat, double> _leaving = new Dictionary<Cat, double>();
    private readonly HashSet<Cat> _outings = new HashSet<Cat>();
    private readonly Dictionary<string, double> _outside = new Dictionary<string, double>(StringComparer.Ordinal);
    private readonly HashSet<string> _homecoming = new HashSet<string>(StringComparer.Ordinal);
    private double _nextArrival;
    /// <summary>
    /// A value of -1 means no flap hide is pending.
    /// </summary>
    private double _flapHideAt = -1;
    private double _saveTimer;

    /// <summary>Alle sichtbaren Hunde in der Szene.</summary>
    public IEnumerable<Cat> Dogs => Cats.Where(c => c.IsDog && !c.Hidden && !c.Exited);

    /// <summary>Ruf alle Hunde her.</summary>
    public void CallDogs()
    {
        foreach (Cat d in Dogs.ToList()) d.Come();
    }

    /// <summary>The cat flap, created on first use.</summary>
    public CatFlap Flap => _flap ??= new CatFlap(this);
    private CatFlap? _flap;

    /// <summary>State an arriving pet adopts, looked up by pet id.</summary>
    public Func<string, IReadOnlyDictionary<string, double>?>? ArrivalState { get; set; }

    /// <summary>Ids of the pets that should be here, or null for free wandering.</summary>
    public IReadOnlySet<string>? Present { get; private set; }
    /// <summary>Die Klappe bleibt stehen, solange Present gesetzt ist.</summary>
    public bool PermanentFlap { get; private set; }

    /// <summary>Wer eben spazieren ist (die Namensleiste zeigt es).</summary>
    public IReadOnlyCollection<string> OutForAWalk => _outside.Keys;

    /// <summary>
    /// Pets newly wanted stop leaving, except dogs on an outing. Walk timers of pets no longer
    /// wanted are dropped, so those pets do not come back.
    /// </summary>
    public void SetPresent(IEnumerable<string> ids, bool instant = false)
    {
        var want = ids.ToHashSet(StringComparer.Ordinal);
        Present = want;
        Home = HomeMode.Here;
        PermanentFlap = true;
        PlaceFlap();
        foreach (Cat c in _leaving.Keys.Where(c => want.Contains(c.Profile.Id) && !_outings.Contains(c)).ToList())
        { c.CancelExit(); _leaving.Remove(c); }
        foreach (string id in _outside.Keys.Where(id => !want.Contains(id)).ToList())
            _outside.Remove(id);

        // Immediate mode skips the queues: _presentDirect lets the next SyncCats add and remove
        // pets directly, once.
        if (instant)
        {
            _arrivals.Clear();
            _presentDirect = true;
            SyncCats();
            // Those the direct sync took away are no longer queued to leave.
            foreach (Cat c in _leaving.Keys.Where(c => !Cats.Contains(c)).ToList()) { _leaving.Remove(c); _outings.Remove(c); }
            return;
        }

        // The pet nearest the flap leaves first, and state is saved before anyone goes.
        var goers = Cats.Where(c => !want.Contains(c.Profile.Id) && !_leaving.ContainsKey(c))
                        .OrderBy(c => Math.Abs(c.Pos.X - Flap.Pos.X)).ToList();
        if (goers.Count > 0) Needs.Save(this);
        // Departures follow on from those already scheduled. Example: now 10, latest scheduled
        // 10.8 gives 11.3, 11.8, 12.3 and so on.
        double time = Math.Max(_homeTime + 0.1, _leaving.Count > 0 ? _leaving.Values.Max() + LeaveStagger : 0);
        foreach (Cat c in goers) { _leaving[c] = time; time += LeaveStagger; }

        QueuePresentArrivals();
    }

    /// <summary>Wer zu Present gehört und fehlt, kommt in die Ankunftsschlange.</summary>
    private void QueuePresentArrivals()
    {
        // Present is set whenever this runs. Pets out on a walk are left out here and come back
        // through TickWalks.
        var wanted = Settings.Cats.Where(p => p.Enabled && Present!.Contains(p.Id) && !_outside.ContainsKey(p.Id)).ToList();
        _arrivals.RemoveAll(a => wanted.All(w => w.Id != a.Id));  // eben erst abgemeldet
        // Queued entries get the current profile instances so edits apply on arrival. First cannot
        // fail because RemoveAll kept only ids that are in wanted.
        for (int i = 0; i < _arrivals.Count; i++)
            _arrivals[i] = wanted.First(w => w.Id == _arrivals[i].Id);

        bool added = false;
        foreach (CatProfile p in wanted
                     .Where(w => Cats.All(c => c.Profile.Id != w.Id) && _arrivals.All(a => a.Id != w.Id)))
        { _arrivals.Add(p); added = true; }

        if (added && _nextArrival < _homeTime)
            _nextArrival = _homeTime;
    }

    /// <summary>Back to free wandering after an explore.</summary>
    public void ClearPresent()
    {
        // This does nothing outside Present mode. The flap hides 2.5 s later, and only once it is
        // closed.
        if (Present == null) return;
        Present = null;
        PermanentFlap = false;
        _outings.Clear();
        _outside.Clear();
        _homecoming.Clear();
        _flapHideAt = _homeTime + 2.5;
        foreach (Cat c in _leaving.Keys) c.CancelExit();
        _leaving.Clear();
        _arrivals.Clear();
        SyncCats();
    }

    /// <summary>Einen Hund kurz rausschicken; er kommt nach einer Weile wieder.</summary>
    public bool TakeOut(Cat dog, double delay = 0.3)
    {
        // Outings exist only in Present mode, and only for a dog that is in the scene and not
        // already leaving.
        if (Present == null || !dog.IsDog || _leaving.ContainsKey(dog) || !Cats.Contains(dog)) return false;
        _outings.Add(dog);
        _leaving[dog] = _homeTime + delay;
        return true;
    }

    private void PlaceFlap()
    {
        // Near the left edge of the main screen, on the floor.
        Rect main = World.Displays[0].Work;
        // The flap sits at 5% of the width but at least 46·D from the left edge: 96 px on a 1920
        // px screen, 46 px on an 800 px screen.
        double x = main.Left + Math.Max(46 * D, main.Width * 0.05);
        Flap.Pos = new Vec(x, World.FloorY(x, main.Bottom - 5));
        Flap.Inward = +1;
        Flap.Visible = true;
        // Placing the flap cancels any pending hide.
        _flapHideAt = -1;
    }

    /// <summary>Go away at once: queues cleared, every pet removed.</summary>
    public void StartAway()
    {
        // Unlike Vacate, this leaves the flap, Present and walk state as they are.
        Home = HomeMode.Away;
        _arrivals.Clear();
        _leaving.Clear();
        foreach (Cat c in Cats.ToList()) RemoveCat(c);
    }

    // Set by an immediate SetPresent: the next SyncCats applies the selection directly.
    private bool _presentDirect;

    /// <summary>Empty the place right away, flap included.</summary>
    public void Vacate()
    {
        _outings.Clear();
        _outside.Clear();
        _homecoming.Clear();
        Present = null;
        PermanentFlap = false;
        _presentDirect = false;
        _leaving.Clear();
        _arrivals.Clear();
        Home = HomeMode.Away;
        foreach (Cat c in Cats.ToList()) RemoveCat(c);
        Flap.Visible = false;
        _flapHideAt = -1;
    }

    public void ArriveAll()
    {
        Home = HomeMode.Arriving;
        PlaceFlap();
        foreach (Cat c in _leaving.Keys) c.CancelExit();
        _leaving.Clear();
        _arrivals.Clear();
        _arrivals.AddRange(Settings.Cats.Where(p => p.Enabled && Cats.All(c => c.Profile.Id != p.Id)));
        // The first pet comes in 0.9 s later, and each following one 1.5 s after the previous.
        _nextArrival = _homeTime + 0.9;
    }

    public void LeaveAll()
    {
        // Repeated calls while away or already leaving do nothing.
        if (Home is HomeMode.Away or HomeMode.Leaving) return;
        Needs.Save(this);   // where everyone stood, so nothing is lost while they are away
        _arrivals.Clear();
        Home = HomeMode.Leaving;
        PlaceFlap();
        int order = 0;
        // Pets leave 0.5 s apart, nearest to the flap first, starting 0.1 s from now.
        foreach (Cat c in Cats.OrderBy(c => Math.Abs(c.Pos.X - Flap.Pos.X)))
            _leaving[c] = _homeTime + 0.1 + LeaveStagger * order++;
        // With no pets, AllLeft still fires at once.
        if (Cats.Count == 0) FinishLeaving();
    }

    /// <summary>Reconcile cats with enabled profiles and keep arrival/leaving queues coherent. Returns false during a transition.</summary>
    private bool SyncCatsAtHome()
    {
        // In Present mode this returns false except on the single call right after an immediate
        // SetPresent.
        if (Present is { } present)
        {
            if (_presentDirect) { _presentDirect = false; return true; }

            List<CatProfile> wantedCats = Settings.Cats.Where(c => c.Enabled && present.Contains(c.Id)).ToList();
            foreach (Cat c in Cats.ToList())
            {
                if (_leaving.ContainsKey(c)) continue;              // let them wander off first
                CatProfile? p = wantedCats.FirstOrDefault(w => w.Id == c.Profile.Id);
                if (p == null) RemoveCat(c);
                else if (p != c.Profile) c.UpdateProfile(p);
            }
            QueuePresentArrivals();
            return false;
        }

        switch (Home)
        {
            case HomeMode.Away:
                // While away, any pet that shows up is removed again.
                foreach (Cat c in Cats.ToList()) RemoveCat(c);
                return false;

            case HomeMode.Leaving:
                // While leaving, profile changes wait until everyone is out.
                return false;

            case HomeMode.Arriving:
                {
                    // Pets already in follow profile changes now; the queue is brought up to date.
                    var wanted = Settings.Cats.Where(c => c.Enabled).ToList();
                    foreach (Cat c in Cats.ToList())
                    {
                        CatProfile? p = wanted.FirstOrDefault(w => w.Id == c.Profile.Id);
                        if (p == null) RemoveCat(c);
                        else if (p != c.Profile) c.UpdateProfile(p);
                    }
                    _arrivals.RemoveAll(a => wanted.All(w => w.Id != a.Id));
                    foreach (CatProfile p in wanted.Where(w => Cats.All(c => c.Profile.Id != w.Id)
                                                              && _arrivals.All(a => a.Id != w.Id)))
                        _arrivals.Add(p);
                    for (int i = 0; i < _arrivals.Count; i++)
                        _arrivals[i] = wanted.First(w => w.Id == _arrivals[i].Id);
                    return false;
                }

            default:
                return true;
        }
    }

    /// <summary>Is this pet in the scene at all (walking home counts)?</summary>
    public bool Shows(string id) => Cats.Any(c => c.Profile.Id == id);

    private void RemoveCat(Cat c)
    {
        Cats.Remove(c);
        c.Removed();
        CatRemoved?.Invoke(c);
    }

    private void HomeTick(double dt)
    {
        _homeTime += dt;
        bool wantOpen = false;

        if (Present != null)
        {
            TickWalks();
            bool arriving = TickArrivals();
            bool leaving = TickLeaving();
            Flap.Visible = true;
            // In Present mode the flap is always shown and is driven by traffic in either
            // direction.
            Flap.Tick(dt, arriving || leaving);
            return;
        }
        switch (Home)
        {
            case HomeMode.Arriving:
                if (_arrivals.Count > 0)
                {
                    wantOpen = true;
                    // Pets enter only through an open flap, at least 1.5 s apart. The wantOpen flag
                    // passed to Flap.Tick stays true while anyone is queued.
                    if (_homeTime >= _nextArrival && Flap.IsOpen)
                    {
                        CatProfile p = _arrivals[0];
                        _arrivals.RemoveAt(0);
                        var c = new Cat(this, p);
                        Needs.Restore(c);
                        IReadOnlyDictionary<string, double>? arrived = ArrivalState?.Invoke(p.Id);
                        if (arrived != null) c.Adopt(arrived);
                        Cats.Add(c);
                        c.EnterAt(Flap.Pos.X, Flap.Inward);
                        CatAdded?.Invoke(c);
                        _nextArrival = _homeTime + 1.5;
                    }
                }
                else if (_homeTime >= _nextArrival)
                {
                    Home = HomeMode.Here;
                    _flapHideAt = _homeTime + 2.5;   // let the last one through, then hide the flap
                }
                else wantOpen = true;   // the last one is still on their way in
                break;

            case HomeMode.Leaving:
                foreach (var (c, go) in _leaving.ToList())
                {
                    if (_homeTime < go) continue;
                    if (c.Exited || Settings.Paused || _homeTime - go > LeaveFallbackSeconds)
                    {
                        // The door cannot open (or never will): don't hold everything hostage over one cat.
                        _leaving.Remove(c);
                        RemoveCat(c);
                    }
                    else
                    {
                        c.HeadOut(Flap.Pos);
                        // A pet within 40·S px of the flap counts as being at the door.
                        if (Math.Abs(c.Pos.X - Flap.Pos.X) < 40 * S) wantOpen = true;
                    }
                }
                if (_leaving.Count == 0) FinishLeaving();
                break;
        }
        Flap.Tick(dt, wantOpen);
        // The flap is hidden only after it has closed, so it never vanishes mid-swing.
        if (_flapHideAt >= 0 && _homeTime >= _flapHideAt && Flap.Phase == FlapPhase.Closed)
        { Flap.Visible = false; _flapHideAt = -1; }
    }

    /// <summary>Returns true if someone is on their way in.</summary>
    private bool TickArrivals()
    {
        // With an empty queue this keeps reporting traffic until 1.5 s after the last entry.
        if (_arrivals.Count == 0) return _homeTime < _nextArrival;
        if (_homeTime >= _nextArrival && Flap.IsOpen)
        {
            CatProfile p = _arrivals[0];
            _arrivals.RemoveAt(0);
            var c = new Cat(this, p);
            Needs.Restore(c);
            // Remove both tests and consumes the homecoming mark.
            bool back = _homecoming.Remove(p.Id);
            if (!back)
            {
                // Only a newcomer adopts the current state; one coming back from a walk keeps his own.
                IReadOnlyDictionary<string, double>? arrived = ArrivalState?.Invoke(p.Id);
                if (arrived != null) c.Adopt(arrived);
            }
            Cats.Add(c);
            // The Gassi entry is consumed even for a pet that is not a dog.
            if (_gassiBack.Remove(p.Id) && c.IsDog) c.BackFromGassi(Flap.Pos.X, Flap.Inward);
            else c.EnterAt(Flap.Pos.X, Flap.Inward, back);
            CatAdded?.Invoke(c);
            _nextArrival = _homeTime + 1.5;
        }
        return true;
    }

    /// <summary>Pets that went for a walk wander in once their time is up.</summary>
    private void TickWalks()
    {
        // ToList is needed because _outside is changed inside the loop. A finished walk is dropped
        // if the pet is no longer wanted or is already here or queued.
        foreach (var (id, back) in _outside.Where(kv => _homeTime >= kv.Value).ToList())
        {
            _outside.Remove(id);
            if (Present?.Contains(id) != true) continue;
            if (Cats.Any(c => c.Profile.Id == id) || _arrivals.Any(a => a.Id == id)) continue;
            CatProfile? p = Settings.Cats.FirstOrDefault(c => c.Id == id && c.Enabled);
            if (p == null) continue;
            _homecoming.Add(id);
            _arrivals.Add(p);
            // A returning walker waits at least 0.9 s before coming in.
            if (_nextArrival < _homeTime + 0.9) _nextArrival = _homeTime + 0.9;
        }
    }

    /// <summary>Those due to leave head for the flap; returns true while someone is at the door.</summary>
    private bool TickLeaving()
    {
        bool exiting = false;
        foreach (var (c, go) in _leaving.ToList())
        {
            if (_homeTime < go) continue;
            if (c.Exited || Settings.Paused || _homeTime - go > LeaveFallbackSeconds)
            {
                _leaving.Remove(c);
                // An outing ends with a walk of 15–30 s and does not raise PetLeft. Only pets
                // leaving for good raise it.
                if (_outings.Remove(c))
                {
                    // Out for a walk: back in after a while.
                    c.Bladder = 0;
                    c.StopWaiting();
                    // State is saved before the pet is removed, so a bladder reset to 0 is what
                    // gets stored.
                    Needs.Save(this);
                    _outside[c.Profile.Id] = _homeTime + Rnd.Range(OutsideMin, OutsideMax);
                    RemoveCat(c);
                }
                else { if (_gassiOut.Remove(c.Profile.Id)) c.Bladder = 0; Needs.Save(this); RemoveCat(c); PetLeft?.Invoke(c.Profile.Id); }
            }
            else
            {
                c.HeadOut(Flap.Pos, _gassiOut.Contains(c.Profile.Id));
                if (Math.Abs(c.Pos.X - Flap.Pos.X) < 40 * S) exiting = true;
            }
        }
        return exiting;
    }

    public event Action? AllLeft;
    public event Action<string>? PetLeft;  // a pet went out through the flap

    /// <summary>Wie lange ein Spaziergang dauert, in Sekunden.</summary>
    public const double OutsideMin = 15, OutsideMax = 30;
    public const double LeaveFallbackSeconds = 60;

    /// <summary>Spacing between pets leaving, in seconds.</summary>
    public const double LeaveStagger = 0.5;

    private void FinishLeaving()
    {
        _leaving.Clear();
        Home = HomeMode.Away;
        _flapHideAt = _homeTime + 2.5;
        AllLeft?.Invoke();
    }

    public void PropMoved(Prop p) { Needs.Save(this); }  // the layout follows every change, so the next start lands in the same place

    /// <summary>
    /// The same pet may claim a prop again. Claiming fails if the prop is missing or another pet
    /// holds it.
    /// </summary>
    public bool Claim(PropKind k, Cat cat)
    {
        Prop? p = PropOf(k);
        if (p == null) return false;
        if (p.UsedBy != null && p.UsedBy != cat) return false;
        p.UsedBy = cat;
        return true;
    }

    public bool IsBusy(PropKind k, Cat cat) => PropOf(k)?.UsedBy is { } other && other != cat;

    public void ReleaseProps(Cat cat)
    {
        foreach (Prop p in Props)
            if (p.UsedBy == cat) p.UsedBy = null;
    }

    public void ClickedProp(Prop p)
    {
        switch (p.Kind)
        {
            case PropKind.Bowl:
            case PropKind.DogBowl:
                RefillBowl(p.Kind);
                break;
            case PropKind.Fountain:
                PropState.FountainOn = !PropState.FountainOn;
                PropState.FountainDirt = 0;   // a click also cleans it
                if (PropState.FountainOn) foreach (Cat c in Cats) c.NoticeFood();
                break;
            case PropKind.Litter:
                PropState.LitterDirt = 0;
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(p), p.Kind, null);
        }
        Needs.Save(this);
    }

    /// <summary>Fill a bowl; the pets eating from it notice, hungry ones bond a little.</summary>
    public void RefillBowl(PropKind bowl)
    {
        PropState.SetLevel(bowl, 1.0);
        foreach (Cat c in Cats.Where(c => c.MyBowl == bowl))
        {
            // Only hungry pets that eat from this bowl gain bond.
            if (c.IsHungry) c.Bond(0.01);
            c.NoticeFood();
        }
        Needs.Save(this);
    }

    /// <summary>Alle Schalen auf einmal.</summary>
    public void RefillBowls() { foreach (Prop p in Props.Where(p => p.Kind.IsBowl()).ToList()) RefillBowl(p.Kind); }

    /// <summary>Brunnen sauber machen und anschalten.</summary>
    public void CleanFountain()
    {
        PropState.FountainDirt = 0; PropState.FountainOn = true;
        foreach (Cat c in Cats) c.NoticeFood();
        Needs.Save(this);
    }

    /// <summary>Brunnen an- oder ausschalten.</summary>
    public void ToggleFountain()
    {
        PropState.FountainOn = !PropState.FountainOn;
        if (PropState.FountainOn) foreach (Cat c in Cats) c.NoticeFood();
        Needs.Save(this);
    }

    /// <summary>Die Katzentoilette saubermachen.</summary>
    public void CleanLitter() { PropState.LitterDirt = 0; Needs.Save(this); }

    public void CallAll(double x)
    {
        foreach (Cat c in Cats.Where(c => !c.Hidden)) c.ComeTo(x);
    }

    public void SleepAll()
    {
        foreach (Cat c in Cats.Where(c => !c.Hidden)) c.SleepNow();
    }
    public void WakeAll()
    {
        foreach (Cat c in Cats.Where(c => !c.Hidden)) c.WakeUp();
    }

    public void GreetAll()
    {
        if (Settings.Paused) return;
        foreach (Cat c in Cats.Where(c => !c.Hidden)) c.Greet();
    }

    public void Tick(double dt)
    {
        // A long stall counts as at most 0.1 s, so after a 2 s hang the world moves only 0.1 s.
        dt = Math.Min(dt, 0.1);
        World.S = S;
        // Home traffic and pets keep ticking while paused. Props, food, the ball, Clock and
        // auto-refill do not.
        HomeTick(dt);
        if (!Settings.Paused)
        {
            Clock += dt;
        }
        foreach (Cat c in Cats) c.Tick(dt);
        if (!Settings.Paused)
        {
            foreach (Prop p in Props) p.Tick(dt);
            Food.Tick(dt);
            TickBall(dt);
            // Empty bowls get refilled on their own after a while.
            if (Settings.AutoBowl && PropOf(PropKind.Bowl) != null && !PropState.HasFood(PropKind.Bowl))
            {
                // ??= fixes the refill time once the bowl is empty: 20–40 minutes of unpaused
                // Clock.
                PropState.RefillAt ??= Clock + Rnd.Range(1200.0, 2400.0);
                if (Clock >= PropState.RefillAt) RefillBowl(PropKind.Bowl);
            }
            if (Settings.AutoBowl && PropOf(PropKind.DogBowl) != null && !PropState.HasFood(PropKind.DogBowl))
            {
                PropState.DogRefillAt ??= Clock + Rnd.Range(1200.0, 2400.0);
                if (Clock >= PropState.DogRefillAt) RefillBowl(PropKind.DogBowl);
            }
            _saveTimer += dt;
            // Periodic save; immediate saves still call Needs.Save directly.
            if (_saveTimer > 60)
            { _saveTimer = 0; Needs.Save(this); }
        }
    }

    public Ball? Ball { get; private set; }
    public event Action<Ball>? BallAdded;
    public event Action<Ball>? BallRemoved;
    public void SyncBall()
    {
        bool want = HasDogs;
        if (want && Ball == null)
        {
            // A 1920×1040 area stands in when no display is known.
            Rect main = World.Displays.Count > 0 ? World.Displays[0].Work : new Rect(0, 0, 1920, 1040);
            double x = main.Left + main.Width * 0.18 + 220 * D;
            Ball = new Ball(this, new Vec(x, World.FloorY(x, main.Bottom - 10)));
            Ball.Support = Support.Floor;
            BallAdded?.Invoke(Ball);
        }
        else if (!want && Ball != null)
        {
            // Ball is cleared before the event, so handlers already see no ball.
            Ball b = Ball; Ball = null;
            BallRemoved?.Invoke(b);
        }
    }

    /// <summary>Wirf den Ball vom Mauszeiger aus, innerhalb des Raums und weg vom Rand.</summary>
    public void ThrowBall()
    {
        // SyncBall runs first, so a throw works right after the first dog is added.
        SyncBall();
        Ball? b = Ball;
        if (b == null) return;
        Vec m = Host.Mouse;
        Rect room = World.Room(m);
        // The ball is thrown toward the middle of the room under the mouse.
        int side = m.X < room.MidX ? +1 : -1;
        // The start point is kept a radius inside the room's sides and at least 4·S above the
        // floor. The launch is 520–900 px/s sideways and 380–700 px/s upward, both times D.
        Vec at = new Vec(Math.Clamp(m.X, room.Left + b.Radius, room.Right - b.Radius),
                         Math.Min(m.Y, World.FloorY(m.X, m.Y) - 4 * S));
        b.Throw(at, new Vec(side * Rnd.Range(520.0, 900.0) * D, -Rnd.Range(380.0, 700.0) * D));
    }

    /// <summary>Der Ball fliegt: der eifrigste Hund holt ihn, falls nicht schon einer unterwegs ist.</summary>
    internal void BallThrown()
    {
        if (Ball == null || Settings.Paused) return;
        // Only one pet fetches at a time.
        if (Cats.Any(c => c.Current is Step.FetchBall)) return;
        // A random 0–0.2 added to eagerness lets dogs with similar eagerness take turns.
        Cat? who = Dogs.Where(d => d.CanFetch).OrderByDescending(d => d.FetchEagerness + Rnd.Range(0, 0.2)).FirstOrDefault();
        who?.Fetch();
    }

    /// <summary>Der Ball liegt still: eine Katze in der Nähe darf nach ihm schlagen.</summary>
    private void TickBall(double dt)
    {
        Ball? b = Ball;
        if (b == null) return;
        b.Tick(dt);
        // Cats swat only at a visible, free ball lying still, and the break stops after the first
        // cat that does.
        if (!b.Visible || b.Held || b.InAir) return;
        foreach (Cat c in Cats.Where(c => !c.IsDog))
            if (c.MaySwat(b, dt)) break;   // eine Katze auf einmal
    }
}
