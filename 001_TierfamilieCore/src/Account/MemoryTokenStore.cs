namespace Tierfamilie.Core.Account;

/// <summary>In-memory token store; the token is not persisted.</summary>
public sealed class MemoryTokenStore : ITokenStore
{
    /// <summary>
    /// The token is lost when the process ends; Delete makes Read return null.
    /// </summary>
    private string? _t;
    public string? Read() => _t;
    public void Save(string token) => _t = token;
    public void Delete() => _t = null;
}
