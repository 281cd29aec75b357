/*
 * Names the animation clips a pet sprite can play, with dog-only clips after the Dogs marker, and
 * the symbol glyphs available, such as hearts, food and a ball.
 */
namespace Tierfamilie.Core.Art;

public enum AnimKind
{
    Idle, LookAround, Walk, Run, Loaf, Sleep, Stretch, Groom, Yawn, Happy, Meow, Crouch,
    Jump, Fall, Dragged, Climb, Eat, Knead, GroomLeg, Arch, Swat, Dig, Squat, Slide, Struggle,
    LeapUp, LeapDown, Roll,
    // Dogs.
    Wag, Pant, Sniff, Carry, Beg, Shake, WaitDoor, CatchBall,
}

public enum Glyph
{
    Heart, Z, Bang, Fish, Treat, Drop, Sand, Kibble, Sniff, Dust, Stink, Chicken, Steak, TunaCan, Sausage, Mouse, Shrimp, Ball, BallTurned,
}
