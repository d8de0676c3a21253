using System.Drawing;
using Rhino.ApplicationSettings;

namespace AssetLibrary.UI;

/// <summary>
/// The panel's colors. "Auto" follows Rhino's interface color (its grey for "light",
/// its near-black for "dark"); Light and Dark force the matching palette regardless
/// of what Rhino is doing.
/// </summary>
internal static class Theme
{
    /// <summary>
    /// Read on every access, so a change saved from the settings dialog applies without a restart.
    /// </summary>
    public static string Mode => AssetLibraryPlugIn.Instance.ThemeMode;

    /// <summary>The choices offered in the settings dialog.</summary>
    public static readonly string[] Modes = { "Auto", "Light", "Dark" };

    /// <summary>True when the panel should be using the dark palette.</summary>
    public static bool Dark => Mode switch
    {
        "Dark" => true,
        "Light" => false,
        _ => RhinoIsDark,
    };

    /// <summary>Whether Rhino itself is running in dark mode, for a live "Auto" reading.</summary>
    public static bool RhinoIsDark
    {
        get
        {
            // Any failure while reading Rhino's mode counts as light, so Auto still settles on a
            // palette.
            try { return Rhino.Runtime.HostUtils.RunningInDarkMode; }
            catch { return false; }
        }
    }

    private static global::Eto.Drawing.Color Paint(PaintColor c, global::Eto.Drawing.Color fallback)
    {
        // If Rhino's paint color can't be read, the fixed palette for the current Dark reading is
        // used instead.
        try { return E(AppearanceSettings.GetPaintColor(c)); }
        catch { return fallback; }
    }

    // Fixed palettes for the forced modes, also the fallbacks when Rhino's colors can't be read.
    private static readonly global::Eto.Drawing.Color Dark0 = global::Eto.Drawing.Color.FromArgb(44, 44, 46);
    private static readonly global::Eto.Drawing.Color Light0 = global::Eto.Drawing.Color.FromArgb(243, 243, 243);
    private static readonly global::Eto.Drawing.Color DarkText = global::Eto.Drawing.Color.FromArgb(228, 228, 228);
    private static readonly global::Eto.Drawing.Color LightText = global::Eto.Drawing.Color.FromArgb(32, 32, 32);

    private static global::Eto.Drawing.Color E(Color c) => global::Eto.Drawing.Color.FromArgb(c.R, c.G, c.B, c.A);

    private static bool FollowRhino => Mode == "Auto";

    /// <summary>
    /// Only Auto asks Rhino for its colors; Light and Dark always use the fixed palettes, whatever
    /// Rhino shows.
    /// </summary>
    public static global::Eto.Drawing.Color Background => FollowRhino ? Paint(PaintColor.PanelBackground, Dark ? Dark0 : Light0)
        : Dark ? Dark0 : Light0;

    public static global::Eto.Drawing.Color Text => FollowRhino ? Paint(PaintColor.TextEnabled, Dark ? DarkText : LightText)
        : Dark ? DarkText : LightText;
    /// <summary>
    /// The text color at 60% opacity, for secondary labels.
    /// </summary>
    public static global::Eto.Drawing.Color Dim => new(Text, 0.6f);

    /// <summary>Tiles and the preview pane: the background nudged toward the text so
    /// items read against the panel without a hard border.</summary>
    public static global::Eto.Drawing.Color Tile => Shift(Background, Dark ? 0.07f : -0.05f);

    /// <summary>A soft, theme-independent highlight.</summary>
    public static global::Eto.Drawing.Color Accent => global::Eto.Drawing.Color.FromArgb(56, 142, 236, 255);

    /// <summary>
    /// Eto color channels are floats from 0 to 1, so an amount of 0.07 is about 18 of 255. Clamping
    /// keeps a very light or dark background in range. Example: a Light0 channel of about 0.953
    /// shifted by -0.05 gives about 0.903.
    /// </summary>
    private static global::Eto.Drawing.Color Shift(global::Eto.Drawing.Color c, float amount) =>
        new(System.Math.Clamp(c.R + amount, 0f, 1f),
            System.Math.Clamp(c.G + amount, 0f, 1f),
            System.Math.Clamp(c.B + amount, 0f, 1f),
            c.A);

    /// <summary>A key that changes whenever any of the colors above would.</summary>
    public static string Signature => $"{Mode}|{Dark}|{Background}|{Text}";
}
