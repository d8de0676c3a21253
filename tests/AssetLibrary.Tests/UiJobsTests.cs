/*
 * Drives the asset panel, its settings dialog and drag-and-drop through a shared host fixture,
 * checking printed screens, saved settings and captured screenshots. Both classes are in the
 * "host" collection, which in xUnit keeps them from running in parallel with each other. They also
 * read and write one settings file, so the tests that change settings put them back at the end.
 */
using System.Drawing;

namespace AssetLibrary.Tests;

/// <summary>The panel and its dialog worked as a user would, through the host's input verbs.</summary>
[Collection("host")]
public class UiJobsTests(HostFixture host)
{
    /// <summary>The panel open on the figurines' source, at its root.</summary>
    string Internal(params string[] more) =>
        host.Run(new[] { "AssetLibrary", "Select 1 All sources", "Select 1 Internal" }.Concat(more).ToArray());

    [Fact]
    public void Browse_folders_with_pictograms_counts_back_and_reload()
    {
        var png = Path.Combine(host.Home, "browse.png");
        var root = host.Until("\"Tools & Industrial\"", "AssetLibrary", "Select 1 All sources") + host.Run($"Screen {png}");
        Assert.Contains("drop-down: [All sources], Internal", root);
        foreach (var category in new[] { "\"People\"", "\"Vehicles\"" }) Assert.Contains(category, root);
        Assert.Contains("label \"Open a category, or search all models", root);
        // The 60-by-60 block from pixel 40 to 99 in each direction must hold at least one pixel
        // whose red is below 100.
        using (var bmp = new Bitmap(png))   // People's pictogram: dark strokes in the middle of its tile
            Assert.Contains(Enumerable.Range(40, 60).SelectMany(x => Enumerable.Range(40, 60).Select(y => bmp.GetPixel(x, y))), c => c.R < 100);

        // Internal() picks All sources and then Internal, so the source is chosen afresh on each
        // call.
        Internal();
        host.Until("\"17 models\"", "Wait 0.2");
        var people = host.Until("\"Man Standing\"", "Click People");
        Assert.Contains("label \"People\"", people);
        Assert.Contains("button \"‹\" tooltip", people);   // enabled below the root

        // Going back to the root must disable ‹ again and restore the All label with the same
        // 17-model count.
        var back = host.Until("\"17 models\"", "Click ‹");
        Assert.Contains("button \"‹\" (disabled)", back);
        Assert.Contains("label \"All\"", back);
        Assert.Contains("\"17 models\"", host.Until("\"17 models\"", "Click ↻"));
    }

    [Fact]
    public void Search_debounces_counts_and_stays_in_the_category()
    {
        Internal();
        host.Until("label \"Open a category, or search all models\"", "Wait 0.2");
        Assert.DoesNotContain("4 models", host.Run("Type walking", "Screen"));   // not before the pause
        // After the further 0.5 s pause, the count for "walking" reads 4.
        host.Until("label \"4 models · drag one into a viewport\"", "Wait 0.5");

        host.Until("label \"Nothing found.\"", "Type zzzz", "Key Enter");

        // This search runs after People is opened, so both the empty result and the box's
        // placeholder name that category.
        var inPeople = host.Until("Nothing found in People.", "Type", "Key Enter", "Click People", "Type nothing-like-it", "Key Enter");
        Assert.Contains("(placeholder \"Search in People\")", inPeople);
    }

    [Fact]
    public void Tiles_show_thumbnails_tooltip_and_menu()
    {
        var png = Path.Combine(host.Home, "tiles.png");
        Internal("Click People");
        host.Until("\"Group Talking\"", "Wait 1");
        var shown = host.Run($"Screen {png}", "Hover \"Woman Sitting\"", "RightClick \"Woman Sitting\"", "Click \"Download now\"");
        // After Download now, the second right-click offers Show downloaded files in place of
        // Download now.
        shown += host.Until("Menu: Show in Explorer | Show downloaded files", "Wait 0.3", "RightClick \"Woman Sitting\"", "Key Escape");
        // Pixels x 60 to 79 on row 70 are checked, and any pixel whose red exceeds its blue by at
        // least 4 passes.
        using (var bmp = new Bitmap(png))   // Man Standing's rendered figure in the middle of the first tile
            Assert.Contains(Enumerable.Range(60, 20).Select(x => bmp.GetPixel(x, 70)), c => c.R - c.B >= 4);   // warm grey, not the tile
        Assert.Contains("Tooltip: Woman Sitting\nAsset Library · CC0 · Internal\nBuilt-in figurine\nDrag into a viewport to place it.", shown);
        Assert.Contains("Menu: Show in Explorer | Download now", shown);
    }
}

[Collection("host")]
public class SettingsAndDragTests(HostFixture host)
{
    /// <summary>
    /// Exactly one settings file must be in the host folder, because Single throws on none or
    /// several.
    /// </summary>
    string Settings => File.ReadAllText(Directory.GetFiles(Path.Combine(host.Home, "host"), "*.settings").Single());

    [Fact]
    public void Settings_dialog_saves_on_OK_keeps_on_Cancel_and_manages_the_cache()
    {
        // AutoScale is saved as False, which shows the click on this check box turned it off.
        var ok = host.Run("AssetLibrary", "AssetLibrarySettings", "Fill 1 my-token", "Fill 2 my-key", "Select 1 4k",
            "Click \"Fix the size of Sketchfab / Poly Pizza models that are far off (e.g. a 40 m chair)\"", "Click OK");
        Assert.Contains("Dialog \"Asset Library Settings\" open.", ok);
        Assert.Contains("AssetLibrarySettings: Success", ok);
        foreach (var saved in new[] { "SketchfabToken=my-token", "PolyPizzaKey=my-key", "PolyHavenResolution=4k", "AutoScale=False" })
            Assert.Contains(saved, Settings);

        // An empty folder under the cache root stands for a downloaded model, so Clear has
        // something to delete.
        var downloaded = Directory.CreateDirectory(Path.Combine(AssetLibraryPlugIn.CacheRoot, "Internal", "some-model")).FullName;
        // Cancel must leave the token and resolution unsaved, and answering No to Clear must keep
        // the folder, as the next line checks.
        var cancel = host.Run("Click ⚙", "Screen", "Fill 1 other", "Select 1 1k", "Click Cancel",
            "Toolbar \"Asset Library\" right", "Click Clear", "No");
        Assert.True(Directory.Exists(downloaded));
        // The folder is gone only after Clear is confirmed with Yes.
        cancel += host.Run("AssetLibrarySettings", "Click Clear", "Yes", "Key Escape");
        Assert.False(Directory.Exists(downloaded));
        Assert.Contains("password box ••••••••", cancel);            // the saved token, shown again
        Assert.Contains("drop-down: 1k, 2k, [4k], 8k, 16k", cancel);
        Assert.Contains("SketchfabToken=my-token", Settings);
        Assert.Contains("PolyHavenResolution=4k", Settings);
        Assert.Contains("Delete all downloaded assets? Blocks already in your models stay.", cancel);
        Assert.Contains("AssetLibrarySettings: Cancel", cancel);
        // Blank keys, 2k and a second click on the scale option, confirmed with Enter, put the
        // shared settings back for later tests.
        host.Run("AssetLibrarySettings", "Fill 1", "Fill 2", "Select 1 2k", "Click \"Fix the size of Sketchfab / Poly Pizza models that are far off (e.g. a 40 m chair)\"", "Key Enter");
    }

    [Fact]
    public void Dark_colors_repaint_the_panel_and_swap_its_icon()
    {
        var png = Path.Combine(host.Home, "dark.png");
        var run = host.Until("icon changed.", "AssetLibrary", "AssetLibrarySettings", "Select 2 Dark", "Click OK") + host.Run($"Screen {png}");
        // Once dark colors apply, the pixel at (2,2) must have red below 60.
        using (var bmp = new Bitmap(png)) Assert.True(bmp.GetPixel(2, 2).R < 60);
        run += host.Until("icon changed.", "AssetLibrarySettings", "Select 2 Auto", "Click OK");
        // Splitting on the message gives one more piece than there are occurrences, so 3 pieces
        // minus 1 means exactly two icon changes.
        Assert.Equal(2, run.Split("Panel \"Asset Library\" icon changed.").Length - 1);   // to dark and back
    }

    [Fact]
    public void Drag_places_on_the_picked_point_stacks_on_a_block_and_cancels()
    {
        host.Run("AssetLibrary", "Select 1 All sources", "Select 1 Internal", "Click People");
        var first = host.Until("added block \"Woman Standing (Internal)\"", "Drag \"Woman Standing\" Top 100 400") + host.Run("List");
        // The dragged label is drawn 22 px above the pointer: pointer y 400 gives text y 378.
        Assert.Contains("dragging over Top: text \"Woman Standing\" at (100,378)", first);
        // Client (100,400) of Top is world (-2900,-1600): the block's bottom centre.
        Assert.Matches(@"block instance of ""Woman Standing \(Internal\)"" \(selected\): -3\d\d\d[.\d]*,-1\d\d\d[.\d]*,0 to ", first);

        // A second drop on the same spot lands on the first figure.
        host.Run("Drag \"Woman Standing\" Top 100 400");
        // The check passes once DragSession has no pending drops, so List sees the finished
        // placement.
        HostFixture.PumpUntil(() => AssetLibrary.Doc.DragSession.PendingCount == 0);
        var second = host.Run("List");
        // A z of 1600 to 1699 means the new instance sits on top of the first figure, not at 0.
        Assert.Matches(@"block instance of ""Woman Standing \(Internal\)"" \(selected\): \S+,\S+,16\d\d[.\d]* to ", second);

        // A drag over "-" and one ended with escape must add no block and leave nothing drawn in
        // Top.
        var cancelled = host.Run("Drag \"Cyclist\" - 0 0", "Drag \"Cyclist\" Top 300 300 escape", "Wait 0.3", "List", "Screen");
        Assert.DoesNotContain("Cyclist (Internal)", cancelled);
        Assert.Contains("view Top: nothing drawn by plug-ins", cancelled);
    }
}
