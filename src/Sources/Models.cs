using Eto.Drawing;

namespace AssetLibrary.Sources;

public class Asset
{
    public IAssetSource? Source;
    public string? Id;
    public string? Name;
    public string? Author;
    public string? License;
    public string? PageUrl;
    public string? Info;
    public string? ThumbUrl;
    public Func<byte[]>? ThumbLoader;
    public double[]? SizeMm;
    public object? Tag;
    public string? SearchText;
    public string? Category;
    public string? Subcategory;
    /// <summary>Set for folder tiles; null for real assets.</summary>
    public CategoryPath? FolderPath;

    public bool IsFolder => FolderPath.HasValue;
    public Bitmap? Thumb;
    public bool ThumbRequested;
    /// <summary>
    /// Source must be set before Key is read. Joining the name with the Id keeps keys apart when
    /// two sources use the same Id.
    /// </summary>
    public string Key => Source!.Name + ":" + Id;
}

public interface IAssetSource
{
    string Name { get; }
    string? EmptyHint { get; }
    bool HasMore { get; }
    Task<List<Asset>> SearchAsync(string query, CategoryPath path, CancellationToken ct);
    Task<List<Asset>> NextPageAsync(CancellationToken ct);
    /// <summary>Subfolder tiles for a category/type, or ones matching a search.</summary>
    Task<List<Asset>> FoldersAsync(CategoryPath parent, CancellationToken ct);
    Task<string> DownloadAsync(Asset asset, string dir, IProgress<double>? progress, CancellationToken ct);

    /// <summary>Extra fixups after the model file is imported. No-op for most sources.</summary>
    void AfterImport(Asset asset, string modelPath, Rhino.RhinoDoc doc, IList<Rhino.DocObjects.RhinoObject> objects) { }
}
