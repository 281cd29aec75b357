/*
 * Decides what the pet does next. Decide works through a fixed order of pressing cases: in the
 * air, carrying the ball, fleeing or just landed, a dog on a platform, a reachable treat, the
 * morning bowl, going out, and the litter box. Only when none of them returns a plan does it build
 * weighted options and hand them to Pick. Pick rolls over the weights and runs the winner's
 * factory, dropping that option and rolling again when the factory gives null or an empty list.
 * The plan helpers return null when they can't run, which is what lets Pick fall through to
 * another option.
 */
using Tierfamilie.Core.Art;
using Tierfamilie.Core.Model;

namespace Tierfamilie.Core.Engine;

public sealed partial class Cat
{
    // ---------- deciding ----------

    /// <summary>Picks the next plan by weight. Pressing needs (a reachable treat, the morning bowl, going out,
    /// the litter box) come first, outside the lottery.</summary>
    internal List<Step> Decide()
    {
        // Cleared before any early return, so every decision starts with no current activity.
        _activity = null;
        if (!IsGrounded)
            return [new Step.Pose(AnimKind.Idle, 1)]; // in the air

        // Carrying the ball comes before plans and needs.
        if (CarriesBall)
            return [new Step.DropBall(), new Step.Pose(AnimKind.Wag, Rnd.Range(1, 2))];

        Personality p = Profile.Personality;
        // Just walked off a platform end, or just landed: settle that first.
        if (Fleeing) { Fleeing = false; JustDropped = false; return FleePlan(); }
        if (JustDropped) { JustDropped = false; return AfterDropPlan(); }
        // A dog on a platform gets down first.
        if (IsDog && IsOnPlatform)
        {
            var down = JumpDownPlan();
            // When no segment is found under the dog, down is null and the dog falls through to
            // the ordinary needs below.
            if (down != null) return [.. down, new Step.Pose(AnimKind.Idle, Rnd.Range(0.5, 1.2))];
        }
        // A treat that can still be reached is fetched first.
        if (SeekAttempts < 10 && Scene.Food.Available(this, SkipTreats).Count > 0) return [Step.SeekTreatStep];

        PropState props = Scene.PropState;
        DateTime hereNow = Scene.Host.Now;
        // Fractional hour, e.g. 5:30 gives 5.5, so the morning window runs from 5:30 up to but not
        // including 11:00.
        double hour = hereNow.Hour + hereNow.Minute / 60.0;
        // A date string used only to compare against MorningDone, so the morning check is keyed
        // per calendar day.
        string day = hereNow.ToString("yyyy-MM-dd");
        // First thing in the morning a cat reliably wakes hungry and goes to the bowl.
        if (hour is >= 5.5 and < 11 && MorningDone != day)
        {
            // Marked done before the bowl check and the 80% roll, so the morning case is tried at
            // most once a day even when it doesn't fire.
            MorningDone = day;
            if (Scene.PropOf(MyBowl) != null && Settings.Hunger && Rnd.Next() < 0.8)
                return [new Step.Once(AnimKind.Stretch), new Step.Once(AnimKind.Yawn), new Step.SeekProp(MyBowl)];
        }
        if (NeedsOut)
        {
            var outside = MustGoOutPlan();
            if (outside != null) return outside;
        }
        // The litter trip needs fewer than 8 failed prop attempts, an expired snub time and an 85%
        // roll. Otherwise litter isn't handled outside the lottery.
        if (NeedsLitter && Scene.PropOf(PropKind.Litter) != null && PropAttempts < 8 && Clock >= LitterSnubUntil && Rnd.Next() < 0.85)
            return [new Step.SeekProp(PropKind.Litter)];

        var options = new List<(double w, Func<List<Step>?> f)>();
        // Setting TF_FORCE to an option name multiplies that option's weight by 100 through
        // Forced. "social" boosts both FollowPlan and CuddlePlan, and "beg" boosts both beg
        // entries.
        string? force = Environment.GetEnvironmentVariable("TF_FORCE");
        void Add(double w, Func<List<Step>?> f) => options.Add((w, f));
        double Forced(string what) => force == what ? 100 : 1;

        double tiredness = 1 - Energy;
        double night = Settings.NightSleep ? NightFactor(hereNow) : 1;
        bool onPlatform = IsOnPlatform;
        bool close = Z.Kind == ZKind.On && onPlatform;
        // Only when the pet is on a platform with Z on. For example, shyness 0.5 gives 1.7,
        // raising sleeping, loafing and the shy plans alike.
        double closeFactor = close ? 1.2 + p.Shyness : 1;
        // A need only counts against the urge to have fun while it is still bearable; at the extremes the
        // cat goes for the food.
        double urgency = Math.Max(IsHungry ? Hunger : 0, IsThirsty ? Thirst : 0);
        // Example: urgency 0.5 gives 0.8, urgency 0.95 gives 0.08 and is raised to the floor of
        // 0.15, and urgency 0.2 gives 1.28. A mild need therefore slightly raises the sleep
        // weight, the only weight that uses this factor.
        double urgencyFactor = urgency > 0 ? Math.Max(0.15, 1.6 * (1 - urgency)) : 1;
        bool hasBowl = Scene.PropOf(MyBowl) != null && Settings.Hunger;
        bool bowlFull = props.HasFood(MyBowl);
        bool hasFountain = Scene.PropOf(PropKind.Fountain) != null;
        if (hasBowl && PropAttempts < 8 && Clock >= BowlSnubUntil)
        {
            // A full bowl weighs 14. An empty bowl weighs 9 for a hungry dog, 4 for a hungry cat,
            // and 0 when not yet IsHungry.
            if (Hunger >= 0.55)
                Add(bowlFull ? 14 : IsHungry ? (IsDog ? 9 : 4) : 0, () => [new Step.SeekProp(MyBowl)]);
            // A snack from a full bowl while only a little hungry.
            else if (Hunger > 0.3 && bowlFull)
                Add(0.6, () => [new Step.SeekProp(MyBowl)]);
        }
        // Unlike the bowl, the fountain is gated only by prop attempts, with no snub time.
        if (hasFountain && PropAttempts < 8)
        {
            if (Thirst >= 0.55)
                Add(props.FountainOn ? 14 : IsThirsty ? 4 : 0, () => [new Step.SeekProp(PropKind.Fountain)]);
            else if (Thirst > 0.25 && props.FountainOn)
                Add(0.7, () => [new Step.SeekProp(PropKind.Fountain)]);
        }

        // Built before the lottery, so the sleep option's factory returns this already-rolled
        // list.
        var sleep = new List<Step>();
        if (Rnd.Next() < 0.4)
            sleep.Add(new Step.Pose(AnimKind.Knead, Rnd.Range(2, 4.5)));
        // Sleep length is scaled by sleepiness. For example, a roll of 60 with sleepiness 0.4
        // stays 60 seconds.
        sleep.Add(new Step.Pose(AnimKind.Sleep, Rnd.Range(30, 110) * (0.6 + p.Sleepiness)));
        // A pet that trusts you likes to nap near your cursor.
        if (Affection > 0.6 && Rnd.Next() < 0.35)
        {
            Vec mouse = Mouse;
            Span range = WalkRange();
            // Only walks toward the cursor when it is on the same screen as the pet.
            if (World.ScreenFor(mouse) == World.ScreenFor(Pos))
            {
                // Target lies within ±1.2 pet widths of the cursor, clamped into the walk range.
                // The walk is added only when that is more than one pet width away.
                double x = range.Clamp(mouse.X + Rnd.Range(-1.2, 1.2) * CatW);
                if (Math.Abs(x - Pos.X) > CatW)
                    sleep.Insert(0, new Step.Walk(x, false));
            }
        }

        // Example: tiredness 0.5 and sleepiness 0.5 give 0.25 + 2.8·0.5·0.8 = 1.37. At night ×2.2
        // that becomes about 3.01, and on a platform it is ×1.5 more.
        Add((0.25 + 2.8 * tiredness * (0.3 + p.Sleepiness)) * night * (onPlatform ? 1.5 : 1) * urgencyFactor * closeFactor, () => sleep);
        Add((1 + 0.6 * p.Sleepiness) * (onPlatform ? 1.3 : 1) * closeFactor, () => Rnd.Next() < 0.3
            ? new List<Step> { new Step.Pose(AnimKind.Knead, Rnd.Range(2, 4)), new Step.Pose(AnimKind.Loaf, Rnd.Range(6, 20)) }
            : new List<Step> { new Step.Pose(AnimKind.Loaf, Rnd.Range(6, 20)) });
        Add(1, () => [new Step.Pose(AnimKind.Idle, Rnd.Range(3, 8))]);
        Add(0.7 * (0.5 + p.Curiosity), () => [new Step.Pose(AnimKind.LookAround, Rnd.Range(4, 7))]);
        Add(0.45 * (0.5 + p.Curiosity), () => [new Step.Sniff(Rnd.Range(1, 2.2)), new Step.Pose(AnimKind.Idle, Rnd.Range(1, 2.5))]);
        Add(0.3 * (0.5 + p.Curiosity), () => SniffPropPlan());
        Add(0.8, () => [new Step.Pose(AnimKind.Groom, Rnd.Range(3, 7))]);
        Add(0.55, () => [new Step.Pose(AnimKind.GroomLeg, Rnd.Range(3, 6)), new Step.Pose(AnimKind.Groom, Rnd.Range(1.5, 3))]);
        Add(0.15 + 0.4 * tiredness, () => [new Step.Once(AnimKind.Yawn)]);
        Add(0.25, () => [new Step.Once(AnimKind.Stretch)]);
        Add(0.12, () => [new Step.Once(AnimKind.Stretch), new Step.Once(AnimKind.Arch)]);
        Add(0.2 * (0.4 + p.Sociability) * Energy, () => [new Step.Pose(AnimKind.Roll, Rnd.Range(2, 4)), new Step.Pose(AnimKind.Idle, Rnd.Range(1, 2))]);
        // Walking and zoomies are divided by the night factor, so they shrink at night while sleep
        // grows.
        Add((0.5 + 1.8 * Energy * p.Activity) / night, WalkSomewhere);
        // Energy is squared. Energy 0.5 with activity 1 gives only 0.225, so zoomies need a
        // well-rested pet.
        Add(Energy * Energy * p.Activity * 0.9 / night, Zoomies);
        if (onPlatform)
            Add(0.5 + TimeOnSupport / 40, JumpDownPlan);
        if (close)
            Add((0.6 + p.Curiosity + 0.6 * p.Sociability + Affection) * (0.4 + Energy) + TimeOnSupport / 90, ComeOutPlan);
        if (CanClimb)
        {
            Add(p.Curiosity * Energy * 1.6 * Forced("climb"), () => ClimbPlan());
            Add(p.Curiosity * Energy * 1.2 * Forced("jump"), JumpToPlatformPlan);
            if (onPlatform)
                Add((1.2 + 1.6 * p.Activity) * (0.4 + Energy) * Forced("hop"), JumpToPlatformPlan);
            if (World.ActiveWindowId is { } windowId)
            {
                // Offered only for the active window when the pet isn't already sitting on it.
                if (Support != Support.Platform(windowId))
                    Add(0.3 * (0.4 + p.Curiosity) * (0.5 + Energy) * Forced("window"), () => WindowSitPlan(windowId, null, 0));
            }
        }
        if (CanHide)
            Add(p.Shyness * 1.3 * Forced("hide"), () => HidePlan());
        // A cat pops their head up to see your cursor (curiosity), then gets on with it; a dog follows you around.
        if (Settings.ChaseMouse)
            Add(p.Curiosity * (0.3 + Energy) * 0.9 * Forced("chase"), IsDog ? FollowPlan : ChasePlan);
        if (IsDog)
        {
            Add((0.4 + p.Sociability) * (0.3 + Affection) * Forced("social"), FollowPlan);
            Add(0.35 * (0.5 + p.Sociability), () => [new Step.Pose(AnimKind.Wag, Rnd.Range(1.5, 3)), new Step.Pose(AnimKind.Idle, Rnd.Range(1, 2))]);
            Add(0.15, () => [new Step.Once(AnimKind.Shake), new Step.Pose(AnimKind.Idle, Rnd.Range(1, 2))]);
        }
        // Visiting only surfaces once they already trust you a little.
        Add(Affection * Affection * 1.4, VisitPlan);
        Add(p.Sociability * 0.9 * Forced("social"), CuddlePlan);
        // Example: hunger 0.9 gives 5 + 25·0.2 = 10, far above most idle options.
        if (IsHungry && !(hasBowl && bowlFull))
            Add((5 + 25 * (Hunger - 0.7)) * Forced("beg"), BegPlan);
        if (IsThirsty && (!hasFountain || !props.FountainOn))
            Add((4 + 20 * (Thirst - 0.7)) * Forced("beg"), BegPlan);

        // If the weighted winner won't run, the cat picks something else, so one blocked option can't freeze it.
        var result = Pick(options);
        // Pick returns null when all weights are zero or every factory fails, so a short idle
        // fills the gap.
        return result ?? [new Step.Pose(AnimKind.Idle, 3)];
    }

    /// <summary>Pick one option by weight, re-rolling without the winner whenever its plan can't run — a blocked
    /// choice turns into the next one down the list instead of the cat standing still.
    /// Works on a copy, so the caller's list is left as it was.</summary>
    internal static List<Step>? Pick(List<(double w, Func<List<Step>?> f)> options)
    {
        // Copied first, because removals below must not change the caller's list.
        options = [.. options];
        while (options.Count > 0)
        {
            double total = options.Sum(o => o.w);
            // All-zero weights end the search instead of rolling on nothing.
            if (total <= 0) return null;
            double roll = Rnd.Next() * total;
            // Defaults to the last option, so a roll that floating error leaves at the very top
            // still picks something.
            int idx = options.Count - 1;
            for (int i = 0; i < options.Count; i++)
            {
                // Example: weights [1, 3] and roll 2.5. The first check fails and leaves 1.5,
                // which is below 3, so index 1 wins.
                if (roll < options[i].w) { idx = i; break; }
                roll -= options[i].w;
            }

            var plan = options[idx].f();
            // An empty plan is treated like null.
            if (plan is { Count: > 0 }) return plan;
            // The next roll uses the smaller total of the options that remain.
            options.RemoveAt(idx);
        }
        return null;
    }

    /// <summary>Less sleeping by day, much more at night.</summary>
    internal static double NightFactor(DateTime now) => now.Hour switch
    {
        >= 23 or <= 5 => 2.2,
        6 or 19 or 20 => 0.75,   // around dusk and dawn: livelier
        >= 13 and <= 15 => 1.3,
        _ => 1,
    };

    /// <summary>
    /// True while an Avoid entry's time hasn't passed and x lies within 320·S/3 of its point.
    /// </summary>
    private bool Avoiding(double x) => Avoid is (var ax, var until) && until > Clock && Math.Abs(x - ax) < 320 * S / 3;

    internal List<Step>? WalkSomewhere()
    {
        Span range = WalkRange();
        // A range no wider than the pet leaves nowhere to go, so Pick moves on.
        if (range.Length <= CatW) return null;
        double dist = Rnd.Range(120, 520) * S / 3;
        double dir = Rnd.Bool() ? 1 : -1;
        double x = Pos.X + dir * dist;
        // Tries the other direction once when the first target is out of range or avoided.
        if (!range.Contains(x) || Avoiding(x))
            x = Pos.X - dir * dist;
        x = range.Clamp(x);
        // Rejected when clamping left the target within 0.6 pet widths, or it is still avoided.
        if (Math.Abs(x - Pos.X) <= CatW * 0.6 || Avoiding(x)) return null;
        var plan = new List<Step> { new Step.Walk(x, false) };
        if (Rnd.Bool())
            plan.Add(new Step.Pose(AnimKind.Idle, Rnd.Range(1, 3)));
        return plan;
    }

    internal List<Step>? WindowSitPlan(long id, double? x, int attempt)
    {
        // attempt grows by one through each SeekWindow retry, so the plan gives up after 6 tries.
        if (attempt >= 6 || !CanClimb || !World.Platforms.TryGetValue(id, out var win)) return null;
        // Already on this window with no requested spot, so there is nothing to do.
        if (Support == Support.Platform(id) && x == null) return null;
        // Only segments wider than 1.4 pet widths leave room to sit.
        List<Span> segs = win.Segments.Where(s => s.Length > CatW * 1.4).ToList();
        if (segs.Count == 0) return null;

        double target;
        if (x is { } tx)
        {
            Span seg = segs.MinBy(s => Math.Abs(s.Clamp(tx) - tx));
            // The requested x is clamped so the pet's half-width stays inside the nearest usable
            // segment.
            target = Math.Min(Math.Max(tx, seg.Lo + HalfW), seg.Hi - HalfW);
        }
        else
        {
            Span seg = segs.MaxBy(s => s.Length);
            target = Rnd.Range(seg.Lo + HalfW, seg.Hi - HalfW);
        }

        bool sleepy = Energy < 0.45;
        var plan = new List<Step> { new Step.Face(Rnd.Bool()) };
        IEnumerable<Step> stay = sleepy
            ? [new Step.Pose(AnimKind.Knead, Rnd.Range(1.5, 3)), new Step.Pose(AnimKind.Sleep, Rnd.Range(40, 120))]
            : [new Step.Pose(AnimKind.Loaf, Rnd.Range(20, 50)), new Step.Pose(AnimKind.LookAround, Rnd.Range(2, 4)), new Step.Pose(AnimKind.Loaf, Rnd.Range(10, 30))];
        plan.AddRange(stay);
        // Already on this window within 12·S of the target, so the pet just sits with no travel.
        if (Support == Support.Platform(id) && Math.Abs(Pos.X - target) < 12 * S)
            return plan;
        // Otherwise Route gets the target, the window's Y, the support and the sitting plan, plus
        // a SeekWindow step that carries the next attempt number.
        return Route(target, win.Y, Support.Platform(id), plan, new Step.SeekWindow(id, target, attempt + 1));
    }

    internal List<Step>? Zoomies()
    {
        Span range = WalkRange();
        // Needs more than four pet widths of range for a run there and back.
        if (range.Length <= CatW * 4) return null;
        double dist = Rnd.Range(250, 700) * S / 3;
        double ahead = range.Clamp(Pos.X + dist);
        // Example: dist 300 from x 500 gives ahead 800 and back 320 before clamping, since the
        // return leg is 0.6 as long.
        double back = range.Clamp(Pos.X - dist * 0.6);
        double first = Rnd.Bool() ? ahead : back;
        double second = first == ahead ? back : ahead;
        return [new Step.Walk(first, true), new Step.Walk(second, true), new Step.Pose(IsDog ? AnimKind.Pant : AnimKind.Idle, Rnd.Range(1.5, 3))];
    }

    internal List<Step>? JumpDownPlan()
    {
        // Null when the pet isn't on a platform or no segment lies under it.
        if (Support.Kind != SupportKind.Platform || World.Segment(Support.Win, Pos.X) is not { } seg)
            return null;
        // Heads for the nearer end of the segment.
        bool left = Pos.X - seg.Lo < seg.Hi - Pos.X;
        // The take-off point sits half a half-width in from that end.
        double edge = left ? seg.Lo + HalfW * 0.5 : seg.Hi - HalfW * 0.5;
        double dir = left ? -1 : 1;
        Rect room = World.Room(Pos);
        // Lands 70–150·S/3 beyond the edge, clamped so the pet stays inside the room.
        double landX = Math.Clamp(edge + dir * Rnd.Range(70, 150) * S / 3, room.Left + HalfW, room.Right - HalfW);
        double landY = World.FloorY(landX, Pos.Y);
        return
        [
            new Step.Walk(edge, false),
            new Step.Face(!left),
            new Step.Pose(AnimKind.Crouch, Rnd.Range(0.3, 0.6)),
            new Step.Jump(new Vec(landX, landY)),
        ];
    }
}
