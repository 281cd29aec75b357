/*
 * Builds the pet's behaviour plans: each method checks the current support, depth mode, position
 * and mouse, then returns an ordered list of Step values (walks, facing, poses, jumps, climbs,
 * depth switches), or null when that action does not fit right now. The plans read shared state
 * such as Pos, Support, Z, HomeX and the World's windows and platforms, and draw durations and
 * choices from Rnd. Several plans build on others: VisitPlan, AfterDropPlan, BegPlan and FleePlan
 * splice in JumpDownPlan, and FleePlan tries JumpToPlatformPlan and HidePlan before falling back
 * to running toward an end of the walk range. AfterDropPlan and FleePlan clear HomeX, and FleePlan
 * sets Avoid, so calling them changes state.
 */
using Tierfamilie.Core.Art;
using static Tierfamilie.Core.Engine.P;

namespace Tierfamilie.Core.Engine;

public sealed partial class Cat
{
	internal List<Step>? ComeOutPlan()
	{
		// Applies only when the cat stands on a platform and its depth mode is On for that same
		// window.
		if (Support.Kind != SupportKind.Platform || Z != ZMode.On(Support.Win)) return null;
		// A window with no platform entry yields no segments, so the plan falls through to the
		// random hop below.
		var segments = World.Platforms.TryGetValue(Support.Win, out var p) ? p.Segments : Array.Empty<Span>();
		var wide = segments.Where(s => s.Length > CatW * 2.2).ToList();
		if (wide.Count > 0)
		{
			var sg = wide.MinBy(s => s.Gap(Pos.X));
			// Clamps X to [Lo + 1.1W, Hi - 1.1W], a valid range because the segment is longer than
			// 2.2W; e.g. W = 40, segment 100..300, X = 50 gives Max(50, 144) = 144, then Min(144,
			// 256) = 144.
			double tx = Min(Max(Pos.X, sg.Lo + CatW * 1.1), sg.Hi - CatW * 1.1);
			return new()
			{
				new Step.Pose(AnimKind.LookAround, Rnd.Range(1.0, 2.5)),
				new Step.Walk(tx),
				new Step.Pose(AnimKind.Idle, Rnd.Range(1.0, 3.0)),
				new Step.Pose(AnimKind.LookAround, Rnd.Range(2.0, 4.0)),
			};
		}
		var bounds = World.Room(Pos);
		double dir = Rnd.Bool() ? 1 : -1;
		// No wide segment: hop 70 to 150 units, scaled by S/3, in a random direction, clamped so
		// half the body stays inside the room, and land on FloorY at that X.
		double hop = Clamp(Pos.X + dir * Rnd.Range(70, 150) * S / 3, bounds.Left + HalfW, bounds.Right - HalfW);
		return new()
		{
			new Step.Pose(AnimKind.LookAround, Rnd.Range(1.0, 2.0)),
			new Step.Face(dir > 0),
			new Step.Pose(AnimKind.Crouch, Rnd.Range(0.3, 0.6)),
			new Step.Jump(new Vec(hop, World.FloorY(hop, Pos.Y))),
		};
	}

	internal List<Step>? ClimbPlan(long? target = null)
	{
		// Climbing starts only from the floor.
		if (Support.Kind != SupportKind.Floor) return null;
		var r = World.Room(Pos);
		var options = new List<(long Id, WallSide Side, double Mx)>();

		for (var i = 0; i < World.Windows.Count; i++)
		{
			var win = World.Windows[i];
			var f = win.Frame;
			if (!f.Intersects(r)) continue;
			if (target is not null && win.Id != target) continue;
			if (!World.Platforms.TryGetValue(win.Id, out var plat)) continue;
			var gap = Pos.Y - f.Bottom;
			// Pos.Y minus the frame bottom must stay under 180*D (260*D when targeted), and Pos.Y
			// minus the frame top must exceed 60*D.
			if (gap >= (target is null ? 180 : 260) * D || Pos.Y - f.Top <= 60 * D) continue;
			foreach (var side in new[] { WallSide.Left, WallSide.Right })
			{
				double wallX = side == WallSide.Left ? f.Left : f.Right;
				// lowX is the floor spot half a width outside the wall; mountX, 1.2 half widths
				// inside it, must lie on a platform segment.
				var lowX = side == WallSide.Left ? wallX - HalfW : wallX + HalfW;
				var mountX = wallX + (side == WallSide.Left ? 1 : -1) * HalfW * 1.2;
				if (lowX <= r.Left + HalfW || lowX >= r.Right - HalfW) continue;
				if (Abs(lowX - Pos.X) >= (target is null ? 900 : 2400) * D) continue;
				if (!plat.Segments.Any(s => s.Contains(mountX))) continue;
				bool blocked = false;
				// Only windows earlier in the list can block: one does when it spans lowX
				// horizontally and overlaps vertically between this frame's top and Pos.Y.
				for (int j = 0; j < i; j++)
				{
					var o = World.Windows[j].Frame;
					if (o.Left < lowX && o.Right > lowX && o.Bottom > f.Top && o.Top < Pos.Y) { blocked = true; break; }
				}
				if (!blocked) options.Add((win.Id, side, lowX));
			}
		}
		if (options.Count == 0) return null;
		// A free climb picks at random, while a targeted climb takes the option nearest the cat.
		var pick = target is null ? Rnd.Pick(options) : options.MinBy(x => Abs(x.Mx - Pos.X));

		if (target is not null)
		{
			// Targeted climbs pass true as Walk's second argument and use a fixed 0.3 crouch
			// instead of a random look-around.
			return new()
			{
				new Step.Walk(pick.Mx, true),
				new Step.Face(pick.Side == WallSide.Left),
				new Step.Pose(AnimKind.Crouch, 0.3),
				new Step.Climb(pick.Id, pick.Side),
			};
		}
		return new()
		{
			new Step.Walk(pick.Mx),
			new Step.Face(pick.Side == WallSide.Left),
			new Step.Pose(AnimKind.LookAround, Rnd.Range(0.8, 1.6)),
			new Step.Climb(pick.Id, pick.Side),
		};
	}

	internal List<Step>? JumpToPlatformPlan()
	{
		if (!IsGrounded) return null;
		// The platform the cat already stands on is skipped below.
		long? cur = IsOnPlatform ? Support.Win : null;
		var r = WalkRange();
		var plans = new List<List<Step>>();
		foreach (var plat in World.Platforms.Values)
		{
			if (plat.WindowId == cur) continue;
			var dy = Pos.Y - plat.Y;
			// By precedence this skips targets 240*D or more away in dy, and targets with dy at
			// most 30*D unless the cat is on a platform and dy exceeds -650*D; on the floor, a
			// platform at dy = -200*D is skipped, while from a platform it is kept.
			if (dy >= 240 * D || dy <= 30 * D && !(cur is not null && dy > -650 * D)) continue;
			foreach (var seg in plat.Segments.Where(s => s.Length > CatW * 1.4))
			{
				// Lands near the segment end facing the cat, or straight above it when the cat is
				// within the segment.
				double lx = Pos.X < seg.Lo ? seg.Lo + HalfW * 1.4 : Pos.X > seg.Hi ? seg.Hi - HalfW * 1.4 : Pos.X;
				lx = Min(Max(lx + Rnd.Range(-20, 20) * D, seg.Lo + HalfW * 1.2), seg.Hi - HalfW * 1.2);
				double o = lx >= Pos.X ? 1 : -1;
				// Takeoff is 60 to 130 units behind the landing point, clamped to the walk range.
				double sx = r.Clamp(lx - o * Rnd.Range(60, 130) * D);
				if (Abs(lx - sx) >= 380 * D || Abs(sx - Pos.X) >= 900 * D || Avoiding(lx)) continue;
				plans.Add(new()
				{
					new Step.Walk(sx),
					new Step.Face(lx >= sx),
					new Step.Pose(AnimKind.Crouch, Rnd.Range(0.35, 0.7)),
					new Step.Jump(new Vec(lx, plat.Y)),
				});
			}
		}
		// Every valid segment of every platform is a candidate, and one is chosen at random.
		return plans.Count > 0 ? Rnd.Pick(plans) : null;
	}

	internal List<Step>? HidePlan(double? far = null)
	{
		if (Support.Kind != SupportKind.Floor) return null;
		var r = World.Room(Pos);
		var cands = new List<(TrackedWindow Win, WallSide Side, double Dist)>();
		foreach (var win in World.Windows.Where(w => w.Frame.Intersects(r)))
		{
			var f = win.Frame;
			// The window must reach down to within 8*S of Pos.Y, start more than 30*S above it,
			// and be at least three cat widths wide.
			if (f.Bottom < Pos.Y - 8 * S || f.Top >= Pos.Y - 30 * S || f.Width < CatW * 3) continue;
			// A side qualifies only if its edge leaves more than one cat width inside the room.
			if (f.Left > r.Left + CatW) cands.Add((win, WallSide.Left, Abs(f.Left - Pos.X)));
			if (f.Right < r.Right - CatW) cands.Add((win, WallSide.Right, Abs(f.Right - Pos.X)));
		}
		// When fleeing, edges within 400*D of the point fled from are dropped.
		if (far is double fx) cands = cands.Where(c => Abs((c.Side == WallSide.Left ? c.Win.Frame.Left : c.Win.Frame.Right) - fx) > 400 * D).ToList();
		var near = cands.Where(c => c.Dist < 1200 * D).ToList();
		if (near.Count == 0) return null;
		var pick = Rnd.Pick(near);
		var window = pick.Win;
		int sgn = pick.Side == WallSide.Left ? 1 : -1; // dir toward window
		double wall = pick.Side == WallSide.Left ? window.Frame.Left : window.Frame.Right;
		// For a Left side with wall 500 and CatW 40: stop = 464 outside, tuckX = 564 to 620
		// inside, besideX = 512 at the edge.
		double stop = wall - sgn * CatW * 0.9;
		double tuckX = wall + sgn * CatW * Rnd.Range(1.6, 3.0);
		double besideX = wall + sgn * CatW * 0.3;
		var nap = Rnd.Bool() ? new Step.Pose(AnimKind.Sleep, Rnd.Range(15, 50)) : new Step.Pose(AnimKind.Loaf, Rnd.Range(10, 30));
		// The cat switches behind the window only after reaching the outside stop, and returns to
		// Front only after walking back out.
		return new()
		{
			new Step.Walk(stop, far is not null),
			new Step.Z(ZMode.Behind(window.Id)),
			new Step.Walk(tuckX),
			nap,
			new Step.Walk(besideX),
			new Step.Pose(AnimKind.LookAround, Rnd.Range(4, 8)),
			new Step.Pose(AnimKind.Idle, Rnd.Range(2, 5)),
			new Step.Walk(stop),
			new Step.Z(ZMode.Front),
		};
	}

	internal List<Step>? ChasePlan()
	{
		var m = Mouse;
		// The mouse must be under 260*D away vertically and between CatW and 800*D away
		// horizontally.
		if (Abs(m.Y - Pos.Y) >= 260 * D || Abs(m.X - Pos.X) >= 800 * D || Abs(m.X - Pos.X) <= CatW) return null;
		var r = WalkRange();
		if (!r.Contains(m.X)) return null;
		return new()
		{
			new Step.Face(m.X > Pos.X),
			new Step.Pose(AnimKind.Crouch, Rnd.Range(0.6, 1.3)),
			new Step.ChaseMouse(Rnd.Range(3, 7)),
			new Step.Pose(AnimKind.Idle, Rnd.Range(1.5, 3.0)),
		};
	}

	internal List<Step>? FollowPlan()
	{
		var m = Mouse;
		if (!IsGrounded || World.ScreenFor(m) != World.ScreenFor(Pos)) return null;
		var r = WalkRange();
		// Aims 0.5 to 1 cat width short of the mouse, on the cat's side of it.
		double sx = r.Clamp(m.X + (m.X > Pos.X ? -1 : 1) * CatW * Rnd.Range(0.5, 1.0));
		if (Abs(sx - Pos.X) <= CatW * 0.6) return null;
		// Walk's second argument is true only for walks longer than 300*D.
		return new()
		{
			new Step.Walk(sx, Abs(sx - Pos.X) > 300 * D),
			Step.FaceMouseStep,
			new Step.Pose(AnimKind.Wag, Rnd.Range(1.2, 2.5)),
			new Step.Pose(AnimKind.Idle, Rnd.Range(1.5, 3.0)),
		};
	}

	internal List<Step>? VisitPlan()
	{
		var m = Mouse;
		if (!IsGrounded || World.ScreenFor(m) != World.ScreenFor(Pos)) return null;
		var r = WalkRange();
		double sx = r.Clamp(m.X + Rnd.Range(-0.8, 0.8) * CatW);
		if (Abs(sx - Pos.X) <= CatW) return null;
		var plan = new List<Step>();
		// With the mouse more than 200*D away vertically, a platform cat tries to jump down first;
		// if that fails it still walks along the platform.
		if (IsOnPlatform && Abs(m.Y - Pos.Y) > 200 * D)
		{
			var jd = JumpDownPlan();
			if (jd is not null) plan.AddRange(jd);
		}
		plan.AddRange(new Step[] { new Step.Walk(sx, IsDog), Step.FaceMouseStep, new Step.Pose(IsDog ? AnimKind.Wag : AnimKind.Happy, Rnd.Range(1, 1.8)), Step.HeartsStep,
			Rnd.Bool() ? new Step.Pose(AnimKind.Loaf, Rnd.Range(10,30)) : new Step.Pose(AnimKind.Sleep, Rnd.Range(30,90)) });
		return plan;
	}

	internal List<Step> AfterDropPlan()
	{
		var plan = new List<Step>
		{
			Rnd.Int(0, 3) switch { 0 => new Step.Pose(AnimKind.Groom, Rnd.Range(2.5, 5)), 1 => new Step.Once(AnimKind.Yawn), 2 => new Step.Pose(AnimKind.LookAround, Rnd.Range(2.5, 4)), _ => new Step.Pose(AnimKind.Idle, Rnd.Range(1, 3)) },
		};
		// With a remembered HomeX there is a 50% chance to head back, by walking on the floor or
		// by jumping down otherwise.
		if (HomeX is double h && Rnd.Next() < 0.5)
		{
			if (Support.Kind == SupportKind.Floor) plan.Add(new Step.Walk(h));
			else { var jd = JumpDownPlan(); if (jd is not null) plan.AddRange(jd); }
		}
		// HomeX is cleared whether or not the cat went home.
		HomeX = null;
		return plan;
	}

	internal List<Step>? FleePlan()
	{
		// Flees from HomeX when set, otherwise from the current X; Avoid stores that point with an
		// expiry 240 clock units ahead.
		double src = (HomeX ?? Pos.X);
		HomeX = null;
		Avoid = (src, Clock + 240);
		var lead = new List<Step>();
		// Each branch starts with lead, so the cat always flees from the front layer.
		if (Z != ZMode.Front) lead.Add(new Step.Z(ZMode.Front));
		var r = WalkRange();
		var hideShort = new List<Step>
		{
			new Step.Pose(Rnd.Bool() ? AnimKind.Sleep : AnimKind.Loaf, Rnd.Range(3, 6)),
			new Step.Pose(AnimKind.Loaf, Rnd.Range(8, 20)),
		};
		if (CanClimb && Rnd.Next() < 0.35)
		{
			var jp = JumpToPlatformPlan();
			// A jump counts as an escape only if it lands more than 400*D from the source; its
			// walks are then rebuilt with true as the second argument.
			if (jp is not null && jp[^1] is Step.Jump j && Abs(j.Target.X - src) > 400 * D)
			{
				var plan = new List<Step>(lead);
				plan.AddRange(jp.Select(s => s is Step.Walk w ? new Step.Walk(w.X, true) : s));
				plan.AddRange(hideShort);
				return plan;
			}
		}
		if (CanHide && Rnd.Next() < 0.35)
		{
			var hide = HidePlan(src);
			if (hide is not null)
			{
				var plan = new List<Step>(lead);
				plan.AddRange(hide);
				return plan;
			}
		}
		// This fallback, like the hide and jump choices above, is tried only if the earlier
		// options returned nothing.
		if (IsOnPlatform)
		{
			var down = JumpDownPlan();
			if (down is not null)
			{
				var plan = new List<Step>(lead);
				plan.AddRange(down);
				plan.Add(new Step.Pose(AnimKind.Idle, 0.3));
				return plan;
			}
		}
		double lo = r.Lo + Rnd.Range(0.0, 0.2) * r.Length;
		double hi = r.Hi - Rnd.Range(0.0, 0.2) * r.Length;
		// Runs to whichever end is farther from the source; range 0..1000, src 300, lo 100, hi 900
		// gives 200 vs 600, so 900.
		double ex = Abs(lo - src) > Abs(hi - src) ? lo : hi;
		var runAway = new List<Step>(lead);
		runAway.Add(new Step.Walk(ex, true));
		runAway.AddRange(hideShort);
		return runAway;
	}

	internal List<Step>? BegPlan()
	{
		var m = Mouse;
		var plan = new List<Step>();
		if (Z != ZMode.Front) plan.Add(new Step.Z(ZMode.Front));
		var r = WalkRange();
		bool near = Abs(m.Y - Pos.Y) < 420 * D && World.ScreenFor(m) == World.ScreenFor(Pos);

		// 60% of the time, a platform cat jumps down and meows when the mouse is more than 120*D
		// below it or not near.
		if (IsOnPlatform && (m.Y > Pos.Y + 120 * D || !near) && Rnd.Next() < 0.6)
		{
			var jd = JumpDownPlan();
			if (jd is not null) { plan.AddRange(jd); plan.Add(new Step.Once(AnimKind.Meow)); return plan; }
		}
		if (near)
		{
			double dir = m.X > Pos.X ? -1 : 1;
			double sx = r.Clamp(m.X + dir * CatW * Rnd.Range(0.4, 0.9));
			// A walk shorter than half a cat width is skipped; the walk flag turns true once
			// hunger or thirst exceeds 0.85.
			if (Abs(sx - Pos.X) > CatW * 0.5) plan.Add(new Step.Walk(sx, Max(Hunger, Thirst) > 0.85));
		}
		// Dogs beg first and then also run the meow sequence below.
		if (IsDog) plan.AddRange(new Step[] { Step.FaceMouseStep, new Step.Pose(AnimKind.Beg, Rnd.Range(1.5, 2.5)) });
		plan.AddRange(new Step[]
		{
			Step.FaceMouseStep, new Step.Once(AnimKind.Meow), new Step.Pose(AnimKind.Idle, Rnd.Range(0.8, 1.6)),
			Step.FaceMouseStep, new Step.Once(AnimKind.Meow),
			Rnd.Bool() ? new Step.Pose(AnimKind.LookAround, Rnd.Range(1.5, 3.0)) : new Step.Pose(AnimKind.Idle, Rnd.Range(1.5, 3.0)),
		});
		return plan;
	}
}
