using System.Text.Json.Nodes;

namespace Tierfamilie.Core.Account;

/// <summary>
/// The needs a cat revisits. These four are what a profile carries and therefore what has to
/// travel between profiles and computers.
/// </summary>
public static class CatState
{
    public const string Affection = "affection";
    public const string Hunger = "hunger";
    public const string Thirst = "thirst";
    public const string Bladder = "bladder";

    public static readonly string[] Keys = { Affection, Hunger, Thirst, Bladder };

    /// <summary>The numeric values of a cat's state.</summary>
    public static Dictionary<string, double> Numbers(JsonObject? state)
    {
        Dictionary<string, double> numbers = new Dictionary<string, double>();
        // A missing state yields an empty dictionary, never null.
        if (state is null) return numbers;

        foreach (var (key, node) in state)
        {
            // Only values readable as double are kept. Keys outside the four needs are kept too
            // when numeric.
            if (node is JsonValue v && v.TryGetValue(out double n)) numbers[key] = n;
        }
        return numbers;
    }
}
