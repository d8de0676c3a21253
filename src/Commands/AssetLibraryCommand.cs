using System;
using System.Linq;
using AssetLibrary.UI;
using Rhino;
using Rhino.Commands;
using Rhino.UI;
using Eto.Forms;
using Command = Rhino.Commands.Command;

namespace AssetLibrary.Commands;

/// <summary>Shows the Asset Library panel.</summary>
public class AssetLibraryCommand : Command
{
    public override string EnglishName => "AssetLibrary";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        var panelId = typeof(LibraryPanel).GUID;
        // First ever run: dock it next to Properties (or Layers) so the panel appears
        // in the default workspace instead of floating in the middle of the screen.
        var settings = AssetLibraryPlugIn.Instance.Settings;
        // The flag is saved before docking is tried, so automatic docking is attempted only once
        // even if it fails.
        if (!settings.GetBool("PlacedOnce", false))
        {
            settings.SetBool("PlacedOnce", true);
            AssetLibraryPlugIn.Instance.SaveSettings();
            if (DockNextToProperties(panelId))
                return Result.Success;
        }

        Panels.OpenPanel(panelId, true);

        // A floating panel that is too narrow or lies outside every screen is re-docked
        // next to Properties instead of being left where it can hardly be recovered.
        var floating = Panels.GetPanels(panelId, doc).OfType<LibraryPanel>().FirstOrDefault()?.ParentWindow;
        // A floating host window is recognised only by its type name.
        if (floating != null && floating.GetType().Name.Contains("Floating")
            && (floating.Width < 300 || !Screen.Screens.Any(s => s.Bounds.Intersects(floating.Bounds))))
        {
            DockNextToProperties(panelId);
        }
        return Result.Success;
    }

    /// <summary>Dock the panel into the Properties dock, else the Layers dock. Returns true on
    /// success.</summary>
    private static bool DockNextToProperties(Guid id)
    {
        foreach (var target in new[] { PanelIds.ObjectProperties, PanelIds.Layers })
        {
            // Only a visible target panel is used, because its dock bar is where the new panel
            // will go.
            if (!Panels.IsPanelVisible(target)) continue;
            var bar = Panels.PanelDockBar(target);
            if (bar != Guid.Empty && Panels.OpenPanel(bar, id, true) != Guid.Empty)
                return true;
        }
        return false;
    }
}

/// <summary>Opens the settings dialog.</summary>
public class AssetLibrarySettingsCommand : Command
{
    public override string EnglishName => "AssetLibrarySettings";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        => SettingsDialog.ShowFor(RhinoEtoApp.MainWindow) ? Result.Success : Result.Cancel;
}
