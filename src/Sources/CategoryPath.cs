/*
 * Identifies a folder in the category tree: Root with no category, a whole category with Sub null,
 * or one subcategory. Contains filters assets by the path, and Parent steps one level up.
 */
namespace AssetLibrary.Sources;

/// <summary>A category and an optional subcategory.</summary>
public readonly record struct CategoryPath(string? Category, string? Sub)
{
    public static readonly CategoryPath Root = new(null, null);
    public bool IsRoot => Category is null;
    public bool Contains(Asset a) => IsRoot || (a.Category == Category && (Sub is null || a.Subcategory == Sub));
    public CategoryPath Parent => Sub is null ? Root : new CategoryPath(Category, null);
    public override string ToString() => IsRoot ? "All" : Sub is null ? Category! : Category + " › " + Sub;
}
