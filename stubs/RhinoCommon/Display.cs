// Stand-in for the CAD host's display (Rhino.Display): the two standard views "Top" and
// "Perspective" with real cameras, display conduits run at every redraw, and a pipeline that
// records what was drawn so the command line's Screen verb can print it.
using System.Drawing;
using Rhino.Geometry;

namespace Rhino.Display;

public enum PointStyle { Simple, RoundActivePoint }

public class DisplayConduit
{
    internal static readonly List<DisplayConduit> Registered = new();
    bool _enabled;

    public bool Enabled
    {
        get => _enabled;
        set
        {
            _enabled = value;
            Registered.Remove(this);
            if (value) Registered.Add(this);
        }
    }

    protected virtual void CalculateBoundingBox(CalculateBoundingBoxEventArgs e) { }
    protected virtual void DrawForeground(DrawEventArgs e) { }

    /// <summary>
    /// Only CalculateBoundingBox and DrawForeground are called, once each for every view that
    /// redraws, whereas Rhino's pipeline also calls a conduit's other channels, such as
    /// PostDrawObjects and DrawOverlay.
    /// </summary>
    internal void Draw(RhinoViewport vp, DisplayPipeline pipeline)
    {
        var bb = new CalculateBoundingBoxEventArgs();
        CalculateBoundingBox(bb);
        if (bb.Box.IsValid) pipeline.Drawn.Add($"bounds {bb.Box}");
        DrawForeground(new DrawEventArgs(pipeline, vp));
    }
}

public class CalculateBoundingBoxEventArgs : EventArgs
{
    internal BoundingBox Box = BoundingBox.Empty;
    public void IncludeBoundingBox(BoundingBox box) => Box.Union(box);
}

public class DrawEventArgs : EventArgs
{
    internal DrawEventArgs(DisplayPipeline display, RhinoViewport viewport) { Display = display; Viewport = viewport; }
    public DisplayPipeline Display { get; }
    public RhinoViewport Viewport { get; }
}

/// <summary>Records each drawing call as a line of text, in the view's client coordinates.</summary>
public class DisplayPipeline
{
    internal readonly List<string> Drawn = new();
    readonly RhinoViewport _vp;
    internal DisplayPipeline(RhinoViewport vp) => _vp = vp;

    static string C(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";
    string At(Point3d p) { var c = _vp.WorldToClient(p); return $"({c.X:0},{c.Y:0})"; }

    public void DrawBox(BoundingBox box, Color color, int thickness) => Drawn.Add($"box {box} {C(color)} {thickness}px");
    public void DrawPolyline(IEnumerable<Point3d> points, Color color, int thickness) =>
        Drawn.Add($"polyline {string.Join(" ", points.Select(At))} {C(color)} {thickness}px");
    /// <summary>
    /// The radius is ignored here, unlike Rhino, which draws the point at that size.
    /// </summary>
    public void DrawPoint(Point3d point, PointStyle style, int radius, Color color) =>
        Drawn.Add($"point {point} at {At(point)} {style} {C(color)}");
    /// <summary>
    /// The middleJustified and height arguments are ignored here, unlike Rhino, where they set the
    /// text's alignment and size.
    /// </summary>
    public void Draw2dText(string text, Color color, Point2d screenLocation, bool middleJustified, int height) =>
        Drawn.Add($"text \"{text}\" at ({screenLocation.X:0},{screenLocation.Y:0}) {C(color)}");
}

public class RhinoViewport
{
    readonly bool _parallel;
    internal readonly Rectangle Screen;
    // Top: 10 model units (mm) a pixel, centred on the origin. Perspective: a camera aimed at the origin.
    const double Pixel = 10, TanHalf = 0.45;
    static readonly Point3d Camera = new(-6000, -9000, 5000);
    readonly Vector3d _fwd, _right, _up;

    internal RhinoViewport(string name, bool parallel, Rectangle screen)
    {
        Name = name; _parallel = parallel; Screen = screen;
        _fwd = Point3d.Origin - Camera; _fwd.Unitize();
        _right = Vector3d.CrossProduct(_fwd, Vector3d.ZAxis); _right.Unitize();
        _up = Vector3d.CrossProduct(_right, _fwd);
    }

    public string Name { get; }
    public Plane ConstructionPlane() => Plane.WorldXY;

    /// <summary>The line under a client point through the view frustum, far point first.</summary>
    public bool GetFrustumLine(double screenX, double screenY, out Line worldLine)
    {
        double w = Screen.Width, h = Screen.Height;
        if (_parallel)
        {
            double x = (screenX - w / 2) * Pixel, y = (h / 2 - screenY) * Pixel;
            worldLine = new Line(new Point3d(x, y, -1e5), new Point3d(x, y, 1e5));
            return true;
        }
        var dir = _fwd + _right * ((screenX - w / 2) / (h / 2) * TanHalf) + _up * ((h / 2 - screenY) / (h / 2) * TanHalf);
        worldLine = new Line(Camera + dir * 1e6, Camera + dir * 10);
        return true;
    }

    public Point2d WorldToClient(Point3d p)
    {
        double w = Screen.Width, h = Screen.Height;
        if (_parallel) return new Point2d(p.X / Pixel + w / 2, h / 2 - p.Y / Pixel);
        var v = p - Camera;
        double z = v * _fwd;
        if (z <= 0) z = 1e-9;
        return new Point2d(w / 2 + v * _right / z / TanHalf * (h / 2), h / 2 - v * _up / z / TanHalf * (h / 2));
    }
}

public class RhinoView
{
    internal RhinoView(RhinoDoc doc, nint handle, RhinoViewport vp) { Document = doc; Handle = handle; ActiveViewport = vp; }
    public RhinoDoc Document { get; }
    public nint Handle { get; }
    public RhinoViewport ActiveViewport { get; }
    /// <summary>What the conduits drew at the last redraw.</summary>
    internal List<string> LastDrawn { get; private set; } = new();

    public void Redraw()
    {
        var pipeline = new DisplayPipeline(ActiveViewport);
        foreach (var c in DisplayConduit.Registered.ToList()) c.Draw(ActiveViewport, pipeline);
        LastDrawn = pipeline.Drawn;
    }
}

public class ViewTable
{
    readonly RhinoView[] _views;

    internal ViewTable(RhinoDoc doc)
    {
        _views = new[]
        {
            new RhinoView(doc, Runtime.Host.TopViewHandle, new RhinoViewport("Top", true, Runtime.Host.TopViewRect)),
            new RhinoView(doc, Runtime.Host.PerspectiveViewHandle, new RhinoViewport("Perspective", false, Runtime.Host.PerspectiveViewRect)),
        };
    }

    public RhinoView[] GetStandardRhinoViews() => _views.ToArray();
    public RhinoView Find(string name) => _views.FirstOrDefault(v => string.Equals(v.ActiveViewport.Name, name, StringComparison.OrdinalIgnoreCase));
    public void Redraw() { foreach (var v in _views) v.Redraw(); }
}
