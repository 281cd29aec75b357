using Tierfamilie.Core.Art;

namespace Tierfamilie.Core.Engine;

public sealed partial class Cat
{
    /// <summary>
    /// Nach dem Gassi hat sie Durst und keine volle Blase mehr:
    /// ist der Brunnen an, läuft sie erst dorthin, dann legt sie sich schlafen.
    /// </summary>
    internal void BackFromGassi(double x, int inward)
    {
        // Thirst is raised to at least half and never lowered, so she is always thirsty on return.
        Thirst = Math.Max(Thirst, .5);
        Bladder = 0;
        // EnterAt places her and sets its own plan; the plan assigned below replaces it, so
        // EnterAt must come first.
        EnterAt(x, inward);
        var p = new List<Step> { new Step.Walk(x + inward * Rnd.Range(40, 70) * S),
                                 new Step.Once(AnimKind.Shake),
                                 new Step.Pose(AnimKind.Wag, Rnd.Range(1.2, 2)) };
        // The fountain stop is added only if the fountain exists and is switched on; otherwise she
        // goes straight to loafing and sleeping.
        if (Scene.PropOf(PropKind.Fountain) != null && Scene.PropState.FountainOn) p.Add(new Step.SeekProp(PropKind.Fountain));
        p.AddRange([new Step.Pose(AnimKind.Loaf, Rnd.Range(1, 2)), new Step.Pose(AnimKind.Sleep, Rnd.Range(120, 300))]);
        Plan = p;
    }

    /// <summary>Hat die Katze das Haus durch die Klappe verlassen? Sie wurde aus der Liste genommen.</summary>
    public bool Exited { get; internal set; }

    // === Persistenz & Import ===

    /// <summary>Alles, was von den Bedürfnissen dauerhaft ist. Der Rest ist Haltung.</summary>
    public Dictionary<string, double> State() => new()
    {
        ["affection"] = Affection, ["hunger"] = Hunger, ["thirst"] = Thirst, ["bladder"] = Bladder,
    };

    public void Adopt(IReadOnlyDictionary<string, double> st)
    {
        // Affection has a floor of .05, not 0. A missing key leaves the current value unchanged.
        if (st.TryGetValue("affection", out var a)) Affection = Math.Clamp(a, .05, 1);
        if (st.TryGetValue("hunger", out var h)) Hunger = Math.Clamp(h, 0, 1);
        if (st.TryGetValue("thirst", out var t)) Thirst = Math.Clamp(t, 0, 1);
        if (st.TryGetValue("bladder", out var b)) Bladder = Math.Clamp(b, 0, 1);
    }

    public void EnterAt(double x, int inward, bool fromOutside = false)
    {
        Pos = new(x, World.FloorY(x, World.Displays[0].Work.Bottom - 5));
        Support = Support.Floor;
        Vel = Vec.Zero;
        FacingRight = inward > 0;
        // A dog coming from outside gets the shake-and-wag plan below instead of this one.
        Plan = [new Step.Walk(x + inward * Rnd.Range(30, 75) * S),
                new Step.Pose(AnimKind.Idle, Rnd.Range(0.8, 1.6)),
                new Step.Once(AnimKind.Stretch)];
        // Ein Hund, der draußen schnuppern war, kommt nass vom Gassi.
        if (fromOutside && IsDog)
            Plan = [new Step.Walk(x + inward * Rnd.Range(30, 60) * S),
                    new Step.Once(AnimKind.Shake),
                    new Step.Pose(AnimKind.Wag, Rnd.Range(1.2, 2))];
        Current = null;
        SetAnim(AnimKind.Walk, false);
    }

    internal void HeadOut(Vec flap, bool gassi = false)
    {
        void FlapOnly() => Interrupt(
        [
            new Step.WalkOut(flap, LeaveSpeed(flap)), new Step.Exit(),
        ]);

        // Once she has left, there is nothing more to do.
        if (Exited) return;
        switch (Support.Kind)
        {
            case SupportKind.Floor:
                if (Plan.Any(s => s is Step.Exit)) return; // ist schon durch die Klappe unterwegs
                if (Z != ZMode.Front) SetZ(ZMode.Front); // von hinten über die Mauer spaziert sie nicht
                if (gassi && IsDog)
                    Interrupt(
                    [
                        new Step.Status("Geht Gassi"), Step.FaceMouseStep,
                        new Step.Pose(AnimKind.Wag, Rnd.Range(.8, 1.2)),
                        new Step.Pose(AnimKind.Jump, .45),
                        new Step.WalkOut(flap, LeaveSpeed(flap)), new Step.Exit(),
                    ]);
                else FlapOnly();
                break;
            case SupportKind.Platform:
            case SupportKind.Wall:
                StartFalling(); // fällt runter und läuft danach zur Klappe
                break;
            case SupportKind.Held:
                LetGo(); // fällt, und die Klappe kommt danach dran
                break;
        }
    }

    /// <summary>
    /// Katzenklappe ist gegangen, die Katze wollte auch weg - dann dreht sie jetzt um.
    /// </summary>
    internal void CancelExit()
    {
        if (Plan.Any(s => s is Step.Exit))
            Interrupt([new Step.Pose(AnimKind.Idle, 1)]);
    }

    private bool Covers(Span s) => s.Contains(Pos.X);

    public double LeaveSpeed(Vec flap)
    {
        // The runway is horizontal plus vertical distance. She never goes slower than the walking
        // pace, and a long runway speeds her up to cover it in LeaveSeconds. With S = 3 and Speed
        // ≤ 1 the floor is 165; a Speed below 1 does not slow her.
        double runway = Math.Abs(flap.X - Pos.X) + Math.Abs(flap.Y - Pos.Y),
               walkable = 165 * S / 3 * Math.Max(1, Settings.Speed);
        return Math.Max(walkable, runway / LeaveSeconds);
    }

    /// <summary>Geradeaus zur Klappe – springt, wo kein Weg mehr ist.</summary>
    private void WalkingOut(Step.WalkOut w, double dt)
    {
        double dx = w.To.X - Pos.X;
        // Within 1 px of the flap horizontally: done if the height is within 2*D, otherwise she
        // jumps the rest.
        if (Math.Abs(dx) < 1)
        {
            // Wenn ein Bildschirm höher liegt als der andere: springen.
            if (Math.Abs(w.To.Y - Pos.Y) <= 2 * D) FinishStep();
            else JumpOut(w, w.To);
            return;
        }
        double nx = Pos.X + Math.Sign(dx) * Math.Min(Math.Abs(dx), w.Speed * dt);
        // The next position lies outside every display's work area.
        if (!World.Displays.Any(d => nx >= d.Work.Left && nx < d.Work.Right))
        {
            // Kein Boden mehr – der Sprung landet am Rand des nächsten Bildschirms,
            // und von da läuft sie selbst weiter.
            var next = World.Displays.Where(d => dx > 0 ? d.Work.Left >= Pos.X : d.Work.Right <= Pos.X)
                .OrderBy(d => dx > 0 ? d.Work.Left : -d.Work.Right).FirstOrDefault();
            // The landing sits HalfW inside the edge so the whole body is on that screen.
            double fx = next == null ? w.To.X : dx > 0 ? next.Work.Left + HalfW : next.Work.Right - HalfW;
            JumpOut(w, new(fx, World.FloorY(fx, Pos.Y - 10 * D)));
            return;
        }
        double fy = World.FloorY(nx, Pos.Y - 10 * D);
        // A height change over 2*D cannot be walked. The jump reaches at most 40*S ahead and never
        // past the flap.
        if (Math.Abs(fy - Pos.Y) > 2 * D)
        {
            // Absatz: laufend nicht zu schaffen, aber diese Katze kann springen.
            double jx = Pos.X + Math.Sign(dx) * Math.Min(Math.Abs(dx), 40 * S);
            JumpOut(w, new(jx, World.FloorY(jx, Pos.Y - 10 * D)));
            return;
        }
        FacingRight = dx > 0; Pos = new(nx, fy);
        SetAnim(AnimKind.Run, false);
    }

    /// <summary>Springt zum Ziel; nach der Landung geht der Weg zur Klappe weiter.</summary>
    private void JumpOut(Step.WalkOut w, Vec to)
    {
        // The walk step goes back to the head of the plan, so the walk resumes after landing.
        Plan.Insert(0, w);
        Launch(to);
        _fallTo = to.Y;
    }

    private enum HoldMood { Calm, Wriggle, Escape }
}
