using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Tierfamilie.Core.Art;

public static class AnimInfo
{
    /// <summary>
    /// Gives the strip and manifest key with only the first letter lowered. Example: LookAround
    /// becomes "lookAround".
    /// </summary>
    public static string FileName(this AnimKind k) { var s = k.ToString(); return char.ToLowerInvariant(s[0]) + s[1..]; }
    /// <summary>
    /// Kinds listed here play once. Every other kind loops.
    /// </summary>
    public static bool Loops(this AnimKind k) => k is not (AnimKind.Stretch or AnimKind.Yawn or AnimKind.Meow or AnimKind.Arch or AnimKind.Swat or AnimKind.Shake or AnimKind.CatchBall);
    /// <summary>
    /// Used only when sprite.json has no fps entry for the kind.
    /// </summary>
    public static double DefaultFps(this AnimKind k) => k switch
    {
        AnimKind.Idle => 4, AnimKind.LookAround => 3, AnimKind.Walk => 10, AnimKind.Run => 13, AnimKind.Loaf => 1.5, AnimKind.Sleep => 1.2,
        AnimKind.Stretch => 6, AnimKind.Groom => 5, AnimKind.Yawn => 5, AnimKind.Happy => 3, AnimKind.Meow => 5,
        AnimKind.Crouch => 8, AnimKind.Jump => 8, AnimKind.Fall => 8, AnimKind.Dragged => 6, AnimKind.Climb => 8,
        AnimKind.Eat => 4, AnimKind.Knead => 3.5, AnimKind.GroomLeg => 2.5, AnimKind.Arch => 3, AnimKind.Swat => 6, AnimKind.Dig => 6,
        AnimKind.Squat => 1.5, AnimKind.Slide => 6, AnimKind.Struggle => 9, AnimKind.LeapUp => 5, AnimKind.LeapDown => 5, AnimKind.Roll => 1.5,
        AnimKind.Wag => 8, AnimKind.Pant => 5, AnimKind.Sniff => 6, AnimKind.Carry => 10, AnimKind.Beg => 3, AnimKind.Shake => 10,
        AnimKind.WaitDoor => 4, AnimKind.CatchBall => 6, _ => 6,
    };

    /// <summary>Fallback when a sprite pack doesn't provide this strip (so a missing one degrades instead of vanishing).</summary>
    public static AnimKind? Substitute(this AnimKind k) => k switch
    {
        AnimKind.Knead => AnimKind.Loaf,
        AnimKind.GroomLeg => AnimKind.Groom,
        AnimKind.Arch => AnimKind.Stretch,
        AnimKind.Swat => AnimKind.Groom,
        AnimKind.Dig => AnimKind.Crouch,
        AnimKind.Squat => AnimKind.Crouch,
        AnimKind.Slide => AnimKind.Dragged,
        AnimKind.Struggle => AnimKind.Dragged,
        AnimKind.LeapUp or AnimKind.LeapDown => AnimKind.Jump,
        AnimKind.Roll => AnimKind.Sleep,
        AnimKind.Wag => AnimKind.Happy,
        AnimKind.Pant => AnimKind.Idle,
        AnimKind.Sniff => AnimKind.Walk,
        AnimKind.Carry => AnimKind.Walk,
        AnimKind.Beg => AnimKind.Meow,
        AnimKind.Shake => AnimKind.Stretch,
        AnimKind.WaitDoor => AnimKind.Idle,
        AnimKind.CatchBall => AnimKind.Jump,
        AnimKind.LookAround or AnimKind.Loaf or AnimKind.Sleep or AnimKind.Stretch or AnimKind.Groom or AnimKind.Yawn or AnimKind.Happy or AnimKind.Meow or AnimKind.Crouch or AnimKind.Eat => AnimKind.Idle,
        AnimKind.Run => AnimKind.Walk,
        AnimKind.Jump or AnimKind.Dragged => AnimKind.Fall,
        AnimKind.Fall => AnimKind.Idle,
        _ => null,
    };
}

/// <summary>One frame of an animation: the image + how long it shows (seconds) + its artwork's top row (for floor alignment).</summary>
public sealed class SpriteFrame
{
    public PixelImage Image { get; }
    public double Duration { get; }
    public int TopRow { get; }
    public object? Native { get; set; }   // backend-specific cached texture
    /// <summary>
    /// Durations below 0.02 s, including zero or negative values from sprite.json, are raised to
    /// 0.02. TopRow is measured once here, not on every draw.
    /// </summary>
    public SpriteFrame(PixelImage image, double duration) { Image = image; Duration = Math.Max(0.02, duration); TopRow = image.TopRow(); }
}

/// <summary>A looping or one-shot sequence of frames.</summary>
public sealed class SpriteAnimation
{
    public SpriteAnimation(IReadOnlyList<SpriteFrame> frames, bool loops) { Frames = frames; Loops = loops; }
    public IReadOnlyList<SpriteFrame> Frames { get; }
    public bool Loops { get; }
    /// <summary>
    /// This sum is recomputed on every access.
    /// </summary>
    public double TotalDuration => Frames.Sum(f => f.Duration);
}

/// <summary>All animations belonging to one cat's sprite source. Missing kinds fall back to something sensible.</summary>
public sealed class SpriteSet
{
    private readonly Dictionary<AnimKind, SpriteAnimation> _anims;
    public string SourceId { get; }
    public SpriteSet(Dictionary<AnimKind, SpriteAnimation> anims, string sourceId) { _anims = anims; SourceId = sourceId; }
    public bool IsEmpty => _anims.Count == 0;
    public SpriteAnimation this[AnimKind kind]
    {
        get
        {
            AnimKind? k = kind;   // follow the substitution chain (knead→loaf, dig→crouch…) so a sparse sprite pack still animates
            // Kinds that are present but have no frames are skipped, and the search moves on down
            // the chain.
            for (var guard = 0; k.HasValue && guard < 4; k = k.Value.Substitute(), guard++)
                if (_anims.TryGetValue(k.Value, out var a) && a.Frames.Count > 0) return a;
            // The last resort is whichever animation the dictionary enumerates first. An empty set
            // yields a looping animation with zero frames, so callers must handle Frames.Count ==
            // 0.
            return _anims.Values.FirstOrDefault() ?? new SpriteAnimation(Array.Empty<SpriteFrame>(), true);
        }
    }
}

/// <summary>Optional sprite.json: frame-width override + adaptive timing per animation.</summary>
public sealed class SpriteManifest
{
    public int? FrameWidth { get; set; }
    public Dictionary<string, double>? Fps { get; set; }
    public Dictionary<string, double[]>? Durations { get; set; }
}

/// <summary>Strip loading (horizontal PNG strips, frame size inferred from height or sprite.json) + prop/prefab atlases.</summary>
public static class SpriteLoader
{
    /// <summary>
    /// Case-insensitivity applies only to property names. Keys inside Fps and Durations still need
    /// to match FileName() exactly, for example "lookAround".
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Loads all strips found in <paramref name="dirs"/> (later dirs override earlier ones per kind).</summary>
    public static Dictionary<AnimKind, SpriteAnimation> LoadStrips(IEnumerable<string> dirs, Func<string, PixelImage?> loadPng)
    {
        var result = new Dictionary<AnimKind, SpriteAnimation>();
        foreach (var dir in dirs)
        {
            if (!Directory.Exists(dir)) continue;
            SpriteManifest? manifest = null;
            var manifestPath = Path.Combine(dir, "sprite.json");
            if (File.Exists(manifestPath))
            {
                // A malformed sprite.json is ignored and this folder falls back to defaults. I/O
                // errors are not caught.
                try { manifest = JsonSerializer.Deserialize<SpriteManifest>(File.ReadAllText(manifestPath), Json); }
                catch (JsonException) { }
            }
            foreach (var kind in Enum.GetValues<AnimKind>())
            {
                var png = Path.Combine(dir, kind.FileName() + ".png");
                if (!File.Exists(png)) continue;
                var strip = loadPng(png);
                if (strip is null) continue;
                // Example: a 128x32 strip with no override gives four 32-px frames.
                var fw = manifest?.FrameWidth ?? strip.Height;   // convention: square frames; a wider strip = multiple frames
                if (fw <= 0 || strip.Width < fw) continue;
                // Leftover columns narrower than one frame are dropped.
                var count = strip.Width / fw;
                var fps = manifest?.Fps is { } f && f.TryGetValue(kind.FileName(), out var v) ? v : kind.DefaultFps();
                var durations = manifest?.Durations?.GetValueOrDefault(kind.FileName()) ?? Array.Empty<double>();
                var frames = new List<SpriteFrame>();
                for (var i = 0; i < count; i++)
                {
                    var img = strip.Crop(i * fw, 0, fw, strip.Height);
                    // Listed durations cover the first frames and the rest use 1/fps. Fps is
                    // floored at 0.1, so a frame lasts 10 s at most. Example: fps 4 gives 0.25 s
                    // per frame.
                    var duration = i < durations.Length ? durations[i] : 1.0 / Math.Max(fps, 0.1);
                    frames.Add(new SpriteFrame(img, duration));
                }
                // A later folder replaces an earlier folder's whole animation for that kind. It
                // never merges frames.
                if (frames.Count > 0) result[kind] = new SpriteAnimation(frames, kind.Loops());
            }
        }
        // Without a dedicated wall-climb strip, synthesise one by rotating the walk loop a quarter turn so climbing isn't an
        // idle-slide. Only synthesised when the pack genuinely lacks it.
        if (!result.ContainsKey(AnimKind.Climb) && result.TryGetValue(AnimKind.Walk, out var walk))
            result[AnimKind.Climb] = new SpriteAnimation(walk.Frames.Select(f => new SpriteFrame(f.Image.RotatedCcw(), f.Duration * 1.2)).ToList(), true);
        return result;
    }

    /// <summary>Props / prefabs: a horizontal atlas per name; the frame width may come from props.json.</summary>
    public static List<SpriteFrame> LoadProp(IEnumerable<string> dirs, string name, Func<string, PixelImage?> loadPng)
    {
        var result = new List<SpriteFrame>();
        foreach (var dir in dirs)
        {
            var path = Path.Combine(dir, name + ".png");
            if (!File.Exists(path)) continue;
            var atlas = loadPng(path);
            if (atlas is null) continue;
            var fw = atlas.Height;   // square frames by convention
            var manifestPath = Path.Combine(dir, "props.json");
            if (File.Exists(manifestPath))
            {
                try
                {
                    // Default options here, so the key must be exactly "frameWidth" and its value
                    // an integer. Anything else fails deserialisation and is caught below.
                    var data = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, int>>>(File.ReadAllText(manifestPath));
                    if (data is not null && data.TryGetValue(name, out var info) && info.TryGetValue("frameWidth", out var v)) fw = v;
                }
                catch (JsonException) { }
            }
            if (fw <= 0) continue;
            // A frame width wider than the atlas still gives one frame, padded with Clear by Crop,
            // whereas LoadStrips skips such strips.
            var count = Math.Max(1, atlas.Width / fw);
            var frames = new List<SpriteFrame>();
            // Prop frames have a fixed 0.15 s each, with no manifest timing.
            for (var i = 0; i < count; i++) frames.Add(new SpriteFrame(atlas.Crop(i * fw, 0, fw, atlas.Height), 0.15));
            // A later folder holding the prop replaces the result. If no folder has it, the list
            // is empty.
            if (frames.Count > 0) result = frames;
        }
        return result;
    }
}
