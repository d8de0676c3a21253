using System.Drawing;
using AssetLibrary.Doc;

namespace AssetLibrary.Tests;

/// <summary>The three web sources, end to end against the web services stand-in.</summary>
[Collection("host")]
public class ServicesJobsTests(HostFixture host)
{
    const string AutoScaleBox = "Click \"Fix the size of Sketchfab / Poly Pizza models that are far off (e.g. a 40 m chair)\"";

    string Source(string name, params string[] more) =>
        host.Run(new[] { "AssetLibrary", "Select 1 Internal", $"Select 1 {name}", "Wait 1" }.Concat(more).ToArray());

    string Keys(string pizza, string sketchfab) =>
        host.Run("AssetLibrarySettings", $"Fill 1 {sketchfab}", $"Fill 2 {pizza}", "Click OK");

    [Fact]
    public void All_sources_merge_folders_and_interleave_a_search()
    {
        Keys("", "");
        var furniture = Source("All sources", "Click Furniture", "Wait 1", "Screen");
        foreach (var tile in new[] { "\"Seating\"", "\"Tables\"", "\"Wooden Chair 01\"", "\"Round Table\"" }) Assert.Contains(tile, furniture);

        var found = host.Run("Click ‹", "Type chair", "Key Enter", "Wait 1", "Screen");
        int Tile(string name) => found.IndexOf($"\"{name}\" at", StringComparison.Ordinal);
        Assert.True(0 < Tile("Wheelchair User") && Tile("Wheelchair User") < Tile("Wooden Chair 01") && Tile("Wooden Chair 01") < Tile("Leather Armchair"), found);
    }

    [Fact]
    public void Stopped_services_are_named_while_the_figurines_still_show()
    {
        var run = new Started().Run("AssetLibrary", "Wait 1", "Type walking", "Key Enter", "Wait 1", "Screen");
        Assert.Contains("label \"4 models · drag one into a viewport · Poly Haven: Connection refused", run);
        Assert.Contains(" · Sketchfab: Connection refused", run);
        Assert.Contains("\"Man Walking\"", run);
    }

    [Fact]
    public void Poly_Haven_classifies_pages_by_60_and_places_the_chosen_tier()
    {
        var seating = Source("Poly Haven", "Click Furniture", "Wait 1", "Click Seating", "Wait 1", "Screen",
            "Drag \"Wooden Chair 01\" Top 600 400", "Wait 1");
        Assert.Contains("label \"Furniture › Seating\"", seating);
        Assert.Contains("added block \"Wooden Chair 01 (Poly Haven)\" (CC0, Rico Cilliers).", seating);
        var tier = Path.Combine(AssetLibraryPlugIn.CacheRoot, "Poly Haven", "wooden_chair_01", "2k");
        Assert.True(File.Exists(Path.Combine(tier, "wooden_chair_01_2k.gltf")) && File.Exists(Path.Combine(tier, "wooden_chair_01_2k.bin"))
            && File.Exists(Path.Combine(tier, "textures", "wooden_chair_01_diff_2k.png")));

        var rocks = Source("Poly Haven", "Type boulder", "Key Enter", "Wait 1", "Screen", "Scroll", "Wait 1", "Screen");
        Assert.Contains("label \"60+ models · drag one into a viewport\"", rocks);
        Assert.Contains("label \"64 models · drag one into a viewport\"", rocks);
    }

    [Fact]
    public void Poly_Pizza_asks_for_a_key_checks_it_pages_and_fixes_a_giant_chair()
    {
        Keys("", "");
        var hint = Source("Poly Pizza", "Screen");
        Assert.Contains("label \"Poly Pizza needs your free API key", hint);
        Assert.Contains("button \"Settings…\"", hint);

        var wrong = host.Run("Click Settings…", "Fill 2 wrong-key", "Click OK", "Type tree", "Key Enter", "Wait 1", "Screen");
        Assert.Contains("label \"Poly Pizza rejected the API key. Check it in Settings.\"", wrong);

        Keys(Services.PizzaKey, "");
        var trees = host.Run("Type tree", "Key Enter", "Wait 1", "Screen", "Scroll", "Wait 1", "Screen", "Drag \"Pine Tree 07\" Top 50 50", "Wait 1");
        Assert.Contains("label \"32+ models · drag one into a viewport\"", trees);
        Assert.Contains("label \"40 models · drag one into a viewport\"", trees);
        Assert.Contains("added block \"Pine Tree 07 (Poly Pizza)\"", trees);

        var chair = Source("All sources", "Click Furniture", "Wait 1", "Click Seating", "Wait 1", "Drag \"Lounge Chair\" Top 700 50", "Wait 1", "List");
        Assert.Contains("Lounge Chair was 40 m tall; scaled to the typical 0.85 m for Seating.", chair);
        Assert.Matches(@"block instance of ""Lounge Chair \(Poly Pizza\)"" \(selected\): \S+ to \S+,850\n", chair);

        var unscaled = new Started().Run(new Dictionary<string, string?> { ["ASSET_LIBRARY_SERVICES"] = Services.Base },
            "AssetLibrary", "AssetLibrarySettings", $"Fill 2 {Services.PizzaKey}", AutoScaleBox, "Click OK",
            "Wait 1", "Click Furniture", "Wait 1", "Click Seating", "Wait 1", "Drag \"Lounge Chair\" Top 700 50", "Wait 1", "List");
        Assert.DoesNotContain("scaled", unscaled);
        Assert.Matches(@"block instance of ""Lounge Chair \(Poly Pizza\)"" \(selected\): \S+ to \S+,40000\n", unscaled);
    }

    [Fact]
    public void Sketchfab_searches_pages_checks_the_token_and_places_glb_and_gltf_zip()
    {
        Keys("", "");
        var staff = Source("Sketchfab", "Type bust", "Key Enter", "Wait 1", "Screen", "Type lamp", "Key Enter", "Wait 1", "Screen", "Scroll", "Wait 1", "Screen");
        Assert.Contains("label \"1 models · drag one into a viewport\"", staff);
        Assert.Contains("label \"24+ models · drag one into a viewport\"", staff);
        Assert.Contains("label \"30 models · drag one into a viewport\"", staff);

        var lighting = Source("Sketchfab", "Click Lighting", "Wait 1", "Screen");
        Assert.Contains("\"Street Lamp 01\"", lighting);

        var asked = Source("Sketchfab", "Type armchair", "Key Enter", "Wait 1", "Drag \"Leather Armchair\" Top 200 450", "No");
        Assert.Contains("Sketchfab downloads need your free personal API token.", asked);
        Assert.DoesNotContain("added block", asked);

        Keys("", "wrong-token");
        var rejected = host.Run("Drag \"Leather Armchair\" Top 200 450", "Wait 1");
        Assert.Contains("Asset Library: Leather Armchair failed: Sketchfab rejected the API token. Check it in AssetLibrarySettings.", rejected);

        Keys("", Services.SketchfabToken);
        var placed = host.Run("RightClick \"Leather Armchair\"", "Click \"Download now\"", "Wait 1", "Drag \"Leather Armchair\" Top 200 450", "Wait 1",
            "Type bicycle", "Key Enter", "Wait 1", "Drag \"City Bicycle\" Top 250 450", "Wait 1");
        Assert.Contains("added block \"Leather Armchair (Sketchfab)\"", placed);
        Assert.Contains("added block \"City Bicycle (Sketchfab)\"", placed);
        Assert.EndsWith(Path.Combine("gltf", "scene.gltf"), File.ReadAllText(Path.Combine(AssetLibraryPlugIn.CacheRoot, "Sketchfab", "sf-bicycle", ".done")));
    }

    [Fact]
    public void Restricted_licences_show_the_amber_mark_and_warning()
    {
        var png = Path.Combine(host.Home, "restricted.png");
        var run = Source("Sketchfab", "Type bust", "Key Enter", "Wait 1", $"Screen {png}", "Hover \"Marble Bust\"");
        Assert.Contains("● License limits use (e.g. no commercial use) — check before using it in client work", run);
        using var bmp = new Bitmap(png);
        Assert.Equal(Color.FromArgb(245, 196, 40), bmp.GetPixel(17, 17));
    }

    [Fact]
    public void A_failed_download_removes_its_ghost_reports_and_marks_the_tile_red()
    {
        var png = Path.Combine(host.Home, "failed.png");
        Keys("", Services.SketchfabToken);
        var run = Source("Sketchfab", "Type hydrant", "Key Enter", "Wait 1", "Drag \"Fire Hydrant\" Top 600 100", "Wait 1", $"Screen {png}", "RightClick \"Fire Hydrant\"");
        Assert.Contains("Asset Library: Fire Hydrant failed: Fire Hydrant has no glTF download on Sketchfab.", run);
        Assert.Contains("[Asset Library] Fire Hydrant has no glTF download on Sketchfab.", run);
        Assert.Contains("view Top: nothing drawn by plug-ins", run);
        Assert.Empty(DropConduit.Instance.Ghosts);
        Assert.Contains("Menu: Open web page | Download now", run);
        using var bmp = new Bitmap(png);
        Assert.Equal(Color.FromArgb(230, 70, 60), bmp.GetPixel(131, 17));
    }
}
