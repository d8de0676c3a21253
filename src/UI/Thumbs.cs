using System.Drawing.Drawing2D;
using System.Security.Cryptography;
using AssetLibrary.Sources;
using Eto.Drawing;
using Eto.Forms;

namespace AssetLibrary.UI;

/// <summary>
/// Loads tile thumbnails off the UI thread, a few at a time, caches the small scaled
/// bitmaps on disk, and keeps them on the in-memory Asset for this session.
/// </summary>
internal static class Thumbs
{
    /// <summary>Longest side of the stored thumbnail.</summary>
    private const int Max = 256;

    /// <summary>
    /// No more than six thumbnails are fetched or decoded at once; the rest wait for a slot.
    /// </summary>
    private static readonly SemaphoreSlim _gate = new(6);

    /// <summary>
    /// Thumbnails sit in a sibling folder of the cache root, so clearing the download cache can
    /// leave them in place.
    /// </summary>
    private static string Dir => Path.Combine(Path.GetDirectoryName(AssetLibraryPlugIn.CacheRoot)!, "thumbs");

    /// <summary>Starts loading a tile's thumbnail if it doesn't have one yet.</summary>
    public static void Request(Asset a, Action loaded)
    {
        // ThumbRequested is set before the work starts and is never cleared, so a failed load is
        // not tried again this session.
        if (a.ThumbRequested || (a.ThumbUrl is null && a.ThumbLoader is null))
        {
            return;
        }

        a.ThumbRequested = true;
        _ = global::System.Threading.Tasks.Task.Run(async () =>
        {
            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                byte[]? png;
                try
                {
                    png = await Load(a).ConfigureAwait(false);
                    if (png is null)
                    {
                        return;
                    }
                    // The Eto bitmap is built and the callback run on the UI thread.
                    Application.Instance.AsyncInvoke(() =>
                    {
                        using var ms = new MemoryStream(png);
                        a.Thumb = new Bitmap(ms);
                        loaded();
                    });
                }
                catch { return; }               // a missing thumbnail just means the generic icon
            }
            finally
            {
                // The slot is released on every path, including the early return and failures, so
                // the six slots are never lost.
                _gate.Release();
            }
        });
    }

    private static async global::System.Threading.Tasks.Task<byte[]?> Load(Asset a)
    {
        // Thumbnails that a loader supplies are shrunk every time and never written to the disk
        // cache.
        if (a.ThumbUrl is null)
        {
            // No URL: the source supplies the image bytes itself.
            return Shrink(a.ThumbLoader!());
        }

        // The cache file name is the first 20 hex characters of the URL's SHA-1, which is stable
        // across sessions and safe as a file name.
        string file = Path.Combine(Dir, Hash(a.ThumbUrl) + ".png");
        // Cached files were already shrunk, so they are returned as they are.
        if (File.Exists(file))
        {
            return await File.ReadAllBytesAsync(file).ConfigureAwait(false);
        }

        byte[] raw = await Http.GetBytesAsync(a.ThumbUrl, CancellationToken.None).ConfigureAwait(false);
        byte[]? png = Shrink(raw);
        Directory.CreateDirectory(Dir);
        await File.WriteAllBytesAsync(file, png).ConfigureAwait(false);
        return png;
    }

    /// <summary>Scales an image down so its longest side is at most <see cref="Max"/>.</summary>
    private static byte[]? Shrink(byte[]? data)
    {
        if (data is null)
        {
            return null;
        }
        using var src = System.Drawing.Image.FromStream(new MemoryStream(data));
        // Images are only scaled down, never up. Example: 1024×512 gives a scale of 0.25, so
        // 256×128.
        double scale = System.Math.Min(1.0, Max / (double)System.Math.Max(src.Width, src.Height));
        // The minimum of 1 keeps a very thin image from producing a zero-size bitmap.
        int w = System.Math.Max(1, (int)(src.Width * scale)), h = System.Math.Max(1, (int)(src.Height * scale));
        using var dst = new System.Drawing.Bitmap(w, h);
        using (var g = System.Drawing.Graphics.FromImage(dst))
        {
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.DrawImage(src, 0, 0, w, h);
        }
        using var ms = new MemoryStream();
        dst.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
        return ms.ToArray();
    }

    private static string Hash(string s) =>
        Convert.ToHexString(SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(s))).Substring(0, 20);
}
