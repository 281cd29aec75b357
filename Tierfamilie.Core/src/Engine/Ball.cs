/*
 * Simulates a single ball that can be carried by a cat, dragged with the mouse, thrown, kicked, or
 * left to fly, roll and rest on the floor or on window platforms. Tick advances one frame: it
 * first resolves carrying, then runs the physics for the current Support kind. The mouse handlers
 * move the ball into and out of the Held state. Drop, Throw and Kick each reset the support and
 * the remembered window frame, so the next Tick starts from free flight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Tierfamilie.Core.Art;

namespace Tierfamilie.Core.Engine
{
    public sealed class Ball
    {
        /// <summary>
        /// Source of the scale factors S (sizes) and D (speeds), gravity, the world geometry and
        /// the cat list, all read on every tick.
        /// </summary>
        private Scene _scene;
        /// <summary>
        /// Pos and Vel are public fields rather than properties because World.KeepInRoom takes them
        /// by ref.
        /// </summary>
        public Vec Pos;
        public Vec Vel;
        public Support Support;
        /// <summary>
        /// Window frame seen on the previous platform tick; it is compared with the current frame
        /// so the ball follows a moving window.
        /// </summary>
        private Rect? _supportFrame;
        private bool _dragging;
        private bool _dragMoved;
        private Vec _dragStart;
        private Vec _grab;
        /// <summary>
        /// Recent pointer samples as (time, position), kept to at most 8 while dragging, used by
        /// MouseUp to estimate the throw velocity.
        /// </summary>
        private readonly List<(double, Vec)> _samples;

        public Ball(Scene scene, Vec at)
        {
            _scene = scene;
            Pos = at;
            Support = Support.Air;
            _samples = new List<(double, Vec)>();
            ThrownFrom = at;
        }

        public Cat CarriedBy { get; internal set; }
        public Vec ThrownFrom { get; private set; }
        public double Turn { get; private set; }
        /// <summary>
        /// Scales with the scene, so the rolling angle in Tick (distance / Radius) stays correct at
        /// any scale.
        /// </summary>
        public double Radius => 4.5 * _scene.S;
        public bool Visible => CarriedBy == null;
        public bool Held => Support.Kind == SupportKind.Held;

        public bool InAir => Support.Kind == SupportKind.Air && CarriedBy == null;
        public bool OnWindow => Support.Kind == SupportKind.Platform && CarriedBy == null;
        public bool OnFloor => Support.Kind == SupportKind.Floor && CarriedBy == null;
        /// <summary>
        /// True when the ball rests on a surface with horizontal speed below 20 * D; this stays
        /// true while it rolls slowly.
        /// </summary>
        public bool Still => !InAir && !Held && Math.Abs(Vel.X) < 20 * _scene.D;

        /// <summary>
        /// Frame(2) switches every half turn, so the two glyphs alternate as the ball rolls.
        /// </summary>
        public Glyph Picture => Frame(2) != 0 ? Glyph.BallTurned : Glyph.Ball;

        /// <summary>
        /// Maps the rolling angle onto count frames per full turn. With count 2 and Turn = -1 rad,
        /// floor(-0.318) = -1, and -1 % 2 = -1, which becomes 1 after the correction; C# % keeps
        /// the sign of the dividend.
        /// </summary>
        public int Frame(int count)
        {
            if (count <= 1) return 0;
            int f = (int)Math.Floor(Turn / (2 * Math.PI) * count) % count;
            return f < 0 ? f + count : f;
        }

        /// <summary>
        /// Carrying takes priority over physics, then the Support kind selects the motion. Turn is
        /// updated at the end only when the ball was not carried and not held.
        /// </summary>
        public void Tick(double dt)
        {
            World world = _scene.World;
            if (CarriedBy != null)
            {
                // When the carrier is gone, exited or hidden, the ball is released 6 * S above the
                // carrier with no velocity. It then falls through into the Air case in this same
                // tick.
                if (!_scene.Cats.Contains(CarriedBy) || CarriedBy.Exited || CarriedBy.Hidden)
                {
                    Vec p = CarriedBy.Pos; p.Y = CarriedBy.Pos.Y - 6 * _scene.S;
                    Drop(p, Vec.Zero);
                }
                else
                {
                    // A carried ball just follows the carrier's mouth and skips physics and
                    // turning.
                    Pos = CarriedBy.MouthPos;
                    return;
                }
            }

            double d = _scene.D;
            switch (Support.Kind)
            {
                case SupportKind.Held:
                    return;
                case SupportKind.Air:
                    {
                        // Landing needs the Y before this step to detect a surface crossed between
                        // the old and the new position.
                        double startedAt = Pos.Y;
                        Vel += new Vec(0, _scene.Gravity * dt);
                        Pos += Vel * dt;
                        world.KeepInRoom(ref Pos, ref Vel, Radius, 0.6);
                        // Landings are tested only while moving down, so a ball rising through a
                        // platform is not caught.
                        if (Vel.Y >= 0)
                        {
                            if (world.Landing(Pos.X, startedAt, Pos.Y) is LandingHit landed)
                            {
                                Pos = new Vec(Pos.X, landed.Y);
                                // A fast landing bounces: for example Vel.Y = 400 * D becomes -200
                                // * D, and horizontal speed drops to 80%. Slower landings settle
                                // on the surface.
                                if (Vel.Y > 260 * d)
                                {
                                    Vel = new Vec(Vel.X * 0.8, -Vel.Y * 0.5);
                                    Pos = new Vec(Pos.X, Pos.Y - 0.5); // sonst landet der Hochwurf wieder drauf
                                }
                                else
                                {
                                    Vel = new Vec(Vel.X, 0);
                                    Support = landed.Support;
                                    // For a platform, the current window frame is remembered as
                                    // the baseline for following that window.
                                    _supportFrame = landed.Support.IsPlatform ? world.Window(landed.Support.Win)?.Frame : null;
                                }
                            }
                        }
                    }
                    break;
                case SupportKind.Floor:
                    Roll(dt);
                    // Pins Y to the floor, searching from 10 units above so a slightly sunken
                    // position still finds it.
                    Pos = new Vec(Pos.X, world.FloorY(Pos.X, Pos.Y - 10));
                    break;
                case SupportKind.Platform:
                    {
                        TrackedWindow? w = world.Window(Support.Win);
                        // The ball falls if its window or platform no longer exists.
                        if (w == null || !world.Platforms.TryGetValue(Support.Win, out Platform plat))
                        {
                            Fall();
                            break;
                        }
                        if (_supportFrame is Rect before && before != w.Frame)
                            Pos = new Vec(Pos.X + w.Frame.Left - before.Left, Pos.Y);
                        _supportFrame = w.Frame;
                        Roll(dt);
                        Pos = new Vec(Pos.X, plat.Y);
                        // Rolling off every segment of the platform starts a fall.
                        if (!plat.Segments.Any(s => s.Contains(Pos.X)))
                            Fall();
                        break;
                    }
                default:
                    Fall();
                    break;
            }
            // Rolling without slipping: the angle grows by the distance moved divided by the
            // radius.
            Turn += Vel.X * dt / Radius;
        }

        /// <summary>
        /// Applies a constant deceleration of 420 * D per second and clears vertical speed. For
        /// example, Vel.X = 100 with D = 1 and dt = 0.1 loses 42 and becomes 58. A speed at or
        /// below one step's friction stops outright, so the sign never flips.
        /// </summary>
        private void Roll(double dt)
        {
            if (Vel.X == 0) return;
            double friction = 420 * _scene.D * dt;
            Vel = Math.Abs(Vel.X) <= friction ? Vec.Zero : new Vec(Vel.X - Math.Sign(Vel.X) * friction, 0);
            Pos += new Vec(Vel.X * dt, 0);
            _scene.World.KeepInRoom(ref Pos, ref Vel, Radius, 0.5);
        }

        /// <summary>
        /// Keeps horizontal speed so the ball continues sideways off an edge, and clears any
        /// vertical speed before gravity takes over.
        /// </summary>
        private void Fall()
        {
            Support = Support.Air;
            Vel = new Vec(Vel.X, 0);
            _supportFrame = null;
        }

        /// <summary>
        /// Releases the ball into free flight from any state. It neither changes ThrownFrom nor
        /// notifies the scene.
        /// </summary>
        public void Drop(Vec p, Vec v)
        {
            CarriedBy = null;
            Pos = p;
            Vel = v;
            Support = Support.Air;
            _supportFrame = null;
        }

        /// <summary>
        /// Drop plus recording the start point and telling the scene that a throw happened.
        /// </summary>
        public void Throw(Vec p, Vec v)
        {
            Drop(p, v);
            ThrownFrom = p;
            _scene.BallThrown();
        }

        public void Kick(Vec v)
        {
            // Kicks are ignored while a cat carries the ball or the mouse holds it.
            if (CarriedBy != null || Held) return;
            Vel = v;
            Support = Support.Air;
            _supportFrame = null;
        }

        public void MouseDown(Vec p, double now)
        {
            if (!Visible) return;
            _dragging = true;
            _dragMoved = false;
            _dragStart = p;
            // Stores the offset between the ball and the pointer, so dragging keeps that offset
            // instead of snapping the ball's centre to the cursor.
            _grab = Pos - p;
            _samples.Clear();
            _samples.Add((now, p));
        }

        public void MouseDragged(Vec p, double now)
        {
            if (!_dragging) return;
            // Movements under 4 units are ignored until the first real move, so a click does not
            // count as a drag.
            if (!_dragMoved && p.DistanceTo(_dragStart) < 4) return;
            _dragMoved = true;
            Support = Support.Held;
            Vel = Vec.Zero;
            Pos = p + _grab;
            _samples.Add((now, p));
            if (_samples.Count > 8) _samples.RemoveAt(0);
        }

        public void MouseUp(Vec p, double now)
        {
            if (!_dragging) return;
            _dragging = false;
            double d = _scene.D;
            if (!_dragMoved)
            {
                // A click without dragging tosses the ball away from the side that was clicked: a
                // click left of centre sends it right. It uses random speeds of 180–260 * D
                // sideways and 280–380 * D upward, starting one unit higher.
                Throw(new Vec(Pos.X, Pos.Y - 1),
                    new Vec((p.X < Pos.X ? 1 : -1) * Rnd.Range(180, 260) * d, -Rnd.Range(280, 380) * d));
                return;
            }
            // Only samples from the last 0.1 s are used. At least two are needed, more than 10 ms
            // apart; velocity is the first-to-last displacement over that time, so 30 units in
            // 0.05 s gives 600 per second.
            List<(double t, Vec p)> recent = _samples.Where(s => now - s.Item1 < 0.1).ToList();
            Vec v = Vec.Zero;
            if (recent.Count >= 2 && recent.Last().Item1 - recent.First().Item1 > 0.01)
                v = (recent.Last().Item2 - recent.First().Item2) * (1 / (recent.Last().Item1 - recent.First().Item1));
            double maxSpeed = 2400 * d;
            // Caps the speed at 2400 * D and keeps its direction.
            if (v.Length > maxSpeed) v *= maxSpeed / v.Length;
            // Release speeds above 250 * D count as a throw; slower releases are treated as
            // putting the ball down.
            if (v.Length > 250 * d)
            {
                Throw(Pos, v);
                return;
            }
            // A slow release within 14 * D of a platform snaps the ball onto it. Otherwise the
            // ball drops with the small release velocity.
            if (_scene.World.NearbyPlatform(Pos.X, Pos.Y, 14 * d) is LandingHit landed)
            {
                Drop(Pos, Vec.Zero);
                Pos = new Vec(Pos.X, landed.Y);
                Support = landed.Support;
                _supportFrame = landed.Support.IsPlatform ? _scene.World.Window(landed.Support.Win)?.Frame : null;
            }
            else
                Drop(Pos, v);
        }
    }
}
