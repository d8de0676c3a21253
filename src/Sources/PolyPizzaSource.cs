/*
 * Searches Poly Pizza page by page and turns each result that has a download link into an Asset,
 * keeping that link in Tag for DownloadAsync to fetch later as one .glb file. SearchAsync resets
 * the paging state, then stores the base URL and the category path. NextPageAsync adds the cursor
 * from the last Fetch to that base URL, so it only works after a SearchAsync. Fetch is the only
 * place that sets _cursor and _more.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace AssetLibrary.Sources;

/// <summary>Poly Pizza: a free source whose API wants a free key (poly.pizza, sign in, then
/// Settings -> API). Paginated by cursor.</summary>
public class PolyPizzaSource : IAssetSource
{
    private const string Api = "https://api.poly.pizza/v1";
    /// <summary>Where the free key is made.</summary>
    public const string KeyPage = "https://poly.pizza/settings/api";
    private const int PageSize = 32;

    /// <summary>
    /// Always ends in a query string (?limit=...), so NextPageAsync can append &amp;cursor=
    /// directly.
    /// </summary>
    private string _baseUrl;
    private string _cursor;
    private bool _more;
    /// <summary>
    /// Results carry no category, so each fetched asset is given this path's category and
    /// subcategory.
    /// </summary>
    private CategoryPath _path;

    public string Name => "Poly Pizza";
    public string EmptyHint => HasKey
        ? null
        : "Poly Pizza needs your free API key: create it on poly.pizza (Settings > API) and paste it in Settings.";
    public static bool HasKey => !string.IsNullOrWhiteSpace(AssetLibraryPlugIn.Instance.PolyPizzaKey);

    public bool HasMore => _more;

    public Task<List<Asset>> SearchAsync(string query, CategoryPath path, CancellationToken ct)
    {
        // Reset before the early returns, so a keyless or unfilterable search leaves HasMore false
        // and NextPageAsync empty.
        _more = false; _cursor = null; _path = path;
        if (!HasKey) return Task.FromResult(new List<Asset>());
        var (canFilter, _, poly) = Categories.OnlineFilter(path);
        // A path that cannot be expressed online yields no rows rather than unfiltered results.
        if (!canFilter) return Task.FromResult(new List<Asset>());
        // Example: query " chair " with category words "furniture" gives "chair furniture"; if
        // both are empty, the popular endpoint is used instead.
        var terms = string.Join(" ", new[] { query?.Trim() ?? "", poly }.Where(s => !string.IsNullOrEmpty(s)));
        _baseUrl = terms.Length > 0
            ? $"{Api}/search/{Uri.EscapeDataString(terms)}?limit={PageSize}"
            : $"{Api}/popular?limit={PageSize}";
        return Fetch(_baseUrl, ct);
    }

    public Task<List<Asset>> NextPageAsync(CancellationToken ct) =>
        _more && _cursor != null ? Fetch(_baseUrl + "&cursor=" + Uri.EscapeDataString(_cursor), ct) : Task.FromResult(new List<Asset>());

    private async Task<List<Asset>> Fetch(string url, CancellationToken ct)
    {
        JsonElement root;
        try
        {
            // The key goes in a header, and GetJsonAsync throws UnauthorizedAccessException on a
            // 401 or 403, which becomes the message shown to the user.
            root = await Http.GetJsonAsync(url, ct,
                header: ("X-Auth-Token", AssetLibraryPlugIn.Instance.PolyPizzaKey.Trim())).ConfigureAwait(false);
        }
        catch (UnauthorizedAccessException) { throw new UserMessageException("Poly Pizza rejected the API key. Check it in Settings."); }
        var results = root.Get("results");
        var list = new List<Asset>();
        if (results.ValueKind == System.Text.Json.JsonValueKind.Array)
            foreach (var r in results.EnumerateArray())
            {
                var glb = r.GetStr("Download");
                // A result without a link is skipped, since DownloadAsync can only work from Tag.
                if (glb == null) continue;
                var id = r.GetStr("ID") ?? r.GetStr("Id") ?? Path.GetFileNameWithoutExtension(new Uri(glb).LocalPath);
                var creator = r.Get("Creator");
                var tris = r.Get("TriangleCount");
                var triCount = tris.ValueKind == System.Text.Json.JsonValueKind.Number ? tris.GetInt64() : 0;
                list.Add(new Asset
                {
                    Source = this,
                    Id = id,
                    Name = r.GetStr("Title") ?? id,
                    Author = creator.GetStr("Username") ?? "",
                    License = r.GetStr("Licence") ?? r.GetStr("License") ?? "see model page",
                    PageUrl = "https://poly.pizza/m/" + id,
                    ThumbUrl = r.GetStr("Thumbnail"),
                    Info = triCount > 0 ? $"{triCount:N0} triangles" : null,
                    // The tab's place in the tree.
                    Category = _path.Category,
                    Subcategory = _path.Sub,
                    Tag = glb,
                });
            }
        _cursor = root.GetStr("cursor");
        // An empty page ends paging even when a cursor comes back, so a cursor that yields nothing
        // cannot loop.
        _more = !string.IsNullOrEmpty(_cursor) && list.Count > 0;
        return list;
    }

    public Task<List<Asset>> FoldersAsync(CategoryPath parent, CancellationToken ct) => Task.FromResult(new List<Asset>());

    public async Task<string> DownloadAsync(Asset asset, string dir, IProgress<double> progress, CancellationToken ct)
    {
        // The file is named after the sanitized asset name, and Downloads writes this returned
        // path into the .done marker.
        var path = Path.Combine(dir, Downloads.Safe(asset.Name) + ".glb");
        // Every report is -1, the indeterminate value in Downloads.State, because no total size is
        // known for this single file.
        await Http.DownloadFileAsync((string)asset.Tag, path, n => progress.Report(-1), ct).ConfigureAwait(false);
        return path;
    }

}
