using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Rhino;
using Rhino.DocObjects;

namespace AssetLibrary.Sources;

/// <summary>A source whose whole listing comes as one document (as Poly Haven's does) and is
/// searched here, against the plugin's canonical category data, rather than returned in the
/// source's own vocabulary.</summary>
public abstract class LocalIndexSource : IAssetSource
{
    /// <summary>Models per scroll step; serving the whole listing and its thumbnail requests
    /// at once froze the grid.</summary>
    private const int PageSize = 60;

    /// <summary>
    /// Null until first loaded; subclasses may fill it themselves.
    /// </summary>
    protected List<Asset> Index;
    private int _shown;
    private List<Asset> _filtered = new();

    public abstract string Name { get; }

    /// <summary>Everything the listing holds, each item classified. Kept in memory after first use.</summary>
    protected abstract Task<List<Asset>> LoadIndexAsync(CancellationToken ct);

    public abstract Task<string> DownloadAsync(Asset asset, string dir, IProgress<double> progress, CancellationToken ct);

    /// <summary>Null when nothing special applies and the query produced no rows.</summary>
    public virtual string EmptyHint => null;

    /// <summary>
    /// _shown counts rows already handed out from _filtered; false once the last page is served.
    /// </summary>
    public bool HasMore => _shown < _filtered.Count;

    /// <summary>The loaded listing, loaded once. Sketchfab's goes through the
    /// persistent disk cache; Poly Haven's stays in memory only.</summary>
    protected virtual async Task<List<Asset>> GetIndexAsync(CancellationToken ct) =>
        Index ??= await LoadIndexAsync(ct).ConfigureAwait(false);

    public async Task<List<Asset>> SearchAsync(string query, CategoryPath path, CancellationToken ct)
    {
        // A null listing searches as empty rather than throwing.
        var index = await GetIndexAsync(ct).ConfigureAwait(false) ?? new List<Asset>();
        // Every word must appear in SearchText, which is stored lower-case: "red chair" matches
        // only items holding both.
        var words = (query ?? "").ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Each search replaces _filtered and resets paging, so NextPageAsync continues only the
        // latest query.
        _filtered = index.Where(a => path.Contains(a) && words.All(w => a.SearchText.Contains(w))).ToList();
        _shown = 0;
        return await NextPageAsync(ct).ConfigureAwait(false);
    }

    public Task<List<Asset>> NextPageAsync(CancellationToken ct)
    {
        // With 130 matches, pages are 60, 60 and 10 rows, then empty.
        var page = _filtered.Skip(_shown).Take(PageSize).ToList();
        _shown += page.Count;
        return Task.FromResult(page);
    }

    public async Task<List<Asset>> FoldersAsync(CategoryPath parent, CancellationToken ct)
    {
        var index = await GetIndexAsync(ct).ConfigureAwait(false);
        var folders = new List<Asset>();
        // Folders go two levels deep; a path that already names a subcategory has none below it.
        if (index == null || parent.Sub != null) return folders;

        if (parent.IsRoot)
        {
            foreach (var c in Categories.All)
                AddFolder(folders, index.Where(a => a.Category == c.Name).ToList(), new CategoryPath(c.Name, null), c.Name);
            return folders;
        }

        var cat = Categories.Find(parent.Category);
        if (cat == null) return folders;
        foreach (var sub in cat.Subs)
            AddFolder(folders, index.Where(a => a.Category == cat.Name && a.Subcategory == sub.Name).ToList(),
                new CategoryPath(cat.Name, sub.Name), sub.Name);
        return folders;
    }

    /// <summary>One folder card for a non-empty group, its thumbnail taken from the first member
    /// that has one.</summary>
    private void AddFolder(List<Asset> folders, List<Asset> members, CategoryPath path, string name)
    {
        if (members.Count == 0) return;
        // Falls back to the first member, so the card exists even with no thumbnail at all.
        var thumb = members.FirstOrDefault(m => m.ThumbUrl != null || m.ThumbLoader != null) ?? members[0];
        folders.Add(new Asset
        {
            Source = this,
            Id = "folder:" + path,
            Name = name,
            Author = members.Count == 1 ? "1 model" : $"{members.Count} models",
            ThumbUrl = thumb.ThumbUrl,
            ThumbLoader = thumb.ThumbLoader, // folder cards come from index data too
            FolderPath = path,
        });
    }

    public virtual void AfterImport(Asset asset, string modelPath, RhinoDoc doc, IList<RhinoObject> objects) { }
}
