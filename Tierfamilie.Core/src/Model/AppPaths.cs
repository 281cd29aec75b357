namespace Tierfamilie.Core.Model;

/// <summary>Where the app keeps its files: TIERFAMILIE_DATA, else the local application data folder.</summary>
public static class AppPaths
{
    private static string? _dataDir;

    public static string DataDir
    {
        get => _dataDir ?? (Environment.GetEnvironmentVariable("TIERFAMILIE_DATA") is { Length: > 0 } env ? env
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Tierfamilie"));
        set => _dataDir = value;
    }

    /// <summary>The user's own sprites, beside the bundled ones.</summary>
    public static string UserSprites => Path.Combine(DataDir, "Sprites");

    public static string File(string name) => Path.Combine(DataDir, name);

    /// <summary>Writes to a temporary file and replaces the target whole.</summary>
    public static void WriteAllText(string path, string text) =>
        Replace(path, tmp => System.IO.File.WriteAllText(tmp, text));

    public static void WriteAllBytes(string path, byte[] bytes) =>
        Replace(path, tmp => System.IO.File.WriteAllBytes(tmp, bytes));

    private static void Replace(string path, Action<string> write)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var tmp = path + ".tmp";
        write(tmp);
        System.IO.File.Move(tmp, path, overwrite: true);
    }
}
