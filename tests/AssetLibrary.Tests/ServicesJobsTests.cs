/*
 * Drives the panel end to end through the host's scripted command line, against the web services
 * base that the fixture puts in the environment. Source reopens the panel and selects Internal
 * before the wanted source, so each run starts that source at its root. Keys rewrites both
 * credentials through the settings dialog. Searches, thumbnails and downloads finish later, so the
 * tests poll with Until or by taking screenshots. Settings persist in the shared host, so tests
 * set the keys they need first and restore any setting they change. Runs through Started are
 * checked only on their own output.
 */
using System.Drawing;
using AssetLibrary.Doc;

namespace AssetLibrary.Tests;

/// <summary>The three web sources, end to end against the web services stand-in.</summary>
[Collection("host")]
public class ServicesJobsTests(HostFixture host)
{
    /// <summary>
    /// The scripted click that toggles the auto-scale check box in the settings dialog; the
    /// unscaled run below uses it to turn the fix off.
    /// </summary>
    const string AutoScaleBox = "Click \"Fix the size of Sketchfab / Poly Pizza models that are far off (e.g. a 40 m chair)\"";

    /// <summary>The panel on that source, at its root, then the lines.</summary>
    string Source(string name, params string[] more) =>
        host.Run(new[] { "AssetLibrary", "Select 1 Internal", $"Select 1 {name}" }.Concat(more).ToArray());

    /// <summary>
    /// Note the order: field 1 receives the Sketchfab token and field 2 the Poly Pizza key,
    /// although the parameters are named pizza first.
    /// </summary>
    string Keys(string pizza, string sketchfab) =>
        host.Run("AssetLibrarySettings", $"Fill 1 {sketchfab}", $"Fill 2 {pizza}", "Click OK");

    /// <summary>Whether the first tile shows a picture at (20,120), not the bare tile's grey,
    /// looking again while thumbnails load (at most 10 s).</summary>
    bool Thumbnail(string png)
    {
        // Each try writes a screenshot, reads one pixel and waits 0.2 s. The using disposes the
        // bitmap before the next Screen overwrites the same file. After 10 s without a non-grey
        // pixel the result is false.
        for (var until = DateTime.Now.AddSeconds(10); DateTime.Now < until; host.Run("Wait 0.2"))
        {
            host.Run($"Screen {png}");
            using var bmp = new Bitmap(png);
            if (bmp.GetPixel(20, 120) != Color.FromArgb(227, 227, 227)) return true;
        }
        return false;
    }

    [Fact]
    public void All_sources_merge_folders_and_interleave_a_search()
    {
        // Both keys are cleared so that credentials left by earlier tests do not change which
        // sources answer.
        Keys("", "");
        Source("All sources", "Click Furniture");
        // Under All sources, one Furniture view holds subfolders from the sources and models from
        // different sources side by side.
        var furniture = host.Until("\"Round Table\"", "Screen");
        foreach (var tile in new[] { "\"Seating\"", "\"Tables\"", "\"Wooden Chair 01\"" }) Assert.Contains(tile, furniture);

        var found = host.Until("\"Leather Armchair\"", "Click ‹", "Type chair", "Key Enter");
        // Only the last screen dump after the search is searched, so tiles from earlier screens
        // cannot satisfy the order check.
        found = found[found.LastIndexOf("Front window")..];
        int Tile(string name) => found.IndexOf($"\"{name}\" at", StringComparison.Ordinal);
        // The tiles must appear in exactly this order, showing that hits from different sources
        // are interleaved rather than grouped.
        Assert.True(0 < Tile("Wheelchair User") && Tile("Wheelchair User") < Tile("Wooden Chair 01") && Tile("Wooden Chair 01") < Tile("Leather Armchair"), found);
    }

    [Fact]
    public void Stopped_services_are_named_while_the_figurines_still_show()
    {
        // In this separate start the web sources fail. The figurine hits still fill the grid and
        // the status label, and each failing service is named with its error.
        var run = new Started().Run("AssetLibrary", "Type walking", "Key Enter", "until 4 models");
        Assert.Contains("label \"4 models · drag one into a viewport · ", run);
        Assert.Contains("Poly Haven: Connection refused", run);
        Assert.Contains("Sketchfab: Connection refused", run);
        Assert.Contains("\"Man Walking\"", run);
    }

    [Fact]
    public void Poly_Haven_classifies_pages_by_60_and_places_the_chosen_tier()
    {
        var png = Path.Combine(host.Home, "polyhaven.png");
        // The default tier is 2k (the later test restores it). The cache layout is
        // CacheRoot/source/id/tier, holding the .gltf, .bin and a textures folder.
        Source("Poly Haven", "Click Furniture", "Click Seating");
        host.Until("label \"Furniture › Seating\"", "Wait 0.5");
        Assert.True(Thumbnail(png));
        var placed = host.Until("added block \"Wooden Chair 01 (Poly Haven)\" (CC0, Rico Cilliers).", "Drag \"Wooden Chair 01\" Top 600 400");
        var tier = Path.Combine(AssetLibraryPlugIn.CacheRoot, "Poly Haven", "wooden_chair_01", "2k");
        Assert.True(File.Exists(Path.Combine(tier, "wooden_chair_01_2k.gltf")) && File.Exists(Path.Combine(tier, "wooden_chair_01_2k.bin"))
            && File.Exists(Path.Combine(tier, "textures", "wooden_chair_01_diff_2k.png")), placed);

        Source("Poly Haven", "Type boulder", "Key Enter");
        // The first page shows "60+", which means more can be loaded; scrolling fetches the rest,
        // 64 in all.
        host.Until("label \"60+ models · drag one into a viewport\"", "Wait 0.2");
        host.Until("label \"64 models · drag one into a viewport\"", "Scroll");
    }

    [Fact]
    public void Poly_Haven_takes_the_smallest_tier_when_none_is_at_or_below_the_setting()
    {
        // The tier setting is lowered to 1k. The test name says no tier of this model is at or
        // below it, so the smallest offered tier, 2k, is placed. Afterwards the setting is put
        // back for later tests, and .done records the chosen file relative to the model folder.
        host.Run("AssetLibrary", "AssetLibrarySettings", "Select 1 1k", "Click OK");
        Source("Poly Haven", "Type suitcase", "Key Enter");
        host.Until("added block \"Old Suitcase (Poly Haven)\"", "Drag \"Old Suitcase\" Top 700 400");
        host.Run("AssetLibrarySettings", "Select 1 2k", "Click OK");
        Assert.Equal(Path.Combine("2k", "old_suitcase_2k.gltf"), File.ReadAllText(Path.Combine(AssetLibraryPlugIn.CacheRoot, "Poly Haven", "old_suitcase", ".done")));
    }

    [Fact]
    public void Poly_Pizza_asks_for_a_key_checks_it_pages_and_fixes_a_giant_chair()
    {
        Keys("", "");
        Source("Poly Pizza");
        // Without a key, Poly Pizza shows a hint and a Settings button instead of results.
        var hint = host.Until("label \"Poly Pizza needs your free API key", "Wait 0.2");
        Assert.Contains("label \"Poly Pizza needs your free API key", hint);
        Assert.Contains("button \"Settings…\"", hint);

        // The hint's button opens the same dialog; a wrong key in field 2 makes the next search
        // report the rejection.
        host.Until("label \"Poly Pizza rejected the API key. Check it in Settings.\"", "Click Settings…", "Fill 2 wrong-key", "Click OK", "Type tree", "Key Enter");

        Keys(Services.PizzaKey, "");
        // With a valid key, a page holds 32 models, and scrolling brings the total to 40.
        host.Until("label \"32+ models · drag one into a viewport\"", "Type tree", "Key Enter");
        host.Until("label \"40 models · drag one into a viewport\"", "Scroll");
        host.Until("added block \"Pine Tree 07 (Poly Pizza)\"", "Drag \"Pine Tree 07\" Top 50 50");

        // Auto-scaling is on by default. The 40 m chair becomes the Seating height of 0.85 m, so
        // List shows its top at 850 in this millimetre model.
        var chair = host.Until("added block \"Lounge Chair (Poly Pizza)\"", "Select 1 All sources", "Click Furniture", "Click Seating", "Drag \"Lounge Chair\" Top 700 50") + host.Run("List");
        Assert.Contains("Lounge Chair was 40 m tall; scaled to the typical 0.85 m for Seating.", chair);
        Assert.Matches(@"block instance of ""Lounge Chair \(Poly Pizza\)"" \(selected\): \S+ to \S+,850\n", chair);

        // A separate start with auto-scaling switched off keeps the full 40000 mm height. That
        // run's context menu opens the model's page, and a later run in the same Started shows the
        // box still unchecked, so the setting was saved.
        var run = new Started();
        var env = new Dictionary<string, string?> { ["ASSET_LIBRARY_SERVICES"] = Services.Base };
        var unscaled = run.Run(env, "AssetLibrary", "AssetLibrarySettings", $"Fill 2 {Services.PizzaKey}", AutoScaleBox, "Click OK",
            "Click Furniture", "Click Seating", "Drag \"Lounge Chair\" Top 700 50", "until added block", "List",
            "RightClick \"Lounge Chair\"", "Click \"Open web page\"", "until [xdg-open]");
        Assert.DoesNotContain("scaled", unscaled);
        Assert.Matches(@"block instance of ""Lounge Chair \(Poly Pizza\)"" \(selected\): \S+ to \S+,40000\n", unscaled);
        Assert.Contains("[xdg-open] open https://poly.pizza/m/pz-giant-chair", unscaled);
        Assert.Contains("check box [ ]", run.Run(env, "AssetLibrarySettings", "Screen"));   // saved, seen at the next start
    }

    [Fact]
    public void Sketchfab_searches_pages_checks_the_token_and_places_glb_and_gltf_zip()
    {
        Keys("", "");
        Source("Sketchfab", "Type bust", "Key Enter");
        // One hit prints "1 models" with no "+". For lamps, the first page of 24 shows "24+", and
        // scrolling brings the total to 30.
        host.Until("label \"1 models · drag one into a viewport\"", "Wait 0.2");
        Source("Sketchfab", "Type lamp", "Key Enter");
        host.Until("label \"24+ models · drag one into a viewport\"", "Wait 0.2");
        host.Until("label \"30 models · drag one into a viewport\"", "Scroll");

        var covers = Path.Combine(host.Home, "covers.png");
        Source("Sketchfab", "Click Lighting");
        host.Until("\"Street Lamp 01\"", "Wait 0.2");
        host.Run("Click ‹", "Click Furniture");
        // Going back and opening Furniture shows the Seating folder tile, whose cover picture must
        // load.
        Assert.True(Thumbnail(covers));   // Seating's cover: the armchair

        // Without a token the drop asks for one; answering No places nothing.
        var asked = Source("Sketchfab", "Type armchair", "Key Enter", "Drag \"Leather Armchair\" Top 200 450", "No");
        Assert.Contains("Sketchfab downloads need your free personal API token.", asked);
        Assert.DoesNotContain("added block", asked);

        Keys("", "wrong-token");
        host.Until("Asset Library: Leather Armchair failed: Sketchfab rejected the API token. Check it in AssetLibrarySettings.", "Drag \"Leather Armchair\" Top 200 450");

        Keys("", Services.SketchfabToken);
        // "Download now" fetches without placing; afterwards the tile's menu offers "Show
        // downloaded files" instead.
        host.Until("Menu: Open web page | Show downloaded files", "RightClick \"Leather Armchair\"", "Click \"Download now\"", "Wait 0.5", "RightClick \"Leather Armchair\"", "Key Escape");
        host.Until("added block \"Leather Armchair (Sketchfab)\"", "Drag \"Leather Armchair\" Top 200 450");
        // The bicycle exercises the zipped glTF download; its .done points at the extracted
        // gltf/scene.gltf.
        host.Until("added block \"City Bicycle (Sketchfab)\"", "Type bicycle", "Key Enter", "Drag \"City Bicycle\" Top 250 450");
        Assert.EndsWith(Path.Combine("gltf", "scene.gltf"), File.ReadAllText(Path.Combine(AssetLibraryPlugIn.CacheRoot, "Sketchfab", "sf-bicycle", ".done")));
    }

    [Fact]
    public void Restricted_licences_show_the_amber_mark_and_warning()
    {
        var png = Path.Combine(host.Home, "restricted.png");
        Source("Sketchfab", "Type bust", "Key Enter");
        // The amber dot at the tile's corner marks the licence, and hovering shows the warning
        // text.
        var run = host.Until("\"Marble Bust\"", $"Screen {png}") + host.Run($"Screen {png}", "Hover \"Marble Bust\"");
        Assert.Contains("● License limits use (e.g. no commercial use) — check before using it in client work", run);
        using var bmp = new Bitmap(png);
        Assert.Equal(Color.FromArgb(245, 196, 40), bmp.GetPixel(17, 17));
    }

    [Fact]
    public void A_failed_download_removes_its_ghost_reports_and_marks_the_tile_red()
    {
        var png = Path.Combine(host.Home, "failed.png");
        Keys("", Services.SketchfabToken);
        Source("Sketchfab", "Type hydrant", "Key Enter");
        // The failed drop prints the error twice: once as a host message and once in the Asset
        // Library report.
        var run = host.Until("[Asset Library] Fire Hydrant has no glTF download on Sketchfab.", "Drag \"Fire Hydrant\" Top 600 100")
            + host.Run($"Screen {png}", "RightClick \"Fire Hydrant\"", "Key Escape");
        Assert.Contains("Asset Library: Fire Hydrant failed: Fire Hydrant has no glTF download on Sketchfab.", run);
        // The ghost drawn while dragging is removed after the failure, so the conduit holds none
        // and the view draws nothing.
        Assert.Contains("view Top: nothing drawn by plug-ins", run);
        Assert.Empty(DropConduit.Instance.Ghosts);
        // The menu offers "Download now" again, because nothing was cached; the red pixel on the
        // tile marks the failure.
        Assert.Contains("Menu: Open web page | Download now", run);
        using var bmp = new Bitmap(png);
        Assert.Equal(Color.FromArgb(230, 70, 60), bmp.GetPixel(131, 17));
    }
}
