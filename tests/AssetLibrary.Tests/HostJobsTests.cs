/*
 * Checks what loading the plug-in leaves in the host, and what its command, placement queue and
 * drop picking do to the active document. All tests share one HostFixture, so panels, settings and
 * document objects carry over from test to test. For that reason, assertions find objects by their
 * definition instead of expecting an empty document. Placement is queued with DragSession.Enqueue,
 * and the test then pumps the host's idle loop until nothing is pending. Picking builds a
 * DropTarget from the document and casts from a client pixel in the Top viewport.
 */
using AssetLibrary.Doc;
using AssetLibrary.Figurines;
using AssetLibrary.Sources;
using AssetLibrary.UI;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;

namespace AssetLibrary.Tests;

/// <summary>The plug-in's jobs in the stand-in host: load, panel, placement, picking.</summary>
[Collection("host")]
public class HostJobsTests(HostFixture host)
{
    [Fact]
    public void Load_registers_the_panel_and_shows_the_toolbar_that_runs_AssetLibrary()
    {
        // The fixture's output keeps everything printed since the plug-in was loaded, so these
        // load-time lines can be seen whatever order the tests run in.
        Assert.Contains("Panel \"Asset Library\" registered with a 32x32 icon.", host.Output);
        Assert.Contains("Toolbar \"AssetLibrary\" shown.", host.Output);
        // The toolbar file must sit beside the plug-in assembly, with the assembly's name and the
        // .rui extension.
        Assert.True(File.Exists(Path.ChangeExtension(typeof(AssetLibraryPlugIn).Assembly.Location, ".rui")));
        Assert.Contains("AssetLibrary: Success", host.Run("Toolbar \"Asset Library\""));
    }

    [Fact]
    public void AssetLibrary_docks_the_panel_beside_Properties_and_saves_PlacedOnce()
    {
        // The settings file is looked for under the host's home inside the temporary home; Single
        // fails if the host wrote none, or more than one.
        host.Run("AssetLibrary");
        var id = typeof(LibraryPanel).GUID;
        Assert.True(Panels.IsPanelVisible(id));
        // Comparing dock bars is how "beside Properties" is checked: both panels must share one
        // dock bar.
        Assert.Equal(Panels.PanelDockBar(PanelIds.ObjectProperties), Panels.PanelDockBar(id));
        Assert.Single(Panels.GetPanels(id, RhinoDoc.ActiveDoc).OfType<LibraryPanel>());
        var settings = Directory.GetFiles(Path.Combine(host.Home, "host"), "*.settings").Single();
        Assert.Contains("PlacedOnce=True", File.ReadAllText(settings));
    }

    /// <summary>
    /// Blocks on the figurine search at the root category and takes the asset with exactly this
    /// name; First throws if there is none.
    /// </summary>
    static Asset Figurine(string name) =>
        new FigurineSource().SearchAsync(name, CategoryPath.Root, CancellationToken.None).Result.First(a => a.Name == name);

    [Fact]
    public void Enqueued_figurine_downloads_and_is_placed_as_one_reused_block()
    {
        var doc = RhinoDoc.ActiveDoc;
        var asset = Figurine("Man Standing");
        var at = new Point3d(1000, 2000, 0);
        DragSession.Enqueue(doc, asset, at);
        HostFixture.PumpUntil(() => DragSession.PendingCount == 0);

        var dir = Downloads.DirFor(asset);
        Assert.Equal("man-standing.3dm", File.ReadAllText(Path.Combine(dir, ".done")));
        var def = Assert.Single(doc.InstanceDefinitions, d => d.Name == "Man Standing (Internal)");
        // The definition's description carries the source and id key that Placer.FindDefinition
        // matches on.
        Assert.Contains("Asset Library key: Internal:man-standing-v2", def.Description);
        Assert.Null(Placer.FindDefinition(doc, new Asset { Source = asset.Source, Id = "man-standing" }));  // a key's prefix is another key
        var inst = doc.Objects.OfType<InstanceObject>().Single(o => o.InstanceDefinition == def);
        Assert.True(inst.IsSelected);
        var box = inst.Geometry.GetBoundingBox(true);
        // The block is centred on the drop point in X and Y, and its lowest point rests at the
        // drop point's Z.
        Assert.Equal(at.X, box.Center.X, 0.5);
        Assert.Equal(at.Y, box.Center.Y, 0.5);
        Assert.Equal(at.Z, box.Min.Z, 0.5);
        Assert.InRange(box.Max.Z, 1700, 1800);   // 1.76 m in a millimetre model

        // The second drop must reuse the definition and add a second instance; the new instance
        // takes the selection, so the first one is deselected.
        DragSession.Enqueue(doc, asset, new Point3d(-3000, 0, 0));
        HostFixture.PumpUntil(() => DragSession.PendingCount == 0);
        Assert.Single(doc.InstanceDefinitions, d => d.Name.StartsWith("Man Standing"));
        Assert.Equal(2, doc.Objects.OfType<InstanceObject>().Count(o => o.InstanceDefinition == def));
        Assert.False(doc.Objects.Single(o => o.Id == inst.Id).IsSelected);
        Assert.Contains("block instance of \"Man Standing (Internal)\"", host.Run("List"));
    }

    [Fact]
    public void Pick_in_Top_lands_on_the_plane_or_on_a_block_top()
    {
        var doc = RhinoDoc.ActiveDoc;
        var top = doc.Views.GetStandardRhinoViews().Single(v => v.ActiveViewport.Name == "Top").ActiveViewport;
        // Client (390, 240) is the middle of the Top view, over the world origin; 10 mm a pixel.
        Assert.True(DropTarget.Build(doc).Pick(top, 20, 460, out var p, out var onSurface));
        // Nothing lies under that pixel, so the point comes from the construction plane and
        // onSurface stays false.
        Assert.False(onSurface);
        Assert.Equal(new Point3d(-3700, -2200, 0), p);

        var asset = Figurine("Child Standing");
        // The same scale maps this drop point to client (690, 440): 300 px right of and 200 px
        // below the centre, which is the pixel picked below.
        DragSession.Enqueue(doc, asset, new Point3d(3000, -2000, 0));
        HostFixture.PumpUntil(() => DragSession.PendingCount == 0);
        var box = doc.Objects.OfType<InstanceObject>().Single(o => o.InstanceDefinition.Name == "Child Standing (Internal)").Geometry.GetBoundingBox(true);
        // Straight down onto the child's head.
        Assert.True(DropTarget.Build(doc).Pick(top, 690, 440, out p, out onSurface));
        Assert.True(onSurface);
        // The hit may lie up to 60 mm below the top of the bounding box, but never above it.
        Assert.InRange(p.Z, box.Max.Z - 60, box.Max.Z + 0.01);
    }
}
