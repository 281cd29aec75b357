namespace Tierfamilie.Core.Account;

/// <summary>In-memory token store; the token is not persisted.</summary>
public sealed class MemoryTokenStore : ITokenStore
{
    /// <summary>
    /// The token is lost when the process ends; Delete makes Read return null.
    /// </summary>
    private string? _token;
    public string? Read() => _token;
    public void Save(string token) => _token = token;
    public void Delete() => _token = null;
}
