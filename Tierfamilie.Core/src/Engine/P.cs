namespace Tierfamilie.Core.Engine;

/// <summary>Short math names for the behaviour code (<c>using static</c>).</summary>
public static class P
{
    public static double Min(double a, double b) => Math.Min(a, b);
    public static double Max(double a, double b) => Math.Max(a, b);
    public static double Abs(double a) => Math.Abs(a);
    public static double Clamp(double v, double lo, double hi) => Math.Clamp(v, lo, Math.Max(lo, hi));
}
