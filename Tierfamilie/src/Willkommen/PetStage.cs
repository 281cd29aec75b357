using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Tierfamilie.Core.Account;
using Tierfamilie.Core.Art;
using Tierfamilie.Core.Model;
using Tierfamilie.Desktop;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using FlowDirection = System.Windows.FlowDirection;
using Pen = System.Windows.Media.Pen;
using Point = System.Windows.Point;

namespace Tierfamilie.Willkommen;

// Die Tiere der Einführung auf einer kleinen Bühne: Sie stehen an ihren Plätzen, laufen
// herein und hinaus, freuen sich beim Anklicken und gehen am Ende durch die Klappe.
// Rendert Flächen statt Text: unsichtbar für UIA, daher trägt die Bühne ihre Beschreibung
// als Namen. Design-Einheiten werden mittig in das Panel skaliert.
internal sealed class PetStage : FrameworkElement
{
    private const double W = 420, H = 620, Floor = 468;
    private const double Speed = 70;            // Skizzen-Einheiten pro Sekunde
    private const double Out = 130;
    private const double Home = 212;
    private const double TravelFlap = 362;
    private const double DoneFlap = 318;
    /// <summary>
    /// Must equal the length of TravelPath's cycle, whose last segment ends at u = 9 and holds
    /// until 10.5.
    /// </summary>
    private const double Period = 10.5;         // eine Runde durch die Öffnung alle 10,5 s

    private readonly SpriteLibrary _sprites;
    private readonly Dictionary<string, SpriteSet> _sets = [];
    private readonly List<Actor> _actors = [];
    private readonly List<(double X, double Y, double At)> _hearts = [];
    private OnboardingPage _page;
    private double _pageStart, _last;
    private bool _ticking, _hintDone, _doneRaised, _started;
    private double? _flapOpened, _flapClosing;     // Zeitpunkte, an denen die Klappe aufging/zuging
    private double _s = 1, _ox, _oy, _dpi = 1;

    public PetStage(SpriteLibrary sprites)
    {
        _sprites = sprites;
        Focusable = false;
        ClipToBounds = true;
        // Die Pixel bleiben bei jeder Skalierung scharf.
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.NearestNeighbor);
        SnapsToDevicePixels = true;
        _pageStart = Clock;
        Loaded += (_, _) => UpdateTicking();
        Unloaded += (_, _) => StopTicking();
        IsVisibleChanged += (_, _) => UpdateTicking();
    }

    // Ohne Animation steht jedes Tier an seinem Platz.
    public bool Animate { get => _animate; set { if (_animate == value) return; _animate = value; if (!value) Settle(); UpdateTicking(); InvalidateVisual(); } }
    private bool _animate = true;

    // Wird ausgelöst, wenn sich die Klappe hinter dem letzten Tier geschlossen hat.
    public event Action? DoneFinished;

    private static double Clock => Environment.TickCount64 / 1000.0;
    /// <summary>
    /// Without animation the clock is frozen one second into the page, so every time-based pose is
    /// steady.
    /// </summary>
    private double Now => _animate ? Clock : _pageStart + 1;
    private double T => Now - _pageStart;

    public void Show(OnboardingPage page, IReadOnlyList<CatProfile> cast)
    {
        if (page != _page)
        {
            // Mara bleibt dort stehen, wohin ihr Weg sie gerade geführt hat.
            foreach (var z in _actors.Where(MaraTravels)) z.X = TravelPath(TravelU).X;
            // Clearing _doneRaised lets DoneFinished fire again if the Done page is shown once
            // more.
            _page = page; _pageStart = Clock; _flapOpened = null; _flapClosing = null; _doneRaised = false;
        }
        var places = Places(page, cast);

        // Tiere, die diese Seite nicht mehr zeigt, laufen aus dem Bild.
        foreach (var a in _actors)
        {
            if (places.ContainsKey(a.Id)) continue;
            a.Leaving = true; a.IntoFlap = false; a.Pace = null;
            // Leaving pets exit on the nearer side; W / 2 (210) is the stage's centre. They move
            // off to 130 units beyond the edge, then are removed.
            a.Target = a.X < W / 2 ? -Out : W + Out;
        }

        int into = 0;
        foreach (var pet in cast)
        {
            if (!places.TryGetValue(pet.Id, out var place)) continue;
            var actor = _actors.FirstOrDefault(a => a.Id == pet.Id);
            if (actor == null)
            {
                // && binds tighter than ||: every pet walks in after the first Show, and on the
                // first Show only dogs on the greeting page do.
                bool walksIn = _started || page == OnboardingPage.Welcome && pet.IsDog;
                // Beim ersten Zeigen steht jedes Tier schon da; kommt eines später dazu (oder
                // ist es auf der Begrüßungsseite ein Hund), läuft es von der Seite herein.
                actor = new Actor(pet)
                {
                    X = walksIn ? (place.X < W / 2 || page == OnboardingPage.Welcome ? -Out : W + Out) : place.X,
                    Since = Clock,
                };
                actor.CheerOnArrival = page == OnboardingPage.Pets;
                _actors.Add(actor);
            }
            // A pet that keeps the same Pace keeps its current target, so re-showing a page does
            // not restart its pacing.
            if ((actor.Pace != place.Pace) || actor.Pace == null) actor.Target = place.X;
            actor.Leaving = false; actor.IntoFlap = false; actor.Alpha = 1;
            actor.Rest = place.Rest; actor.Pace = place.Pace;
            // The Done page chains the pets: the first leaves 0.5 s after Show, then one every
            // 0.45 s (0.5, 0.95, 1.4 s …). Any delay from an earlier Done visit is cleared first.
            actor.StartAt = 0;
            // Zur Klappe gehen sie in einer kleinen Kette, einer nach dem anderen.
            if (page == OnboardingPage.Done) { actor.Target = DoneFlap; actor.IntoFlap = true; actor.StartAt = Clock + 0.5 + 0.45 * into++; }
        }
        _started = true;
        if (!_animate) Settle();

        // With nobody walking into the flap (empty cast), the flap still opens 0.3 s later. Step
        // can then close it and raise DoneFinished.
        if (page == OnboardingPage.Done && !_actors.Any(a => a.IntoFlap)) _flapOpened ??= Clock + 0.3;
        SetAutomationName();
        InvalidateVisual();
    }

    // Alle anwesenden Tiere freuen sich auf einmal.
    public void Cheer()
    {
        double now = Clock;
        foreach (var a in _actors.Where(a => !a.Leaving)) Happy(a, now);
        InvalidateVisual();
    }

    // Die Plätze je Seite — Koordinaten der Skizze.
    private static Dictionary<string, Place> Places(OnboardingPage page, IReadOnlyList<CatProfile> cast)
    {
        var d = new Dictionary<string, Place>();
        switch (page)
        {
            case OnboardingPage.Welcome:
                d["mara"] = new Place(175, AnimKind.Idle);
                d["donna"] = new Place(260, AnimKind.Idle);
                d["pixie"] = new Place(345, AnimKind.Idle);
                d["balu"] = new Place(85, AnimKind.Idle);
                break;
            case OnboardingPage.Character:
                d["donna"] = new Place(78, AnimKind.Sleep);
                d["pixie"] = new Place(350, AnimKind.Groom);
                d["mara"] = new Place(160, AnimKind.Idle, (160, 268));
                break;
            case OnboardingPage.Travel:
                d["donna"] = new Place(64, AnimKind.Idle);
                d["pixie"] = new Place(132, AnimKind.Idle);
                d["mara"] = new Place(Home, AnimKind.Idle);
                break;
            case OnboardingPage.Care:
                d["balu"] = new Place(104, AnimKind.Idle);
                d["mara"] = new Place(228, AnimKind.Idle);
                d["donna"] = new Place(300, AnimKind.Idle);
                d["pixie"] = new Place(368, AnimKind.Idle);
                break;
            case OnboardingPage.Account:
            case OnboardingPage.Code:
                d["balu"] = new Place(96, AnimKind.Idle);
                d["mara"] = new Place(176, AnimKind.Idle);
                d["donna"] = new Place(256, AnimKind.Idle);
                d["pixie"] = new Place(336, AnimKind.Idle);
                break;
            default:
                // Alle übrigen Seiten: die ganze Familie, gleichmäßig um die Mitte verteilt.
                int n = cast.Count;
                // The gap is at most 84, and the whole row spans at most 300 units. Example: n = 5
                // gives a gap of 75 and positions 60, 135, 210, 285, 360. n = 3 gives 126, 210,
                // 294.
                double step = n <= 1 ? 0 : Math.Min(84.0, 300.0 / (n - 1));
                for (int i = 0; i < n; i++)
                    d[cast[i].Id] = new Place(W / 2 + (i - (n - 1) / 2.0) * step,
                        page == OnboardingPage.Autostart ? AnimKind.Sleep : AnimKind.Idle);
                break;
        }
        // The fixed pages name pets by id; ids not in the cast are dropped here.
        return d.Where(kv => cast.Any(p => p.Id == kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value);
    }

    private void Settle()
    {
        // Without animation, leaving pets vanish at once. Pets headed for the flap queue in front
        // of it at 238, 166, 94 … (72 apart).
        _actors.RemoveAll(a => a.Leaving);
        int into = 0;
        foreach (var a in _actors)
        {
            a.X = a.IntoFlap ? 238 - 72 * into++ : a.Target;
            a.Walking = false;
            // Standing pets right of 250 face left, like the rule in Step.
            a.Left = !a.IntoFlap && a.Pace == null && a.X > 250;
        }
        _hearts.Clear();
    }

    // Gerendert wird nur, solange das Panel sichtbar ist — sonst läuft die Animation
    // umsonst mit jedem Bild.
    private void UpdateTicking()
    {
        if (_animate && IsVisible && IsLoaded) StartTicking(); else StopTicking();
    }

    private void StartTicking()
    {
        // CompositionTarget.Rendering is static, so a double subscription would step twice per
        // frame. A missing unsubscribe would keep this element alive.
        if (_ticking) return;
        _ticking = true;
        // Resetting _last keeps the first frame after a pause from seeing the whole pause as dt.
        _last = Clock;
        CompositionTarget.Rendering += Tick;
    }

    private void StopTicking()
    {
        if (!_ticking) return;
        _ticking = false;
        CompositionTarget.Rendering -= Tick;
    }

    private void Tick(object? sender, EventArgs e)
    {
        // dt is capped at 0.1 s, so a stalled frame does not teleport the pets.
        double now = Clock, dt = Math.Clamp(now - _last, 0, 0.1);
        _last = now;
        Step(now, dt);
        InvalidateVisual();
    }

    private void Step(double now, double dt)
    {
        // Iterates over a copy because pets are removed inside the loop.
        foreach (var a in _actors.ToList())
        {
            if (now < a.StartAt) { a.Walking = false; continue; }

            // Maras Weg kommt hier aus dem festen Ablauf (TravelPath).
            if (MaraTravels(a)) continue;

            // Erreicht es die Klappe, geht es hindurch und verblasst.
            if (a.IntoFlap && Math.Abs(a.X - a.Target) < 2)
            {
                // If the approach did not open it, the flap opens at arrival at the latest. The
                // pet then walks on at 35 units/s and fades out over 0.35 s (about 12 units)
                // before it is removed.
                _flapOpened ??= now;
                a.Walking = true; a.Left = false;
                a.X += 35 * dt;
                a.Alpha -= dt / 0.35;
                if (a.Alpha <= 0) _actors.Remove(a);
                continue;
            }

            double dx = a.Target - a.X;
            if (Math.Abs(dx) > 1)
            {
                // Leaving pets walk at 91 units/s (1.3 × 70).
                double spd = a.Leaving ? Speed * 1.3 : Speed;
                // The Min stops the pet exactly on the target instead of overshooting.
                a.X += Math.Sign(dx) * Math.Min(Math.Abs(dx), spd * dt);
                a.Left = dx < 0;
                // Die Laufanimation beginnt mit dem ersten Schritt.
                if (!a.Walking) a.Since = now;
                a.Walking = true;
                // The flap opens once a pet is within 70 units (one second of walking) of it, so
                // it is already open on arrival.
                if (a.IntoFlap && Math.Abs(a.Target - a.X) < Speed) _flapOpened ??= now;
                continue;
            }

            a.X = a.Target;
            if (a.Leaving) { _actors.Remove(a); continue; }
            // Arrival is handled here. A pacing pet that has rested for 1.3 s then turns toward
            // the other end of its Pace (B when it stands within 1 unit of A, else A).
            if (a.Walking)
            {
                a.Walking = false; a.Since = now;
                if (a.Pace == null) a.Left = a.X > 250;
                // Wer zur Familienseite ankommt, freut sich.
                if (a.CheerOnArrival) Happy(a, now);
                a.CheerOnArrival = false;
                if (_page == OnboardingPage.Welcome && a.Id == "balu")
                {
                    var mara = _actors.FirstOrDefault(z => z.Id == "mara");
                    if (mara != null) Heart(mara.X, now);     // Balu schnuppert bei Mara
                }
            }
            else if (a.Pace is { } p && now - a.Since > 1.3)
                a.Target = Math.Abs(a.X - p.A) < 1 ? p.B : p.A;
        }

        // Die Klappe schließt, wenn das letzte Tier darin verschwunden ist.
        if (_page == OnboardingPage.Done && !_doneRaised && _animate)
        {
            if (!_actors.Any(a => a.IntoFlap) && _flapOpened is { } opened)
            {
                // Fixed once. Closing starts no earlier than 0.6 s after opening, so the opening
                // animation is never cut off.
                _flapClosing ??= Math.Max(now, opened + 0.6);
            }
            // Fires 0.6 s after closing began, after DonePhase's 0.5 s closing animation, and only
            // once per visit to the page. Step only runs while animating, so without animation
            // this event is never raised.
            if (_flapClosing is { } closing && now > closing + 0.6)
            {
                _doneRaised = true;
                DoneFinished?.Invoke();
            }
        }

        // Hearts live one second, matching the fade 1 − age in OnRender.
        _hearts.RemoveAll(h => now - h.At > 1d);
    }

    private void Happy(Actor a, double now)
    {
        // The 1.3 s here is also subtracted in OnRender to find when the wag began; both must
        // change together.
        a.HappyUntil = now + 1.3;
        Heart(DrawX(a), now);
    }

    private void Heart(double x, double now)
    {
        // Hearts start at design y 300. None are added without animation, because they would never
        // expire.
        if (_animate) _hearts.Add((x, 300, now));
    }

    // Auf dieser Seite folgt Mara nach einer kurzen Pause dem festen Weg durch die Klappe.
    private bool MaraTravels(Actor a) => _page == OnboardingPage.Travel && a.Id == "mara"
        && !a.Leaving && (T > 1.4 || !_animate);

    // Lage, Animation, Blickrichtung und Deckkraft zur Zeit u ∈ [0,10.5): zur Klappe,
    // hindurch, wieder heraus und zurück an ihren Platz.
    private static (double X, AnimKind Kind, bool Left, double Alpha) TravelPath(double u) => u switch
    {
        < 1 => (Home, AnimKind.Idle, false, 1),
        < 3 => (Home + 150 * (u - 1) / 2, AnimKind.Walk, false, 1),
        < 3.5 => (TravelFlap + 24 * (u - 3) / 0.5, AnimKind.Walk, false, 1 - (u - 3) / 0.5),
        < 6.5 => (TravelFlap + 24, AnimKind.Walk, true, 0),
        < 7 => (TravelFlap + 24 - 24 * (u - 6.5) / 0.5, AnimKind.Walk, true, (u - 6.5) / 0.5),
        < 9 => (TravelFlap - 150 * (u - 7) / 2, AnimKind.Walk, true, 1),
        _ => (Home, AnimKind.Idle, true, 1),
    };

    // Ohne Animation bleibt der Ablauf bei 2,6 s stehen.
    private double TravelU => _animate ? (T - 1.4) % Period : 2.6;

    // Phase der Klappe und Zeit seit Beginn der Phase: Sie öffnet sich, wenn Mara
    // hinausgeht und wenn sie zurückkommt.
    private string TravelFlapPhase(out double phaseT)
    {
        phaseT = 0;
        if (_animate && T < 1.4) return "closed";
        // Example: at T = 13.4, u = (13.4 − 1.4) % 10.5 = 1.5, a quarter of the way through the
        // walk from Home (212) toward the flap (362).
        double u = TravelU;
        // Mara reaches the flap at u = 3 and is fully faded by 3.5. She reappears from 6.5 and is
        // fully visible at 7. Each window opens 0.4 s or 0.25 s before that and stays open a
        // little past it. The 0.27 opening time matches DonePhase.
        foreach (var (open, shut) in new[] { (2.6, 3.55), (6.25, 7.15) })
        {
            if (u >= open && u < open + 0.27) { phaseT = u - open; return "opening"; }
            if (u >= open + 0.27 && u < shut) return "open";
            if (u >= shut && u < shut + 0.5) { phaseT = u - shut; return "closing"; }
        }
        return "closed";
    }

    protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        if (_page == OnboardingPage.Done) return;
        var a = ActorAt(e.GetPosition(this));
        if (a == null) return;
        // Ein Klick auf ein Tier freut es und blendet den Hinweis aus.
        Happy(a, Clock);
        _hintDone = true;
        e.Handled = true;
        InvalidateVisual();
    }

    protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
    {
        base.OnMouseMove(e);
        Cursor = _page == OnboardingPage.Done || ActorAt(e.GetPosition(this)) == null
            ? null : System.Windows.Input.Cursors.Hand;
    }

    // Mit kleinem Greifbereich; liegen zwei Tiere darin, gewinnt das nähere.
    private Actor? ActorAt(Point p)
    {
        // Inverse of P: panel coordinates to design units.
        double x = (p.X - _ox) / _s, y = (p.Y - _oy) / _s;
        // The grab area is ±44 units horizontally and y between 318 and 476. Mara is not clickable
        // while faded inside the flap.
        return _actors.Where(a => !a.Leaving && a.Alpha > 0.5 && !(MaraTravels(a) && TravelPath(TravelU).Alpha < 0.5) && Math.Abs(DrawX(a) - x) < 44 && y > 318 && y < Floor + 8)
            .OrderBy(a => Math.Abs(DrawX(a) - x)).FirstOrDefault();
    }

    private double DrawX(Actor a) => MaraTravels(a) ? TravelPath(TravelU).X : a.X;

    private SpriteSet SetOf(CatProfile p)
    {
        if (!_sets.TryGetValue(p.Id, out var set)) _sets[p.Id] = set = _sprites.For(p);
        return set;
    }

    // ---- Malen ----

    private Brush B(string key) => TryFindResource(key) as Brush ?? Brushes.Transparent;
    private Color C(string key) => (TryFindResource(key) as SolidColorBrush)?.Color
        ?? Colors.Transparent;

    // Eine Skizzenzelle in Pixeln: die Bühne rechnet in Design-Einheiten, also wird jeder
    // Pixelblock auf ganze Gerätepixel geschnappt.
    private double PixelSize => Math.Max(1, Math.Round(_s * _dpi * 2));
    /// <summary>
    /// Converts a sprite pixel count to design units. Example: 96 px, PixelSize 3, _dpi 1.5, _s 1
    /// gives 192 units, which is 288 device pixels, exactly 3 per pixel.
    /// </summary>
    private double SpriteLen(double px) => px * PixelSize / _dpi / _s;
    private double SnapX(double designX) => Math.Round((_ox + designX * _s) * _dpi) / _dpi;
    private double SnapY(double designY) => Math.Round((_oy + designY * _s) * _dpi) / _dpi;
    private Point P(double x, double y) => new(_ox + x * _s, _oy + y * _s);
    private Rect Box(double x, double y, double w, double h)
        => new(_ox + x * _s, _oy + y * _s, w * _s, h * _s);

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        // Before layout the size is zero and _s would become 0.
        if (w < 1 || h < 1) return;
        _dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        // Uniform fit, centred. Example: an 840 × 620 panel gives _s = 1 and _ox = 210.
        _s = Math.Min(w / W, h / H);
        _ox = (w - W * _s) / 2;
        _oy = (h - H * _s) / 2;

        // Dezenter Hintergrund, nichts Laufendes.
        dc.DrawRectangle(new LinearGradientBrush(
            [new GradientStop(C("Tf.Glow"), 0), new GradientStop(C("Tf.Background"), 0.72)], 90),
            null, new Rect(0, 0, w, h));

        dc.DrawRoundedRectangle(B("Tf.Floor"), null, Box(18, Floor - 10, 384, 40), 20 * _s, 20 * _s);

        switch (_page)
        {
            case OnboardingPage.Travel:
                Devices(dc);
                Flap(dc, TravelFlap, TravelFlapPhase(out var travelT), travelT);
                break;
            case OnboardingPage.Care:
                Cards(dc);
                break;
            case OnboardingPage.Done:
                Flap(dc, DoneFlap, DonePhase(out var doneT), doneT);
                break;
        }

        double now = Now;
        // Dogs are drawn first and thus appear behind cats.
        foreach (var a in _actors.OrderBy(a => a.Pet.IsDog ? 0 : 1))
        {
            AnimKind kind;
            double animT;
            if (MaraTravels(a))
            {
                var (tx, tk, left, alpha) = TravelPath(TravelU);
                Pet(dc, a.Pet, tk, _animate ? now - _pageStart : 0, tx, left, alpha);
                continue;
            }
            kind = a.Walking ? AnimKind.Walk
                : now < a.HappyUntil ? AnimKind.Wag : a.Rest;
            animT = a.Walking ? now - a.Since : now < a.HappyUntil ? now - (a.HappyUntil - 1.3) : now - a.Since;
            // Without animation, resting and wagging pets show their first frame.
            if (!_animate && !a.Walking) animT = 0;
            Pet(dc, a.Pet, kind, animT, a.X, a.Left, a.Alpha);
        }

        // Herzchen steigen auf und verblassen.
        foreach (var (hx, hy, at) in _hearts)
        {
            double age = now - at;
            // Hearts rise 40 units per second while fading over that second.
            PixelHeart(dc, hx, hy - 40 * age, 1 - age);
        }

        // Der Hinweis zum kleinen Spiel, bis zum ersten Klick.
        if (_page == OnboardingPage.Character && !_hintDone)
            Sign(dc, "Klick eins an!", 214, 236);

        // Schlafende Tiere schnarchen.
        if (_page == OnboardingPage.Autostart) Snore(dc, now);
    }

    private void Pet(DrawingContext dc, CatProfile p, AnimKind kind, double animT,
        double x, bool left, double alpha)
    {
        if (alpha <= 0) return;
        var frame = PixelBitmaps.FrameAt(SetOf(p)[kind], Math.Max(0, animT));
        if (frame == null) return;

        // Schatten am Boden.
        var shadow = new SolidColorBrush(Color.FromArgb((byte)(34 * alpha), 0, 0, 0));
        dc.DrawEllipse(shadow, null, P(x, Floor + 1), 30 * _s, 6 * _s);

        double len = SpriteLen(96) * _s;
        // Half the sprite width is rounded to device pixels, so the centred image starts on a
        // pixel edge. The feet sit at Floor + 4.
        double dx = SnapX(x) - Math.Round(len * _dpi / 2) / _dpi, dy = SnapY(Floor + 4) - len;
        if (alpha < 1) dc.PushOpacity(alpha);
        dc.DrawImage(PixelBitmaps.Of(frame.Image, left), new Rect(dx, dy, len, len));
        if (alpha < 1) dc.Pop();
    }

    // Die Katzenklappe am Boden.
    private void Flap(DrawingContext dc, double x, string phase, double phaseT)
    {
        var art = _sprites.Flap;
        if (art == null) return;
        // Fehlen Bilder für eine Phase, wird die geschlossene Klappe gezeigt.
        var frames = art.Frames(phase);
        // A missing phase falls back to the closed images; with none at all, no flap is drawn.
        if (frames.Count == 0) frames = art.Frames("closed");
        if (frames.Count == 0) return;
        var frame = PixelBitmaps.FrameAt(
            new SpriteAnimation(frames, phase is "closed" or "open"), phaseT);
        if (frame == null) return;
        double w = SpriteLen(art.FrameWidth) * _s, h = SpriteLen(art.FrameHeight) * _s;
        dc.DrawImage(PixelBitmaps.Of(frame.Image),
            new Rect(SnapX(x) - Math.Round(w * _dpi / 2) / _dpi, SnapY(Floor + 6) - h, w, h));
    }

    // Phase der Klappe am Ende: Sie öffnet sich vor dem ersten Tier und schließt sich,
    // wenn das letzte hindurchgegangen ist.
    private string DonePhase(out double phaseT)
    {
        phaseT = 0;
        // Without animation the Done flap stays open.
        if (!_animate) return "open";
        double now = Clock;
        // Closing wins over open, because _flapOpened stays set while the flap closes.
        if (_flapClosing is { } closing && now >= closing)
        {
            phaseT = now - closing;
            return phaseT < 0.5 ? "closing" : "closed";
        }
        if (_flapOpened is { } opened && now >= opened)
        {
            phaseT = now - opened;
            return phaseT < 0.27 ? "opening" : "open";
        }
        return "closed";
    }

    // Drei Geräte, zwischen den ersten beiden eine Verbindungslinie; eine Pfote springt
    // hinüber.
    private void Devices(DrawingContext dc)
    {
        var ink = new Pen(B("Tf.InkSoft"), 2 * _s);
        double y = H - 48;
        dc.DrawRoundedRectangle(null, ink, Box(92, y - 50, 30, 52), 6 * _s, 6 * _s);
        dc.DrawRoundedRectangle(null, ink, Box(178, y - 38, 64, 40), 4 * _s, 4 * _s);

        dc.DrawLine(ink, P(166, y + 6), P(254, y + 6));   // Verbindungslinie

        dc.DrawRoundedRectangle(null, ink, Box(290, y - 50, 70, 46), 4 * _s, 4 * _s);
        dc.DrawLine(ink, P(325, y - 4), P(325, y + 4));
        dc.DrawLine(ink, P(308, y + 5), P(342, y + 5));

        double u = TravelU;
        // The paw is hidden until u = 3.5, rises over 0.8 s, stays until 6.5, then fades out by
        // 7.3. This is the time Mara is inside the flap.
        double fade = u switch
        {
            < 3.5 or >= 7.3 => 0,
            < 4.3 => (u - 3.5) / 0.8,
            < 6.5 => 1,
            _ => 1 - (u - 6.5) / 0.8,
        };
        if (_animate && T < 1.4) fade = 0;    // erst nach der Pause springt die Pfote
        // The paw travels from x 107 to 210 in an arc up to 40 units high.
        Paw(dc, 107 + 103 * fade, y - 26 - Math.Sin(Math.PI * fade) * 40);
    }

    // Pfote: Ballen und vier Zehen darüber.
    private void Paw(DrawingContext dc, double x, double y)
    {
        var fill = B("Tf.Coral");
        dc.DrawEllipse(fill, null, P(x, y + 4), 7 * _s, 6 * _s);
        foreach (var (dx, dy) in new[] { (-8.0, -5.0), (-3.0, -10.0), (3.0, -10.0), (8.0, -5.0) })
            dc.DrawEllipse(fill, null, P(x + dx, y + dy), 2.6 * _s, 3.2 * _s);
    }

    // Die Karten, einzeln eingeblendet, je 0,55 s versetzt. Icons sind Segoe MDL2 Assets,
    // links mittig.
    private void Cards(DrawingContext dc)
    {
        var cards = OnboardingTexts.CareCards;
        // One icon per card, chosen by index.
        var icons = new[] { "\uE95E", "\uE717" };
        string iconFont = (TryFindResource("Tf.IconFont") as FontFamily)?.Source
            ?? "Segoe MDL2 Assets";
        for (int i = 0; i < cards.Count; i++)
        {
            // Card i starts 0.4 + 0.55·i s into the page and fades in over 0.45 s while sliding up
            // 18 units.
            double start = 0.4 + i * 0.55;
            double t = _animate ? Math.Clamp((T - start) / 0.45, 0, 1) : 1;
            if (t <= 0) continue;
            double ease = 1 - Math.Pow(1 - t, 3);             // ease-out cubic
            double drift = _animate ? Math.Sin((T + i) * 1.6) * 3 : 0;
            double x = 196 + i * 30, y = 150 + i * 84 + (1 - ease) * 18 + drift;
            dc.PushOpacity(ease);
            dc.DrawRoundedRectangle(new SolidColorBrush(
                    Color.FromArgb(26, 0, 0, 0)), null, Box(x + 2, y + 5, 176, 60), 16 * _s, 16 * _s);
            dc.DrawRoundedRectangle(B("Tf.Surface"), new Pen(B("Tf.Line"), 1), Box(x, y, 176, 60),
                16 * _s, 16 * _s);
            dc.DrawEllipse(B("Tf.AccentSoft"), null, P(x + 32, y + 30), 19 * _s, 19 * _s);
            Text(dc, icons[i], iconFont, 19, "Tf.Coral", x + 32, y + 30, true);
            Text(dc, cards[i], "Segoe UI Variable Text, Segoe UI", 17, "Tf.Ink", x + 62, y + 30, false, bold: true);
            dc.Pop();
        }
    }

    // Ein kleines Schild mit Zapfen, das sanft auf und ab schwebt.
    private void Sign(DrawingContext dc, string text, double cx, double cy)
    {
        var ft = Formatted(text, "Segoe UI Variable Text, Segoe UI", 15, "Tf.Ink", bold: true);
        // ft.Width is in DIPs, so it is divided by _s back to design units. The 28 adds 14 units
        // of padding on each side.
        double width = ft.Width / _s + 28, h = 34, x = cx - width / 2;
        double y = cy - 17 + (_animate ? Math.Sin(T * 2.4) * 2 : 0);
        var shape = new StreamGeometry();
        using (var c = shape.Open())
        {
            // Pixelig abgestufte Ecken.
            c.BeginFigure(P(x + 4, y), true, true);
            c.PolyLineTo([P(x + width - 4, y), P(x + width - 4, y + 4), P(x + width, y + 4),
                P(x + width, y + h - 4), P(x + width - 4, y + h - 4), P(x + width - 4, y + h),
                P(x + 4, y + h), P(x + 4, y + h - 4), P(x, y + h - 4), P(x, y + 4),
                P(x + 4, y + 4)], true, false);
        }
        shape.Freeze();
        dc.DrawGeometry(B("Tf.Honey"), new Pen(B("Tf.Ink"), 2 * _s), shape);
        dc.DrawRectangle(B("Tf.Ink"), null, Box(cx - 4, y + h, 8, 4));   // Zapfen
        dc.DrawRectangle(B("Tf.Ink"), null, Box(cx - 2, y + h + 4, 4, 4));

        var txt = new FormattedText(text, System.Globalization.CultureInfo.GetCultureInfo("de-DE"),
            FlowDirection.LeftToRight, Face("Segoe UI Variable Text, Segoe UI", true), 15 * _s,
            new SolidColorBrush(Color.FromRgb(58, 40, 30)), _dpi);
        // On a light sign (red above 200) the fixed dark brown text is drawn. The width was
        // measured with the same text, font and size, so it still fits.
        if (TryFindResource("Tf.Honey") is SolidColorBrush bg && bg.Color.R > 200)
            ft = txt;   // helles Schild: dunkler Text
        dc.DrawText(ft, new Point(_ox + cx * _s - ft.Width / 2, _oy + (y + h / 2) * _s - ft.Height / 2));
    }

    private void PixelHeart(DrawingContext dc, double x, double y, double alpha)
    {
        if (alpha <= 0) return;
        string[] map = [".XX.XX.", "XXXXXXX", "XXXXXXX", ".XXXXX.", "..XXX..", "...X..."];
        dc.PushOpacity(Math.Clamp(alpha, 0, 1));
        var fill = B("Tf.Coral");
        // 7 × 6 cells of 3 units give a heart 21 units wide. Subtracting 10.5 centres it on x.
        for (int r = 0; r < map.Length; r++)
            for (int c = 0; c < map[r].Length; c++)
                if (map[r][c] == 'X')
                    dc.DrawRectangle(fill, null, Box(x - 10.5 + c * 3, y + r * 3, 3, 3));
        dc.Pop();
    }

    private static Typeface Face(string family, bool bold)
        => new(new FontFamily(family), FontStyles.Normal,
            bold ? FontWeights.SemiBold : FontWeights.Normal, FontStretches.Normal);

    private FormattedText Formatted(string text, string family, double size, string brush, bool bold)
        => new(text, System.Globalization.CultureInfo.GetCultureInfo("de-DE"),
            FlowDirection.LeftToRight, Face(family, bold), size * _s, B(brush), _dpi);

    private void Text(DrawingContext dc, string text, string family,
        double size, string brush, double x, double y, bool center, bool bold = false)
    {
        var ft = Formatted(text, family, size, brush, bold);
        dc.DrawText(ft, new Point(_ox + x * _s - (center ? ft.Width / 2 : 0),
            _oy + y * _s - ft.Height / 2));
    }

    private void Snore(DrawingContext dc, double now)
    {
        // Über bis zu drei schlafenden Tieren steigt ein z auf; ohne Animation steht es still.
        foreach (var a in _actors.Where(a => !a.Walking && a.Rest == AnimKind.Sleep && !a.Leaving).Take(3))
        {
            // Each z cycles every 2 s; the X/97 offset keeps pets out of step. Opacity sin(π·p) is
            // 0 at both ends of the cycle.
            double p = _animate ? (now * 0.5 + a.X / 97) % 1 : 0.4;
            dc.PushOpacity(Math.Sin(Math.PI * p));
            Text(dc, "z", "Segoe UI Variable Text, Segoe UI", 14 + 6 * p, "Tf.InkSoft",
                a.X + 14 + 10 * p, Floor - 92 - 30 * p, true, bold: true);
            dc.Pop();
        }
    }

    // Die Bühne trägt als Namen eine Beschreibung dessen, was die Tiere auf der aktuellen
    // Seite tun.
    private void SetAutomationName()
    {
        // Set on every Show; the text depends on the page and on whether a dog remains.
        System.Windows.Automation.AutomationProperties.SetName(this, OnboardingTexts.StageLabel(_page,
            _actors.Any(a => a.Pet.IsDog && !a.Leaving)));
    }

    protected override System.Windows.Automation.Peers.AutomationPeer OnCreateAutomationPeer()
        => new StagePeer(this);

    // Eine Erzählfläche, kein Bedienelement: UIA sieht sie als ein einzelnes Bild.
    private sealed class StagePeer(FrameworkElement owner)
        : System.Windows.Automation.Peers.FrameworkElementAutomationPeer(owner)
    {
        protected override System.Windows.Automation.Peers.AutomationControlType GetAutomationControlTypeCore()
            => System.Windows.Automation.Peers.AutomationControlType.Image;
        protected override string GetClassNameCore() => "Bühne";
        /// <summary>
        /// Reported as one image so screen readers read the stage name instead of seeking children.
        /// </summary>
        protected override bool IsControlElementCore() => true;
        protected override bool IsContentElementCore() => true;
    }

    /// <summary>
    /// Pace holds the two ends a pet walks between; its X is where it first stands.
    /// </summary>
    private readonly record struct Place(double X, AnimKind Rest, (double A, double B)? Pace = null);

    private sealed class Actor
    {
        public Actor(CatProfile pet) { Pet = pet; Alpha = 1; }
        public CatProfile Pet { get; }
        public string Id => Pet.Id;
        public double X, Target, Since, HappyUntil, StartAt, Alpha;
        public bool Left, Walking, Leaving, IntoFlap, CheerOnArrival;
        public AnimKind Rest;
        public (double A, double B)? Pace;
    }
}
