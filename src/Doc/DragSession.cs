using AssetLibrary.Sources;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.UI;

namespace AssetLibrary.Doc;

/// <summary>
/// Click-dragging an asset onto a Rhino view. We own the whole gesture: the mouse is polled,
/// the 3d point under the cursor is picked in whichever view of the document it is over, a
/// ghost is shown there, and on release the placement is queued until the download finishes.
/// </summary>
internal static class DragSession
{
    private static readonly List<Pending> _pending = new();
    private static bool _idleHooked;

    internal class Pending
    {
        public uint DocSerial;
        public Asset Asset = null!;
        public Point3d At;
        public Downloads.State Download = null!;
        public DropConduit.Ghost Ghost = null!;
    }

    public static bool Active { get; private set; }

    /// <returns>True if a drag actually happened (false for a plain click or Escape).</returns>
    public static bool Run(Asset asset)
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null || Active) return false;

        var download = Downloads.Ensure(asset);
        var target = DropTarget.Build(doc);
        var ghost = new DropConduit.Ghost
        {
            Box = Placer.PreviewBox(doc, asset),
            Label = asset.Name,
        };
        var conduit = DropConduit.Instance;
        conduit.Ghosts.Add(ghost);
        conduit.Enabled = true;

        Active = true;
        RhinoView? lastView = null;
        bool cancel = false;
        try
        {
            // Plain polling while the button is held — no message-loop hooks, so nothing to
            // clean up, and Escape is just another key state.
            while (Native.KeyDown(Native.VK_LBUTTON))
            {
                if (Native.KeyDown(Native.VK_ESCAPE)) { cancel = true; break; }
                var view = ViewUnderCursor(doc, out int cx, out int cy);
                Point3d at = Point3d.Unset;
                // No view under the cursor, or no pick in it, leaves At unset; releasing there
                // cancels the drop.
                if (view != null && target.Pick(view.ActiveViewport, cx, cy, out var picked, out _))
                    at = picked;
                // Redraws happen only when the point moves; the previous view is redrawn too so
                // its ghost clears.
                if (!at.Equals(ghost.At))
                {
                    ghost.At = at;
                    if (lastView != null && lastView != view) lastView.Redraw();
                    view?.Redraw();
                }
                lastView = view;
                // Letting Rhino process messages keeps the views repainting during the loop; the
                // sleep keeps the loop from using a whole core.
                RhinoApp.Wait();
                System.Threading.Thread.Sleep(10);
            }
        }
        finally { Active = false; }

        if (cancel || !ghost.At.IsValid)
        {
            // Dropped where there's no pick point, or Escape: remove the ghost.
            conduit.Ghosts.Remove(ghost);
            doc.Views.Redraw();
            return false;
        }
        Queue(new Pending { DocSerial = doc.RuntimeSerialNumber, Asset = asset, At = ghost.At, Download = download, Ghost = ghost });
        return true;
    }

    private static void Queue(Pending p)
    {
        _pending.Add(p);
        // The idle handler is attached once and stays attached; it returns early when nothing is
        // pending.
        if (_idleHooked) return;
        RhinoApp.Idle += OnIdle;
        _idleHooked = true;
    }

    /// <summary>Idle tick: drops items of closed documents, updates ghost labels, reports
    /// failures, and triggers placement of whatever has finished downloading for the active
    /// document.</summary>
    private static void OnIdle(object? sender, EventArgs e)
    {
        if (_pending.Count == 0) return;
        // ToList copies the matches first because Remove changes the list being filtered.
        foreach (var p in _pending.Where(p => RhinoDoc.FromRuntimeSerialNumber(p.DocSerial) == null).ToList())
            Remove(p);
        foreach (var p in _pending.Where(p => !p.Download.Task.IsCompleted))
            p.Ghost.Label = p.Download.Progress > 0 ? $"{p.Asset.Name}  {p.Download.Progress:P0}" : p.Asset.Name + "  downloading…";
        foreach (var p in _pending.Where(p => p.Download.Task.IsFaulted || p.Download.Task.IsCanceled).ToList())
        {
            Remove(p);
            RhinoApp.WriteLine("Asset Library: " + p.Asset.Name + " failed: " + p.Download.Error);
            Dialogs.ShowMessage(p.Download.Error ?? "Download failed.", "Asset Library");
        }
        var active = RhinoDoc.ActiveDoc;
        // Placement waits until no command is running and goes through a script command, so it
        // takes effect in the active document.
        if (active != null && !Command.InCommand() &&
            _pending.Any(p => p.DocSerial == active.RuntimeSerialNumber && p.Download.Task.IsCompletedSuccessfully))
            RhinoApp.RunScript("_AssetLibraryPlace", echo: false);
        // Views are redrawn at most every 250 ms to animate progress labels.
        if ((DateTime.Now - _lastRedraw).TotalMilliseconds > 250)
        {
            _lastRedraw = DateTime.Now;  // redraw generates events; don't let it spin
            foreach (var s in _pending.Select(p => p.DocSerial).Distinct())
                RhinoDoc.FromRuntimeSerialNumber(s)?.Views.Redraw();
        }
    }
    private static DateTime _lastRedraw;

    /// <summary>If the window under the cursor is a standard view of this document, or a
    /// child of one, that view is the target.</summary>
    private static RhinoView? ViewUnderCursor(RhinoDoc doc, out int x, out int y)
    {
        x = y = 0;
        if (!Native.GetCursorPos(out var pt)) return null;
        var hwnd = Native.WindowFromPoint(pt);
        foreach (var v in doc.Views.GetStandardRhinoViews())
        {
            // The window under the cursor may be a child of the view window, so ancestry is
            // checked instead of equality.
            if (!Native.IsSelfOrDescendant(hwnd, v.Handle)) continue;
            var local = pt;
            Native.ScreenToClient(v.Handle, ref local);
            x = local.X;
            y = local.Y;
            return v;
        }
        return null;
    }

    /// <summary>Items whose download finished for this document, in drop order.</summary>
    public static List<Pending> TakeReady(RhinoDoc doc)
    {
        var ready = _pending.Where(p => p.Download.Task.IsCompletedSuccessfully && p.DocSerial == doc.RuntimeSerialNumber).ToList();
        foreach (var p in ready) Remove(p);
        return ready;
    }

    private static void Remove(Pending p)
    {
        _pending.Remove(p);
        DropConduit.Instance.Ghosts.Remove(p.Ghost);
        // The conduit is turned off once no ghosts remain, so it stops drawing for every frame.
        if (DropConduit.Instance.Ghosts.Count == 0) DropConduit.Instance.Enabled = false;
    }

    /// <summary>For non-drag callers: queue placement of the asset at a given point.</summary>
    public static void Enqueue(RhinoDoc doc, Asset asset, Point3d at)
    {
        // Without a drag, the ghost is placed straight at the given point.
        var ghost = new DropConduit.Ghost { At = at, Box = Placer.PreviewBox(doc, asset), Label = asset.Name };
        DropConduit.Instance.Ghosts.Add(ghost);
        DropConduit.Instance.Enabled = true;
        Queue(new Pending { DocSerial = doc.RuntimeSerialNumber, Asset = asset, At = at,
            Download = Downloads.Ensure(asset), Ghost = ghost });
    }

    public static int PendingCount => _pending.Count;
}
