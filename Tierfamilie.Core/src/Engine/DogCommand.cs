/*
 * Lists the five commands a dog can be given.
 */
namespace Tierfamilie.Core.Engine;

public enum DogCommand
{
    Sit,
    Down,
    Paw,
    BegUp,
    Roll,
}
