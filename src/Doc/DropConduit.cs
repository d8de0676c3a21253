using System.Collections.Generic;
using System.Drawing;
using Rhino.Display;
using Rhino.Geometry;

namespace AssetLibrary.Doc;

/// <summary>Live ghost while dragging from the panel: the piece's bounds plus a marker point at
/// the cursor while over the viewport.</summary>
internal class DropConduit : DisplayConduit
{
    /// <summary>
    /// One shared conduit for the whole session; ghosts are added to and removed from its list
    /// rather than creating new conduits.
    /// </summary>
    public static readonly DropConduit Instance = new();

    /// <summary>One active ghost.</summary>
    public class Ghost
    {
        /// <summary>Bounds of the preview geometry in its own space; null for a point-only ghost.</summary>
        public BoundingBox? Box;
        /// <summary>
        /// Unset means the cursor is not over a viewport; such a ghost is skipped both when drawing
        /// and when sizing the view.
        /// </summary>
        public Point3d At = Point3d.Unset;
        /// <summary>Float-over label drawn above the point.</summary>
        public string? Label;
    }

    /// <summary>
    /// Each ghost's Box is in its own space and is shifted to At only when drawn or measured, so At
    /// can move without rebuilding the box.
    /// </summary>
    public readonly List<Ghost> Ghosts = new();

    /// <summary>Accent color for the ghost outline, marker and label.</summary>
    private static readonly Color Accent = Color.FromArgb(0, 150, 255);

    protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
    {
        foreach (var g in Ghosts)
            if (g.At.IsValid)
            {
                // Without real geometry the point itself is framed.
                var box = g.Box ?? new BoundingBox(g.At, g.At);
                // Only a real box is shifted; the point-only box was already built at At.
                if (g.Box.HasValue)
                    box.Transform(Transform.Translation(g.At - Point3d.Origin));
                e.IncludeBoundingBox(box);
            }
    }

    protected override void DrawForeground(DrawEventArgs e)
    {
        foreach (var g in Ghosts)
        {
            if (!g.At.IsValid) continue;
            if (g.Box is { } bb)
            {
                var box = bb;
                box.Transform(Transform.Translation(g.At - Point3d.Origin));
                e.Display.DrawBox(box, Accent, 2);
                // The bottom face, drawn heavier, marks the footprint where it will land.
                var c = box.GetCorners();
                // Corners 0 to 3 are the bottom face (minimum Z), so this outlines the footprint
                // and not the top.
                e.Display.DrawPolyline(new[] { c[0], c[1], c[2], c[3], c[0] }, Accent, 3);
            }
            e.Display.DrawPoint(g.At, PointStyle.RoundActivePoint, 7, Accent);
            if (!string.IsNullOrEmpty(g.Label))
            {
                // Screen-constant float-over label above the point.
                var center = e.Viewport.WorldToClient(g.At);
                e.Display.Draw2dText(g.Label, Accent, new Point2d(center.X, center.Y - 22), true, 13);
            }
        }
    }
}
