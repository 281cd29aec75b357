/*
 * Runs one pet's per-frame behaviour: its body state, needs, mood timers and the queue of steps it
 * carries out. Tick advances the clock, energy and needs, then branches on what supports the pet
 * (held, air, floor, window top, wall) and ends with the depth mode, animation and particles. On
 * the ground RunPlan moves steps from Plan into Current and sends each kind of step to its own
 * per-frame handler. Ball play runs as Fetch, then the FetchBall step handled by Fetching, then
 * the steps BringBackPlan inserts. Pets that are not dogs can instead bat the ball through
 * MaySwat.
 */
using Tierfamilie.Core.Art;
using Tierfamilie.Core.Model;

namespace Tierfamilie.Core.Engine;

public sealed partial class Cat
{
    public Scene Scene { get; }
    public CatProfile Profile { get; private set; }
    public SpriteSet Sprites { get; private set; }
    public int ZVersion { get; private set; }
    private int _fetches;
    /// <summary>
    /// Retrieves allowed before the pet tires of the ball. It is drawn again each time
    /// BringBackPlan reaches it.
    /// </summary>
    private int _fetchLimit = Rnd.Int(3, 6);
    /// <summary>
    /// Starting _lastSwat at -100 keeps the 6-second swat cooldown from blocking the first swat at
    /// Clock 0. CanFetch stays false while Clock is below _tiredOfBallUntil.
    /// </summary>
    private double _lastSwat = -100, _tiredOfBallUntil;
    /// <summary>
    /// Seconds spent standing under a ball that lies on a window top. It resets to 0 whenever that
    /// case no longer applies, and reaching 10 makes the pet give up.
    /// </summary>
    private double _underBall;
    public Vec Pos;
    public bool FacingRight = Rnd.Bool();
    public Vec Vel;
    public Support Support = Support.Air;
    public ZMode Z { get; private set; } = ZMode.Front;
    internal Step? Current;
    internal List<Step> Plan = [];
    public AnimKind Anim { get; private set; } = AnimKind.Fall;
    private double _stepTime, _frameTime, _animTime;
    private bool _animFinished;
    public int FrameIndex { get; private set; }
    public double Energy = Rnd.Range(0.45, 0.9);
    public double Affection = 0.3;
    internal double TimeOnSupport;
    internal bool JustDropped, Fleeing;
    private int _recentPets;
    internal double HappyUntil, AnnoyedUntil, ScaredUntil;
    private double _purrUntil, _lastPet = -100;
    internal double? HomeX;

    public double Clock { get; private set; }
    public PropKind? UsingProp { get; private set; }
    public Vec Jitter { get; private set; }
    public bool Hidden { get; private set; }

    public List<Particle> Particles { get; } = [];
    private double _bubbleTimer = 3;
    private Glyph _craving = Rnd.Pick(Glyphs.Cravings);

    /// <summary>Food ids this pet has tried once and decided it doesn't like.</summary>
    internal readonly HashSet<int> SkipTreats = [];
    /// <summary>Date stamp of the morning greeting.</summary>
    internal string MorningDone = "";

    /// <summary>Something this pet is trying to go around because it hit it.</summary>
    internal (double X, double Y)? Avoid;
    private Rect? _supportFrame;
    private bool _leaping;
    private double _zzzTimer, _sandTimer, _overlapTimer, _hoverTime;
    public double Hunger, Thirst, Bladder;
    internal int SeekAttempts, PropAttempts;
    private bool _propWorked;
    internal double BowlSnubUntil, LitterSnubUntil;
    private int _litterRefusals;
    private int? _sniffedTreat;
    private bool _sniffing, _scratching;
    private HoldMood _holdMood;
    private double _holdTime, _escapeAt;

    private bool _dragging, _dragMoved;
    private Vec _dragStart;
    private readonly List<(double Time, Vec Pos)> _dragSamples = [];
    private double? _waitSince;
    private double _waitFor;
    private string? _activity;
    private Vec _heelMouse;
    private double _heelStill;
    private double _expectUntil;

    public const double LeaveSeconds = 15;
    /// <summary>Where the pet chose to let go. It finishes the fall from here, then walks.</summary>
    private double? _fallTo;
    /// <summary>The window top a fall or a jump down started from; it is not landed on again before the next landing.</summary>
    private Support _leftFrom;
    /// <summary>
    /// Fetching needs a dog that is visible, awake and standing on floor or a window top. It must
    /// not be held, not already leaving, not rested from an earlier game, and not busy at a prop or
    /// eating.
    /// </summary>
    internal bool CanFetch => IsDog && !Hidden && !Exited && !IsSleeping && IsGrounded
        && Support.Kind != SupportKind.Held && !IsWaitingAtFlap
        && !Plan.Any(s => s is Step.Exit) && Clock >= _tiredOfBallUntil
        && Current is not (Step.UseProp or Step.Eat);
    /// <summary>How much this pet wants to play. Combines activity, sleepiness and affection.</summary>
    internal double FetchEagerness {
        get {
            var p = Profile.Personality;
            // The weights add up to 1, so inputs in 0..1 give a result in 0..1. Example: Activity
            // .8, Sleepiness .4 and Affection .3 give .4 + .12 + .09 = .61.
            return .5 * p.Activity + .2 * (1 - p.Sleepiness) + .3 * Affection;
        }
    }
    /// <summary>The point in the body that holds things. Follows the way the pet faces.</summary>
    public Vec MouthPos => new(Pos.X + (FacingRight ? 1 : -1) * HalfW * .75, Pos.Y - 8 * S);
    public bool CarriesBall => Scene.Ball?.CarriedBy == this;
    public void Fetch()
    {
        if (!CanFetch) return;
        // On a window top the pet first climbs down with JumpDownPlan. If no way down is found it
        // falls through to the plain plan below.
        if (IsOnPlatform)
        {
            var down = JumpDownPlan();
            if (down != null)
            {
                Interrupt(
                [
                    .. down,
                    new Step.Status("Holt den Ball"),
                    new Step.FetchBall(),
                ]);
                return;
            }
        }
        // The pet faces the mouse, crouches for .25 to .6 s, then the FetchBall step runs Fetching
        // every frame.
        Interrupt(
        [
            new Step.Status("Holt den Ball"),
            Step.FaceMouseStep,
            new Step.Pose(AnimKind.Crouch, Rnd.Range(.25, .6)),
            new Step.FetchBall(),
        ]);
    }
    private void Fetching(double dt)
    {
        var ball = Scene.Ball;
        // The pet quits when the ball is gone, another pet carries it, 30 s have passed in this
        // step, or the ball is on a different screen. The status text is cleared.
        if (ball == null || (ball.CarriedBy != null && ball.CarriedBy != this) || _stepTime > 30
            || World.ScreenFor(ball.Pos) != World.ScreenFor(Pos))
        {
            _activity = null; FinishStep(); return;
        }
        // The ball may already be in this pet's mouth, for example after a catch, so go straight
        // to bringing it back.
        if (ball.CarriedBy == this)
        {
            FinishStep();
            Plan.InsertRange(0, BringBackPlan());
            return;
        }
        var sp = WalkRange();
        // The target is clamped to the walk range. A ball outside the range leaves dx near 0 and
        // the pet waits at the edge instead of walking off.
        var dx = sp.Clamp(ball.Pos.X) - Pos.X;
        var near = Math.Abs(ball.Pos.X - Pos.X) < HalfW * .9;
        if (ball.Held)
        {
            FacingRight = ball.Pos.X > Pos.X;
            SetAnim(AnimKind.Idle);
        }
        else if (ball.InAir && near && Pos.Y - ball.Pos.Y < 26 * S && ball.Vel.Y > -200 * D)
        {
            ball.CarriedBy = this;
            FinishStep();
            Plan.InsertRange(0, [new Step.Pose(AnimKind.CatchBall, .5), .. BringBackPlan()]);
        }
        else if (ball.OnWindow && near)
        {
            // A ball lying on a window cannot be reached from below. After 10 s of waiting the pet
            // drops the fetch and looks around.
            _underBall += dt;
            _activity = "Kommt nicht an den Ball";
            SetAnim(AnimKind.Idle);
            if (_underBall > 10) { _underBall = 0; FinishStep();
                Plan.InsertRange(0, [new Step.Status(null), new Step.Pose(AnimKind.LookAround, Rnd.Range(1, 2))]); }
        }
        else
        {
            _underBall = 0;
            // Pick-up needs a ball on the floor, or one lying still anywhere but a window. It must
            // be within .6 of a half-width sideways and 12*S vertically.
            if ((ball.OnFloor || (ball.Still && !ball.OnWindow))
                && Math.Abs(ball.Pos.X - Pos.X) < HalfW * .6 && Math.Abs(ball.Pos.Y - Pos.Y) < 12 * S)
            {
                ball.CarriedBy = this;
                FinishStep();
                Plan.InsertRange(0, [new Step.Pose(AnimKind.Sniff, .3), .. BringBackPlan()]);
            }
            else if (Math.Abs(dx) < 1)
            {
                FacingRight = ball.Pos.X > Pos.X;
                SetAnim(AnimKind.Idle);
            }
            else
            {
                FacingRight = dx > 0;
                // Speed is 190*SpeedFactor per second, capped at the remaining distance so the pet
                // never overshoots. Example: S = 3 and Speed 1 give 190 px/s, which is about 3 px
                // in a 16 ms frame.
                Pos = Pos with { X = Pos.X + Math.Sign(dx) * Math.Min(Math.Abs(dx), 190 * SpeedFactor * dt) };
                SetAnim(AnimKind.Run);
            }
        }
    }
    private List<Step> BringBackPlan()
    {
        // Every call counts as a retrieve, including the early return below, so it moves the pet
        // toward its fetch limit.
        _fetches++;
        // Sometimes Frieda drops the ball back where she is, because she can't be bothered.
        if (Profile.Breed == "frieda" && Rnd.Next() < .25)
            return
            [
                new Step.Status(null),
                new Step.Walk(WalkRange().Clamp(Pos.X + (Rnd.Bool() ? 1 : -1) * Rnd.Range(80, 200) * D), false),
                new Step.Pose(AnimKind.Loaf, Rnd.Range(6, 12)),
                new Step.DropBall(),
                new Step.Pose(AnimKind.Loaf, Rnd.Range(3, 6)),
            ];
        var m = Mouse;
        var mr = World.Room(m);
        // Mouse low on the same screen: drop the ball next to it. Otherwise go back to where it was thrown from.
        var bx = World.ScreenFor(m) == World.ScreenFor(Pos) && m.Y > mr.Top + mr.Height / 2
            ? m.X + (m.X > Pos.X ? -1 : 1) * CatW * .6 : (Scene.Ball?.ThrownFrom.X ?? Pos.X);
        var back = new List<Step>
        {
            new Step.Status("Bringt den Ball"),
            new Step.Walk(WalkRange().Clamp(bx), true),
            Step.FaceMouseStep,
            new Step.DropBall(),
        };
        // At the limit the count resets and a new limit is drawn. CanFetch stays false for 60 to
        // 120 s while the pet pants and then loafs.
        if (_fetches >= _fetchLimit)
        {
            _fetches = 0; _fetchLimit = Rnd.Int(3, 6);
            _tiredOfBallUntil = Clock + Rnd.Range(60, 120);
            back.AddRange(
            [
                new Step.Status(null),
                new Step.Pose(AnimKind.Pant, Rnd.Range(3, 5)),
                new Step.Pose(AnimKind.Loaf, Rnd.Range(20, 40)),
            ]);
        }
        else back.AddRange(
        [
            new Step.Pose(AnimKind.Crouch, Rnd.Range(.5, .9)),
            new Step.Pose(AnimKind.Wag, Rnd.Range(1.5, 2.5)),
            new Step.Status("Wartet auf den Wurf"),
            new Step.Pose(AnimKind.Idle, Rnd.Range(8, 12)),
            new Step.Status(null),
        ]);
        return back;
    }
    private void PutBallDown()
    {
        if (Scene.Ball is not { } ball || ball.CarriedBy != this) return;
        // The ball is released at mouth height minus a little, 4*S above the feet. It gets a small
        // push forward and upward, since a negative Y is up.
        ball.Drop(MouthPos with { Y = Pos.Y - 4 * S }, new Vec((FacingRight ? 1 : -1) * 70 * D, -90 * D));
    }
    /// <summary>Cats sometimes bat a ball at their feet.</summary>
    internal bool MaySwat(Ball b, double dt)
    {
        // Only non-dogs that are visible, awake and grounded swat, and at most once every 6 s of
        // Clock.
        if (IsDog || Hidden || IsSleeping || !IsGrounded || Clock - _lastSwat < 6) return false;
        if (Anim is not (AnimKind.Idle or AnimKind.LookAround or AnimKind.Walk)) return false;
        if (Math.Abs(b.Pos.X - Pos.X) > CatW * .7 || Math.Abs(b.Pos.Y - Pos.Y) > 10 * S) return false;
        // The chance per frame is .6*dt*(.5+Curiosity). With Curiosity .5 and dt .016 that is
        // about 1% per frame, roughly .6 per second while the ball stays close.
        if (Rnd.Next() > .6 * dt * (.5 + Profile.Personality.Curiosity)) return false;
        _lastSwat = Clock;
        var dir = b.Pos.X >= Pos.X ? 1 : -1;
        Interrupt([new Step.Face(dir > 0), new Step.Once(AnimKind.Swat), new Step.Pose(AnimKind.Idle, Rnd.Range(.8, 1.5))]);
        // The ball is kicked away from the pet: 140 to 240 sideways and 80 to 160 upward, both
        // scaled by D.
        b.Kick(new Vec(dir * Rnd.Range(140, 240) * D, -Rnd.Range(80, 160) * D));
        return true;
    }

    public Cat(Scene scene, CatProfile profile)
    {
        Scene = scene;
        Profile = profile;
        Sprites = scene.Host.SpritesFor(profile);
        // This replaces the .3 field default. Example: Sociability .4 gives .2 + .1 = .3.
        Affection = .2 + .25 * profile.Personality.Sociability;
    }

    public double S => Scene.S;
    public double D => Scene.D;
    public double HalfW => 13 * S;
    public double CatW => 26 * S;
    /// <summary>
    /// Movement speed grows with the scale S and the user's speed setting. S = 3 at Speed 1 gives a
    /// factor of 1.
    /// </summary>
    public double SpeedFactor => S / 3.0 * Scene.Settings.Speed;
    public double MouthOffset => 11 * S;
    private World World => Scene.World;
    private AppSettings Settings => Scene.Settings;
    private Vec Mouse => Scene.Host.Mouse;
    public bool IsOnPlatform => Support.Kind == SupportKind.Platform;
    public bool IsGrounded => Support.Kind is SupportKind.Floor or SupportKind.Platform;
    public bool IsSleeping => Anim == AnimKind.Sleep;
    public bool IsHungry => Settings.Hunger && Hunger >= .7;
    public bool IsThirsty => Settings.Fountain && Thirst >= .7;
    public bool NeedsLitter => !IsDog && Settings.LitterBox && Bladder >= .8;
    public bool NeedsOut => IsDog && Bladder >= .8;
    /// <summary>Dogs always track a bladder; cats only when the litter box is on.</summary>
    private bool HasBladder => IsDog || Settings.LitterBox;
    public bool IsPurring => Clock < _purrUntil;
    public bool IsDragging => _dragging;

    /// <summary>How fast this pet gets hungry, derived from its id so each has a stable appetite.</summary>
    public double Appetite {
        get {
            var h = 0;
            // This is a 16-bit rolling hash of the id, so the same id always gives the same
            // appetite.
            foreach (var ch in Profile.Id)
                h = (h * 31 + ch) & 0xFFFF;
            // h % 36 lies in 0..35, so Appetite lies in .85..1.20. Example: id "ab" gives h = 97,
            // then 97*31+98 = 3105, and 3105 % 36 = 9, so .94.
            return 0.85 + h % 36 / 100.0;
        }
    }
    /// <summary>
    /// Needs rise at half speed while the pet sleeps.
    /// </summary>
    private double NeedPace => Settings.HungerPace * (Anim == AnimKind.Sleep ? .5 : 1);
    /// <summary>
    /// At pace 1 and appetite 1, hunger goes from 0 to the .7 hungry mark in 7560 s. Thirst takes
    /// 6300 s to reach .7, and the bladder takes 11520 s to reach .8.
    /// </summary>
    public double HungerRate => Settings.Hunger ? NeedPace * Appetite / 10800.0 : 0;
    public double ThirstRate => Settings.Fountain ? NeedPace / 9000.0 : 0;
    public double BladderRate => HasBladder ? NeedPace / 14400.0 : 0;
    /// <summary>
    /// This is where the pet will stand once its current walk ends, clamped to the walk range, or
    /// its present x if it is not walking.
    /// </summary>
    internal double RestX => Current is Step.Walk w ? WalkRange().Clamp(w.X) : Pos.X;

    /// <summary>
    /// The first match wins. Being carried beats any set activity text, which beats waiting, needs
    /// and prop use. After those the current animation picks the wording.
    /// </summary>
    public string Status => Support.Kind == SupportKind.Held ? "Wird getragen"
        : _activity is { } a ? a
        : IsWaitingAtFlap ? "Wartet an der Klappe"
        : NeedsOut && Scene.Present != null ? "Muss raus"
        : IsHungry ? "Hunger!"
        : IsThirsty ? "Durst!"
        : UsingProp is PropKind.Bowl or PropKind.DogBowl ? "Frisst"
        : UsingProp == PropKind.Fountain ? "Trinkt"
        : UsingProp == PropKind.Litter ? "Auf dem Klo"
        : _sniffing ? "Schnuffelt"
        : Anim switch
        {
            AnimKind.Sleep => "Schläft",
            AnimKind.Loaf or AnimKind.Knead => "Döst",
            AnimKind.Groom or AnimKind.GroomLeg => IsDog ? "Kratzt sich" : "Putzt sich",
            AnimKind.Wag => "Wedelt",
            AnimKind.Pant => "Hechelt",
            AnimKind.Beg => "Macht Männchen",
            AnimKind.Shake => "Schüttelt sich",
            AnimKind.Meow when IsDog => "Bellt",
            AnimKind.Walk => "Läuft herum",
            AnimKind.Run => "Rennt",
            AnimKind.Climb => "Klettert",
            AnimKind.Eat => "Frisst",
            AnimKind.Happy or AnimKind.Roll => "Freut sich",
            _ => IsOnPlatform ? "Sitzt auf einem Fenster" : "Sitzt",
        };

    public void Spawn()
    {
        // The spawn point is on the first display's work area, keeping a body width from each
        // side. The Math.Max keeps the x range non-empty on very narrow areas.
        var wa = World.Displays[0].Work;
        Pos = new Vec(
            Rnd.Range(wa.Left + CatW, Math.Max(wa.Left + CatW + 1, wa.Right - CatW)),
            World.FloorY(wa.MidX, wa.Top) - Rnd.Range(40 * D, Math.Min(320 * D, wa.Height * .5)));
        Support = Support.Air;
        Vel = new Vec(Rnd.Range(-80, 80) * D, 0);
        // The pet begins in the air with a sideways drift. Its only planned step is a stretch once
        // it lands.
        Plan = new List<Step> { new Step.Once(AnimKind.Stretch) };
        SetAnim(AnimKind.Fall);
    }

    /// <summary>
    /// Hidden makes Tick return at once. The pet also gives up any props and food it holds.
    /// </summary>
    internal void Removed() { Hidden = true; Scene.ReleaseProps(this); Scene.Food.Release(this); }

    public void UpdateProfile(CatProfile p)
    {
        // Sprites are reloaded only when the look or sprite choice changed.
        var reload = p.Appearance != Profile.Appearance || p.Sprite != Profile.Sprite;
        Profile = p;
        if (reload) ReloadSprites();
    }

    public void ReloadSprites()
    {
        Sprites = Scene.Host.SpritesFor(Profile);
        // The frame counters restart so the new set plays from its first frame.
        FrameIndex = 0;
        _frameTime = 0;
    }

    public void Tick(double dt)
    {
        if (Hidden) return;
        // Pausing freezes the whole pet, except one that is being held.
        if (!Settings.Paused || Support.Kind == SupportKind.Held)
        {
            Clock += dt;
            Energy = Math.Clamp(Energy + EnergyRate() * dt, 0, 1);
            UpdateNeeds(dt);
            TimeOnSupport += dt;
            switch (Support.Kind)
            {
                case SupportKind.Held: HeldTick(dt); break;
                case SupportKind.Air: Physics(dt); break;
                case SupportKind.Floor:
                    // The floor height is looked up from 10*D above the feet, which keeps the pet
                    // on the floor as it walks.
                    Pos = Pos with { Y = World.FloorY(Pos.X, Pos.Y - 10 * D) };
                    // A WalkOut step is not clamped, so the pet can leave its walk range.
                    if (Current is not Step.WalkOut) Pos = Pos with { X = WalkRange().Clamp(Pos.X) };
                    RunPlan(dt);
                    break;
                case SupportKind.Platform:
                    // When the window top can no longer be followed, the pet starts to fall
                    // instead of running its plan.
                    if (FollowPlatform(Support.Win)) RunPlan(dt); else StartFalling();
                    break;
                case SupportKind.Wall: ClimbTick(dt, Support.Win, Support.Side); break;
            }
            switch (Z.Kind)
            {
                // A Behind mode whose window no longer exists falls back to Front.
                case ZKind.Behind when World.Window(Z.Win) == null: SetZ(ZMode.Front); break;
                // An On mode stays only while the pet stands on that window or is in the air. It
                // also needs the window to still exist.
                case ZKind.On when (!(Support.Kind == SupportKind.Platform && Support.Win == Z.Win)
                    && Support.Kind != SupportKind.Air) || World.Window(Z.Win) == null: SetZ(ZMode.Front); break;
            }
            AdvanceAnimation(dt);
            UpdateParticles(dt);
        }
    }

    private void UpdateNeeds(double dt)
    {
        // A need whose setting is off is held at 0, not frozen at its last value.
        Hunger = Settings.Hunger ? Math.Min(1, Hunger + HungerRate * dt) : 0;
        Thirst = Settings.Fountain ? Math.Min(1, Thirst + ThirstRate * dt) : 0;
        Bladder = HasBladder ? Math.Min(1, Bladder + BladderRate * dt) : 0;
        // The wait at the flap ends once the bladder drops below the .8 mark.
        if (Bladder < .8) StopWaiting();
        // Wake for a need at the cap even mid-nap, but not the instant it starts napping.
        if ((IsHungry && Hunger > .9 || IsThirsty && Thirst > .9 || Bladder > .92)
            && Current is Step.Pose { Anim: AnimKind.Sleep } && _stepTime > 25) FinishStep();
    }

    /// <summary>
    /// Energy changes per second and is clamped to 0..1 in Tick. Sleep at +.01 refills an empty pet
    /// in 100 s. Ordinary idling at -.0012 drains a full one in about 833 s.
    /// </summary>
    private double EnergyRate() => Anim switch
    {
        AnimKind.Sleep => .01,
        AnimKind.Loaf or AnimKind.Knead => .003,
        AnimKind.Run => -.012,
        AnimKind.Walk or AnimKind.Climb or AnimKind.LeapUp => -.004,
        _ => -.0012,
    };

    private void RunPlan(double dt)
    {
        // At most six steps are fetched per frame. Steps that finish the moment they start cannot
        // spin forever.
        var guard = 0;
        while (Current == null && guard++ < 6)
        {
            NextStep();
            if (!IsGrounded) return;   // The next step may have left the ground
        }
        if (Current is not { } step) return;
        // _stepTime counts time in the current step and is read by Pose, Fetching and the nap
        // wake-up check.
        _stepTime += dt;
        switch (step)
        {
            case Step.Pose pose:
                // A pose ends after its seconds. Until then the pet is nudged away from overlaps.
                if (_stepTime >= pose.Seconds) FinishStep();
                else ResolveOverlap(dt);
                break;
            case Step.Once:
                if (_animFinished) FinishStep();
                break;
            case Step.Walk w: WalkToward(w.X, w.Run, dt); break;
            case Step.WalkOut o: WalkingOut(o, dt); break;
            case Step.ChaseMouse m: Chase(dt, m.Limit); break;
            case Step.Eat e: Eating(e.TreatId); break;
            case Step.WaitFountain w: WaitingFor(w.Seconds); break;
            case Step.Heel h: Heeling(h, dt); break;
            case Step.FetchBall: Fetching(dt); break;
            // Step kinds with no handler here finish at once, so the plan moves on.
            default: FinishStep(); break;
        }
    }
}
