namespace Tierfamilie.Core.Account;

/// <summary>Ein Foto auf dem Gerät, das noch nicht auf dem Server liegt.</summary>
public sealed class LocalPhoto
{
    public required string FileName { get; init; }
    public required byte[] Jpeg { get; init; }
    public required string Hash { get; init; }
    /// Server-ID, sobald hochgeladen.
    public string? ServerId { get; set; }
    public bool Uploading { get; set; }
    /// Fehler der letzten Übertragung.
    public string? Error { get; set; }
    public bool CanRetry { get; set; }
}
