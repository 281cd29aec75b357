namespace Tierfamilie.Core.Engine;

/// <summary>
/// Die Katzenklappe in der Wand. Geht oder kommt ein Tier, öffnet sie sich
/// und schließt danach wieder.
/// </summary>
public sealed class CatFlap(Scene scene)
{
    private readonly Scene _scene = scene;
    private double _t;
    public Vec Pos { get; internal set; }
    public FlapPhase Phase { get; private set; }
    public int FrameIndex { get; private set; }
    public bool IsOpen => Phase == FlapPhase.Open;
    /// <summary>Aus am Menü - die Katze geht trotzdem rein.</summary>
    public bool Visible { get; internal set; }
    public int Inward { get; internal set; } = 1;

    /// <summary>
    /// Das Bild der Klappe mit ihrem Abspielplan; ohne es greifen die Werte unten.
    /// </summary>
    public Art.FlapArt? Art { get; set; }
    /// <summary>
    /// These fallback sizes in frame pixels apply while no Art is set.
    /// </summary>
    private int FrameW => Art?.FrameWidth ?? 72;
    private int FrameH => Art?.FrameHeight ?? 75;
    private (int X, int Y, int W, int H) Door => Art?.Door ?? (12, 15, 48, 52);

    /// <summary>
    /// Scale is the scene's S divided by 3. With S = 3 it is 1, so the fallback width is 72.
    /// </summary>
    public double Scale => _scene.S / 3;
    public double Width => FrameW * Scale;
    public double Height => FrameH * Scale;
    /// <summary>Oben links des ganzen Bildes – sitzt unten mittig auf Pos.</summary>
    public Vec Origin => new(Pos.X - (Door.X + Door.W / 2d) * Scale, Pos.Y - Height);

    // Rückfälle, wenn das Bild keinen Zeitplan mitbringt.
    private static readonly double[] OpeningDefault = [.06, .06, .07, .08];
    private static readonly double[] ClosingDefault = [.07, .07, .07, .08, .09, .11];

    /// <summary>Die Phase als Name.</summary>
    public string PhaseName => Phase switch
    {
        FlapPhase.Opening => "opening", FlapPhase.Open => "open",
        FlapPhase.Closing => "closing", _ => "closed",
    };

    private IReadOnlyList<double> Durations(FlapPhase ph)
    {
        var f = Art?.Frames(ph == FlapPhase.Opening ? "opening" : "closing");
        // Art timings are used only when the art has at least one frame for that phase.
        return f is { Count: > 0 } ? [.. f.Select(x => x.Duration)]
            : ph == FlapPhase.Opening ? OpeningDefault : ClosingDefault;
    }

    private void Begin(FlapPhase ph) { Phase = ph; FrameIndex = 0; _t = 0; }

    /// <summary>
    /// Closed and Open only switch phase here; frames start advancing on the next tick. Opening
    /// ignores wantOpen and runs to Open, and only then begins closing.
    /// </summary>
    internal void Tick(double dt, bool wantOpen)
    {
        switch (Phase)
        {
            case FlapPhase.Closed:
                if (wantOpen) Begin(FlapPhase.Opening);
                return;
            case FlapPhase.Open:
                if (!wantOpen) Begin(FlapPhase.Closing);
                return;
            case FlapPhase.Closing:
                if (wantOpen)
                {
                    // Reversing restarts Opening at frame 0, not from the current closing frame.
                    Begin(FlapPhase.Opening); // wieder auf, sie ist gerade da
                    return;
                }
                break;
        }
        var d = Durations(Phase);
        _t += dt;
        // Leftover time carries over, so one tick can pass several frames. Example: .06, .06 with
        // dt .13 advances two frames and keeps .01.
        while (FrameIndex < d.Count && _t >= d[FrameIndex])
        {
            _t -= d[FrameIndex];
            FrameIndex++;
        }
        if (FrameIndex < d.Count) return;

        // Begin resets _t, so time left over past the last frame is dropped.
        Begin(Phase == FlapPhase.Opening ? FlapPhase.Open : FlapPhase.Closed);
    }
}
