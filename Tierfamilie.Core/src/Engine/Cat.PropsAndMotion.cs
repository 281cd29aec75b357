/*
 * Gives a cat or dog its use of room props (food bowls, a water fountain, a litter box), its
 * airborne and climbing movement, its draw order, its sprite animation, its screen placement, its
 * hover name and its particles. StartUsing claims a prop and returns a plan of steps. It records
 * in _propWorked whether the use counts, and FinishUsing applies the effects on needs and prop
 * state only when that flag is set, then saves the needs. Launch and StartFalling put the animal
 * in the air; Physics moves it each tick until Land or ClimbTick give it a new Support. _leftFrom,
 * _fallTo and _supportFrame carry state between these methods.
 */
using Tierfamilie.Core.Art;

namespace Tierfamilie.Core.Engine;

public sealed partial class Cat
{
	// --- Wohnraum ---
	private List<Step> StartUsing(PropKind k)
	{
		var prop = Scene.PropOf(k);
		// A missing prop, one still moving, or one on other ground sends the animal searching
		// again instead of using it.
		if (prop == null || !prop.Body.Resting || !OnSameGround(prop.Body.Support, prop.Body.Pos))
			return [new Step.SeekProp(k)];
		var (spot, faceRight) = prop.Spot(this);
		// The animal must stand within 14*S of the prop's use spot, otherwise it walks there
		// first.
		if (Math.Abs(Pos.X - spot) >= 14 * S)
			return [new Step.SeekProp(k)];
		// When the claim fails, the animal steps 0.7 body widths further out on the side away from
		// the prop, faces it, hisses (20%) or idles 2.5–4 s, then seeks the prop again.
		if (!Scene.Claim(k, this))
		{
			// Jemand anderes ist schon da → ausweichen, warten, nochmal versuchen.
			var free = FreeX(Pos.X + (Pos.X < prop.Body.Pos.X ? -1 : 1) * CatW * 0.7);
			return [
				new Step.Walk(free),
				new Step.Face(prop.Body.Pos.X > free),
				Rnd.Next() < 0.2 ? new Step.Hiss() : new Step.Pose(AnimKind.Idle, Rnd.Range(2.5, 4.0)),
				new Step.SeekProp(k),
			];
		}
		FacingRight = faceRight;
		UsingProp = k;
		PropAttempts = 0;
		var ps = Scene.PropState;
		switch (k)
		{
			case PropKind.Bowl:
			case PropKind.DogBowl:
				// _propWorked decides later in FinishUsing whether eating, drinking or toileting
				// has any effect.
				_propWorked = ps.HasFood(k);
				// Die Pickigste hebt die Nase und guckt weg — trotz vollem Napf.
				if (_propWorked && Rnd.Next() < Pickiness() * 0.8)
				{
					_propWorked = false;
					BowlSnubUntil = Clock + Rnd.Range(60, 150);
					AnnoyedUntil = Clock + 10;
					return [
						new Step.Sniff(Rnd.Range(1.0, 1.6)), new Step.Scratch(Rnd.Int(2, 3)),
						new Step.DoneProp(k),
						..Rnd.Next() < 0.35 ? new[] { Step.FaceMouseStep, new Step.Once(AnimKind.Meow) } : [],
					];
				}
				if (_propWorked)
					return [
						.. Rnd.Next() < 0.7 ? new[] { new Step.Sniff(Rnd.Range(0.5, 1.1)) } : [],
						new Step.Pose(AnimKind.Eat, Rnd.Range(3.5, 5.0)),
						new Step.DoneProp(k),
						new Step.Pose(AnimKind.Groom, Rnd.Range(2, 4)),
					];
				// Leer: erst am Napf, dann zur Maus schauen.
				if (IsDog)
					return [
						new Step.Sniff(Rnd.Range(0.8, 1.4)),
						new Step.NudgeBowl(k),
						new Step.DoneProp(k),
						new Step.Walk(FreeX(prop.Body.Pos.X + (Pos.X < prop.Body.Pos.X ? -1 : 1) * (prop.Width / 2 + HalfW))),
						Step.FaceMouseStep,
						new Step.Pose(AnimKind.Beg, Rnd.Range(2, 3)),
						new Step.Pose(AnimKind.Idle, Rnd.Range(1.5, 3)),
					];
				// An empty bowl still gets a 0.9 s eating pose, and then two meows toward the
				// mouse.
				return [
					new Step.Pose(AnimKind.Eat, 0.9),
					new Step.DoneProp(k),
					Step.FaceMouseStep,
					new Step.Once(AnimKind.Meow),
					new Step.Pose(AnimKind.Idle, Rnd.Range(1, 2)),
					new Step.Once(AnimKind.Meow),
				];
			case PropKind.Fountain:
				_propWorked = ps.FountainOn;
				// Dirty water is refused unless thirst is at least 0.99; the WaitFountain step is
				// then run by WaitingFor.
				if (_propWorked && ps.FountainIsDirty && Thirst < 0.99)
				{
					// Das Wasser ist dreckig → miauen, dann warten.
					_propWorked = false;
					return [
						new Step.Sniff(Rnd.Range(1.0, 1.7)),
						Rnd.Bool() ? new Step.Scratch(Rnd.Int(1, 2))
							: new Step.Pose(AnimKind.Idle, Rnd.Range(0.4, 0.8)),
						new Step.DoneProp(k),
						Step.FaceMouseStep,
						new Step.Once(AnimKind.Meow),
						new Step.WaitFountain(Rnd.Range(30, 70)),
					];
				}
				if (_propWorked)
					return [
						.. ps.FountainDirt >= 0.3 ? new[] { new Step.Sniff(Rnd.Range(0.6, 1.2)) } : [],
						new Step.Pose(AnimKind.Eat, Rnd.Range(2.5, 4.0)),
						new Step.DoneProp(k),
					];
				return [
					new Step.Pose(AnimKind.Eat, 0.8),
					new Step.DoneProp(k),
					Step.FaceMouseStep,
					new Step.Once(AnimKind.Meow),
					new Step.Pose(AnimKind.LookAround, Rnd.Range(1, 2)),
					new Step.Once(AnimKind.Meow),
				];
			case PropKind.Litter:
				var dirt = ps.LitterDirt;
				// Refusal chance is 0 below dirt 0.25, rises linearly and is capped at 0.8, and
				// then shrinks by 0.55 for each earlier refusal: at dirt 0.7 it is
				// 0.25+0.6*0.45/0.75 = 0.61, and 0.34 after one refusal.
				var refuse = dirt < 0.25 ? 0 : Math.Min(0.8, 0.25 + 0.6 * (dirt - 0.25) / 0.75)
					* Math.Pow(0.55, _litterRefusals);
				// After two refusals, a full bladder forces acceptance, so refusals cannot go on
				// forever.
				if (Bladder >= 0.99 && _litterRefusals >= 2) refuse = 0;  // drückt — hinsetzen muss
				if (Rnd.Next() < refuse)
				{
					// Klo zu dreckig: schnüffeln, kratzen, weggehen.
					_litterRefusals++;
					_propWorked = false;
					LitterSnubUntil = Clock + Rnd.Range(40, 100);
					// Only the first step of the walk-away plan is taken.
					return [
						new Step.Sniff(Rnd.Range(1.0, 1.8)), new Step.Scratch(Rnd.Int(2, 4)),
						new Step.DoneProp(k),
						WalkAwayPlan(prop.Body.Pos.X)[0],
						.. Rnd.Next() < 0.5 ? new[] { Step.FaceMouseStep, new Step.Once(AnimKind.Meow) } : [],
						new Step.Pose(AnimKind.LookAround, Rnd.Range(1, 2.5)),
					];
				}
				// Toilettengang: scharren, hocken, zuscharren.
				_litterRefusals = 0;
				_propWorked = true;
				List<Step> plan =
				[
					new Step.Sniff(Rnd.Range(0.6, 1.2)),
					new Step.Pose(AnimKind.Dig, Rnd.Range(1.4, 2.2)),
					new Step.Pose(AnimKind.Squat, Rnd.Range(3, 5)),
					new Step.Face(!FacingRight),        // einmal die Stelle im Blick behalten
					new Step.Sniff(Rnd.Range(0.5, 0.9)),
					new Step.Pose(AnimKind.Dig, Rnd.Range(1.2, 2.0)),
				];
				if (Rnd.Next() < 0.7) plan.Add(new Step.Scratch(Rnd.Int(1, 3)));
				plan.Add(new Step.DoneProp(k));
				return plan;
			// Any other prop kind is rejected with an exception.
			default: throw new ArgumentOutOfRangeException(nameof(k), k, null);
		}
	}

	private void FinishUsing(PropKind k)
	{
		// The flag is captured first; EndUse then releases the claim.
		var worked = _propWorked;
		EndUse();
		// Bowls and fountain are left by a walk put at the front of the plan, 0.8–1.3 body widths
		// further out. If that target is outside the walk range, the walk goes past the prop's far
		// edge instead, and the result is clamped.
		if (k != PropKind.Litter)
		{
			var p = Scene.PropOf(k);
			if (p != null)
			{
				var dir = Pos.X < p.Body.Pos.X ? -1 : 1;
				var range = WalkRange();
				var target = Pos.X + dir * CatW * Rnd.Range(0.8, 1.3);
				if (!range.Contains(target)) target = p.Body.Pos.X - dir * (p.Width / 2 + CatW * 0.9);
				Plan.Insert(0, new Step.Walk(range.Clamp(target)));
			}
		}
		// A refused or empty use ends here, with no change to needs or prop state.
		if (!worked) return;
		var ps = Scene.PropState;
		switch (k)
		{
			case PropKind.Bowl:
			case PropKind.DogBowl:
				// A meal lowers the food level by MealSize, floored at 0, and hunger by 0.65;
				// hearts appear half the time.
				if (ps.HasFood(k)) { ps.SetLevel(k, Math.Max(0, ps.Level(k) - PropState.MealSize)); Hunger = Math.Max(0, Hunger - 0.65);
					if (Rnd.Bool()) SpawnHearts(2); }
				break;
			case PropKind.Fountain:
				// Each drink adds 0.012 fountain dirt, capped at 1.
				Thirst = 0; ps.FountainDirt = Math.Min(1, ps.FountainDirt + 0.012);
				break;
			case PropKind.Litter:
				// Each visit adds 0.18–0.28 litter dirt, capped at 1, so four or so visits bring
				// it near the refusal range.
				Bladder = 0; ps.LitterDirt = Math.Min(1, ps.LitterDirt + Rnd.Range(0.18, 0.28));
				// Klo-Wildheit direkt nach dem Geschäft.
				if (Zoomies() is { } z) Plan.InsertRange(0, z);
				break;
		}
		// Needs are saved only after the effects are applied.
		Needs.Save(Scene);
	}

	private void WaitingFor(double limit)
	{
		var ps = Scene.PropState;
		// If the fountain is gone, off, or clean again, waiting stops; a thirst above 0.25 then
		// sends the animal back to the fountain.
		if (Scene.PropOf(PropKind.Fountain) == null || !ps.FountainOn || !ps.FountainIsDirty)
		{
			FinishStep();
			Plan = Thirst > 0.25 ? [new Step.Once(AnimKind.Stretch), new Step.SeekProp(PropKind.Fountain)] : [];
			return;
		}
		// Waiting continues until the current step has lasted limit seconds.
		if (_stepTime < limit) return;
		FinishStep();
		// At the limit, a thirst of 0.99 or more resets the attempt count and tries the fountain
		// anyway. Otherwise the animal meows and waits another 40–90 s.
		if (Thirst >= 0.99)
		{
			PropAttempts = 0;
			Plan = [new Step.Once(AnimKind.Stretch), new Step.SeekProp(PropKind.Fountain)];
		}
		else
			Plan = [
				Step.FaceMouseStep,
				new Step.Once(AnimKind.Meow),
				new Step.WaitFountain(Rnd.Range(40, 90)),
			];
	}

	private void EndUse()
	{
		// The prop is freed only if this animal holds it, so another animal's claim is kept.
		if (UsingProp is { } k && Scene.PropOf(k) is { } p && p.UsedBy == this) p.UsedBy = null;
		UsingProp = null;
	}

	internal void PropTakenAway()
	{
		UsingProp = null;
		// An animal that is not on the ground just loses the prop and gets no reaction.
		if (IsGrounded)
			Interrupt([new Step.Pose(AnimKind.LookAround, Rnd.Range(1, 2)), new Step.Once(AnimKind.Meow)]);
	}

	/// <summary>
	/// Affection is kept between 0.05 and 1, so it never reaches zero.
	/// </summary>
	public void Bond(double delta) => Affection = Math.Clamp(Affection + delta, 0.05, 1);

	// --- Pfote hin / Reaktionen ---
	private void Purr(double seconds) => _purrUntil = Math.Max(_purrUntil, Clock + seconds);

	// --- Physik ---
	private void Physics(double dt)
	{
		// The starting height is kept so Landing can test the whole span crossed in this tick.
		var footBefore = Pos.Y;
		// Moved with the mean speed over the tick, so a launched arc reaches its target at any tick length.
		Pos += (Vel + new Vec(0, Scene.Gravity * dt / 2)) * dt;
		Vel += new Vec(0, Scene.Gravity * dt);
		// A fall to a fixed floor skips the room walls.
		if (_fallTo == null) World.KeepInRoom(ref Pos, ref Vel, HalfW, bounce: 0.35);
		var room = World.Room(Pos);
		// The ceiling lies 32*S below the room top; hitting it stops any upward speed.
		var ceiling = room.Top + 32 * S;
		if (_fallTo == null && Pos.Y < ceiling) { Pos = Pos with { Y = ceiling }; Vel = Vel with { Y = Math.Max(Vel.Y, 0) }; }
		// Facing follows only a horizontal speed above 30*D, so slow drift does not flip the
		// sprite.
		if (Math.Abs(Vel.X) > 30 * D) FacingRight = Vel.X > 0;

		// Rising steeper than 1.1 times the horizontal speed shows LeapUp; falling steeper than
		// 0.7 times shows LeapDown.
		if (_leaping)
		{
			// Steiler Aufstieg bzw. steiler Fall bekommen eigene Bilder, sonst Sprung —
			// relativ zur waagrechten Geschwindigkeit, damit es für jede Skalierung passt.
			SetAnim(
				Vel.Y < 0
					? (-Vel.Y > Math.Abs(Vel.X) * 1.1 ? AnimKind.LeapUp : AnimKind.Jump)
					: (Vel.Y > Math.Abs(Vel.X) * 0.7 ? AnimKind.LeapDown : AnimKind.Jump));
		}
		else
			SetAnim(-Vel.Y > 60 * D ? AnimKind.Jump : AnimKind.Fall);

		// With _fallTo set, the animal lands on that floor height whatever lies below. Otherwise a
		// world landing counts only if it is not the support just left.
		if (_fallTo is { } floor)
		{
			if (Vel.Y >= 0 && Pos.Y >= floor)
				Land(new LandingHit(floor, Support.Floor));
		}
		else if (Vel.Y >= 0 && World.Landing(Pos.X, footBefore, Pos.Y) is { } hit && hit.Support != _leftFrom)
			Land(hit);
	}

	private void Land(LandingHit hit)
	{
		// Fall speed is read before it is zeroed: above 1000*D the landing crouch lasts 0.35 s
		// instead of 0.18 s.
		var fell = Vel.Y;
		_fallTo = null;
		_leftFrom = Support.Air;
		Pos = Pos with { Y = hit.Y };
		Vel = Vec.Zero;
		_leaping = false;
		Support = hit.Support;
		TimeOnSupport = 0;
		// On a window top, the frame is kept so FollowPlatform can follow the window when it
		// moves.
		_supportFrame = hit.Support.IsPlatform ? World.Window(hit.Support.Win)?.Frame : null;
		if (Z.Kind == ZKind.On) SetZ(ZMode.Front);
		Current = new Step.Pose(AnimKind.Crouch, fell > 1000 * D ? 0.35 : 0.18);
		_stepTime = 0;
		SetAnim(AnimKind.Crouch);
	}

	private void Launch(Vec target)
	{
		var g = Scene.Gravity;
		var dx = target.X - Pos.X;
		var rise = Pos.Y - target.Y;
		// Flight time is at least 0.42 s or the distance over 520*D; an upward jump gets 1.3 times
		// the free-fall time for its rise.
		var t = Math.Max(0.42, Math.Abs(dx) / (520 * D));
		if (rise > 0) t = Math.Max(t, Math.Sqrt(2 * rise / g) * 1.3);
		// The vertical speed solves rise = -vy*t - g*t²/2, e.g. rise 100, g 2000, t 0.42 gives vy
		// ≈ -658. The mid-tick integration in Physics keeps that target exact.
		Vel = new Vec(dx / t, -(rise / t + 0.5 * g * t));
		if (Math.Abs(dx) > 2) FacingRight = dx > 0;
		// A jump down never lands back on the window top it left; a hop to its own level may.
		_leftFrom = rise < 0 && Support.IsPlatform ? Support : Support.Air;
		Support = Support.Air;
		_leaping = true;
		Current = null;
		SetAnim(AnimKind.Jump);
	}

	public void StartFalling()
	{
		_fallTo = null;
		// A window top just left is remembered so the animal does not land straight back on it;
		// the plan is cleared and the prop released.
		_leftFrom = Support.IsPlatform ? Support : Support.Air;
		Support = Support.Air;
		Vel = Vec.Zero;
		_leaping = false;
		Plan.Clear();
		Current = null;
		EndUse();
		if (Z != ZMode.Front) SetZ(ZMode.Front);
	}

	// --- Klettern ---
	private bool FollowPlatform(long id)
	{
		if (World.Window(id) is not { } t) return false;
		// If the window moved, the animal shifts by the change in its left edge and stays on its
		// top edge. A false result means it has lost its footing.
		if (_supportFrame is { } last && last != t.Frame)
			Pos += new Vec(t.Frame.Left - last.Left, 0);
		_supportFrame = t.Frame;
		Pos = Pos with { Y = t.Frame.Top };
		var inset = HalfW * 0.4;
		// While drawn on top of this window, the animal returns to the front once its spot is
		// uncovered. It stays only within the edge segment widened by the inset.
		if (Z == ZMode.On(id))
		{
			if (World.IsUncovered(id, Pos.X, HalfW * 0.9)) SetZ(ZMode.Front);
			if (World.EdgeSegment(id) is not { } seg) return false;
			return Pos.X >= seg.Lo - inset && Pos.X <= seg.Hi + inset;
		}
		if (World.IsUncovered(id, Pos.X, -inset)) return true;   // Stelle hier nicht verdeckt
		// A covered spot is kept only by moving the animal onto the window's layer, and only when
		// it is inside the segment.
		if (Z == ZMode.Front && World.EdgeSegment(id) is { } s && Pos.X >= s.Lo - inset && Pos.X <= s.Hi + inset)
		{
			SetZ(ZMode.On(id));
			return true;
		}
		return false;
	}

	private void BeginClimb(long id, WallSide side)
	{
		if (World.Window(id) is not { } t) { Plan.Clear(); return; }
		var edge = side == WallSide.Left ? t.Frame.Left : t.Frame.Right;
		var beside = side == WallSide.Left ? edge - HalfW : edge + HalfW;
		// The climb starts only within one body width of the spot beside the edge; otherwise the
		// plan is dropped.
		if (Math.Abs(Pos.X - beside) >= CatW) { Plan.Clear(); return; }
		Support = Support.Wall(id, side);
		_supportFrame = t.Frame;
		FacingRight = side == WallSide.Left;
		Pos = new Vec(edge, Pos.Y - 14 * S);
		TimeOnSupport = 0;
		Current = null;
		SetAnim(AnimKind.Climb);
	}

	private void ClimbTick(double dt, long id, WallSide side)
	{
		// If the window is gone mid-climb, the animal steps out and down by 14*S, then falls.
		if (World.Window(id) is not { } t) { Pos += new Vec(side == WallSide.Left ? -HalfW : HalfW, 14 * S); StartFalling(); return; }
		var edge = side == WallSide.Left ? t.Frame.Left : t.Frame.Right;
		Pos = Pos with { X = edge };
		var speed = 95 * SpeedFactor;
		// Within 10*S of the window bottom, it climbs at a fast 420*D to clear the bottom part.
		if (Pos.Y > t.Frame.Bottom - 10 * S) speed = 420 * D;
		Pos -= new Vec(0, speed * dt);
		SetAnim(AnimKind.Climb);
		// Climbing goes on until it is within 6*S of the top.
		if (Pos.Y > t.Frame.Top + 6 * S) return;

		var d = side == WallSide.Left ? 1 : -1;
		Pos = new Vec(edge + d * HalfW * 1.2, t.Frame.Top);
		FacingRight = side == WallSide.Left;
		_supportFrame = t.Frame;
		// The animal settles on the top only where an open segment lies under its new x; otherwise
		// it falls.
		if (World.Platforms.TryGetValue(id, out var pf) && pf.Segments.Any(s => s.Contains(Pos.X)))
		{
			Support = Support.Platform(id);
			TimeOnSupport = 0;
			Current = new Step.Pose(AnimKind.Crouch, 0.25);
			_stepTime = 0;
			SetAnim(AnimKind.Crouch);
		}
		else StartFalling();
	}

	// --- Z-Ordnung ---
	public void SetZ(ZMode mode)
	{
		if (Z == mode) return;
		Z = mode;
		// ZVersion counts each real change of draw order.
		ZVersion++;
	}

	// --- Sprites ---
	public void SetAnim(AnimKind kind, bool restart = false)
	{
		// The same animation is not reset unless restart is asked for.
		if (kind == Anim && !restart) return;
		Anim = kind;
		FrameIndex = 0;
		_frameTime = 0;
		_animTime = 0;
		_animFinished = false;
	}

	private void AdvanceAnimation(double dt)
	{
		var loop = Sprites[Anim];
		if (loop.Frames.Count == 0) return;
		if (FrameIndex >= loop.Frames.Count) FrameIndex = 0;
		// Walk, run and climb frames play faster or slower with the speed setting; _animTime stays
		// in real time.
		var factor = Anim is AnimKind.Walk or AnimKind.Run or AnimKind.Climb ? Settings.Speed : 1.0;
		_frameTime += dt * factor;
		_animTime += dt;
		var guard = 0;
		// At most 20 frame advances per tick keep very short frames from stalling the loop. A
		// one-shot animation stops on its last frame and is marked finished.
		while (_frameTime >= loop.Frames[FrameIndex].Duration && guard++ < 20)
		{
			_frameTime -= loop.Frames[FrameIndex].Duration;
			if (FrameIndex + 1 < loop.Frames.Count) FrameIndex++;
			else if (loop.Loops) FrameIndex = 0;
			else { _animFinished = true; _frameTime = 0; break; }
		}
		// Eine Animation, die laut AnimInfo nicht schleifen soll, deren Sprite aber
		// schleift, gilt nach kurzer Zeit als beendet.
		if (loop.Loops && !AnimInfo.Loops(Anim) && _animTime > 1.2) _animFinished = true;
	}

	public SpriteFrame? Frame
	{
		// The index is clamped in case the frame list is shorter than the stored index.
		get { var loop = Sprites[Anim]; return loop.Frames.Count == 0 ? null : loop.Frames[Math.Min(FrameIndex, loop.Frames.Count - 1)]; }
	}

	/// <summary>Wie viele Bildschirmpixel (skaliert) der Katzen-Fuß über der Oberkante steht.</summary>
	private double Lift => UsingProp == PropKind.Litter && Scene.PropOf(PropKind.Litter) is { } lit ? lit.Lift : 0;

	public (int W, int H) ViewSize
	{
		get => ((int)Math.Round(32 * S), (int)Math.Round(44 * S));
	}

	public Vec ViewOrigin
	{
		get
		{
			var (w, h) = ViewSize;
			double left, bottom;
			if (Support.Kind == SupportKind.Wall)
			{
				// Die Pfote berührt die Wand.
				left = Support.Side == WallSide.Left ? Pos.X - w + S : Pos.X - S;
				bottom = Pos.Y + 16 * S;
			}
			else
			{
				left = Pos.X - w / 2.0;
				// Standing sprites are centred and raised by Lift on the litter box.
				bottom = Pos.Y + S - Lift;
			}
			left += Jitter.X;
			bottom += Jitter.Y;
			if (IsPurring && Support.Kind != SupportKind.Held)
				bottom -= (Math.Sin(Clock * 55) > 0.4 ? 1 : 0) * Math.Max(1, S / 3);
			return new Vec(Math.Round(left), Math.Round(bottom - h));
		}
	}

	public bool ShowName { get; private set; }

	/// <summary>Hover-Erkennung: 0.7 s Verweilen blenden den Namen ein.</summary>
	public void UpdateHover(bool hit, double dt)
	{
		if (_dragging) { _hoverTime = 0; ShowName = false; return; }
		if (hit) _hoverTime += dt;
		else if (_hoverTime > 0)
		{
			// On leaving, hover time is capped at 1.2 and drops three times as fast, then snaps to
			// 0 below 0.7. So the name stays at most about 0.17 s.
			_hoverTime = Math.Max(0, Math.Min(_hoverTime, 1.2) - dt * 3);
			if (_hoverTime < 0.7) _hoverTime = 0;
		}
		ShowName = _hoverTime >= 0.7;
	}

	// --- Partikel ---
	private Glyph NextCraving()
	{
		// Pro Persönlichkeit ein eigenes Lieblingsessen, das öfter gewünscht wird.
		var seed = 7;
		// A 16-bit hash of the profile id picks a fixed favourite for each personality.
		foreach (var ch in Profile.Id) seed = (seed * 33 + ch) & 0xFFFF;
		var fav = Glyphs.Cravings[seed % Glyphs.Cravings.Length];
		var bag = new List<Glyph>();
		// The current craving is left out so the next one differs. The favourite goes in three
		// times; an empty bag falls back to fish.
		foreach (var g in Glyphs.Cravings.Where(g => g != _craving))
		{
			bag.Add(g);
			if (g == fav) { bag.Add(g); bag.Add(g); }
		}
		return bag.Count > 0 ? Rnd.Pick(bag) : Glyph.Fish;
	}

	public void Spawn(Glyph g, double x, double y, double vx, double vy, double life)
	{
		// Particle x lies in the 32-pixel sprite space and is mirrored, with its velocity, when
		// facing left.
		var local = FacingRight ? x : 32 - x;
		Particles.Add(new Particle { Glyph = g, X = local, Y = y, Vx = FacingRight ? vx : -vx, Vy = vy, Life = life });
	}

	public void SpawnHearts(int n = 3)
	{
		// Each later heart starts further right and higher and lives 0.2 s longer.
		for (var i = 0; i < n; i++)
			Spawn(Glyph.Heart, 17 + i * 3 + Rnd.Range(-1, 1), 24 + i * 2, Rnd.Range(-2, 2), Rnd.Range(9, 13), 1.4 + i * 0.2);
	}
}
