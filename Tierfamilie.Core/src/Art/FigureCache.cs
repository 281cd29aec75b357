/*
 * Keeps figure sprite packages unpacked on disk under a root folder, one subfolder per figure
 * reference. Write decodes a JSON package's base64 strips into PNG files and a sprite.json
 * manifest inside a ".tmp" sibling, then moves that sibling into place. Dir reports a folder only
 * once its sprite.json exists. Prune deletes subfolders not named by the kept references, and
 * Clear removes the whole root; both ignore IO and access errors.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Tierfamilie.Core.Account;

namespace Tierfamilie.Core.Art;

/// Unpacked figure sprites on disk, one folder per figure: sprite.json + strip PNGs.
public sealed class FigureCache(string root)
{
    public static string DefaultRoot => Path.Combine(Model.AppPaths.DataDir, "Figuren");

    public string Root { get; } = root;

    /// The unpacked folder if it exists.
    public string? Dir(FigureRef f)
    {
        var dir = Path.Combine(Root, f.Folder);
        return File.Exists(Path.Combine(dir, "sprite.json")) ? dir : null;
    }

    /// Decodes a downloaded package into the cache; returns the folder.
    public string Write(FigureRef f, JsonElement package)
    {
        var dir = Path.Combine(Root, f.Folder);
        var tmp = dir + ".tmp";
        // A tmp folder left by an earlier failed write is discarded, so stale strips are not mixed
        // into the new package.
        if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
        Directory.CreateDirectory(tmp);
        var strips = package.TryGetProperty("strips", out var s) && s.ValueKind == JsonValueKind.Object
            ? s : default;
        if (strips.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("Das Paket hat keine Bilder.");
        int n = 0;
        foreach (var p in strips.EnumerateObject())
        {
            if (p.Value.ValueKind != JsonValueKind.String) continue;
            // Only ASCII letters, digits, '-' and '_' pass, so a strip name cannot carry a path
            // separator such as "../x".
            if (!p.Name.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_')) continue;
            File.WriteAllBytes(Path.Combine(tmp, p.Name + ".png"),
                Convert.FromBase64String(p.Value.GetString()!));
            n++;
        }
        if (n == 0) throw new InvalidDataException("Das Paket hat keine Bilder.");
        var manifest = new JsonObject();
        // Only these four keys reach the manifest; any other package keys are dropped, and missing
        // ones are simply absent.
        foreach (var k in new[] { "species", "frameWidth", "fps", "durations" })
            if (package.TryGetProperty(k, out var v))
                manifest[k] = JsonNode.Parse(v.GetRawText());
        File.WriteAllText(Path.Combine(tmp, "sprite.json"), manifest.ToJsonString());
        // Directory.Move fails when the target exists, so the old folder goes first; until the
        // move, Dir returns null.
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        Directory.Move(tmp, dir);
        return dir;
    }

    /// Drops every cached folder that isn't referenced anymore.
    public void Prune(IEnumerable<FigureRef> keep)
    {
        if (!Directory.Exists(Root)) return;
        var keepKeys = new HashSet<string>(
            keep.Select(k => k.Folder), StringComparer.OrdinalIgnoreCase);
        foreach (var d in Directory.GetDirectories(Root))
        {
            // Case is ignored, so a kept reference "Fox" also keeps the folder "fox".
            if (keepKeys.Contains(Path.GetFileName(d))) continue;
            try { Directory.Delete(d, true); }
            catch (IOException) { }                 // alt, aber gerade offen: später wieder
            catch (UnauthorizedAccessException) { }
        }
    }

    public void Clear()
    {
        try { if (Directory.Exists(Root)) Directory.Delete(Root, true); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
