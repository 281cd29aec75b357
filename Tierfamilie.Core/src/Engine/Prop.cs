namespace Tierfamilie.Core.Engine;

/// <summary>
/// Each switch throws for an unlisted kind, so a new PropKind needs a case in all three.
/// </summary>
public static class PropKinds
{
    /// Beschriftung im Menü und im Protokoll.
    public static string Title(this PropKind k) => k switch
    {
        PropKind.Bowl    => "Katzennapf",
        PropKind.DogBowl => "Hundenapf",
        PropKind.Fountain => "Trinkbrunnen",
        PropKind.Litter  => "Katzenklo",
        _ => throw new ArgumentOutOfRangeException(nameof(k), k, "Neues Requisit: hier einen eigenen Fall anlegen."),
    };

    /// Name im Atlas — und der Name der Bilddatei.
    public static string SpriteName(this PropKind k) => k switch
    {
        PropKind.Bowl    => "bowl",
        PropKind.DogBowl => "dogBowl",
        PropKind.Fountain => "fountain",
        PropKind.Litter  => "litter",
        _ => throw new ArgumentOutOfRangeException(nameof(k), k, "Neues Requisit: hier einen eigenen Fall anlegen."),
    };

    /// So groß muss eine Hilfsgrafik sein, damit das Objekt auch ohne die Datei bleibt.
    public static (int W, int H) FallbackSize(this PropKind k) => k switch
    {
        PropKind.Bowl    => (32, 22),
        PropKind.DogBowl => (36, 24),
        PropKind.Fountain => (34, 32),
        PropKind.Litter  => (86, 40),
        _ => throw new ArgumentOutOfRangeException(nameof(k), k, "Neues Requisit: hier einen eigenen Fall anlegen."),
    };

    /// Eine Schüssel, nichts anderes — das Futter und der Alarm fragen nur danach.
    public static bool IsBowl(this PropKind k) => k is PropKind.Bowl or PropKind.DogBowl;
}

/// Ein aufgestelltes Ding. Frei von jedem UI — die Grafik, Menü und Maus hängen
/// außen dran. Vordergrund und Zuordnung lebten vorher getrennt zwischen PropWindow
/// und PropsController.
public sealed class Prop
{
    public PropKind Kind { get; }
    public Body Body { get; }

    /// Breite und Höhe eines Bildausschnittes im Eigenmaß, je Requisit.
    public int FrameWidth { get; }
    public int FrameHeight { get; }

    /// Das Wort, das in diesem Raum dafür steht — sonst schriebe die Oberfläche
    /// „Auf den Boden" bei einem Katzenklo.
    public string Style { get; init; } = "";

    private readonly Scene _scene;
    private bool _dragging, _dragMoved;
    private Vec _dragStart, _grab;

    /// Wer gerade daran arbeitet. Wer es wegzieht, lässt los.
    public Cat? UsedBy;

    /// Laufzeit der Animation; treibt den Strahl des Trinkbrunnens.
    public double AnimTime;

    public Prop(Scene scene, PropKind kind, Vec at, int frameWidth, int frameHeight)
    {
        _scene = scene;
        Kind = kind;
        Body = new(at);
        FrameWidth = frameWidth;
        FrameHeight = frameHeight;
    }

    /// Ein Pixel der Vorlage misst S / 3.
    public double PixelScale => _scene.S / 3.0;

    /// <summary>
    /// Screen size is the frame size times S/3; with S = 3 the litter box is 86 wide.
    /// </summary>
    public double Width => FrameWidth * PixelScale;
    public double Height => FrameHeight * PixelScale;
    public bool Dragging => _dragging;

    /// Die Stelle, an der die Katze ankommt, und ob sie dabei nach rechts schaut.
    public (double X, bool Right) Spot(Cat cat)
    {
        // Ins Katzenklo steigt man in der Mitte.
        if (Kind == PropKind.Litter) return (Body.Pos.X, cat.Pos.X < Body.Pos.X);

        // A cat at or left of the centre gets the spot on the left and the flag true; a tie goes
        // this way.
        var faceRight = cat.Pos.X <= Body.Pos.X;
        // Example: Width 30 and MouthOffset 10 give 9 + 9 = 18 from the centre.
        var reach = Width * 0.30 + cat.MouthOffset * 0.9;
        return (faceRight ? Body.Pos.X - reach : Body.Pos.X + reach, faceRight);
    }

    /// Das Katzenklo hängt ein Stück über dem Boden: 35 % der Höhe.
    /// Alles andere steht mit seiner Standfläche auf dem Boden.
    public double Lift => Kind == PropKind.Litter ? Height * 0.35 : 0;

    /// Welches Bild des Streifens gerade zeigt. Je Requisit worüber es sich richtet,
    /// und ein Bild je Wirkzustand.
    public int FrameIndex(int frameCount) => Kind switch
    {
        PropKind.Bowl or PropKind.DogBowl => SchuesselBild(_scene.PropState.Level(Kind), frameCount),
        PropKind.Fountain              => _scene.PropState.FountainOn && frameCount >= 2 ? 1 + (int)(AnimTime * 7) % (frameCount - 1) : 0,
        PropKind.Litter                => 0,
        _ => throw new ArgumentOutOfRangeException(nameof(Kind), Kind, null),
    };

    /// Leer, halb voll oder voll — nie über das letzte Bild hinaus.
    private static int SchuesselBild(double level, int frameCount) =>
        Math.Min(level <= 0.001 ? 0 : level <= 0.5 ? 1 : 2, frameCount - 1);

    public void Tick(double dt)
    {
        AnimTime += dt;
        // While dragged, physics pauses and the mouse alone sets the position.
        if (!_dragging) Body.Step(_scene.World, dt, Width / 2, _scene.Gravity);
    }

    /// <summary>
    /// Converts the bottom-centre position to a rounded top-left corner.
    /// </summary>
    public Vec Origin => new(Math.Round(Body.Pos.X - Width / 2), Math.Round(Body.Pos.Y - Height));

    // MARK: Ziehen

    public void MouseDown(Vec p)
    {
        _dragging = true;
        _dragMoved = false;
        _dragStart = p;
        // The offset keeps the grabbed point under the cursor instead of jumping to the centre.
        _grab = Body.Pos - p;
    }

    public void MouseDragged(Vec p)
    {
        if (!_dragging) return;
        // Under 4 units from the press it is still a click, not a drag.
        if (!_dragMoved && p.DistanceTo(_dragStart) < 4) return;   // Schwelle gegen das Zittern

        if (!_dragMoved)
        {
            _dragMoved = true;
            // Done only on the first real move: the cat using it is told once and loses it.
            if (UsedBy is not null) { UsedBy.PropTakenAway(); UsedBy = null; }
        }
        // Held makes Resting false for as long as the drag lasts.
        Body.Support = Support.Held;
        Body.Pos = p + _grab;
    }

    public void MouseUp(Vec p)
    {
        if (!_dragging) return;
        _dragging = false;

        // A click leaves the position alone and does not report a move.
        if (!_dragMoved) { _scene.ClickedProp(this); return; }

        var world = _scene.World;
        // Snaps to a platform within 14 × D; otherwise it drops straight down from rest.
        if (world.NearbyPlatform(Body.Pos.X, Body.Pos.Y, 14 * _scene.D) is { } hit)
            Body.Place(hit, Body.Pos.X, world);     // Fenster-/Dock-/Menüleistenkante nimmt es an; die Höhe bleibt die der Kante
        else
            Body.Drop(Body.Pos, Vec.Zero);           // fällt ohne Schwung

        // Reported after both placing and dropping.
        _scene.PropMoved(this);
    }
}
