/*
 * Shared engine enums for home presence, cat-flap phases, prop kinds, support surfaces, wall sides
 * and z placement, plus IHost, through which the engine reads the mouse and time, gets sprites per
 * profile and asks for prop sizes.
 */
using Tierfamilie.Core.Art;
using Tierfamilie.Core.Model;

namespace Tierfamilie.Core.Engine;

public enum HomeMode
{
    Here, Arriving, Leaving, Away,
}

public enum FlapPhase
{
    Closed, Opening, Open, Closing,
}

public interface IHost
{
    Vec Mouse { get; }

    DateTime Now { get; }

    SpriteSet SpritesFor(CatProfile profile);

    (int Width, int Height) PropSize(PropKind kind, string style);
}

public enum PropKind
{
    Bowl,
    DogBowl,
    Fountain,
    Litter,
}

public enum SupportKind
{
    Air,
    Floor,
    Platform,
    Wall,
    Held,
}

public enum WallSide
{
    Left,
    Right,
}

public enum ZKind
{
    Front,
    Behind,
    On,
}
