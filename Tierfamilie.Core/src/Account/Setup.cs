namespace Tierfamilie.Core.Account;

public enum FigureStep
{
    Start,
    Pet,
    Guide,
    Consent,
    Photos,
    Check,
    Preview,
    Moves,
    Done,
}

/// <summary>
/// Keeps the sign-in token between runs.
/// </summary>
public interface ITokenStore
{
    /// <returns>The saved token, or null when there is none.</returns>
    string? Read();

    void Save(string token);

    void Delete();
}

/// <summary>
/// Turns starting with the system on or off; CanSwitch says whether this is possible here.
/// </summary>
public interface IAutostartSwitch
{
    bool CanSwitch { get; }

    void Set(bool on);
}
