namespace Tierfamilie.Core.Model;

/// <summary>
/// Die Fehlerkladde als Datei, zweistufig rotiert (<i>protokoll.md</i> §20.2): bis
/// zu 512&nbsp;KiB insgesamt.
/// </summary>
public static class ErrorLog
{
    public const string FileName = "fehler.log";
    public const string OldFileName = "fehler.alt.log";
    /// <summary>
    /// This limit is per file and is checked before appending, so a file can exceed it by one
    /// entry.
    /// </summary>
    public const long MaxBytes = 256 * 1024;
    private static readonly object Lock = new();

    public static string Path => AppPaths.File(FileName);

    public static void Write(Exception? e)
    {
        if (e is null) return;
        // Failures are swallowed, so logging never throws to the caller.
        try
        {
            lock (Lock)
            {
                // On a first start the data folder may not be there yet.
                Directory.CreateDirectory(AppPaths.DataDir);
                string p = Path;
                FileInfo fi = new(p);
                // Moving overwrites the old copy, and its entries are lost.
                if (fi.Exists && fi.Length > MaxBytes)
                    File.Move(p, AppPaths.File(OldFileName), overwrite: true);
                File.AppendAllText(p,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} Tierfamilie {Version}\n{e}\n\n");
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Die laufende Versionskennung, im Fehlerkopf gebraucht – gesetzt gleich beim
    /// Start (<i>protokoll.md</i> §5.1).
    /// </summary>
    public static string Version { get; set; } = "";
}
