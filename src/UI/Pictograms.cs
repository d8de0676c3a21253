/*
 * A fixed table maps category names to icon names. Get loads the matching SVG text from the
 * assembly's embedded resources, replaces its currentColor with the requested color, thins its
 * strokes, and rasterizes it through Rhino's drawing utilities. The result is converted to an Eto
 * bitmap. SVG text is cached per icon, and bitmaps per icon, color and size, so each combination
 * is rendered once.
 */
using AssetLibrary.Sources;
using Eto.Drawing;
using System.Runtime.CompilerServices;

namespace AssetLibrary.UI;

/// <summary>Line icons for the top categories, rasterized from embedded SVGs in the wanted color and size.</summary>
internal static class Pictograms
{
    static readonly Dictionary<string, string> ByCategory = new()
    {
        ["People"] = "walk",
        ["Vehicles"] = "car",
        ["Vegetation"] = "trees",
        ["Furniture"] = "armchair",
        ["Kitchen & Bath"] = "bath",
        ["Lighting"] = "bulb",
        ["Decoration"] = "palette",
        ["Street & Urban"] = "road-sign",
        ["Architecture"] = "building",
        ["Animals"] = "paw",
        ["Rocks & Nature"] = "mountain",
        ["Electronics"] = "device-tv",
        ["Food"] = "apple",
        ["Tools & Industrial"] = "tool",
        ["Other"] = "dots",
    };

    static readonly Dictionary<string, string> Svgs = new();
    /// <summary>
    /// Entries are never evicted, and the same bitmap instance is returned to every caller asking
    /// for that key.
    /// </summary>
    static readonly Dictionary<(string name, string color, int size), Bitmap> Cache = new();

    public static bool Has(string category) => category != null && ByCategory.ContainsKey(category);

    public static Bitmap Get(string category, Color color, int size)
    {
        // A null or unmapped category, or a size of zero or less, yields null instead of throwing.
        if (category == null || !ByCategory.TryGetValue(category, out var name) || size <= 0) return null;

        var key = (name, color.ToHex(false), size);
        if (Cache.TryGetValue(key, out var hit)) return hit;

        var svg = Load(name);
        if (svg == null) return null;
        // Whatever ToHex returns, TrimStart and the prefix leave exactly one leading '#'. Only
        // attributes written exactly as stroke-width="2" are thinned to 1.5.
        svg = svg.Replace("currentColor", "#" + color.ToHex(false).TrimStart('#'))
                 .Replace("stroke-width=\"2\"", "stroke-width=\"1.5\"");

        using var raster = Rhino.UI.DrawingUtilities.BitmapFromSvg(svg, size, size, true);
        if (raster == null) return null;
        // The raster is encoded to PNG in memory and decoded as an Eto bitmap; the position is
        // reset so decoding starts at the first byte.
        using var ms = new MemoryStream();
        raster.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
        ms.Position = 0;
        var bmp = new Bitmap(ms);
        Cache[key] = bmp;
        return bmp;
    }

    static string Load(string name)
    {
        if (Svgs.TryGetValue(name, out var hit)) return hit;
        var asm = typeof(Pictograms).Assembly;
        // Matches on the name suffix, so the resource namespace prefix does not matter. A missing
        // resource returns null and is not cached, so every later call repeats the lookup.
        var resource = asm.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("." + name + ".svg"));
        if (resource == null) return null;
        using var reader = new StreamReader(asm.GetManifestResourceStream(resource));
        return Svgs[name] = reader.ReadToEnd();
    }
}
