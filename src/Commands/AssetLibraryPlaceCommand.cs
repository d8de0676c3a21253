/*
 * Places the pending drops returned by DragSession.TakeReady as block instances through Placer,
 * logging and skipping any that throw; the command succeeds only when at least one instance was
 * added.
 */
using System;
using AssetLibrary.Doc;
using Rhino;
using Rhino.Commands;

namespace AssetLibrary.Commands;

/// <summary>Internal: places the pending drops whose downloads are ready.</summary>
[CommandStyle(Style.Hidden)]
public class AssetLibraryPlaceCommand : Command
{
    public override string EnglishName => "AssetLibraryPlace";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        var placed = 0;
        foreach (var pending in DragSession.TakeReady(doc))
        {
            try
            {
                // Guid.Empty means no block definition could be found or created, so that drop is
                // not counted.
                if (Placer.Place(doc, pending.Asset, pending.Download.Task.Result, pending.At) != Guid.Empty)
                    placed++;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"Asset Library: placing {pending.Asset.Name} failed: {ex.Message}");
            }
        }
        doc.Views.Redraw();
        return placed > 0 ? Result.Success : Result.Failure;
    }
}
