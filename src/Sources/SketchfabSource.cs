/*
 * Lists, searches, pages through and downloads Sketchfab models as library assets. SearchAsync
 * builds a query URL, and Fetch turns each page of results into Asset entries while storing the
 * next-page URL in _next, which NextPageAsync and HasMore read later. FoldersAsync exposes the
 * two-level category tree as folder assets whose covers are fetched lazily and cached in the
 * static _covers map. DownloadAsync needs the user's token and returns the local path of a .glb
 * file or of the first .gltf file unpacked from a zip.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace AssetLibrary.Sources;

/// <summary>
/// Sketchfab's Data API (https://sketchfab.com/developers/download-api). Browsing,
/// search and thumbnails are public; downloading the files needs the user's free
/// personal API token, which is never shipped with the plug-in.
/// </summary>
public class SketchfabSource : IAssetSource
{
    private const string Api = "https://api.sketchfab.com/v3";

    /// <summary>Where the user gets their token once, shown in the settings guidance.</summary>
    public const string TokenPage = "https://sketchfab.com/settings/password";

    public const string NeedTokenMessage =
        "Sketchfab downloads need your free personal API token.\n" +
        "Log in on sketchfab.com, copy the token from Settings > Password & API, " +
        "and paste it in AssetLibrarySettings.";

    /// <summary>
    /// Cursor URL for the following results page, or null when there are no more pages. SearchAsync
    /// resets it and Fetch overwrites it.
    /// </summary>
    string _next;
    /// <summary>
    /// Kept from the last search so that Fetch can tag assets with its category, including assets
    /// from later pages.
    /// </summary>
    CategoryPath _path;

    // Cover images by category path. A single search only ever returns one preview
    // per distinct category it meets, so a lone query leaves most folders without a
    // picture; one request per folder fills them in instead.
    static readonly ConcurrentDictionary<string, byte[]> _covers = new();

    public string Name => "Sketchfab";
    public string EmptyHint => null;
    public bool HasMore => _next != null;

    public Task<List<Asset>> SearchAsync(string query, CategoryPath path, CancellationToken ct)
    {
        // Cleared before the filter check so that a path excluded by the filter leaves HasMore
        // false.
        _next = null;
        _path = path;
        if (!Categories.OnlineFilter(path).Include)
            return Task.FromResult(new List<Asset>());
        return Fetch(SearchUrl(query, path, 24), ct);
    }

    static string SearchUrl(string query, CategoryPath path, int count)
    {
        var (_, cat, extra) = Categories.OnlineFilter(path);
        // Joins the trimmed query and the filter's extra terms and skips empty parts. For example,
        // a query of " chair " with extra "wooden" gives "chair wooden".
        string terms = string.Join(" ", new[] { (query ?? "").Trim(), extra }
            .Where(s => !string.IsNullOrEmpty(s)));
        string u = $"{Api}/search?type=models&downloadable=true&count={count}";
        if (cat != null) u += "&categories=" + cat;
        // Without search terms, results are sorted by likes, most first. With no category as well,
        // staff picks are added, so an empty root search ends in
        // "&sort_by=-likeCount&staffpicked=true".
        u += terms.Length > 0
            ? "&q=" + Uri.EscapeDataString(terms)
            : "&sort_by=-likeCount" + (cat == null ? "&staffpicked=true" : "");
        return u;
    }

    /// <summary>The Sketchfab categories under <paramref name="parent"/>, same taxonomy.</summary>
    public Task<List<Asset>> FoldersAsync(CategoryPath parent, CancellationToken ct)
    {
        var list = new List<Asset>();
        // Only two levels exist, so a subcategory has no child folders.
        if (parent.Sub != null)
            return Task.FromResult(list);
        var kids = parent.IsRoot
            ? Categories.All.Select(c => (new CategoryPath(c.Name, null), c.Name))
            : Categories.Find(parent.Category)?.Subs
                .Select(s => (new CategoryPath(parent.Category, s.Name), s.Name))
              ?? Enumerable.Empty<(CategoryPath, string)>();
        foreach (var (path, name) in kids)
        {
            var (ok, cat, extra) = Categories.OnlineFilter(path);
            // Skips paths the filter excludes and paths whose search would have neither a category
            // nor extra terms.
            if (!ok || (cat == null && string.IsNullOrEmpty(extra))) continue;
            var key = path.ToString();
            list.Add(new Asset
            {
                Source = this, Id = "folder:" + key, Name = name, Author = "",
                FolderPath = path, ThumbLoader = () => _covers.GetOrAdd(key, _ => Cover(path)),
            });
        }
        return Task.FromResult(list);
    }

    /// <summary>Thumbnail of the first downloadable model in a category.</summary>
    static byte[] Cover(CategoryPath path)
    {
        // Blocks on the requests because ThumbLoader returns bytes directly. Asking for one result
        // means the category's top downloadable model supplies the cover.
        var first = Http.Obj(Http.GetJsonAsync(SearchUrl("", path, 1),
            CancellationToken.None).GetAwaiter().GetResult(), "results")
            .EnumerateArray().FirstOrDefault();
        // An empty result list makes FirstOrDefault return a default JsonElement whose kind is
        // Undefined, so the cover becomes null.
        string url = first.ValueKind == JsonValueKind.Object
            ? PickThumb(Http.Obj(first, "thumbnails")) : null;
        return url == null
            ? null
            : Http.GetBytesAsync(url, CancellationToken.None).GetAwaiter().GetResult();
    }

    public Task<List<Asset>> NextPageAsync(CancellationToken ct)
        => _next == null ? Task.FromResult(new List<Asset>()) : Fetch(_next, ct);

    async Task<List<Asset>> Fetch(string url, CancellationToken ct)
    {
        var root = await Http.GetJsonAsync(url, ct).ConfigureAwait(false);
        // Read before the results are parsed, so NextPageAsync follows whatever cursor this page
        // returned.
        _next = Http.Str(root, "next");

        var list = new List<Asset>();
        foreach (var m in Http.Obj(root, "results").EnumerateArray())
        {
            var arch = Http.Obj(m, "archives");
            var glb = Http.Obj(arch, "glb");
            var gltf = Http.Obj(arch, "gltf");
            // The listed size is the glb archive's size if there is one, otherwise the gltf
            // archive's size.
            long size = glb.ValueKind == JsonValueKind.Object
                ? Http.Long(glb, "size")
                : Http.Long(gltf, "size");
            long faces = Http.Long(m, "faceCount");
            list.Add(new Asset
            {
                Source = this,
                Id = Http.Str(m, "uid"),
                Name = Http.Str(m, "name"),
                Author = Http.Str(Http.Obj(m, "user"), "displayName") ?? Http.Str(Http.Obj(m, "user"), "username"),
                License = Http.Str(Http.Obj(m, "license"), "label") ?? "see model page",
                PageUrl = Http.Str(m, "viewerUrl"),
                ThumbUrl = PickThumb(Http.Obj(m, "thumbnails")),
                Info = string.Join(" · ", new[]
                    { faces > 0 ? $"{faces:N0} faces" : null, Http.FormatSize(size) }
                    .Where(s => !string.IsNullOrEmpty(s))),
                Category = _path.Category,
                Subcategory = _path.Sub,
            });
        }
        return list;
    }

    static string PickThumb(JsonElement thumbs)
    {
        if (Http.Obj(thumbs, "images").ValueKind != JsonValueKind.Array) return null;
        var all = Http.Obj(thumbs, "images").EnumerateArray()
            .Select(i => (w: Http.Long(i, "width"), url: Http.Str(i, "url")))
            .OrderBy(i => i.w)
            .ToList();
        // Widths are sorted in ascending order, so this picks the narrowest image at least 256
        // wide. Widths 100, 200, 720 and 1024 pick 720. If nothing reaches 256, the default
        // tuple's null url falls through to the widest image, and an empty list gives null.
        return all.FirstOrDefault(i => i.w >= 256).url ?? all.LastOrDefault().url;
    }

    public async Task<string> DownloadAsync(Asset asset, string dir, IProgress<double> progress, CancellationToken ct)
    {
        string token = AssetLibraryPlugIn.Instance.SketchfabToken;
        // Checked before any request is made, so a missing token never reaches the network.
        if (string.IsNullOrWhiteSpace(token))
            throw new UserMessageException(NeedTokenMessage);

        JsonElement info;
        try
        {
            info = await Http.GetJsonAsync($"{Api}/models/{asset.Id}/download", ct, token).ConfigureAwait(false);
        }
        catch (UnauthorizedAccessException)
        {
            // An UnauthorizedAccessException from the request becomes a message the user can act
            // on.
            throw new UserMessageException("Sketchfab rejected the API token. Check it in AssetLibrarySettings.");
        }

        var glb = Http.Obj(info, "glb");
        if (glb.ValueKind == JsonValueKind.Object && Http.Str(glb, "url") != null)
        {
            string path = Path.Combine(dir, Downloads.Safe(asset.Name) + ".glb");
            // Clamped to 1 so that a missing or zero size cannot divide by zero in the progress
            // callback.
            long total = Math.Max(1, Http.Long(glb, "size"));
            await Http.DownloadFileAsync(Http.Str(glb, "url"), path, n => progress.Report(n / (double)total), ct)
                .ConfigureAwait(false);
            return path;
        }

        // No glb on this model: take the gltf zip and open the .gltf inside.
        var gltf = Http.Obj(info, "gltf");
        if (gltf.ValueKind != JsonValueKind.Object || Http.Str(gltf, "url") == null)
            throw new UserMessageException(asset.Name + " has no glTF download on Sketchfab.");

        // The zip is written under a fixed name in dir, unpacked into dir/gltf over any existing
        // files, and then deleted.
        string zip = Path.Combine(dir, "gltf.zip");
        long zsize = Math.Max(1, Http.Long(gltf, "size"));
        await Http.DownloadFileAsync(Http.Str(gltf, "url"), zip, n => progress.Report(n / (double)zsize), ct)
            .ConfigureAwait(false);
        string sub = Path.Combine(dir, "gltf");
        System.IO.Compression.ZipFile.ExtractToDirectory(zip, sub, overwriteFiles: true);
        File.Delete(zip);
        // Searches every folder of the extracted tree and returns the first .gltf found; the order
        // in which files are enumerated is not guaranteed.
        return Directory.EnumerateFiles(sub, "*.gltf", SearchOption.AllDirectories).FirstOrDefault()
               ?? throw new UserMessageException("No .gltf file inside the Sketchfab download of " + asset.Name + ".");
    }
}
