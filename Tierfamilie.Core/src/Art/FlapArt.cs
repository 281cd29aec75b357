using System.IO;
using System.Text.Json;
using Tierfamilie.Core.Engine;

namespace Tierfamilie.Core.Art;

/// <summary>
/// The cat-flap door artwork: one horizontal PNG strip per animation phase plus a sprite.json
/// manifest. Core loads it without any UI dependency; each shell decodes its own images and
/// hands them over via <see cref="Load"/>'s loadPng delegate.
/// </summary>
public sealed class FlapArt
{
    /// <summary>Phase name -> frames; phase names are those in <see cref="Phases"/>
    /// ("closed", "opening", "open", "closing").</summary>
    public required Dictionary<string, List<SpriteFrame>> Strips { get; init; }

    public int FrameWidth { get; init; }

    /// <summary>Frame height in texels.</summary>
    public int FrameHeight { get; init; }

    /// <summary>The door's bounding box on the frame (x, y, w, h); defaults to the whole frame.</summary>
    public (int X, int Y, int Width, int Height) Door { get; init; }
    public static readonly string[] Phases = ["closed", "opening", "open", "closing"];

    /// <summary>
    /// An unknown or unloaded phase yields an empty list rather than null.
    /// </summary>
    public List<SpriteFrame> Frames(string phase) =>
        Strips.TryGetValue(phase, out var frames) ? frames : [];

    // ---- loading ------------------------------------------------------------------------

    /// <summary>
    /// Loads the artwork from the candidate directories holding a sprite.json manifest and at
    /// least the "closed" and "open" strips (skipping missing or unparseable manifests); when
    /// several qualify, the last one wins. Null when none does.
    /// <paramref name="loadPng"/> decodes a strip PNG into a <see cref="PixelImage"/>, or returns
    /// null to skip that phase.
    /// </summary>
    public static FlapArt? Load(IEnumerable<string> dirs, Func<string, PixelImage?> loadPng)
    {
        FlapArt? result = null;
        // Each qualifying directory overwrites the result, so the order of dirs decides which art
        // is used.
        foreach (var dir in dirs)
        {
            var manifestPath = Path.Combine(dir, "sprite.json");
            if (!File.Exists(manifestPath)) continue;
            Manifest? manifest;
            // Only malformed JSON skips a directory; file read errors propagate to the caller.
            try { manifest = JsonSerializer.Deserialize<Manifest>(File.ReadAllText(manifestPath), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }); }
            catch (JsonException) { continue; }
            // A non-positive FrameWidth is rejected here because the frame count below divides by
            // it.
            if (manifest is null || manifest.FrameWidth <= 0) continue;

            var strips = new Dictionary<string, List<SpriteFrame>>();
            foreach (var phase in Phases)
            {
                var png = Path.Combine(dir, phase + ".png");
                if (!File.Exists(png)) continue;
                var sheet = loadPng(png);
                if (sheet is null) continue;
                var durations = manifest.Durations?.GetValueOrDefault(phase) ?? [];
                // Integer division drops a trailing partial frame, and a strip narrower than one
                // frame still yields one frame. For example, a 400-texel strip with FrameWidth 96
                // gives 4 frames and ignores the last 16 texels.
                int frameCount = Math.Max(1, sheet.Width / manifest.FrameWidth);
                var frames = new List<SpriteFrame>();
                // Frames beyond the manifest's duration list get 0.08 each.
                for (int i = 0; i < frameCount; i++)
                    frames.Add(new SpriteFrame(
                        sheet.Crop(i * manifest.FrameWidth, 0, manifest.FrameWidth, sheet.Height),
                        i < durations.Count ? durations[i] : 0.08));
                strips[phase] = frames;
            }
            if (!strips.ContainsKey("closed") || !strips.ContainsKey("open")) continue;

            // Indexing "closed" is safe because the check above guarantees that strip exists.
            int frameH = manifest.FrameHeight > 0 ? manifest.FrameHeight : strips["closed"][0].Image.Height;
            // Only Width is checked; a zero or negative Height is kept as given.
            var door = manifest.Door is { Width: > 0 } d
                ? (d.X, d.Y, d.Width, d.Height)
                : (0, 0, manifest.FrameWidth, frameH);
            result = new FlapArt { Strips = strips, FrameWidth = manifest.FrameWidth,
                FrameHeight = frameH, Door = door };
        }
        return result;
    }

    private sealed class Manifest
    {
        public int FrameWidth { get; set; }
        public int FrameHeight { get; set; }
        public Dictionary<string, List<double>>? Durations { get; set; }
        public DoorRect? Door { get; set; }
    }
    private sealed class DoorRect { public int X { get; set; } public int Y { get; set; } public int Width { get; set; } public int Height { get; set; } }
}
