namespace Tierfamilie.Core.Engine;

/// <summary>
/// Position, Geschwindigkeit und Stütze. Frei von jedem UI. Swift hängte diese in
/// `CatWindow` und `PropWindow` doppelt aufgebaute Teile an eine Basis.
/// </summary>
public sealed class Body   // kein record: Pos/Vel/Support/_supportFrame sind Zustände,
                          // nicht die Identität des Körpers
{
    /// <summary>
    /// Pos is the bottom centre of the body. Y grows downward, so a negative Vel.Y means rising.
    /// </summary>
    public Vec Pos;
    public Vec Vel;
    public Support Support;

    /// Das Fenster, auf dem man sitzt, wie es beim letzten Lesen stand. So
    /// erkennt der Tick, dass Dock oder Finder es bewegt hat.
    private Rect? _supportFrame;

    /// <summary>
    /// Allows one bounce per drop. Fall sets it, so a body that loses its footing never bounces.
    /// </summary>
    private bool _bounced;

    /// Fangen per Maus (`Held`) — die Stütze ist ein Strick, nicht ein Boden.
    public bool Resting
    {
        get
        {
            switch (Support.Kind)
            {
                case SupportKind.Floor:
                case SupportKind.Platform:
                case SupportKind.Wall:
                    return true;

                case SupportKind.Air:
                case SupportKind.Held:
                    return false;
            }
            // Any kind not listed counts as resting.
            return true;
        }
    }

    public Body(Vec pos)
    {
        Pos = pos;
        Support = Support.Air;
    }

    public void Step(World world, double dt, double hw, double gravity)
    {
        switch (Support.Kind)
        {
            case SupportKind.Air:
            {
                // Flug
                double prevY = Pos.Y;
                // Gravity changes the velocity before the position moves, so a landing already
                // uses this step's speed.
                Vel = new Vec(Vel.X, Vel.Y + gravity * dt);
                Pos += Vel * dt;
                world.KeepInRoom(ref Pos, ref Vel, hw, 0.4);

                // Landing is only checked while moving down; a rising body passes up through
                // platforms.
                if (Vel.Y < 0) return;

                // `prevY` ist die untere Kante (Y wächst nach unten) — sie darf in die
                // Fläche rutschen, aber nur bis `Tol` hinein.
                if (world.Landing(Pos.X, prevY, Pos.Y) is not { } hit) return;

                Pos = Pos with { Y = hit.Y };

                // Only a hard landing bounces, and only once. For example, 800 down becomes 200
                // up, and X keeps 45 %.
                if (!_bounced && Vel.Y > 500)
                {
                    // einmal abprallen
                    _bounced = true;
                    Vel = new Vec(Vel.X * 0.45, -(Vel.Y * 0.25d));
                    // Starts half a unit above the surface, so the next step lands again from
                    // above.
                    Pos = Pos with { Y = Pos.Y - 0.5 };
                    return;
                }

                Vel = Vec.Zero;

                Support = hit.Support;
                // The frame is kept only for platforms; it is the reference for following a moved
                // window.
                _supportFrame = hit.Support.IsPlatform ? world.Window(hit.Support.Win)?.Frame : null;
                break;
            }
            case SupportKind.Floor:
                // Floor height is looked up again each step from 10 above the feet.
                Pos = Pos with { Y = world.FloorY(Pos.X, Pos.Y - 10) };   // folgt dem Bildpunkt, nimmt nichts weg
                break;

            case SupportKind.Platform:
            {
                if (world.Window(Support.Win) is not { } win ||
                    !world.Platforms.TryGetValue(Support.Win, out var pl))
                {
                    Fall(); return;
                }

                // Hat das Fenster sich verschoben, rückt man mit.
                if (_supportFrame is var prev && prev is not null && prev.Value != win.Frame)
                    Pos = Pos with { X = Pos.X + win.Frame.Left - prev.Value.Left };
                _supportFrame = win.Frame;

                Pos = Pos with { Y = pl.Y };

                // Walking past the end of every segment drops the body.
                if (!pl.Segments.Any(s => s.Contains(Pos.X))) Fall();
                break;
            }
            case SupportKind.Held:
                // While held, the position belongs to whoever holds it.
                break;

            default:
                Fall();
                break;
        }
    }

    /// löst Halt; die Schwerkraft nimmt es beim nächsten Schritt auf.
    public void Fall()
    {
        Support = Support.Air;
        Vel = Vec.Zero;
        _bounced = true;                 // ein Fenster, das wegbricht, springt nicht
        _supportFrame = null;
    }

    /// lässt los, mit der mitgegebenen Geschwindigkeit.
    public void Drop(Vec at, Vec vel)
    {
        Pos = at;
        Vel = vel;
        Support = Support.Air;
        _bounced = false;
        _supportFrame = null;
    }

    /// setzt auf einen Fund; die Höhe ist die des Fundes.
    public void Place(LandingHit hit, double x, World world)
    {
        Pos = new Vec(x, hit.Y);
        Vel = Vec.Zero;
        Support = hit.Support;
        _supportFrame = hit.Support.IsPlatform ? world.Window(hit.Support.Win)?.Frame : null;
    }
}
