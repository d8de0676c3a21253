/*
 * Presents several IAssetSource parts as one. SearchAsync queries every usable part in parallel
 * and stores that set in _active, so NextPageAsync and HasMore only make sense after a search.
 * Each part call runs through Safe, which turns a non-cancellation failure into a deduplicated
 * warning and an empty list, so one failing part leaves the others' results intact. Interleave
 * merges results round-robin. FoldersAsync merges folder tiles that share a CategoryPath into one.
 */
using Rhino;
using Rhino.DocObjects;

namespace AssetLibrary.Sources;

/// <summary>Searches every configured source at once and interleaves the results.</summary>
public class AllSources(params IAssetSource[] parts) : IAssetSource
{
    public readonly IAssetSource[] Parts = parts;
    /// <summary>
    /// Empty until the first SearchAsync, so before that HasMore is false and NextPageAsync yields
    /// an empty list.
    /// </summary>
    private List<IAssetSource> _active = [];
    /// <summary>
    /// Locked because part calls run concurrently and their continuations may add warnings from
    /// different threads.
    /// </summary>
    private readonly List<string> _warnings = [];

    public string Name => "All sources";
    public string? EmptyHint => null;

    public IReadOnlyList<string> Warnings { get { lock (_warnings) return [.. _warnings]; } }
    public bool HasMore => _active.Any(p => p.HasMore);

    public static bool Usable(IAssetSource p) => p is not PolyPizzaSource || PolyPizzaSource.HasKey;

    public async Task<List<Asset>> SearchAsync(string query, CategoryPath path, CancellationToken ct)
    {
        _active = [.. Parts.Where(Usable)];
        // Warnings are reset per search only, so warnings from paging accumulate until the next
        // search.
        lock (_warnings) _warnings.Clear();
        var parts = await Task.WhenAll(_active.Select(p => Safe(p, () => p.SearchAsync(query, path, ct))))
            .ConfigureAwait(false);
        return Interleave(parts);
    }

    public async Task<List<Asset>> NextPageAsync(CancellationToken ct)
    {
        var parts = await Task.WhenAll(_active.Where(p => p.HasMore)
            .Select(p => Safe(p, () => p.NextPageAsync(ct)))).ConfigureAwait(false);
        return Interleave(parts);
    }

    public async Task<List<Asset>> FoldersAsync(CategoryPath parent, CancellationToken ct)
    {
        var parts = await Task.WhenAll(Parts.Where(Usable)
            .Select(p => Safe(p, () => p.FoldersAsync(parent, ct)))).ConfigureAwait(false);
        // Tiles without a FolderPath are dropped, and tiles from different parts with the same
        // path become one group.
        var counts = parts.SelectMany(l => l).Where(f => f.FolderPath.HasValue)
            .GroupBy(f => f.FolderPath!.Value)
            .ToDictionary(g => g.Key, g => g.ToList());
        // Tile order follows Categories, not the parts, and a path that no part returned gets no
        // tile.
        IEnumerable<CategoryPath> keys = !parent.IsRoot
            ? Categories.Find(parent.Category!)?.Subs.Select(s => new CategoryPath(parent.Category, s.Name)) ?? []
            : Categories.All.Select(c => new CategoryPath(c.Name, null));
        var list = new List<Asset>();
        foreach (var key in keys)
            if (counts.TryGetValue(key, out var group))
            {
                var cover = group.FirstOrDefault(f => f.ThumbUrl != null || f.ThumbLoader != null) ?? group[0];
                bool live = group.Any(f => f.Source is not LocalIndexSource);
                // Takes a leading number from each Author, so "3 models" and "1 model" sum to 4
                // and show as "4 models"; text without a number counts as 0. The count appears
                // only when every tile in the group comes from LocalIndexSource.
                int sum = group.Sum(f => int.TryParse((f.Author ?? "").Split(' ')[0], out int n) ? n : 0);
                list.Add(new Asset
                {
                    Source = this,
                    Id = "folder:" + key,
                    Name = cover.Name,
                    Author = live || sum == 0 ? "" : sum == 1 ? "1 model" : $"{sum} models",
                    ThumbUrl = cover.ThumbUrl,
                    ThumbLoader = cover.ThumbLoader,
                    FolderPath = key,
                });
            }
        return list;
    }

    private async Task<List<Asset>> Safe(IAssetSource p, Func<Task<List<Asset>>> call)
    {
        try { return await call().ConfigureAwait(false) ?? []; }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            string m = ex is UserMessageException ? ex.Message : p.Name + ": " + ex.GetBaseException().Message;
            lock (_warnings) if (!_warnings.Contains(m)) _warnings.Add(m);
            return [];
        }
    }

    /// <summary>Round-robins so the first pages show as many distinct sources as possible.</summary>
    private static List<Asset> Interleave(IReadOnlyList<List<Asset>> lists)
    {
        var result = new List<Asset>();
        // Example: [a1, a2, a3] and [b1] give a1, b1, a2, a3.
        for (int i = 0; lists.Any(l => i < l.Count); i++)
            foreach (var l in lists)
                if (i < l.Count) result.Add(l[i]);
        return result;
    }

    // Assets keep their own source.
    public Task<string> DownloadAsync(Asset asset, string dir, IProgress<double>? progress, CancellationToken ct)
        => throw new NotSupportedException("Assets keep their own source.");
}
