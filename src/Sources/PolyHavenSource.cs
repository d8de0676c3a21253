using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace AssetLibrary.Sources;

/// <summary>Poly Haven, served as glTF 2.0. CC0, downloadable without an account; requests are asked
/// to identify themselves via the User-Agent set on Http.Client. The listing is one API call for the
/// whole catalogue, loaded once and kept in memory.</summary>
public class PolyHavenSource : LocalIndexSource
{
    /// <summary>
    /// Every request goes through Http.Client and so carries its User-Agent.
    /// </summary>
    private const string Api = "https://api.polyhaven.com";

    public override string Name => "Poly Haven";

    /// <summary>Texture resolution tiers, smallest first.</summary>
    public static readonly string[] Resolutions = { "1k", "2k", "4k", "8k", "16k" };

    protected override async Task<List<Asset>> LoadIndexAsync(CancellationToken ct)
    {
        var all = await Http.GetJsonAsync($"{Api}/assets?t=models", ct).ConfigureAwait(false);

        var assets = new List<(Asset a, long dl)>();
        // The response is an object keyed by slug, each value describing one model.
        foreach (var kv in all.EnumerateObject())
        {
            var v = kv.Value; var slug = kv.Name;
            var name = v.Str("name") ?? slug;
            var author = v.Obj("authors").ValueKind == System.Text.Json.JsonValueKind.Object
                ? string.Join(", ", v.Obj("authors").EnumerateObject().Select(x => x.Name)) : "";
            var tags = new List<string> { slug, name };
            foreach (var key in new[] { "tags", "categories" })
                if (v.Obj(key).ValueKind == System.Text.Json.JsonValueKind.Array)
                    tags.AddRange(v.Obj(key).EnumerateArray().Select(x => x.GetString()));

            // Poly Haven's category is one slash-separated string, not a pair.
            var cat = v.Str("category") ?? "";
            var segs = cat.Split('/');
            // The category's segments after the first, the full category string and all tags are
            // passed for classification.
            var (c, s) = Categories.Classify(string.Join(" ", segs.Skip(1)), cat, string.Join(" ", tags));

            // Real size, from the dimensions Poly Haven's API carries.
            double[] size = null;
            var dims = v.Obj("dimensions");
            if (dims.ValueKind == System.Text.Json.JsonValueKind.Array && dims.GetArrayLength() == 3)
                size = dims.EnumerateArray().Select(x => x.GetDouble()).ToArray();

            assets.Add((new Asset
            {
                Source = this,
                Id = slug,
                Name = name,
                Author = author,
                License = "CC0",
                PageUrl = "https://polyhaven.com/a/" + slug,
                ThumbUrl = $"https://cdn.polyhaven.com/asset_img/thumbs/{slug}.png?width=256&height=256",
                SizeMm = size,
                Info = v.Long("polycount") is > 0 and var pc ? $"{pc:N0} polygons" : null,
                SearchText = string.Join(" ", tags).ToLowerInvariant() + " " + cat.ToLowerInvariant(),
                Category = c,
                Subcategory = s,
            }, v.Long("download_count")));
        }
        // Most-downloaded first.
        return assets.OrderByDescending(x => x.dl).Select(x => x.a).ToList();
    }

    public override async Task<string> DownloadAsync(Asset asset, string dir, IProgress<double> progress, CancellationToken ct)
    {
        var files = await Http.GetJsonAsync($"{Api}/files/{asset.Id}", ct).ConfigureAwait(false);
        var gltf = files.Obj("gltf");
        if (gltf.ValueKind != System.Text.Json.JsonValueKind.Object) throw new UserMessageException(asset.Name + " has no glTF download.");

        // Largest offered tier at or below the chosen resolution; the smallest offered when none.
        var order = Resolutions;
        var want = Array.IndexOf(order, AssetLibraryPlugIn.Instance.PolyHavenResolution);
        var offered = gltf.EnumerateObject().Select(p => p.Name).Where(r => Array.IndexOf(order, r) >= 0)
                          .OrderBy(r => Array.IndexOf(order, r)).ToList();
        if (offered.Count == 0) throw new UserMessageException(asset.Name + " has no glTF download.");
        // With "2k" wanted and 1k, 4k offered, 1k is taken; with "1k" wanted and only 4k, 8k
        // offered, 4k. An unknown setting gives want -1, so the smallest tier.
        var res = offered.LastOrDefault(r => Array.IndexOf(order, r) <= want) ?? offered[0];

        var node = gltf.Obj(res).Obj("gltf");
        var items = new List<(string rel, string url, long size)>();
        var mainUrl = node.Str("url");
        // Named after the URL's last segment, so the returned path matches what was written.
        var mainRel = Path.GetFileName(new Uri(mainUrl).LocalPath); // tiny, always present
        items.Add((mainRel, mainUrl, node.Long("size")));
        if (node.Obj("include").ValueKind == System.Text.Json.JsonValueKind.Object)
            foreach (var p in node.Obj("include").EnumerateObject())
                items.Add((p.Name, p.Value.Str("url"), p.Value.Long("size")));

        // Each tier gets its own subfolder, so files of different resolutions never mix.
        var dest = Path.Combine(dir, res);
        var root = Path.GetFullPath(dest).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // At least 1 so the progress fraction never divides by zero when sizes are missing.
        var total = Math.Max(1, items.Sum(i => i.size));
        long done = 0;
        foreach (var (rel, url, size) in items)
        {
            // gltf.include keys become relative paths we then write under dest. Guard against
            // traversal ("../") so a crafted key cannot escape the chosen directory.
            var world = Path.GetFullPath(Path.Combine(dest, rel));
            // Skipped files are not downloaded and their size never added, so progress may stop
            // short of 1.
            if (!world.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;
            // Copied because the callback runs while done is later changed.
            var before = done;
            // Overall fraction: 10 MB done before plus 2 MB of this file in a 24 MB total reports
            // 0.5.
            await Http.DownloadFileAsync(url, world, n => progress.Report((double)(before + n) / total), ct).ConfigureAwait(false);
            done += size;
        }
        return Path.Combine(dest, mainRel);
    }
}
