using Tierfamilie.Core.Art;

namespace Tierfamilie.Core.Engine;

/// <summary>
/// One atomic thing a cat does. Behaviors are <i>compositional</i>: a
/// <see cref="Plan"/> is an ordered list of Steps, so a daily schedule is just
/// plans made of plans. Steps are pure data — the game's pathfinder,
/// interactions and animations consume them. Keeping them data-only is
/// what lets the whole cat simulation run (and be tested) in Core.
/// </summary>
public abstract record Step
{
    // ---- movement & orientation -------------------------------------

    /// <summary>Poses, then holds the pose for <c>Seconds</c>.</summary>
    public sealed record Pose(AnimKind Anim, double Seconds) : Step;
    /// <summary>Plays an animation and completes when it ends.</summary>
    public sealed record Once(AnimKind Anim) : Step;
    /// <summary>Walks to a world x, then waits for arrival.</summary>
    public sealed record Walk(double X, bool Run = false) : Step;
    /// <summary>Walks to a spot at the given speed, then waits.</summary>
    public sealed record WalkOut(Vec To, double Speed) : Step;
    public sealed record Face(bool Right) : Step;
    /// <summary>
    /// This holds the other Cat itself, so two FaceCat steps are equal only when Cat's own equality
    /// treats their targets as equal.
    /// </summary>
    public sealed record FaceCat(Cat Other) : Step;
    public sealed record FaceMouse : Step;
    public sealed record Climb(long Win, WallSide Side) : Step;
    public sealed record Jump(Vec Target) : Step;
    public sealed record Z(ZMode Mode) : Step;
    public sealed record ChaseMouse(double Limit) : Step;
    /// <summary>
    /// SeekTreat has no fields, so all its instances are equal under record equality. Sharing this
    /// one instance saves an allocation each time a plan adds the step.
    /// </summary>
    public static readonly Step SeekTreatStep = new SeekTreat();
    public sealed record SeekTreat : Step;
    public sealed record Eat(int TreatId) : Step;
    public sealed record SeekProp(PropKind Kind) : Step;
    public sealed record UseProp(PropKind Kind) : Step;
    public sealed record DoneProp(PropKind Kind) : Step;
    /// <summary>
    /// These shared instances work like SeekTreatStep: FaceMouse and Hearts carry no data, so one
    /// instance of each serves every plan.
    /// </summary>
    public static readonly Step FaceMouseStep = new FaceMouse();
    public static readonly Step HeartsStep = new Hearts();
    public sealed record Hearts : Step;
    public sealed record Status(string Text) : Step;

    // ---- routines ---------------------------------------------------

    public sealed record Heel(double Seconds) : Step;
    public sealed record Expect(double Seconds) : Step;

    // ---- interaction handshakes (the Sim applies the world effect) ---

    public sealed record FetchBall : Step;
    public sealed record DropBall : Step;
    public sealed record NudgeBowl(PropKind Kind) : Step;
    public sealed record Hiss : Step;
    public sealed record Sniff(double Seconds) : Step;
    public sealed record Scratch(int Count) : Step;
    public sealed record WaitFountain(double Seconds) : Step;
    public sealed record SeekWindow(long Win, double X, int Attempt) : Step;
    public sealed record Exit : Step;
}
