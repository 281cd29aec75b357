/*
 * Runs a cat's behaviour as a queue of steps. NextStep takes the head of Plan, asking Decide for a
 * new plan when the queue is empty. The step either becomes Current, acts at once, or expands into
 * further steps inserted at the front of Plan. Per-frame helpers such as WalkToward, Chase and
 * Eating advance Current and call FinishStep when done. Outside events (TreatsDropped, NoticeFood,
 * ResolveOverlap) rewrite the plan directly or through Interrupt. Walk targets pass through
 * WalkRange and FreeX, so a cat stays on its ground and avoids settling on another cat.
 */
using System.Globalization;
using Tierfamilie.Core.Art;

namespace Tierfamilie.Core.Engine;

public sealed partial class Cat
{
    /// <summary>Takes the next step off the plan (deciding a new plan when it is empty) and starts it.</summary>
    private void NextStep()
    {
        if (Plan.Count == 0)
        {
            Plan = Decide();
        }
        // Decide may itself return an empty plan; then no step is started in this call.
        if (Plan.Count == 0)
        {
            return;
        }

        // The step is removed before the switch, so cases that insert at index 0 (SeekTreat, Eat,
        // Scratch, SeekProp) put their new steps ahead of the rest of the queue.
        var step = Plan[0];
        Plan.RemoveAt(0);
        // Every new step restarts the step timer that Eating and Chase measure, and clears the
        // sniff and scratch flags that only Sniff and Scratch set again.
        _stepTime = 0;
        _sniffing = false;
        _scratching = false;

        switch (step)
        {
            case Step.Pose pose:
                Current = step;
                SetAnim(pose.Anim, false);
                break;
            case Step.Once once:
                Current = step;
                SetAnim(once.Anim, true);
                break;
            case Step.Walk walk:
                // A walk that ends in a rest has its destination moved by FreeX, so the cat does
                // not settle on another cat; a walk followed by anything else keeps its original
                // target.
                Current = RestsAfterWalk() ? new Step.Walk(FreeX(walk.X), walk.Run) : step;
                break;
            case Step.WalkOut:
            case Step.ChaseMouse:
                Current = step;
                break;
            // Face, FaceCat, FaceMouse and Z only change state and never assign Current here; the
            // next call of NextStep follows straight on.
            case Step.Face face:
                FacingRight = face.Right;
                break;
            case Step.FaceCat faceCat:
                // When the two cats are within 1 unit horizontally, the current facing is kept.
                if (Math.Abs(faceCat.Other.Pos.X - Pos.X) > 1)
                {
                    FacingRight = faceCat.Other.Pos.X > Pos.X;
                }
                break;
            case Step.FaceMouse:
                FacingRight = Mouse.X > Pos.X;
                break;
            case Step.Z z:
                // Moving to the front is skipped when the cat is already in the On layer of the
                // very window it stands on.
                if (z.Mode == ZMode.Front && Z.Kind == ZKind.On && Support == Support.Platform(Z.Win))
                {
                    break;
                }
                SetZ(z.Mode);
                break;
            case Step.Jump jump:
                Launch(jump.Target);
                break;
            case Step.Climb climb:
                BeginClimb(climb.Win, climb.Side);
                break;
            case Step.SeekTreat:
                Plan.InsertRange(0, SeekTreatPlan());
                break;
            case Step.Eat eat:
            {
                var treat = Scene.Food.Get(eat.TreatId);
                // A treat that has vanished, is not yet resting or is out of reach sends the cat
                // back to searching instead of eating.
                if (treat == null || !treat.Resting || !CanReach(treat))
                {
                    Plan.Insert(0, Step.SeekTreatStep);
                    break;
                }
                FacingRight = treat.Pos.X >= Pos.X;
                // Each treat is judged once when the cat first reaches it.
                if (_sniffedTreat != eat.TreatId)
                {
                    _sniffedTreat = eat.TreatId;
                    // The snub check uses Pickiness; a snubbed treat is added to SkipTreats inside
                    // SnubTreatsPlan and is not eaten.
                    if (Rnd.Next() < Pickiness())
                    {
                        Plan.InsertRange(0, SnubTreatsPlan(treat));
                        break;
                    }
                    // In 65% of first visits the cat sniffs first and the same Eat step is queued
                    // again; because _sniffedTreat then matches, the second run goes straight to
                    // eating.
                    if (Rnd.Next() < 0.65)
                    {
                        Plan.InsertRange(0, [new Step.Sniff(Rnd.Range(0.5, 1.1)), step]);
                        break;
                    }
                }
                // From here Eating watches the step each frame and consumes the treat once 2.4
                // seconds have passed.
                Current = step;
                SetAnim(AnimKind.Eat, true);
                break;
            }
            case Step.SeekProp seekProp:
                Plan.InsertRange(0, SeekPropPlan(seekProp.Kind));
                break;
            case Step.UseProp useProp:
                Plan.InsertRange(0, StartUsing(useProp.Kind));
                break;
            case Step.DoneProp doneProp:
                FinishUsing(doneProp.Kind);
                break;
            case Step.Hearts:
                SpawnHearts(2);
                break;
            case Step.Status status:
                _activity = status.Text;
                break;
            case Step.FetchBall:
                Current = step;
                _underBall = 0;
                break;
            case Step.DropBall:
                PutBallDown();
                break;
            case Step.Heel:
                Current = step;
                _heelMouse = Mouse;
                _heelStill = 0;
                break;
            case Step.Expect expect:
                Current = new Step.Pose(AnimKind.Idle, expect.Seconds);
                FacingRight = Mouse.X > Pos.X;
                // _expectUntil records when the waiting ends, measured on Clock.
                _expectUntil = Clock + expect.Seconds;
                SetAnim(AnimKind.Idle, false);
                break;
            case Step.NudgeBowl nudge:
            {
                var prop = Scene.PropOf(nudge.Kind);
                // The bowl is only pushed when nobody is dragging it and its body is resting; the
                // sniff pose below plays either way.
                if (prop != null && !prop.Dragging && prop.Body.Resting)
                {
                    var range = WalkRange();
                    var pos = prop.Body.Pos;
                    // The bowl moves 3*S in the facing direction but stays within the cat's walk
                    // range, e.g. S of 2 facing left moves it 6 units left.
                    pos.X = range.Clamp(prop.Body.Pos.X + (FacingRight ? 1 : -1) * 3 * S);
                    prop.Body.Pos = pos;
                }
                Current = new Step.Pose(AnimKind.Sniff, 0.5);
                SetAnim(AnimKind.Sniff, true);
                break;
            }
            case Step.Hiss:
                Current = new Step.Once(AnimKind.Meow);
                SetAnim(AnimKind.Meow, true);
                // The cat counts as annoyed for 8 seconds of Clock from now.
                AnnoyedUntil = Clock + 8;
                Spawn(Glyph.Bang, 24, 30, 0, 5, 0.8);
                break;
            case Step.Sniff sniff:
            {
                var anim = AnimKind.Sniff;
                Current = new Step.Pose(anim, sniff.Seconds);
                _sniffing = true;
                SetAnim(anim, true);
                break;
            }
            case Step.Scratch scratch:
            {
                // A dog shows a 0.6-second sniff pose where a cat plays one swat.
                var anim = IsDog ? AnimKind.Sniff : AnimKind.Swat;
                Current = IsDog ? new Step.Pose(anim, 0.6) : new Step.Once(anim);
                _scratching = true;
                SetAnim(anim, true);
                // A Scratch of count 3 runs as three scratches: each one queues Scratch(count - 1)
                // in front, so 3, 2, 1, and stops at 1.
                if (scratch.Count > 1)
                {
                    Plan.Insert(0, new Step.Scratch(scratch.Count - 1));
                }
                break;
            }
            case Step.WaitFountain:
            {
                Current = step;
                var fountain = Scene.PropOf(PropKind.Fountain);
                // The cat turns toward the fountain only when it exists and is more than 1 unit
                // away horizontally.
                if (fountain != null && Math.Abs(fountain.Body.Pos.X - Pos.X) > 1)
                {
                    FacingRight = fountain.Body.Pos.X > Pos.X;
                }
                SetAnim(AnimKind.Loaf, false);
                break;
            }
            case Step.SeekWindow seekWindow:
                // WindowSitPlan may return null; nothing is inserted then, and the next call moves
                // on to the following step.
                Plan.InsertRange(0, WindowSitPlan(seekWindow.Win, seekWindow.X, seekWindow.Attempt) ?? new List<Step>());
                break;
            case Step.Exit:
                Exited = true;
                break;
        }
    }

    /// <summary>True when the walk is followed (after only turns, layer changes and hearts) by a rest or a
    /// one-off animation, so the walk should end on a spot no other cat occupies.</summary>
    private bool RestsAfterWalk()
    {
        // Scans from the front, skipping turns, layer changes and hearts, and answers on the first
        // other step. An empty plan, or one made only of skipped steps, counts as resting.
        foreach (var step in Plan)
        {
            if (step is Step.Face or Step.FaceCat or Step.FaceMouse or Step.Z or Step.Hearts)
            {
                continue;
            }
            return step is Step.Pose or Step.Once;
        }
        return true;
    }

    /// <summary>The nearest spot to <paramref name="x"/> within reach that isn't taken by another resting cat.</summary>
    internal double FreeX(double x)
    {
        // Tries at most three times. Each attempt looks for a visible, grounded cat on the same
        // ground whose RestX lies within 0.55 CatW of x. It then moves x 0.62 CatW past that cat
        // on the side x is on, or on the other side if that point is out of range. With CatW 40,
        // RestX 100 and x 95, x becomes 75.2. After three attempts x is returned even if it still
        // overlaps.
        var range = WalkRange();
        x = range.Clamp(x);
        for (int attempt = 0; attempt < 3; attempt++)
        {
            var other = Scene.Cats.FirstOrDefault(c =>
                c != this && !c.Hidden && c.IsGrounded && SameGround(c) && Math.Abs(c.RestX - x) < CatW * 0.55);
            if (other == null)
            {
                break;
            }

            double dir = x >= other.RestX ? 1 : -1;
            double target = other.RestX + dir * CatW * 0.62;
            if (!range.Contains(target))
            {
                target = other.RestX - dir * CatW * 0.62;
            }
            x = range.Clamp(target);
        }
        return x;
    }

    /// <summary>Once a second, a cat standing on top of another one steps aside to a free spot.</summary>
    private void ResolveOverlap(double dt)
    {
        // The timer keeps counting while a prop is in use, so the check runs on the first frame
        // after use ends.
        _overlapTimer += dt;
        if (_overlapTimer <= 1 || UsingProp.HasValue)
        {
            return;
        }

        _overlapTimer = 0;
        foreach (var other in Scene.Cats)
        {
            // Only grounded, visible cats on the same ground, closer than 0.4 CatW and not
            // walking, count as overlapping.
            if (other == this || other.Hidden || !other.IsGrounded || !SameGround(other)
                || Math.Abs(other.Pos.X - Pos.X) >= CatW * 0.4 || other.Current is Step.Walk)
            {
                continue;
            }

            // An awake cat makes way for a sleeping one; between equals the order of the profile ids decides.
            bool yields = other.UsingProp.HasValue
                || (!IsSleeping || other.IsSleeping)
                    && (IsSleeping != other.IsSleeping || string.CompareOrdinal(other.Profile.Id, Profile.Id) <= 0);
            if (!yields)
            {
                continue;
            }

            double free = FreeX(Pos.X);
            // A free spot within 4 units is not worth a walk; the cat then stays where it is.
            if (Math.Abs(free - Pos.X) > 4)
            {
                bool wasAsleep = IsSleeping;
                // wasAsleep is read before FinishStep clears Current. FinishStep queues any
                // wake-up steps first, so the plan built here is inserted ahead of them.
                FinishStep();
                var plan = new List<Step>();
                if (wasAsleep)
                {
                    plan.Add(new Step.Once(AnimKind.Stretch));
                }
                plan.Add(new Step.Walk(free, false));
                plan.Add(wasAsleep
                    ? new Step.Pose(AnimKind.Loaf, Rnd.Range(4.0, 10.0))
                    : new Step.Pose(AnimKind.Idle, Rnd.Range(1.0, 3.0)));
                Plan.InsertRange(0, plan);
            }
            // Only the first overlapping cat that this one yields to is handled, whether or not a
            // move was queued.
            return;
        }
    }

    /// <summary>Ends the current step; waking up from sleep queues a few waking-up animations.</summary>
    internal void FinishStep()
    {
        var finished = Current;
        Current = null;
        _stepTime = 0;

        // Only a finished Sleep pose queues wake-up steps. Each of the four is drawn
        // independently, so anywhere from none to all four may play, in this fixed order.
        if (finished is Step.Pose { Anim: AnimKind.Sleep })
        {
            var wake = new List<Step>();
            if (Rnd.Next() < 0.4)
            {
                wake.Add(new Step.Once(AnimKind.Yawn));
            }
            if (Rnd.Next() < 0.75)
            {
                wake.Add(new Step.Once(AnimKind.Stretch));
            }
            if (Rnd.Next() < 0.55)
            {
                wake.Add(new Step.Once(AnimKind.Arch));
            }
            if (Rnd.Next() < 0.35)
            {
                wake.Add(new Step.Pose(Rnd.Bool() ? AnimKind.Idle : AnimKind.Groom, Rnd.Range(2.5, 5.0)));
            }
            Plan.InsertRange(0, wake);
        }
    }

    /// <summary>Replaces the plan; leading status steps become the shown activity right away.</summary>
    public void Interrupt(List<Step> steps)
    {
        // The given list itself becomes Plan. Leading Status steps are applied at once; Status
        // steps further back wait for NextStep.
        Plan = steps;
        _activity = null;
        while (Plan.Count > 0 && Plan[0] is Step.Status status)
        {
            _activity = status.Text;
            Plan.RemoveAt(0);
        }

        EndUse();
        // While the cat is not grounded, the current step keeps running and only the plan behind
        // it changes.
        if (IsGrounded)
        {
            Current = null;
            _stepTime = 0;
        }
    }

    /// <summary>The stretch the cat can walk on: the window segment it stands on, or the floor of its screen.</summary>
    public Span WalkRange()
    {
        if (Support.Kind == SupportKind.Platform)
        {
            // In the On layer of the window the cat walks its edge segment; otherwise it walks the
            // segment under its x position.
            Span? segment = Z == ZMode.On(Support.Win)
                ? World.EdgeSegment(Support.Win)
                : World.Segment(Support.Win, Pos.X);
            if (segment is { } seg)
            {
                double lo = seg.Lo + HalfW * 0.5;
                double hi = seg.Hi - HalfW * 0.5;
                // Each end is inset by half of HalfW. A segment too short for that collapses to
                // its midpoint, e.g. 100..120 with HalfW 30 gives 115 > 105, so the range is
                // 110..110.
                return lo <= hi ? new Span(lo, hi) : new Span(seg.Mid, seg.Mid);
            }
        }

        var floor = World.FloorSegment(Pos);
        // Math.Max keeps hi at or above lo, so a floor narrower than the cat gives a one-point
        // range at floor.Lo + HalfW.
        return new Span(floor.Lo + HalfW, Math.Max(floor.Lo + HalfW, floor.Hi - HalfW));
    }

    private void WalkToward(double x, bool run, double dt)
    {
        var range = WalkRange();
        // The target is clamped first, so an unreachable x ends the walk at the edge of the range;
        // within 1 unit the step finishes.
        double dx = range.Clamp(x) - Pos.X;
        if (Math.Abs(dx) < 1)
        {
            FinishStep();
            return;
        }

        bool carrying = CarriesBall;
        // Carrying the ball overrides running. Speed is units per second times SpeedFactor, e.g. a
        // walk at factor 1 and dt 0.1 moves 4.2 units. Math.Min stops the step from overshooting
        // the target.
        double speed = (carrying ? 110 : run ? 165 : 42) * SpeedFactor;
        FacingRight = dx > 0;
        var pos = Pos;
        pos.X = Pos.X + Math.Sign(dx) * Math.Min(Math.Abs(dx), speed * dt);
        Pos = pos;
        SetAnim(carrying ? AnimKind.Carry : run ? AnimKind.Run : AnimKind.Walk, false);
    }

    /// <summary>Runs after the mouse pointer and pounces once it is right there.</summary>
    private void Chase(double dt, double limit)
    {
        if (_stepTime > limit)
        {
            FinishStep();
            return;
        }

        var mouse = Mouse;
        // The chase gives up when the pointer is more than 320*D away vertically.
        if (Math.Abs(mouse.Y - Pos.Y) > 320 * D)
        {
            FinishStep();
            return;
        }

        var range = WalkRange();
        double dx = range.Clamp(mouse.X) - Pos.X;
        if (Math.Abs(dx) < 6 * S)
        {
            FinishStep();
            // On arrival the chase ends in a jump 10*S ahead in the direction the cat faced on its
            // last running frame.
            Plan.Insert(0, new Step.Jump(new Vec(Pos.X + (FacingRight ? 1 : -1) * 10 * S, Pos.Y)));
            return;
        }

        FacingRight = dx > 0;
        var pos = Pos;
        pos.X = Pos.X + Math.Sign(dx) * Math.Min(Math.Abs(dx), 150 * SpeedFactor * dt);
        Pos = pos;
        SetAnim(AnimKind.Run, false);
    }

    /// <summary>Whether something standing on <paramref name="other"/> at <paramref name="p"/> can be reached on foot.</summary>
    public bool OnSameGround(Support other, Vec p)
    {
        // Two floor supports match only on the same screen with heights within 6*D. Two platform
        // supports must be the same window and the same segment at each x. Any other pairing, a
        // held cat included, is not the same ground.
        if (Support.Kind == SupportKind.Floor && other.Kind == SupportKind.Floor)
        {
            return World.ScreenFor(Pos) == World.ScreenFor(p) && Math.Abs(p.Y - Pos.Y) < 6 * D;
        }

        if (Support.Kind == SupportKind.Platform && other.Kind == SupportKind.Platform && Support.Win == other.Win)
        {
            Span? mine = World.Segment(Support.Win, Pos.X);
            Span? theirs = World.Segment(other.Win, p.X);
            return mine == theirs;
        }

        return false;
    }

    public bool SameGround(Cat o) => OnSameGround(o.Support, o.Pos);

    /// <summary>
    /// A treat is within reach when it is on the same ground and less than 20*S away horizontally.
    /// </summary>
    internal bool CanReach(Treat t) => OnSameGround(t.Support, t.Pos) && Math.Abs(t.Pos.X - Pos.X) < 20 * S;

    private void Eating(int id)
    {
        var treat = Scene.Food.Get(id);
        // Checked every frame, so a treat taken or moved away mid-meal sends the cat back to
        // searching.
        if (treat == null || !CanReach(treat))
        {
            FinishStep();
            Plan.Insert(0, Step.SeekTreatStep);
            return;
        }

        if (_stepTime < 2.4)
        {
            return;
        }

        Scene.Food.Consume(id);
        // Each treat lowers Hunger by 0.3, floored at 0.
        Hunger = Math.Max(0.0, Hunger - 0.3);
        Bond(0.008);
        Rewarded();
        SeekAttempts = 0;
        FinishStep();
        if (Rnd.Next() < 0.5)
        {
            SpawnHearts(2);
        }

        // When no treat is left that the cat has not skipped and none is still falling, the cat
        // finishes happy and grooms. Otherwise it searches again. Either way the old plan is
        // dropped.
        if (Scene.Food.Available(this, SkipTreats).Count == 0 && !Scene.Food.HasFalling)
        {
            Plan =
            [
                new Step.Pose(AnimKind.Happy, Rnd.Range(1.0, 1.8)),
                new Step.Pose(AnimKind.Groom, Rnd.Range(3.0, 6.0)),
            ];
            return;
        }

        Plan = [Step.SeekTreatStep];
    }

    /// <summary>Fresh treats landed: unless it is already after food, the cat gets up and goes looking.</summary>
    public void TreatsDropped()
    {
        if (Hidden || Support.Kind == SupportKind.Held)
        {
            return;
        }

        // SkipTreats is cleared even when the cat is already eating, so previously snubbed treats
        // become eligible again.
        SeekAttempts = 0;
        SkipTreats.Clear();
        if (Current is Step.Eat || Plan.Any(s => s is Step.SeekTreat or Step.Eat))
        {
            return;
        }

        var plan = new List<Step>();
        if (Anim is AnimKind.Loaf or AnimKind.Sleep)
        {
            // A cat that was resting gets up first: a short crouch when hungry, otherwise a
            // stretch.
            plan.Add(IsHungry ? new Step.Pose(AnimKind.Crouch, 0.3) : new Step.Once(AnimKind.Stretch));
        }
        else
        {
            plan.Add(new Step.Pose(AnimKind.LookAround, Rnd.Range(0.2, 0.8)));
        }
        if (Z != ZMode.Front)
        {
            plan.Add(new Step.Z(ZMode.Front));
        }
        plan.Add(Step.SeekTreatStep);
        Interrupt(plan);
    }

    /// <summary>The chance to snub a treat: small when hungry, larger the fuller the cat is. TF_PICKY overrides it.</summary>
    internal double Pickiness()
    {
        // Any number parsed from TF_PICKY is returned as is, without clamping; an unset or
        // unparsable value falls through to the computed chance.
        if (double.TryParse(Environment.GetEnvironmentVariable("TF_PICKY"), NumberStyles.Float, CultureInfo.InvariantCulture, out double forced))
        {
            return forced;
        }
        if (IsHungry)
        {
            return 0.04;
        }
        // Example: Hunger 0 gives 0.14 + 0.26 = 0.40, Hunger 0.225 gives 0.27, and Hunger 0.45 or
        // more gives 0.14.
        return 0.14 + 0.26 * Math.Max(0.0, 0.45 - Hunger) / 0.45;
    }

    /// <summary>Snubs the treat and those lying near it: sniff, scratch over them, maybe complain, walk off.</summary>
    private List<Step> SnubTreatsPlan(Treat t)
    {
        var food = Scene.Food;
        // The snubbed set is the treat itself plus every available treat on the same ground within
        // 3 CatW of it.
        var ids = food.Available(this, null)
            .Where(o => o.Id == t.Id || OnSameGround(o.Support, o.Pos) && Math.Abs(o.Pos.X - t.Pos.X) < CatW * 3)
            .Select(o => o.Id)
            .ToList();
        // SkipTreats keeps the cat from seeking these treats again until TreatsDropped clears the
        // set.
        SkipTreats.UnionWith(ids);
        food.Snubbed(ids, this);

        // The reaction runs sniff, sometimes pause and sniff again, scratch, sometimes a meow
        // toward the pointer, then walk away.
        var plan = new List<Step> { new Step.Sniff(Rnd.Range(0.9, 1.6)) };
        if (Rnd.Bool())
        {
            plan.AddRange([new Step.Pose(AnimKind.Idle, Rnd.Range(0.4, 0.9)), new Step.Sniff(Rnd.Range(0.4, 0.8))]);
        }
        plan.Add(new Step.Scratch(Rnd.Int(2, 4)));
        if (Rnd.Next() < 0.25)
        {
            plan.AddRange([Step.FaceMouseStep, new Step.Once(AnimKind.Meow)]);
        }
        plan.AddRange(WalkAwayPlan(t.Pos.X));
        return plan;
    }

    /// <summary>Walks a couple of body lengths away from <paramref name="x"/> and settles there.</summary>
    internal List<Step> WalkAwayPlan(double x)
    {
        var range = WalkRange();
        // The cat heads away from x, going right when x equals its own position. If that target
        // falls outside the range it tries the opposite side, and the result is clamped.
        double away = x > Pos.X ? -1 : 1;
        double target = Pos.X + away * CatW * Rnd.Range(1.6, 3.0);
        if (!range.Contains(target))
        {
            target = Pos.X - away * CatW * Rnd.Range(1.6, 3.0);
        }

        return
        [
            new Step.Walk(range.Clamp(target), false),
            Rnd.Bool()
                ? new Step.Pose(AnimKind.Groom, Rnd.Range(2.0, 4.0))
                : new Step.Pose(AnimKind.LookAround, Rnd.Range(1.5, 3.0)),
        ];
    }

    public void NoticeFood()
    {
        // Hidden, held and prop-using cats ignore food.
        if (Hidden || Support.Kind is SupportKind.Held || UsingProp.HasValue)
        {
            return;
        }

        if (Hunger > 0.3 || Thirst > 0.3)
        {
            // A cat that is at all hungry or thirsty counts as happy for 15 seconds of Clock.
            HappyUntil = Clock + 15;
        }

        var props = Scene.PropState;
        PropKind? want = null;
        // The bowl needs Hunger above 0.45, food in it, the bowl present and any bowl snub over.
        // Example: Hunger 0.6 with Thirst 0.5 picks the bowl, while Thirst 0.7 picks the fountain.
        if (Hunger > 0.45 && props.HasFood(MyBowl) && Scene.PropOf(MyBowl) != null && Clock >= BowlSnubUntil)
        {
            want = MyBowl;
        }
        // A cat hungry and thirsty at once walks to the thirstier need.
        if (Thirst > 0.45 && props.FountainOn && Scene.PropOf(PropKind.Fountain) != null && (want == null || Thirst > Hunger))
        {
            want = PropKind.Fountain;
        }
        if (want == null)
        {
            return;
        }

        // PropAttempts restarts at zero for the new search before the plan replaces the old one
        // through Interrupt.
        PropAttempts = 0;
        var plan = new List<Step>
        {
            // Asleep: a Stretch first.
            Anim == AnimKind.Sleep ? new Step.Once(AnimKind.Stretch) : new Step.Pose(AnimKind.LookAround, Rnd.Range(0.3, 1.2)),
        };
        if (Z != ZMode.Front)
        {
            plan.Add(new Step.Z(ZMode.Front));
        }
        plan.Add(new Step.SeekProp(want.Value));
        Interrupt(plan);
    }
}
