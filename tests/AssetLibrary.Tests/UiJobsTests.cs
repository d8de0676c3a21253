using System.Drawing;

namespace AssetLibrary.Tests;

/// <summary>The panel and its dialog worked as a user would, through the host's input verbs.</summary>
[Collection("host")]
public class UiJobsTests(HostFixture host)
{
    /// <summary>The panel open on the figurines' source, at its root.</summary>
    string Internal(params string[] more) =>
        host.Run(new[] { "AssetLibrary", "Select 1 All sources", "Select 1 Internal", "Wait 0.3" }.Concat(more).ToArray());

    [Fact]
    public void Browse_folders_with_pictograms_counts_back_and_reload()
    {
        var png = Path.Combine(host.Home, "browse.png");
        var root = host.Run("AssetLibrary", "Select 1 All sources", "Wait 0.3", $"Screen {png}");
        Assert.Contains("drop-down: [All sources], Internal", root);
        foreach (var category in new[] { "\"People\"", "\"Vehicles\"", "\"Tools & Industrial\"" }) Assert.Contains(category, root);
        Assert.Contains("label \"Open a category, or search all models", root);
        using (var bmp = new Bitmap(png))   // People's pictogram: dark strokes in the middle of its tile
            Assert.Contains(Enumerable.Range(40, 60).SelectMany(x => Enumerable.Range(40, 60).Select(y => bmp.GetPixel(x, y))), c => c.R < 100);

        var people = Internal("Screen", "Click People", "Wait 0.3", "Screen");
        Assert.Contains("\"17 models\"", people);
        Assert.Contains("label \"People\"", people);
        Assert.Contains("\"Man Standing\"", people);
        Assert.Contains("button \"‹\" tooltip", people);   // enabled below the root

        var back = host.Run("Click ‹", "Wait 0.3", "Screen", "Click ↻", "Wait 0.3", "Screen");
        Assert.Contains("button \"‹\" (disabled)", back);
        Assert.Contains("label \"All\"", back);
        Assert.Contains("\"17 models\"", back[back.LastIndexOf("Front window")..]);
    }

    [Fact]
    public void Search_debounces_counts_and_stays_in_the_category()
    {
        var typed = Internal("Type walking", "Screen", "Wait 0.6", "Screen");
        var first = typed.IndexOf("Front window"); var second = typed.LastIndexOf("Front window");
        Assert.DoesNotContain("Man Walking", typed[first..second]);        // not before the pause
        Assert.Contains("label \"4 models · drag one into a viewport\"", typed[second..]);

        Assert.Contains("label \"Nothing found.\"", host.Run("Type zzzz", "Key Enter", "Wait 0.3", "Screen"));

        var inPeople = host.Run("Type", "Key Enter", "Wait 0.3", "Click People", "Wait 0.3", "Type nothing-like-it", "Key Enter", "Wait 0.3", "Screen");
        Assert.Contains("Nothing found in People.", inPeople);
        Assert.Contains("(placeholder \"Search in People\")", inPeople);
    }

    [Fact]
    public void Tiles_show_thumbnails_tooltip_and_menu()
    {
        var png = Path.Combine(host.Home, "tiles.png");
        Internal("Click People", "Wait 0.3", "Click Figurines", "Wait 1");
        var shown = host.Run($"Screen {png}", "Hover \"Woman Sitting\"", "RightClick \"Woman Sitting\"", "Click \"Download now\"", "Wait 0.5",
            "RightClick \"Woman Sitting\"", "Click \"Show downloaded files\"", "Key Escape");
        using (var bmp = new Bitmap(png))   // Man Standing's rendered figure in the middle of the first tile
            Assert.Contains(Enumerable.Range(60, 20).Select(x => bmp.GetPixel(x, 70)), c => c.R - c.B >= 4);   // warm grey, not the tile
        Assert.Contains("Tooltip: Woman Sitting\nAsset Library · CC0 · Internal\nBuilt-in figurine\nDrag into a viewport to place it.", shown);
        Assert.Contains("Menu: Show in Explorer | Download now", shown);
        Assert.Contains("Menu: Show in Explorer | Show downloaded files", shown);
        Assert.Contains("woman-sitting.3dm", shown);   // handed to the shell
    }
}
