/*
 * Drives a companion's short-lived glyph particles and its reactions to the pointer, along with
 * commands to approach, greet, sleep, wake and play. A press arms a possible drag, and moving far
 * enough turns it into a hold that picks a mood, which HeldTick then acts on. Releasing either
 * counts as a pet or throws the pet with a velocity estimated from recent pointer samples. Most
 * behaviour changes are built as step lists and handed to Interrupt, while UpdateParticles runs
 * each tick to spawn, move and expire glyphs.
 */
using Tierfamilie.Core.Art;

namespace Tierfamilie.Core.Engine;

/// A companion's state and behaviour.
public sealed partial class Cat
{
    /// <summary>
    /// Runs three separate countdowns (sleep Zs, need bubbles, activity particles) and then
    /// advances every live particle.
    /// </summary>
    private void UpdateParticles(double dt)
    {
        if (Anim == AnimKind.Sleep)
        {
            _zzzTimer -= dt;
            // While awake the timer is held at 0.8, so the first Z appears 0.8 s after sleep
            // begins and later ones every 1.8 s.
            if (_zzzTimer <= 0) { _zzzTimer = 1.8; Spawn(Glyph.Z, 25, 10, 3, 6, 2.8); }
        }
        else _zzzTimer = 0.8;

        // Hunger wins over thirst, so a thirsty and hungry pet shows only its craving.
        Glyph? bubble = IsHungry ? _craving : IsThirsty ? Glyph.Drop : null;
        if (bubble is { } g && Anim != AnimKind.Sleep && Anim != AnimKind.Eat && Support.Kind != SupportKind.Held)
        {
            _bubbleTimer -= dt;
            if (_bubbleTimer <= 0)
            {
                var need = Math.Max(Hunger, Thirst);
                // The interval shrinks as the larger need grows. Need 0.7 gives 7 s, need 0.85
                // gives 5 s and need 1.0 gives 3 s, each plus up to 2 s of randomness. A need
                // below 0.7 makes the ratio negative and the interval longer than 7 s.
                _bubbleTimer = 7 - 4 * Math.Min(1, (need - 0.7) / 0.3) + Rnd.Range(0, 2.0);
                Spawn(g, 24, 27, 2, 5, 2.4);
                // Each food bubble picks a new craving for the next one, while thirst bubbles
                // leave it as it is.
                if (g != Glyph.Drop) _craving = NextCraving();
            }
        }
        else _bubbleTimer = Math.Min(_bubbleTimer, 2);

        _sandTimer -= dt;
        // One timer serves every activity, and the branch order sets the priority: sniffing, then
        // scratching, then digging, then drinking from a working fountain.
        if (_sandTimer <= 0)
        {
            if (_sniffing)
            {
                _sandTimer = 0.35;
                // Litter dirt of 0.25 or more switches dust puffs to a slower, longer-lived stink
                // glyph.
                var dirty = UsingProp == PropKind.Litter && Scene.PropState.LitterDirt >= 0.25;
                Spawn(dirty ? Glyph.Stink : Glyph.Dust, 28, dirty ? 9 : 6, dirty ? 1 : 4, dirty ? 7 : 3, dirty ? 1.2 : 0.6);
            }
            else if (_scratching && Anim is AnimKind.Swat or AnimKind.Dig)
            { _sandTimer = 0.12; Spawn(Glyph.Sand, Rnd.Range(24.0, 29), 2, Rnd.Range(-6.0, 10), Rnd.Range(6.0, 11), 0.5); }
            else if (Anim == AnimKind.Dig && !IsDog)
            { _sandTimer = 0.18; Spawn(Glyph.Sand, Rnd.Range(6.0, 12), 5, -Rnd.Range(8.0, 16), Rnd.Range(6.0, 12), 0.6); }
            else if (Anim == AnimKind.Eat && UsingProp == PropKind.Fountain && _propWorked)
            { _sandTimer = 0.5; Spawn(Glyph.Drop, 27, 4, 2, 4, 0.5); }
            else _sandTimer = 0.3;
        }

        foreach (var p in Particles)
        {
            p.Age += dt;
            // Every glyph except sand and dust sways sideways on a sine wave, and each particle's
            // phase keeps them out of step.
            var wob = p.Glyph is Glyph.Sand or Glyph.Dust ? 0 : Math.Sin(p.Age * 4 + p.Phase) * 3;
            p.X += (p.Vx + wob) * dt;
            p.Y += p.Vy * dt;
            if (p.Glyph is Glyph.Sand or Glyph.Dust) p.Vy -= 40 * dt;
        }
        // Expired particles are removed after the loop, because changing the list inside foreach
        // would throw.
        Particles.RemoveAll(p => p.Age >= p.Life);
    }

    // ---- drag -------------------------------------------------------------

    public void MouseDown(Vec p, double now)
    {
        // A press only arms the drag. The hold starts in MouseDragged once the pointer has moved
        // far enough.
        _dragging = true;
        _dragMoved = false;
        _dragStart = p;
        _dragSamples.Clear();
        _dragSamples.Add((now, p));
    }

    public void MouseDragged(Vec p, double now)
    {
        if (!_dragging) return;
        if (!_dragMoved)
        {
            // Movements under 4*D from the press point are ignored, so a slightly shaky click
            // still counts as a pet on release.
            if (p.DistanceTo(_dragStart) < 4 * D) return;
            BeginHold();
        }
        // If the pet escaped mid-hold, Support is no longer Held and the pointer stops moving it.
        if (Support.Kind != SupportKind.Held) return;
        Pos = new Vec(p.X, p.Y + 23 * S); // cursor in the belly
        _dragSamples.Add((now, p));
        // Only the 8 newest samples are kept, which is enough for the 0.1 s window MouseUp uses.
        if (_dragSamples.Count > 8) _dragSamples.RemoveAt(0);
    }

    private void BeginHold()
    {
        _dragMoved = true;
        // The home position is remembered only when the pet was lifted from the ground.
        HomeX = IsGrounded ? Pos.X : null;
        Support = Support.Held;
        Plan.Clear();
        Current = null;
        Vel = Vec.Zero;
        _leaping = false;
        // Caught in the air, it may be let go over the top it jumped from.
        _leftFrom = Support.Air;
        EndUse();
        if (Z != ZMode.Front) SetZ(ZMode.Front);
        Scene.Food.Release(this);
        // Sleep Zs are cleared because a held pet is no longer asleep.
        Particles.RemoveAll(p => p.Glyph == Glyph.Z);
        Spawn(Glyph.Bang, 23, 31, 0, 5, 0.7);

        var per = Profile.Personality;
        var a = 0.25 + 0.45 * per.Sociability - 0.25 * per.Shyness;
        var roll = Rnd.Next();
        // Calm gets chance a, and the rest is split evenly. For example, sociability 0.5 and
        // shyness 0.2 give a = 0.425, so a roll below 0.7125 is Wriggle and anything higher is
        // Escape.
        _holdMood = roll < a ? HoldMood.Calm : roll < a + (1 - a) * 0.5 ? HoldMood.Wriggle : HoldMood.Escape;
        _holdTime = 0;
        // An Escape-mood pet breaks free between 0.7 and 2.2 s after it is picked up.
        _escapeAt = Rnd.Range(0.7, 2.2);
        SetAnim(_holdMood == HoldMood.Calm ? AnimKind.Dragged : AnimKind.Struggle, false);
    }

    private void HeldTick(double dt)
    {
        _holdTime += dt;
        if (_holdMood == HoldMood.Calm)
            Jitter = Vec.Zero;
        else
        {
            // The shake is up to half S sideways and a third of S vertically.
            Jitter = new Vec(Rnd.Range(-1.0, 1) * S / 2, Rnd.Range(-1.0, 1) * S / 3);
            if (_holdMood == HoldMood.Escape && _holdTime >= _escapeAt) Escape();
        }
    }

    /// Stops struggling and lets physics take over (used on screen exit).
    internal void LetGo()
    {
        _dragging = false;
        Jitter = Vec.Zero;
        StartFalling();
    }

    private void Escape()
    {
        Jitter = Vec.Zero;
        _dragging = false;
        var side = Rnd.Bool() ? 1.0 : -1.0;
        Support = Support.Air;
        _leaping = true;
        // The pet leaps toward a random side with a random speed, marked as fleeing and scared for
        // 5 s.
        Vel = new Vec(side * Rnd.Range(260.0, 460) * D, -Rnd.Range(380.0, 620) * D);
        Fleeing = true;
        ScaredUntil = Clock + 5;
        Bond(-0.02);
        Spawn(Glyph.Bang, 23, 31, 0, 6, 0.8);
    }

    /// Returns true if the click should count as petting (no drag).
    public bool MouseUp(Vec p, double now)
    {
        var wasDragging = _dragging;
        _dragging = false;
        Jitter = Vec.Zero;
        // A release without a preceding press on this pet does nothing.
        if (!wasDragging) return false;

        // Press and release without crossing the drag threshold counts as a pet, and only this
        // path returns true.
        if (!_dragMoved)
        {
            Petted();
            return true;
        }

        if (Support.Kind != SupportKind.Held) return false;

        // The throw velocity comes from samples in the last 0.1 s that span more than 0.01 s. For
        // example, 20 px covered between samples 0.05 s apart gives 400 px/s. Fewer samples give
        // zero velocity.
        var recent = _dragSamples.Where(s => now - s.Time < 0.1).ToList();
        var vel = recent.Count >= 2 && recent[^1].Time - recent[0].Time > 0.01
            ? (recent[^1].Pos - recent[0].Pos) * (1.0 / (recent[^1].Time - recent[0].Time))
            : Vec.Zero;
        var len = vel.Length;
        var cap = 2200 * D;
        // Speed is scaled down to 2200*D while keeping its direction.
        if (len > cap) vel *= cap / len;

        // A pet held in the Calm mood is always dropped calmly. Any other pet is dropped calmly only
        // 30% of the time and otherwise flees, annoyed for 12 s.
        if (_holdMood == HoldMood.Calm || Rnd.Next() < 0.3)
            JustDropped = true;
        else
        {
            Fleeing = true;
            AnnoyedUntil = Clock + 12;
            Bond(-0.01);
        }

        Support = Support.Air;
        Vel = vel;
        // A slow release close to a platform snaps onto it at once instead of falling.
        if (len < 300 * D && World.NearbyPlatform(Pos.X, Pos.Y, 14 * S) is { } near)
            Land(near);
        return false;
    }

    public void Petted()
    {
        if (LetOut()) return;
        Rewarded();
        SpawnHearts(3);
        // The pet streak resets after 20 s without petting, and more than six pets in a streak
        // annoy instead of pleasing.
        if (Clock - _lastPet > 20) _recentPets = 0;
        _recentPets++;
        _lastPet = Clock;
        if (_recentPets > 6) AnnoyedUntil = Clock + 10;
        else HappyUntil = Clock + 20;
        // Bond gain falls off with the streak. The first pet gives 0.015 and the third gives
        // 0.015/2.2, about 0.0068.
        Bond(0.015 / (1 + (_recentPets - 1) * 0.6));
        if (Affection > 0.25 || _recentPets <= 2) Purr(3 + 3 * Affection);
        // Only the feedback above applies off the ground; the behaviour changes below need the pet
        // to be grounded.
        if (!IsGrounded) return;

        if (Anim == AnimKind.Sleep)
        { if (Rnd.Next() < 0.25) Interrupt([new Step.Once(AnimKind.Stretch), new Step.Pose(AnimKind.Happy, 1.2)]); return; }

        Energy = Math.Min(1, Energy + 0.05);

        // A low-affection pet that is petted repeatedly walks away from the pointer half of the
        // time.
        if (Affection < 0.3 && _recentPets >= 3 && Rnd.Next() < 0.5)
        {
            Interrupt([new Step.Pose(AnimKind.LookAround, Rnd.Range(0.4, 0.8)), .. WalkAwayPlan(Mouse.X)]);
            return;
        }
        if (Affection > 0.55 && Rnd.Next() < 0.45)
        {
            var range = WalkRange();
            // The destination lies a quarter body width from the pointer on the pet's own side.
            var dir = Mouse.X > Pos.X ? -1 : 1;
            var dest = range.Clamp(Mouse.X + dir * CatW * 0.25);
            Interrupt([Step.FaceMouseStep, new Step.Pose(AnimKind.Happy, Rnd.Range(0.8, 1.3)), new Step.Walk(dest, false), Step.FaceMouseStep,
                      new Step.Pose(AnimKind.Happy, Rnd.Range(1.2, 2)), new Step.Pose(AnimKind.Loaf, Rnd.Range(4.0, 10))]);
            return;
        }
        var plan = new List<Step> { new Step.Pose(AnimKind.Happy, Rnd.Range(1.4, 2.2)) };
        if (IsDog) plan.Add(new Step.Pose(AnimKind.Wag, Rnd.Range(1.0, 2.0)));
        var r = Rnd.Next();
        // With sociability 0.5 a roll below 0.25 adds Roll, a roll below 0.6 adds a meow, and
        // anything higher adds neither.
        if (r < 0.25 * (0.5 + Profile.Personality.Sociability)) plan.Add(new Step.Pose(AnimKind.Roll, Rnd.Range(2.0, 3.5)));
        else if (r < 0.6) plan.Add(new Step.Once(AnimKind.Meow));
        Interrupt(plan);
    }

    public bool IsDog => Profile.IsDog;
    private bool CanClimb => Settings.AllowClimbing && !IsDog;
    private bool CanHide => Settings.AllowHiding && !IsDog;
    public PropKind MyBowl => IsDog ? PropKind.DogBowl : PropKind.Bowl;

    public void ComeTo(double x)
    {
        var plan = new List<Step>();
        if (Z != ZMode.Front) plan.Add(new Step.Z(ZMode.Front));
        // A pet on a platform jumps down first when a way down is found.
        if (IsOnPlatform && JumpDownPlan() is { } down) plan.AddRange(down);
        plan.AddRange(new Step[] {
                new Step.Walk(x + Rnd.Range(-70.0, 70) * S / 3, true),
                new Step.Face(Rnd.Bool()),
                new Step.Once(AnimKind.Meow),
                new Step.Pose(AnimKind.Idle, Rnd.Range(2.0, 4)),
            });
        Interrupt(plan);
    }

    public void Greet()
    {
        if (!IsGrounded || Anim == AnimKind.Dragged || Exited) return;
        if (IsDog)
        {
            if (IsSleeping) return;
            var plan = new List<Step>();
            if (Anim == AnimKind.Loaf) plan.Add(new Step.Once(AnimKind.Shake));
            if (IsOnPlatform && JumpDownPlan() is { } down) plan.AddRange(down);
            // The dog walks to the pointer only when both are on the same screen. Otherwise it
            // greets from where it stands.
            if (World.ScreenFor(Mouse) == World.ScreenFor(Pos))
            {
                var range = WalkRange();
                plan.Add(new Step.Walk(range.Clamp(Mouse.X + (Mouse.X > Pos.X ? -1 : 1) * CatW * 0.7), true));
            }
            plan.AddRange(new Step[] { Step.FaceMouseStep, new Step.Pose(AnimKind.Wag, Rnd.Range(2.0, 4)), new Step.Once(AnimKind.Meow), new Step.Pose(AnimKind.Pant, Rnd.Range(1.5, 3)) });
            Interrupt(plan);
            return;
        }
        if (Anim == AnimKind.Loaf || Anim == AnimKind.Sleep)
            if (Rnd.Next() < 0.5) Interrupt([new Step.Pose(AnimKind.LookAround, Rnd.Range(1.0, 2))]);
    }

    /// <summary>
    /// Kneads briefly, then sleeps for 90 to 240 s.
    /// </summary>
    public void SleepNow() => Interrupt([new Step.Pose(AnimKind.Knead, Rnd.Range(1.5, 3)), new Step.Pose(AnimKind.Sleep, Rnd.Range(90.0, 240))]);
    /// <summary>
    /// Only a loafing or sleeping pet reacts. Dogs wag where cats shake.
    /// </summary>
    public void WakeUp() { if (Anim is AnimKind.Loaf or AnimKind.Sleep) Interrupt([new Step.Once(AnimKind.Stretch), IsDog ? new Step.Pose(AnimKind.Wag, Rnd.Range(1.0, 2.0)) : new Step.Once(AnimKind.Shake), new Step.Once(AnimKind.Yawn)]); }

    /// <summary>
    /// Crouches, chases the pointer with parameter 8, then idles for 2 s.
    /// </summary>
    public void Play() => Interrupt([new Step.Pose(AnimKind.Crouch, 0.8), new Step.ChaseMouse(8), new Step.Pose(AnimKind.Idle, 2)]);
}
