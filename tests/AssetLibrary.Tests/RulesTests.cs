/*
 * Pins the pure rules that browsing rests on, without the host. These are: how texts become a
 * category, which category paths can be searched online, which licences count as restricted, how
 * category paths nest, how byte counts are shown, and that the built-in figure meshes have
 * plausible heights. Each case is a small input with its expected result.
 */
using AssetLibrary.Figurines;
using AssetLibrary.Sources;

namespace AssetLibrary.Tests;

/// <summary>The rules the browsing jobs rest on: classification, online filters, licences, paths, sizes.</summary>
public class RulesTests
{
    /// <summary>
    /// Rules are tried in a fixed order and the first match decides. A keyword matches at the start
    /// of a word, a trailing $ demands the whole word, and phrases still match when words are
    /// joined by hyphens or underscores.
    /// </summary>
    [Theory]
    [InlineData("floor lamp", "Lighting", "Lamps & Lights")]           // Lighting comes before Furniture
    [InlineData("kitchen office table", "Kitchen & Bath", "Kitchen")]  // Kitchen before Other's "office"
    [InlineData("red armchair", "Furniture", "Seating")]               // plain keywords match word prefixes
    [InlineData("car", "Vehicles", "Cars")]                            // "car$" is a whole word...
    [InlineData("cart", "Furniture", "Storage")]                       // ...so "cart" is not a car
    [InlineData("Garden-Furniture_01", "Furniture", "Outdoor Furniture")] // phrases across punctuation
    [InlineData("zzz qqq", "Other", "Misc")]                           // nothing matches
    public void Classify_follows_rule_order_words_and_phrases(string text, string cat, string sub)
        => Assert.Equal((cat, sub), Categories.Classify(text));

    [Fact]
    public void Classify_prefers_a_hit_in_an_earlier_text()
    {
        // Texts are tried in order: "chair" in the first text beats "tree" in the second. Null and
        // blank texts are skipped, so the third text decides.
        Assert.Equal(("Furniture", "Seating"), Categories.Classify("chair", "tree"));
        Assert.Equal(("Vegetation", "Trees"), Categories.Classify(null, " ", "tree"));
    }

    [Fact]
    public void OnlineFilter_maps_paths_to_slugs_and_queries()
    {
        // The result is (Include, slug, query). The root includes everything and needs neither
        // filter.
        Assert.Equal((true, null, null), Categories.OnlineFilter(CategoryPath.Root));
        // A category or subcategory with an online mapping yields its slug and search word, for
        // example Vehicles › Cars gives "cars-vehicles" and "car".
        Assert.Equal((true, "furniture-home", "furniture"), Categories.OnlineFilter(new("Furniture", null)));
        Assert.Equal((true, "cars-vehicles", "car"), Categories.OnlineFilter(new("Vehicles", "Cars")));
        Assert.Equal((true, "weapons-military", "weapon"), Categories.OnlineFilter(new("Other", "Weapons")));
        // Include is false whenever the path has no slug and no query to send: offline
        // subcategories, a subcategory without a query, or an unknown name.
        Assert.False(Categories.OnlineFilter(new("Other", null)).Include);          // no slug, no query
        Assert.False(Categories.OnlineFilter(new("People", "Figurines")).Include);  // offline sub
        Assert.False(Categories.OnlineFilter(new("Other", "Misc")).Include);        // sub without query
        Assert.False(Categories.OnlineFilter(new("Nope", null)).Include);
    }

    /// <summary>
    /// Only CC0 and plain CC Attribution count as unrestricted. NonCommercial, NoDerivs,
    /// "Standard", unknown text and null are all flagged.
    /// </summary>
    [Theory]
    [InlineData("CC0", false)]
    [InlineData("CC Attribution", false)]
    [InlineData("CC BY-NC 4.0", true)]
    [InlineData("CC Attribution-NoDerivs", true)]
    [InlineData("Standard", true)]
    [InlineData("Some custom licence", true)]
    [InlineData(null, true)]
    public void IsRestricted_flags_licences_that_limit_use(string? license, bool restricted)
        => Assert.Equal(restricted, Licenses.IsRestricted(license));

    /// <summary>
    /// Parent climbs one level and the root is its own parent. ToString joins the levels with "›".
    /// Contains compares the category and, when set, the subcategory, so the root holds even an
    /// asset with no category.
    /// </summary>
    [Fact]
    public void CategoryPath_parent_contains_and_text()
    {
        var cars = new CategoryPath("Vehicles", "Cars");
        Assert.Equal(new CategoryPath("Vehicles", null), cars.Parent);
        Assert.Equal(CategoryPath.Root, cars.Parent.Parent);
        Assert.Equal(CategoryPath.Root, CategoryPath.Root.Parent);
        Assert.Equal("Vehicles › Cars", cars.ToString());
        Assert.Equal("All", CategoryPath.Root.ToString());

        var car = new Asset { Category = "Vehicles", Subcategory = "Cars" };
        var boat = new Asset { Category = "Vehicles", Subcategory = "Boats" };
        Assert.True(cars.Contains(car));
        Assert.False(cars.Contains(boat));
        Assert.True(cars.Parent.Contains(boat));
        Assert.True(CategoryPath.Root.Contains(new Asset()));
    }

    /// <summary>
    /// Zero and negative sizes print nothing. 1536 bytes is 1.5 KB, shown as whole kilobytes, "2
    /// KB". 1572864 is 1.5 × 1048576, so it keeps one decimal, "1.5 MB". 5242880 is exactly 5 MB
    /// and has no decimal.
    /// </summary>
    [Theory]
    [InlineData(0, "")]
    [InlineData(-5, "")]
    [InlineData(1536, "2 KB")]
    [InlineData(5242880, "5 MB")]
    [InlineData(1572864, "1.5 MB")]
    public void FormatSize_uses_KB_below_one_megabyte(long bytes, string text) => Assert.Equal(text, Http.FormatSize(bytes));

    [Fact]
    public void Every_figurine_builds_a_mesh_of_its_body_height()
    {
        // Heights are in metres here. Expected height: child 1.15, woman 1.66, any other figure
        // 1.78, times 0.75 if sitting or a wheelchair. Example: a sitting man is 1.78 × 0.75 =
        // 1.335, so his top must lie between 1.2015 and 1.40175.
        foreach (var f in Figures.All)
        {
            var mesh = f.Build();
            Assert.True(mesh.Faces.Count > 100, f.Id);
            Assert.Equal(mesh.Vertices.Count, mesh.Normals.Count);
            var box = mesh.GetBoundingBox(true);
            Assert.True(box.Min.Z > -0.05, f.Id);   // nothing below the ground
            double expected = f.Id.StartsWith("child") ? 1.15 : f.Id.StartsWith("woman") ? 1.66 : 1.78;
            if (f.Id.Contains("sitting") || f.Id == "wheelchair") expected *= 0.75;
            Assert.InRange(box.Max.Z, expected * 0.9, expected * 1.05);
        }
    }
}
