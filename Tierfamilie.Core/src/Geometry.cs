namespace Tierfamilie.Core;

/// <summary>A point or a velocity in screen pixels, Y down.</summary>
public struct Vec(double x, double y)
{
    public double X = x;
    public double Y = y;

    public static Vec Zero => default;

    public readonly double Length => Math.Sqrt(X * X + Y * Y);

    public readonly double DistanceTo(Vec o) => (this - o).Length;

    public static Vec operator +(Vec a, Vec b) => new(a.X + b.X, a.Y + b.Y);
    public static Vec operator -(Vec a, Vec b) => new(a.X - b.X, a.Y - b.Y);
    public static Vec operator *(Vec a, double k) => new(a.X * k, a.Y * k);

    public override readonly string ToString() => $"({X:0.#}, {Y:0.#})";
}

/// <summary>A screen rectangle: left, top, width, height; Y down.</summary>
public readonly record struct Rect(double X, double Y, double Width, double Height)
{
    public double Left => X;
    public double Top => Y;
    public double Right => X + Width;
    public double Bottom => Y + Height;
    public double MidX => X + Width / 2;
    public double MidY => Y + Height / 2;

    /// <summary>Half-open: the left and top edges belong to the rectangle, the right and bottom ones do not.</summary>
    public bool Contains(Vec p) => p.X >= Left && p.X < Right && p.Y >= Top && p.Y < Bottom;

    public bool Intersects(Rect o) => o.Left < Right && o.Right > Left && o.Top < Bottom && o.Bottom > Top;
}

/// <summary>A stretch from Lo to Hi along one axis.</summary>
public readonly record struct Span(double Lo, double Hi)
{
    public double Length => Hi - Lo;
    public double Mid => (Lo + Hi) / 2;

    public bool Contains(double v) => v >= Lo && v <= Hi;

    /// <summary>0 inside, else the distance to the nearer end.</summary>
    public double Gap(double v) => v < Lo ? Lo - v : v > Hi ? v - Hi : 0;

    public double Clamp(double v) => Math.Clamp(v, Lo, Math.Max(Lo, Hi));
}
