namespace Tierfamilie.Core.Account;

/// <summary>What a figure still needs, and how it seems to the reader.</summary>
public static class FigureStatus
{
    /// <summary>
    /// These are the service's status words, matched exactly and case-sensitively; only Checking,
    /// Preview and Moves count as running.
    /// </summary>
    public const string Draft = "entwurf";
    public const string Checking = "pruefen";
    public const string Checked = "geprueft";
    public const string Preview = "vorschau";
    public const string PreviewReady = "vorschau_fertig";
    public const string Moves = "bewegungen";
    public const string Ready = "fertig";
    public const string Accepted = "angenommen";
    public const string Failed = "fehler";

    /// <summary>True while a job is running, so the figure cannot be worked on now.</summary>
    public static bool Running(string s) => s is Checking or Preview or Moves;
}
