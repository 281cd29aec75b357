using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Tierfamilie.Core;
using Tierfamilie.Core.Engine;
using Tierfamilie.Core.Model;
using Tierfamilie.Native;

namespace Tierfamilie.Desktop;

/// <summary>
/// The pets on the desktop: the scene with its art and the desktop's windows, one see-through
/// window per pet, prop, treat, the ball and the cat flap, and the timer that moves them.
/// </summary>
internal sealed class Stage : IDisposable
{
    public SpriteLibrary Sprites { get; } = new();
    public Scene Scene { get; }

    /// <summary>Seconds since the stage was built, from a monotonic clock.</summary>
    public double Seconds => _clock.Elapsed.TotalSeconds;

    /// <summary>Treats were asked for in a pet's menu.</summary>
    public event Action? FeedRequested;
    /// <summary>A walk was asked for, with the dogs' ids.</summary>
    public event Action<IReadOnlyList<string>>? GassiRequested;
    /// <summary>Whether the dog with this id may go for a walk now; without it nobody may.</summary>
    public Func<string, bool>? CanGassi { get; set; }

    private readonly AppSettings _settings;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 16 };
    private readonly Dictionary<Cat, PetView> _pets = new();
    private readonly Dictionary<Prop, PropView> _props = new();
    private readonly Dictionary<Treat, TreatView> _treats = new();
    private BallView? _ball;
    private FlapView _flap;
    private WindowTracker _tracker;
    private ContextMenuStrip? _menu;
    private double _last;

    public Stage(AppSettings settings)
    {
        _settings = settings;
        var d = DisplayScale();
        _tracker = new WindowTracker(d);
        Scene = new Scene(settings, new DesktopHost(Sprites)) { D = d, Variants = Sprites.Variants };
        Scene.Flap.Art = Sprites.Flap;
        _flap = new FlapView(Scene);
        // The real displays and windows before anything is placed on them.
        UpdateWorld();

        Scene.CatAdded += c => _pets[c] = new PetView(c, this);
        Scene.CatRemoved += c => Drop(_pets, c);
        Scene.PropAdded += p => _props[p] = new PropView(p, Scene, Sprites, this);
        Scene.PropRemoved += p => Drop(_props, p);
        Scene.BallAdded += b => { _ball?.Dispose(); _ball = new BallView(b, Sprites, this); };
        Scene.BallRemoved += b =>
        {
            if (_ball?.Ball != b) return;
            _ball.Dispose();
            _ball = null;
        };
        Scene.Food.Added += t => _treats[t] = new TreatView(t);
        Scene.Food.Removed += t => Drop(_treats, t);
        _settings.OnChange += OnSettingsChanged;

        Needs.RestoreProps(Scene);
        Scene.SyncProps();
        _timer.Tick += (_, _) => Tick();
    }

    /// <summary>Starts the clock of the scene: every tick the world, the scene and the views.</summary>
    public void Start()
    {
        _last = Seconds;
        _timer.Start();
    }

    /// <summary>The screen's scale against 96 dpi.</summary>
    private static double DisplayScale()
    {
        using var g = Graphics.FromHwnd(0);
        return g.DpiX / 96.0;
    }

    /// <summary>The displays as they are now: a taskbar moved, resized or hidden raises no display change.</summary>
    private void UpdateWorld() =>
        Scene.World.Update(WindowTracker.Displays(), _tracker.Windows(), WindowTracker.ActiveWindow());

    private void Tick()
    {
        var now = Seconds;
        var dt = now - _last;
        _last = now;
        UpdateWorld();
        Scene.Tick(dt);
        Render(dt);
    }

    private void Render(double dt)
    {
        // Ball and treats are glyph-sized things, drawn at the props' pixel scale.
        var s = Scene.S / 3;
        foreach (var v in _props.Values) v.Render();
        _flap.Render();
        _ball?.Render(s);
        foreach (var v in _treats.Values) v.Render(s);
        foreach (var v in _pets.Values) v.Render(dt);
    }

    private void OnSettingsChanged(bool cats)
    {
        // Pets added, removed or switched off come and go; bowls, fountain and litter box follow
        // their switches and styles.
        if (cats) Scene.SyncCats();
        Scene.SyncProps();
    }

    private static void Drop<TKey, TView>(Dictionary<TKey, TView> views, TKey key)
        where TKey : notnull where TView : IDisposable
    {
        if (views.Remove(key, out var view)) view.Dispose();
    }

    /// <summary>The art is read again (a figure came or went); every view draws afresh.</summary>
    public void ReloadSprites()
    {
        Sprites.Reload();
        Scene.Variants = Sprites.Variants;
        Scene.Flap.Art = Sprites.Flap;
        Scene.ReloadSprites();
        // The views keep what they drew last; new ones draw the new art at once.
        foreach (var p in _props.Keys.ToList())
        {
            Drop(_props, p);
            _props[p] = new PropView(p, Scene, Sprites, this);
        }
        if (_ball is { } ball)
        {
            ball.Dispose();
            _ball = new BallView(ball.Ball, Sprites, this);
        }
        _flap.Dispose();
        _flap = new FlapView(Scene);
    }

    /// <summary>Monitors were added, removed or resized: the scene moves onto the new floors.</summary>
    public void DisplaysChanged()
    {
        var d = DisplayScale();
        Scene.D = d;
        _tracker = new WindowTracker(d);
        UpdateWorld();
        Scene.DisplaysChanged();
    }

    // ---- menus -------------------------------------------------------------

    private ContextMenuStrip NewMenu()
    {
        // One menu at a time; the last one is let go when the next opens.
        _menu?.Dispose();
        return _menu = new ContextMenuStrip();
    }

    private static void Show(ContextMenuStrip m, Vec at)
    {
        // The pets' windows never take the focus. Made the foreground first, as the tray icon
        // does, the menu closes when the user clicks elsewhere.
        Win32.SetForegroundWindow(m.Handle);
        m.Show(new Point((int)at.X, (int)at.Y));
    }

    private static ToolStripMenuItem Title(string text) => new(text) { Enabled = false };

    /// <summary>A prop's own menu: fill, clean or switch it, or put it away.</summary>
    public void ShowPropMenu(Prop prop, Vec at)
    {
        var m = NewMenu();
        var kind = prop.Kind;
        var st = Scene.PropState;
        switch (kind)
        {
            case PropKind.Bowl:
            case PropKind.DogBowl:
                m.Items.Add(Title(DogTexts.BowlLevel(kind.Title(), st.Level(kind))));
                m.Items.Add(DogTexts.Refill, null, (_, _) => Scene.RefillBowl(kind));
                break;
            case PropKind.Fountain:
                m.Items.Add(Title(kind.Title()));
                m.Items.Add("Brunnen reinigen", null, (_, _) => Scene.CleanFountain());
                m.Items.Add(st.FountainOn ? "Brunnen ausschalten" : "Brunnen einschalten",
                    null, (_, _) => Scene.ToggleFountain());
                break;
            case PropKind.Litter:
                m.Items.Add(Title(kind.Title()));
                m.Items.Add("Klo sauber machen", null, (_, _) => Scene.CleanLitter());
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(prop), kind, null);
        }
        m.Items.Add(new ToolStripSeparator());
        m.Items.Add("Wegräumen", null, (_, _) => Scene.PutAway(kind));
        Show(m, at);
    }

    /// <summary>A pet's menu: play and treats; for a dog also the commands, the ball and the walk.</summary>
    public void ShowPetMenu(Cat cat, Vec at)
    {
        var m = NewMenu();
        var id = cat.Profile.Id;
        m.Items.Add(Title(cat.Profile.Name));
        if (cat.IsDog)
        {
            m.Items.Add(DogTexts.Come, null, (_, _) => cat.Come());
            var commands = new ToolStripMenuItem(DogTexts.Commands);
            foreach (var c in DogCommands.All)
                commands.DropDownItems.Add(c.Title(), null, (_, _) => cat.Command(c));
            m.Items.Add(commands);
            m.Items.Add(DogTexts.ThrowBall, null, (_, _) => Scene.ThrowBall());
            if (cat.IsWaitingAtFlap) m.Items.Add(DogTexts.LetOut, null, (_, _) => cat.LetOut());
            m.Items.Add(new ToolStripMenuItem(DogTexts.Gassi, null,
                (_, _) => GassiRequested?.Invoke([id])) { Enabled = CanGassi?.Invoke(id) == true });
        }
        m.Items.Add("Spielen", null, (_, _) => cat.Play());
        m.Items.Add("Leckerlis geben …", null, (_, _) => FeedRequested?.Invoke());
        Show(m, at);
    }

    public void Dispose()
    {
        _timer.Stop();
        _timer.Dispose();
        _settings.OnChange -= OnSettingsChanged;
        // Where everything stood, for the next start.
        Needs.Save(Scene);
        foreach (var v in _pets.Values) v.Dispose();
        foreach (var v in _props.Values) v.Dispose();
        foreach (var v in _treats.Values) v.Dispose();
        _pets.Clear();
        _props.Clear();
        _treats.Clear();
        _ball?.Dispose();
        _flap.Dispose();
        _menu?.Dispose();
    }
}
