/*
 * Builds the step lists that drive an animal's behaviour: routes to a point across floor and
 * platforms, seeking treats and props, sniffing, cuddling, waiting at the flap, and dog-mode
 * commands. SeekTreatPlan and SeekPropPlan pass their arrival steps and a retry step to Route.
 * Route either walks straight there and appends those arrival steps, or returns a jump or climb
 * plan that ends in the retry step, which plans again after landing. It returns null when it finds
 * no way. Counters such as SeekAttempts and PropAttempts, and the timers _waitSince, _heelStill
 * and _expectUntil, carry state from one call to the next.
 */
using System.Linq;
using Tierfamilie.Core.Art;

namespace Tierfamilie.Core.Engine;

public sealed partial class Cat
{
    // --- plan routing -----------------------------------------------------------

    internal List<Step> Route(double x, double y, Support target, List<Step> arrive, Step retry)
    {
        var ground = WalkRange();
        // A dog never hops up to a platform; if the target is not on its own ground, it gets no
        // route at all.
        if (IsDog && target.Kind == SupportKind.Platform && !OnSameGround(target, new Vec(x, y))) return null;

        // Same ground needs no jump. The walk runs when it is longer than 40*S/3, and the caller's
        // arrival steps follow it without the retry step.
        if (OnSameGround(target, new Vec(x, y)))
        {
            var walkTo = ground.Clamp(x);
            return [
                new Step.Walk(walkTo, Math.Abs(walkTo - Pos.X) > 40 * S / 3),
                ..arrive
            ];
        }

        var dir = x >= Pos.X ? 1.0 : -1;
        var spot = new Vec(x, y);
        // Positive climb means the target is higher; a value below -20*D means the animal is going
        // down.
        var climb = Pos.Y - y;

        // Height differences under 230*D are jumped directly, either up or down.
        if (climb < 230 * D)
        {
            // Straight below the walk range the way down is over the nearer edge, not through the top.
            if (climb < -20 * D && ground.Contains(spot.X) && JumpDownPlan() is { } down) return [..down, retry];
            double walkTo;
            // Going down, it walks straight to the target X. Going up, it stops 50–110 D short on
            // the near side to take off from.
            if (climb < -20 * D) walkTo = ground.Clamp(spot.X);
            else walkTo = ground.Clamp(spot.X - dir * Rnd.Range(50.0, 110) * D);

            // A take-off more than 600 D from the spot is too far to jump from.
            if (Math.Abs(spot.X - walkTo) > 600 * D)
            {
                if (climb < -20 * D && target.Kind == SupportKind.Floor)
                {
                    // Dropping to the floor, it lands past the take-off point on the floor height
                    // found there, and retry plans the rest.
                    var through = walkTo + dir * Rnd.Range(60.0, 140) * S / 3;   // momentum: walk through the landing spot
                    return [new Step.Walk(walkTo, true), new Step.Face(dir > 0), new Step.Pose(AnimKind.Crouch, Rnd.Range(0.25, 0.45)), new Step.Jump(new Vec(through, World.FloorY(through, Pos.Y))), retry];
                }
                // Otherwise it walks as close as its range allows, and retry plans again from
                // there.
                return [new Step.Walk(ground.Clamp(spot.X), true), retry];
            }
            return [new Step.Walk(walkTo, true), new Step.Face(spot.X >= walkTo), new Step.Pose(AnimKind.Crouch, Rnd.Range(0.25, 0.45)),
                new Step.Jump(spot), retry];
        }

        // Claws first.
        if (CanClimb && Support.Kind == SupportKind.Floor && target.Kind == SupportKind.Platform)
        {
            // ClimbPlan may return null; in that case the platform search below is still tried.
            var climbed = ClimbPlan(target.Win);
            if (climbed != null) return [..climbed, retry];
        }

        // Then the nearest other platform close above.
        var here = IsOnPlatform ? Support.Win : (long?)null;
        (double score, Vec hop)? best = null;
        // Looks for a stepping-stone platform between 30*D and 230*D above the animal that is not
        // higher than the target, skipping the one it stands on.
        foreach (var pl in World.Platforms.Values)
        {
            if (pl.WindowId == here) continue;
            var up = Pos.Y - pl.Y;
            if (up <= 30 * D || up >= 230 * D || pl.Y < y - 1) continue;
            foreach (var span in pl.Segments.Where(s => s.Length > CatW))
            {
                // The hop X is the target X, clamped into the span and kept HalfW in from each
                // end. Score is distance to target, plus half the distance to the animal, plus
                // height still left. Example: x=500, span 600..900, HalfW 20 gives hx 620. With
                // Pos.X 700 and 100 left to climb, that is 120 + 40 + 100 = 260.
                var hx = Math.Min(Math.Max(x, span.Lo + HalfW), span.Hi - HalfW);
                var score = Math.Abs(hx - x) + Math.Abs(hx - Pos.X) * 0.5 + (pl.Y - y);
                if (best == null || score < best.Value.score) best = (score, new Vec(hx, pl.Y));
            }
        }
        if (best != null)
        {
            var hop = best.Value.hop;
            var walkTo = ground.Clamp(hop.X - (hop.X >= Pos.X ? 1 : -1) * Rnd.Range(50.0, 110) * D);

            // The best hop is also dropped when its take-off would be 600 D or more away.
            if (Math.Abs(hop.X - walkTo) < 600 * D)
            {
                return [new Step.Walk(walkTo, true), new Step.Face(hop.X >= walkTo), new Step.Pose(AnimKind.Crouch, Rnd.Range(0.25, 0.45)),
                    new Step.Jump(hop), retry];
            }
        }
        // Null means unreachable; each caller picks its own fallback.
        return null;
    }

    // --- treats ----------------------------------------------------------------

    internal List<Step> SeekTreatPlan()
    {
        var food = Scene.Food;
        SeekAttempts++;
        // After ten attempts it gives up: it drops its claim, meows and idles. The plan has no
        // SeekTreatStep, so the search stops.
        if (SeekAttempts > 10) { food.Release(this); return [new Step.Once(AnimKind.Meow), new Step.Pose(AnimKind.Idle, Rnd.Range(1.5, 3))]; }
        // Airborne: wait briefly and plan again after landing.
        if (!IsGrounded) return [new Step.Pose(AnimKind.Idle, 0.3), Step.SeekTreatStep];

        var free = food.Available(this, SkipTreats);
        // Nothing claimable: keep looking while treats are still falling, otherwise return an
        // empty plan.
        if (free.Count == 0) return food.HasFalling ? [new Step.Pose(AnimKind.LookAround, 0.4), Step.SeekTreatStep] : [];

        // Height counts 2.5 times, another ground adds 300*D, and a treat already claimed by this
        // animal gets 150*D off so it does not keep switching. Example with D=1: 100 across, 40
        // up, other ground, own claim gives 100 + 100 + 300 - 150 = 350.
        var t = free.MinBy(t => Math.Abs(t.Pos.X - Pos.X) + 2.5 * Math.Abs(t.Pos.Y - Pos.Y)
            + (OnSameGround(t.Support, t.Pos) ? 0 : 300 * D)
            - (ReferenceEquals(t.ClaimedBy, this) ? 150 * D : 0));
        food.Claim(t, this);

        if (CanReach(t)) return [new Step.Eat(t.Id)];

        var gr = WalkRange();
        var dir = t.Pos.X >= Pos.X ? 1 : -1;
        // It stands MouthOffset short of the treat on the near side. On its own ground, when that
        // spot falls more than 2 outside the walk range, it uses the far side.
        var mouth = t.Pos.X - dir * MouthOffset;
        if (OnSameGround(t.Support, t.Pos) && (mouth < gr.Lo - 2 || mouth > gr.Hi + 2)) mouth = t.Pos.X + dir * MouthOffset;
        var fy = t.Pos.Y;                                              // t is a snapshot
        var fs = t.Support;
        var arrive = new List<Step>(2) { new Step.Face(t.Pos.X >= mouth), new Step.Eat(t.Id) };
        // The retry step makes the search start over after each jump, with the treat's position
        // read again.
        var route = Route(mouth, fy, fs, arrive, Step.SeekTreatStep);
        if (route != null) return route;

        // SkipTreats is passed to Available, so this treat is left out of later searches.
        SkipTreats.Add(t.Id);                                          // we can see it, we can't reach it — hand it on, not drop it
        food.Release(this);
        return [new Step.Face(dir > 0), new Step.Once(AnimKind.Meow), Step.SeekTreatStep];
    }

    // --- props ------------------------------------------------------------------

    internal List<Step> SeekPropPlan(PropKind k)
    {
        PropAttempts++;
        var prop = Scene.PropOf(k);
        // Gives up after eight attempts or when no prop of this kind is placed.
        if (PropAttempts > 8 || prop == null) return [new Step.Once(AnimKind.Meow), new Step.Pose(AnimKind.Idle, Rnd.Range(1.5, 3))];
        if (!IsGrounded) return [new Step.Pose(AnimKind.Idle, 0.3), new Step.SeekProp(k)];
        // A prop still moving has no fixed spot yet, so it watches and tries again.
        if (!prop.Body.Resting) return [new Step.Pose(AnimKind.LookAround, 0.6), new Step.SeekProp(k)];

        var gr = WalkRange();
        var (mouth, faceRight) = prop.Spot(this);
        var sameGround = OnSameGround(prop.Body.Support, prop.Body.Pos);
        // Mirrors the standing spot across the prop's centre when it is out of reach on the same
        // ground. Example: prop at 400, spot 370 becomes 430, with facing flipped. Litter keeps
        // its own side.
        if (sameGround && (mouth < gr.Lo - 2 || mouth > gr.Hi + 2) && k != PropKind.Litter) (mouth, faceRight) = (2 * prop.Body.Pos.X - mouth, !faceRight);

        // When another animal is using the prop and this one is within 2.5 cat widths, it waits a
        // bit further out, idles 2.5–4 s, then retries.
        if (sameGround && Scene.IsBusy(k, this) && Math.Abs(Pos.X - prop.Body.Pos.X) < CatW * 2.5)
        {
            var spot = FreeX(mouth + (faceRight ? -1 : 1) * CatW * 0.7);
            return [new Step.Walk(spot, false), new Step.Face(prop.Body.Pos.X > spot),
                    new Step.Pose(AnimKind.Idle, Rnd.Range(2.5, 4)), new Step.SeekProp(k)];
        }
        // Close enough (within 12*S on the same ground) to use the prop without moving.
        if (sameGround && Math.Abs(Pos.X - mouth) < 12 * S) return [new Step.Face(faceRight), new Step.UseProp(k)];

        var fy = prop.Body.Pos.Y;                                      // snapshot
        var fs = prop.Body.Support;
        var arrive = new List<Step>(2) { new Step.Face(faceRight), new Step.UseProp(k) };
        var route = Route(mouth, fy, fs, arrive, new Step.SeekProp(k));
        if (route != null) return route;

        // Unreachable: it turns to the pointer and meows instead.
        return [Step.FaceMouseStep, new Step.Once(AnimKind.Meow), new Step.Pose(AnimKind.Idle, Rnd.Range(1.5, 3))];
    }

    /// Curiosity: walks to a placed prop on its own ground, faces it and sniffs; null when none is reachable.
    internal List<Step>? SniffPropPlan()
    {
        if (!IsGrounded) return null;
        // Only props at rest on the animal's own ground count, so no jump is ever planned.
        var near = Scene.Props.Where(p => p.Body.Resting && OnSameGround(p.Body.Support, p.Body.Pos)).ToList();
        if (near.Count == 0) return null;
        var prop = Rnd.Pick(near);
        var to = WalkRange().Clamp(prop.Spot(this).X);
        return [new Step.Walk(to), new Step.Face(prop.Body.Pos.X > to),
                new Step.Sniff(Rnd.Range(1.5, 3.0)), new Step.Pose(AnimKind.Idle, Rnd.Range(1, 2))];
    }

    // --- must-go ------------------------------------------------------------------

    public bool IsWaitingAtFlap => _waitSince != null && NeedsOut && !Exited && Scene.Present != null;

    /// <summary>
    /// The waiting spot lies on the flap's inward side, 10*S plus a quarter cat width from it.
    /// </summary>
    private double FlapSpotX => Scene.Flap.Pos.X + Scene.Flap.Inward * (10 * S + HalfW * 0.5);

    /// <summary>
    /// With awake set, sleepers are left out. Busy, eating, treat-seeking or far animals (900*D or
    /// more away) never qualify. The list pattern picks one at random only when at least one is
    /// left.
    /// </summary>
    private Cat Partner(bool awake) =>
        Scene.Cats.Where(o => !ReferenceEquals(o, this) && !o.Hidden && o.IsGrounded && SameGround(o) && o.UsingProp == null
            && (!awake || !o.IsSleeping)
            && o.Current is not Step.Eat
            && !o.Plan.Any(s => s is Step.SeekTreat)
            && Math.Abs(o.Pos.X - Pos.X) < 900 * D).ToList() is [var _, ..] p ? Rnd.Pick(p) : null;

    internal List<Step> CuddlePlan()    // curl up beside another animal
    {
        var other = Partner(false);
        if (other == null) return null;
        // The spot lies on this animal's side of the partner, 0.7–0.9 cat widths from it.
        var dir = other.Pos.X > Pos.X ? -1.0 : 1.0;
        var spot = other.Pos.X + dir * CatW * Rnd.Range(0.7, 0.9);
        if (other.IsSleeping)
        {
            return [new Step.Walk(spot, false), new Step.FaceCat(other),
                new Step.Pose(AnimKind.Knead, Rnd.Range(1.5, 3)),
                new Step.Pose(AnimKind.Sleep, Rnd.Range(30, 90))];
        }
        return [new Step.Walk(spot, false), new Step.FaceCat(other),
            Rnd.Bool() ? new Step.Pose(AnimKind.Loaf, Rnd.Range(8, 20))
                       : new Step.Pose(AnimKind.Groom, Rnd.Range(3, 6))];
    }

    internal List<Step> MustGoOutPlan()
    {
        if (Scene.Present == null) return null;
        // The first call starts a patience timer of 60–90 s that later calls keep; StopWaiting
        // resets it.
        if (_waitSince == null)
        {
            _waitSince = Clock;
            _waitFor = Rnd.Range(60.0, 90);
        }

        var flapScreen = World.ScreenFor(Scene.Flap.Pos);
        // When time runs out, the bladder reaches 0.95, or the animal is on another screen than
        // the flap, it goes out by itself. It returns null if TakeOut refuses.
        if (Clock - _waitSince >= _waitFor || Bladder >= .95 || World.ScreenFor(Pos) != flapScreen)
        {
            if (!Scene.TakeOut(this, .3)) return null;
            return [new Step.Pose(AnimKind.Wag, .6)];
        }

        var gr = WalkRange();
        var walkTo = gr.Clamp(FlapSpotX);
        var stand = new List<Step> { new Step.Walk(walkTo, false), new Step.Face(Scene.Flap.Pos.X > walkTo),
            new Step.Pose(AnimKind.WaitDoor, Rnd.Range(10.0, LeaveSeconds)) };
        var mp = Mouse;
        // With the pointer on the flap's screen, it also walks over to beg beside it, but only
        // when that spot is more than a cat width from the flap.
        if (World.ScreenFor(mp) == flapScreen)
        {
            gr = WalkRange();
            var spot = gr.Clamp(mp.X + (mp.X > walkTo ? -1 : 1) * CatW * 0.7);
            if (Math.Abs(spot - walkTo) > CatW) stand.AddRange([new Step.Walk(spot, true), Step.FaceMouseStep,
                new Step.Pose(AnimKind.Wag, Rnd.Range(1.2, 2))]);
        }
        return stand;
    }

    public bool LetOut()
    {
        // Only works while IsWaitingAtFlap holds and TakeOut accepts.
        if (!IsWaitingAtFlap || !Scene.TakeOut(this, .9)) return false;
        Bond(.01);
        SpawnHearts(1);
        Interrupt([Step.FaceMouseStep, new Step.Pose(AnimKind.Wag, .9)]);
        return true;
    }

    internal void StopWaiting() => _waitSince = null;

    // --- dog mode ---------------------------------------------------------------

    public double Obedience => Math.Clamp(.55 + .35 * Affection - .15 * (Profile.Personality.Curiosity - .5), 0, 1);

    /// <summary>
    /// Example for Obedience above: Affection 0.5 and Curiosity 0.5 give .55 + .175 = 0.725.
    /// </summary>
    public void Come()
    {
        if (!IsDog || Hidden || Exited || Support.Kind == SupportKind.Held || !IsGrounded) return;
        var p = Profile.Personality;
        var plan = new List<Step> { new Step.Status("Kommt") };

        if (IsSleeping) plan.Add(new Step.Once(AnimKind.Yawn));
        var affinity = Math.Clamp(.5 * p.Sociability + .5 * Affection, 0, 1);
        // Full affinity hesitates 0.2 s; none hesitates 0.98–1.5 s. A curious animal already
        // sniffing adds 1–3 s more, crouched.
        var hesitate = .2 + 1.3 * (1 - affinity) * Rnd.Range(.6, 1);                 // a loved dog hesitates less
        var toying = _sniffing && p.Curiosity > .7;
        if (toying) hesitate += Math.Min(3, Rnd.Range(1.0, 3));
        plan.Add(new Step.Pose(toying ? AnimKind.Crouch : AnimKind.Idle, hesitate));
        // Gets off a platform first when a jump-down plan exists.
        if (IsOnPlatform) plan.AddRange(JumpDownPlan() ?? []);

        plan.AddRange(ToYou());
        plan.AddRange([Step.FaceMouseStep, new Step.Pose(AnimKind.Idle, Rnd.Range(.4, .8)), new Step.Pose(AnimKind.Wag, Rnd.Range(1.5, 3)),
            new Step.Status("Bei Fuß"), new Step.Heel(Rnd.Range(20.0, 30)), new Step.Status(null)]);
        Interrupt(plan);
    }

    private List<Step> ToYou()
    {
        var mouse = Mouse;
        // On the pointer's screen it runs to 0.7 cat widths short of the pointer. Otherwise
        // WalkOut goes to the floor under the pointer, with speed at least distance/12.
        if (World.ScreenFor(mouse) == World.ScreenFor(Pos)) return [new Step.Walk(WalkRange().Clamp(mouse.X + (mouse.X > Pos.X ? -1 : 1) * CatW * .7), Run: true)];
        var tx = mouse.X + (mouse.X > Pos.X ? -1 : 1) * CatW * .7;
        var to = new Vec(tx, World.FloorY(tx, mouse.Y));
        return [new Step.WalkOut(to, Math.Max(165 * SpeedFactor, Math.Abs(to.X - Pos.X) / 12))];
    }

    private void Heeling(Step.Heel h, double dt)
    {
        // Heeling ends once the step has lasted its Seconds.
        if (_stepTime > h.Seconds) { FinishStep(); return; }

        var m = Mouse;
        // Pointer moves under 3*D count as still time; after 5 s of it, a dog at its place grooms.
        if (m.DistanceTo(_heelMouse) > 3 * D) { _heelMouse = m; _heelStill = 0; } else _heelStill += dt;
        if (World.ScreenFor(m) != World.ScreenFor(Pos)) { SetAnim(AnimKind.Idle); return; }
        var side = Pos.X <= m.X ? -1.0 : 1.0;
        // Heeling dogs on the same side are ranked by closeness to the pointer. Each rank stands
        // another 0.75 cat width out, so rank 1 sits 45*D + HalfW/2 + 0.75*CatW away.
        var pack = Scene.Cats.Where(c => c.IsDog && c.Current is Step.Heel && (c.Pos.X <= m.X) == (side < 0)).OrderBy(c => Math.Abs(c.Pos.X - m.X)).ToList();
        var rank = Math.Max(0, pack.IndexOf(this));
        var want = WalkRange().Clamp(m.X + side * (45 * D + HalfW * .5 + rank * CatW * .75)) - Pos.X;
        if (Math.Abs(want) < 3 * D) { FacingRight = m.X > Pos.X; SetAnim(_heelStill > 5 ? AnimKind.Groom : AnimKind.Idle); return; }
        var run = Math.Abs(want) > 160 * D;
        FacingRight = want > 0;
        // Each frame moves at most speed*dt toward the target and never past it.
        Pos = Pos with { X = Pos.X + Math.Sign(want) * Math.Min(Math.Abs(want), (run ? 165 : 60) * SpeedFactor * dt) };
        SetAnim(CarriesBall ? AnimKind.Carry : run ? AnimKind.Run : AnimKind.Walk);
    }

    public void Command(DogCommand c)
    {
        if (!IsDog || Hidden || Exited || !IsGrounded) return;
        var plan = new List<Step>();

        if (IsSleeping) plan.Add(new Step.Once(AnimKind.Yawn));
        plan.Add(Step.FaceMouseStep);

        // A draw at or above Obedience means refusal: a status line, turning away, and looking
        // around or sniffing.
        if (Rnd.Next() >= Obedience)
        {
            plan.AddRange([new Step.Status("Hat gerade keine Lust"), new Step.Face(Mouse.X < Pos.X),
                Rnd.Bool() ? new Step.Pose(AnimKind.LookAround, Rnd.Range(1.5, 2.5)) : new Step.Sniff(Rnd.Range(1.0, 2)),
                new Step.Status(null)]);
            Interrupt(plan);
            return;
        }

        plan.Add(new Step.Status(DogCommands.Status(c)));
        // Any command not listed throws.
        plan.AddRange(c switch
        {
            DogCommand.Sit => [new Step.Pose(AnimKind.Idle, Rnd.Range(4.0, 8))],
            DogCommand.Down => [new Step.Pose(AnimKind.Loaf, Rnd.Range(6.0, 12))],
            DogCommand.Paw => [new Step.Once(AnimKind.Swat)],
            DogCommand.BegUp => [new Step.Pose(AnimKind.Beg, Rnd.Range(2.0, 3))],
            DogCommand.Roll => [new Step.Pose(AnimKind.Roll, Rnd.Range(1.4, 2)), new Step.Once(AnimKind.Shake)],
            _ => throw new ArgumentOutOfRangeException(nameof(c), c, null),
        });
        // Expect(3) opens the short window in which Rewarded counts.
        plan.AddRange([new Step.Status(null), new Step.Expect(3)]);
        Interrupt(plan);
    }

    private void Rewarded()
    {
        // Counts only before _expectUntil. Zeroing it makes any further reward in that window do
        // nothing.
        if (Clock >= _expectUntil) return;
        _expectUntil = 0;
        Bond(.02);
        SpawnHearts(3);
    }
}
