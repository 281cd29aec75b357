namespace Tierfamilie.Core.Engine;

/// Eine herabfallende Futterflocke. Wer sie besitzt und wer sie ausschlägt, ist hier —
/// die Grafik lebt darin in der UI-Schicht. Ursprünglich Swift-Klasse in der Szene;
/// ihr Körper zog dabei in `Body` um, wie alle anderen Dinge in der Welt auch.
public sealed class Treat
{
    public int Id { get; }
    public Body Body { get; }

    /// Wer sie haben will — nichts reserviert fremdes Futter.
    public Cat? ClaimedBy;

    /// Wer zugesehen und sie liegen lassen hat.
    public readonly HashSet<Cat> SnubbedBy;

    /// <summary>
    /// Seconds since the drop. Food.Tick removes the treat at 300.
    /// </summary>
    public double Age;
    /// <summary>
    /// Set once when first snubbed, as Age + 40.
    /// </summary>
    public double? FadeAt;

    // Abkürzungen; das Fallen, Stützen und Ziehen lebt im Körper.
    public Vec Pos => Body.Pos;
    public Support Support => Body.Support;
    public bool Resting => Body.Resting;

    public Treat(int id, Vec at)
    {
        Id = id;
        Body = new Body(at);
        // A treat starts unclaimed and unsnubbed.
        SnubbedBy = [];
    }
}
