using System.Drawing;

namespace AssetLibrary.UI;

/// <summary>
/// The plugin's own figurine, as SVG in the light or dark mode color and as a
/// raster icon for the panel tab.
/// </summary>
internal static class Icons
{
    // The figurine's flat color in light mode and in dark mode.
    private const string LightModeColor = "#2B2B2B";
    private const string DarkModeColor = "#F2F2F2";

    /// <summary>The figurine glyph in one flat color (the toolbar icon's shape).</summary>
    public static string FigurineSvg(string color) =>
        $"<svg width=\"24\" height=\"24\" viewBox=\"0 0 24 24\" fill=\"none\" xmlns=\"http://www.w3.org/2000/svg\">" +
        $"<circle cx=\"12\" cy=\"4.3\" r=\"2.4\" fill=\"{color}\"/>" +
        $"<path d=\"M8.5 7.7H15.5L14.6 14.1H9.4Z\" fill=\"{color}\" stroke=\"{color}\" stroke-width=\"0.8\" stroke-linejoin=\"round\"/>" +
        $"<path d=\"M8.3 8.4L7.2 14.3M15.7 8.4L16.8 14.3\" stroke=\"{color}\" stroke-width=\"1.9\" stroke-linecap=\"round\"/>" +
        $"<path d=\"M10.3 14.2L10.1 21.6M13.7 14.2L13.9 21.6\" stroke=\"{color}\" stroke-width=\"2.3\" stroke-linecap=\"round\"/>" +
        "</svg>";

    /// <summary>The panel tab icon for light mode (dark figurine).</summary>
    public static string LightSvg => FigurineSvg(LightModeColor);

    /// <summary>The panel tab icon for dark mode (light figurine).</summary>
    public static string DarkSvg => FigurineSvg(DarkModeColor);

    /// <summary>
    /// The figurine as a small raster icon, for the panel tab.
    /// </summary>
    public static Icon PanelIcon(bool dark)
    {
        using var bmp = new Bitmap(32, 32);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // Drawing uses the 24-unit SVG coordinates, scaled by 32/24 to fill the 32-pixel bitmap.
        g.ScaleTransform(32f / 24f, 32f / 24f);
        // The same two hex colors as the SVG, so the raster tab icon matches the vector one.
        Color color = ColorTranslator.FromHtml(dark ? DarkModeColor : LightModeColor);
        using var brush = new SolidBrush(color);
        // The SVG circle at (12, 4.3) with radius 2.4, given here as its bounding box: 12 - 2.4 =
        // 9.6 and 4.3 - 2.4 = 1.9, with a side of 4.8.
        g.FillEllipse(brush, 9.6f, 1.9f, 4.8f, 4.8f);
        // The same torso quad as the SVG path. The SVG's thin 0.8 stroke around it is not drawn.
        g.FillPolygon(brush, new[]
        {
            new PointF(8.5f, 7.7f), new PointF(15.5f, 7.7f), new PointF(14.6f, 14.1f), new PointF(9.4f, 14.1f),
        });
        // Each limb is a round-capped line, matching stroke-linecap="round" in the SVG.
        void Limb(float x1, float y1, float x2, float y2, float w)
        {
            using var pen = new Pen(color, w) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round };
            g.DrawLine(pen, x1, y1, x2, y2);
        }
        // The arms use a 1.9 width, and the legs below use 2.3, the same as the SVG strokes.
        Limb(8.3f, 8.4f, 7.2f, 14.3f, 1.9f);
        Limb(15.7f, 8.4f, 16.8f, 14.3f, 1.9f);
        Limb(10.3f, 14.2f, 10.1f, 21.6f, 2.3f);
        Limb(13.7f, 14.2f, 13.9f, 21.6f, 2.3f);
        // Icon.FromHandle does not own the HICON made from the bitmap, so the icon returned is a
        // copy that owns its own handle, and that HICON is destroyed here.
        var hicon = bmp.GetHicon();
        using var icon = Icon.FromHandle(hicon);
        var owned = (Icon)icon.Clone();
        DestroyIcon(hicon);
        return owned;
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint hIcon);
}
