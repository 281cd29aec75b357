/*
 * Builds the brand theme for the app's own windows as frozen brushes, font sizes and font families
 * in a ResourceDictionary. Theme names each resource key as a constant and holds a light and a
 * dark palette of hex colours. Current, TransparencyOn and TextScale read system settings and the
 * registry; Apply takes a ThemeKind and text scale such as these return and fills the dictionary.
 * Because the values are stored once as plain resources, later system changes only show after the
 * next start.
 */
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;

namespace Tierfamilie.Willkommen;

/// <summary>
/// Brand-coloured theme for the windows we own. A native <see cref="Window"/> doesn't inherit the
/// shared pet design, so without this every welcome/tray/app window fell back to Fluent's grey.
/// Colours come from the cat's own palette, not whatever the user's system accent happens to be.
/// </summary>
public partial class Styles
{
    /// <summary>
    /// Loads the XAML half of this partial class.
    /// </summary>
    public Styles() => InitializeComponent();
}

/// <summary>
/// The constants equal the keys used in the palettes and in Apply, so lookups can use Theme names
/// instead of repeating the strings.
/// </summary>
internal static class Theme
{
    public const string Background = "Tf.Background";
    public const string Window = "Tf.Window";
    public const string Surface = "Tf.Surface";
    public const string SurfaceAlt = "Tf.SurfaceAlt";
    public const string Ink = "Tf.Ink";
    public const string InkSoft = "Tf.InkSoft";
    public const string Line = "Tf.Line";
    public const string Accent = "Tf.Accent";
    public const string AccentHover = "Tf.AccentHover";
    public const string AccentPressed = "Tf.AccentPressed";
    public const string OnAccent = "Tf.OnAccent";
    public const string AccentSoft = "Tf.AccentSoft";
    public const string Coral = "Tf.Coral";
    public const string Peach = "Tf.Peach";
    public const string Honey = "Tf.Honey";
    public const string Leaf = "Tf.Leaf";
    public const string Error = "Tf.Error";
    public const string ErrorSoft = "Tf.ErrorSoft";
    public const string Focus = "Tf.Focus";
    public const string Glow = "Tf.Glow";
    public const string Floor = "Tf.Floor";
    public const string Track = "Tf.Track";
    public const string Disabled = "Tf.Disabled";
    public const string TitleSize = "Tf.TitleSize";
    public const string LeadSize = "Tf.LeadSize";
    public const string BodySize = "Tf.BodySize";
    public const string SmallSize = "Tf.SmallSize";
    public const string ButtonSize = "Tf.ButtonSize";
    public const string IconSize = "Tf.IconSize";
    public const string DisplayFont = "Tf.DisplayFont";
    public const string TextFont = "Tf.TextFont";
    public const string IconFont = "Tf.IconFont";

    /// <summary>
    /// Eight-digit values are #AARRGGBB, so Line and Track are translucent ink. Neither palette has
    /// Tf.Window; Apply derives it from Tf.Background.
    /// </summary>
    private static readonly Dictionary<string, string> Light = new()
    {
        ["Tf.Background"]    = "#FFF8EF",
        ["Tf.Surface"]       = "#FFFFFF",
        ["Tf.SurfaceAlt"]    = "#FFF0E2",
        ["Tf.Ink"]           = "#3A281E",
        ["Tf.InkSoft"]       = "#6E5546",
        ["Tf.Line"]          = "#263A281E",
        ["Tf.Accent"]        = "#C94F3A",
        ["Tf.AccentHover"]   = "#B94532",
        ["Tf.AccentPressed"] = "#A63E2C",
        ["Tf.OnAccent"]      = "#FFFFFF",
        ["Tf.AccentSoft"]    = "#FFE6DA",
        ["Tf.Coral"]         = "#E2604A",
        ["Tf.Peach"]         = "#FFD8BA",
        ["Tf.Honey"]         = "#F3BD63",
        ["Tf.Leaf"]          = "#87A96F",
        ["Tf.Error"]        = "#A8231B",
        ["Tf.ErrorSoft"]    = "#FDE7E4",
        ["Tf.Focus"]        = "#3A281E",
        ["Tf.Glow"]         = "#FFD8BA",
        ["Tf.Floor"]        = "#F4E4D0",
        ["Tf.Track"]        = "#1F3A281E",
        ["Tf.Disabled"]     = "#B9A99C",
    };

    /// <summary>
    /// Same keys as Light; Accent and OnAccent keep the same values in both modes.
    /// </summary>
    private static readonly Dictionary<string, string> Dark = new()
    {
        ["Tf.Background"]    = "#1F1915",
        ["Tf.Surface"]       = "#2C241E",
        ["Tf.SurfaceAlt"]    = "#362C25",
        ["Tf.Ink"]           = "#F6ECE0",
        ["Tf.InkSoft"]       = "#CDBBAA",
        ["Tf.Line"]          = "#33F6ECE0",
        ["Tf.Accent"]        = "#C94F3A",
        ["Tf.AccentHover"]   = "#D65C46",
        ["Tf.AccentPressed"] = "#B04533",
        ["Tf.OnAccent"]      = "#FFFFFF",   // cat-orange + dark text fails contrast
        ["Tf.AccentSoft"]    = "#4A2E26",
        ["Tf.Coral"]         = "#F07A63",
        ["Tf.Peach"]         = "#FFD8BA",
        ["Tf.Honey"]         = "#F3BD63",
        ["Tf.Leaf"]          = "#A7C98F",
        ["Tf.Error"]        = "#FFB4AB",
        ["Tf.ErrorSoft"]    = "#4A2522",
        ["Tf.Focus"]        = "#F6ECE0",
        ["Tf.Glow"]         = "#4D3A2E",
        ["Tf.Floor"]        = "#2A211C",
        ["Tf.Track"]        = "#33F6ECE0",
        ["Tf.Disabled"]     = "#6B5D52",
    };

    /// <summary>The light/dark switch: the app follows it on next launch (the resources are plain
    /// brushes, so resolving once at start costs nothing while running).</summary>
    public static ThemeKind Current()
    {
        // High contrast is checked first so it overrides the light/dark setting.
        if (SystemParameters.HighContrast) return ThemeKind.HighContrast;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // Only an explicit 0 means dark; a missing key, missing or non-integer value, or any
            // exception gives light.
            return key?.GetValue("AppsUseLightTheme") is int v && v == 0 ? ThemeKind.Dark : ThemeKind.Light;
        }
        catch (Exception)
        {
            return ThemeKind.Light;
        }
    }

    /// <summary>Whether the system's transparency switch is on; a missing or unreadable value
    /// counts as on.</summary>
    public static bool TransparencyOn()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            return key?.GetValue("EnableTransparency") is not int v || v != 0;
        }
        catch (Exception)
        {
            return true;
        }
    }

    /// <summary>
    /// Mica needs build 22621 or later, the transparency switch on and high contrast off; any one
    /// failing rules it out.
    /// </summary>
    public static bool MicaPossible => Environment.OSVersion.Version.Build >= 22621
        && TransparencyOn()
        && !SystemParameters.HighContrast;

    /// <summary>
    /// True when the system has client-area animations turned off.
    /// </summary>
    public static bool ReduceMotion => !SystemParameters.ClientAreaAnimation;

    /// <summary>Windows' text size (Settings → Accessibility, 100–225%), applied to every
    /// size token; read once at startup.</summary>
    public static double TextScale()
    {
        double scale = 1;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Accessibility");
            // The registry holds a whole percentage; dividing by 100 and clamping keeps the factor
            // in 1.0–2.25, e.g. 150 gives 1.5 and an out-of-range 300 gives 2.25. A missing value
            // or an exception leaves 1.
            if (key?.GetValue("TextScaleFactor") is int v) scale = Math.Clamp(v / 100.0, 1.0, 2.25);
        }
        catch (Exception)
        {
        }
        return scale;
    }

    public static void Apply(ResourceDictionary r, ThemeKind kind, double textScale, bool translucent = false)
    {
        // In high contrast the translucent flag is ignored and Tf.Window is the opaque system
        // window colour.
        if (kind == ThemeKind.HighContrast)
        {
            // System colours, nothing hardcoded — the whole point of high-contrast mode is that
            // the user's forced palette wins, warmth included.
            var window = SystemColors.WindowColor;
            var text = SystemColors.WindowTextColor;
            // Every surface-like key, Tf.Window included, gets the window colour and every
            // ink-like key the window text colour, so foreground and background always come from
            // the user's own pair.
            foreach (var key in new[] { "Tf.Background", "Tf.Window", "Tf.Surface", "Tf.SurfaceAlt",
                                        "Tf.AccentSoft", "Tf.ErrorSoft", "Tf.Glow", "Tf.Floor", "Tf.Peach" })
                Set(r, key, window);
            foreach (var key in new[] { "Tf.Ink", "Tf.InkSoft", "Tf.Line", "Tf.Error", "Tf.Focus",
                                        "Tf.Track", "Tf.Honey", "Tf.Leaf" })
                Set(r, key, text);
            // Accent states map to the highlight pair so OnAccent text stays readable on Accent.
            Set(r, "Tf.Accent", SystemColors.HighlightColor);
            Set(r, "Tf.AccentHover", SystemColors.HotTrackColor);
            Set(r, "Tf.AccentPressed", SystemColors.HighlightColor);
            Set(r, "Tf.Coral", SystemColors.HighlightColor);
            Set(r, "Tf.OnAccent", SystemColors.HighlightTextColor);
            Set(r, "Tf.Disabled", SystemColors.GrayTextColor);
        }
        else
        {
            // Every palette entry becomes a frozen brush; ConvertFromString throws on a malformed
            // hex string.
            foreach (var (key, hex) in kind == ThemeKind.Dark ? Dark : Light)
                Set(r, key, (Color)ColorConverter.ConvertFromString(hex));
            // Tf.Window starts from the palette background; when translucent, alpha 216 of 255
            // (about 85%) lets the backdrop show through while RGB stays unchanged.
            var window = (Color)ColorConverter.ConvertFromString((kind == ThemeKind.Dark ? Dark : Light)["Tf.Background"]);
            Set(r, "Tf.Window", translucent
                ? Color.FromArgb(216, window.R, window.G, window.B)
                : window);
        }

        // Sizes are base values times the text scale, stored as doubles, e.g. at 1.5 the title is
        // 48 and body text 22.5.
        r["Tf.TitleSize"] = 32.0 * textScale;
        r["Tf.LeadSize"] = 17.0 * textScale;
        r["Tf.BodySize"] = 15.0 * textScale;
        r["Tf.SmallSize"] = 13.0 * textScale;
        r["Tf.ButtonSize"] = 16.0 * textScale;
        r["Tf.IconSize"] = 18.0 * textScale;

        // Each FontFamily is a comma-separated fallback list, so later names are used when earlier
        // faces are missing.
        r["Tf.DisplayFont"] = new FontFamily("Sitka Heading, Sitka Text, Georgia");
        r["Tf.TextFont"]    = new FontFamily("Segoe UI Variable Text, Segoe UI");
        r["Tf.IconFont"]    = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets");
    }

    /// <summary>The colour of a brush resource, or transparent when the key holds no solid brush.</summary>
    public static Color ColorOf(ResourceDictionary r, string key)
        => r[key] is SolidColorBrush b ? b.Color : Colors.Transparent;

    private static Color Hex(string hex) => (Color)ColorConverter.ConvertFromString(hex);

    /// <summary>
    /// Frozen brushes are read-only and usable across threads; assigning by key replaces any
    /// earlier value, so Apply can run again on the same dictionary.
    /// </summary>
    private static void Set(ResourceDictionary r, string key, Color c)
    {
        var brush = new SolidColorBrush(c);
        brush.Freeze();
        r[key] = brush;
    }
}
