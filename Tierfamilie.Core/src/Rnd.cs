namespace Tierfamilie.Core;

/// <summary>The engine's one source of chance.</summary>
public static class Rnd
{
    public static readonly Random R = new();

    /// <summary>A number in [lo, hi).</summary>
    public static double Range(double lo, double hi) => lo + R.NextDouble() * (hi - lo);

    /// <summary>An integer from lo to hi, both ends included.</summary>
    public static int Int(int lo, int hi) => R.Next(lo, hi + 1);

    public static bool Bool() => R.Next(2) == 0;

    /// <summary>A number in [0, 1).</summary>
    public static double Next() => R.NextDouble();

    public static T Pick<T>(IReadOnlyList<T> items) => items[R.Next(items.Count)];
}
