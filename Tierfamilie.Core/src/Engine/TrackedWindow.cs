namespace Tierfamilie.Core.Engine;

// MARK: Wie World den Fenstersatz liest
//
// Ein Fenster mit Nummer und Rechteck, ein Bildschirm mit Gesamt- und Arbeitsfläche.

public sealed record TrackedWindow(long Id, Rect Frame);
/// <summary>
/// Bounds is the whole screen, Work the working area inside it.
/// </summary>
public sealed record Display(Rect Bounds, Rect Work);
