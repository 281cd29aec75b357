namespace Tierfamilie.Core.Account;

/// <summary>
/// What this computer last agreed with the server about: one snapshot per profile, and the time
/// at which that agreement was reached for each value.
/// </summary>
public sealed class SyncState
{
    /// <summary><c>null</c> until the first round is complete.</summary>
    public bool? Fresh { get; set; }

    /// <summary>What this computer read back from the server on its last agreement.</summary>
    public Dictionary<string, string> Snapshot { get; set; } = new();

    /// <summary>
    /// The last time - in milliseconds - at which this value last moved, on either side.
    /// </summary>
    public Dictionary<string, long> UpdatedAt { get; set; } = new();

    /// <summary>Which of this computer's pets is which profile on the account.</summary>
    public Dictionary<string, string> PetIds { get; set; } = new();

    /// <summary>
    /// When a profile was last known to be gone, in milliseconds.
    /// </summary>
    public Dictionary<string, long> Tombstones { get; set; } = new();

    /// <summary>What this computer last wrote to the cloud, per profile.</summary>
    public Dictionary<string, FigureRef> Figures { get; set; } = new();
}
