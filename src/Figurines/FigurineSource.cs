/*
 * Turns a fixed set of code-built figures into library assets: the index wraps each figure in an
 * Asset whose Tag holds the figure, a download writes that figure's mesh into a new .3dm file in
 * meters with one material, and each thumbnail comes from Render, which paints the mesh into a PNG
 * byte array. Downloads and thumbnails both call the figure's Build, so the mesh is regenerated
 * every time.
 */
using System.Drawing;
using System.Drawing.Imaging;
using AssetLibrary.Sources;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.UI;

namespace AssetLibrary.Figurines;

/// <summary>Built-in, generated-in-code figurine library. No network, no external files.</summary>
public class FigurineSource : LocalIndexSource
{
    public override string Name => "Internal";

    /// <summary>
    /// Search text is lowercased and padded with generic words, so a query such as "person" or
    /// "scale" matches every figurine.
    /// </summary>
    protected override Task<List<Asset>> LoadIndexAsync(CancellationToken ct) =>
        Task.FromResult(Figures.All.Select(f => new Asset
        {
            Source = this, Id = f.Id + "-v2", Name = f.Name, Author = "Asset Library",
            License = "CC0", Info = "Built-in figurine",
            SearchText = (f.Name + " " + f.Tags + " figurine figure people person human scale").ToLowerInvariant(),
            Category = "People", Subcategory = "Figurines",
            ThumbLoader = () => Render(f.Build()), Tag = f,
        }).ToList());

    public override Task<string> DownloadAsync(Asset asset, string dir, IProgress<double> progress, CancellationToken ct)
    {
        return Task.Run(() =>
        {
            // Only assets created by LoadIndexAsync carry a figure in Tag, so this cast holds only
            // for this source's own assets.
            var fig = (Figures.Figure)asset.Tag!;
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, fig.Id + ".3dm");
            using var file = new File3dm();
            file.Settings.ModelUnitSystem = Rhino.UnitSystem.Meters;
            var material = new Material { Name = "Figurine", DiffuseColor =
                global::System.Drawing.Color.FromArgb(236, 234, 228) };
            file.AllMaterials.Add(material);
            // MaterialIndex 0 is the material added just above, the only one in the new file.
            var attrs = new ObjectAttributes { Name = asset.Name, MaterialIndex = 0,
                MaterialSource = ObjectMaterialSource.MaterialFromObject };
            file.Objects.AddMesh(fig.Build(), attrs);
            if (!file.Write(path, 8)) throw new UserMessageException("Couldn't write " + path);
            progress.Report(1);
            return path;
        }, ct);
    }

    /// <summary>Front view: rotate -35° about Z, tilt the view slightly downward, shade each
    /// face by a fixed key light and paint the faces back to front. Everything is in pixel
    /// space, so the result looks the same at any size.</summary>
    internal static byte[]? Render(Mesh mesh, int size = 256)
    {
        var rot = Transform.Rotation(-35 * Math.PI / 180, Vector3d.ZAxis, Point3d.Origin);
        // Downward tilt of the view.
        const double up = Math.PI / 15;
        double ce = Math.Cos(up), se = Math.Sin(up);
        // Key light: upper left in front.
        var light = new Vector3d(-0.5, -0.8, 0.6);
        light.Unitize();
        var tris = new List<(PointF[] P, double Depth, double Lit)>();
        var verts = mesh.Vertices;
        foreach (var face in mesh.Faces)
        {
            // Quads keep all four corners; the normal below uses only the first three.
            var a = Enumerable.ToArray(Enumerable.Select(face.IsQuad ? new[] { face.A, face.B, face.C, face.D } : new[] { face.A, face.B, face.C }, i =>
            {
                var p = (Point3d)verts[i];
                p.Transform(rot);
                return p;
            }));
            var n = Vector3d.CrossProduct(a[1] - a[0], a[2] - a[0]);
            // Faces with zero area have no normal and are skipped.
            if (!n.Unitize()) continue;
            // The absolute value makes shading ignore face winding, so brightness runs from 0.35
            // for faces edge-on to the light up to 1.0 for faces facing it or facing away.
            double lit = .35 + .65 * Math.Abs(n * light);
            var P = a.Select(p => new PointF((float)p.X, (float)(p.Z * ce + p.Y * se))).ToArray();
            // Larger depth means farther from the viewer, so sorting descending later paints far
            // faces first and near ones over them.
            double depth = a.Average(p => p.Y * ce - p.Z * se);
            tris.Add((P, depth, lit));
        }
        // An empty mesh, or one with only degenerate faces, gives no thumbnail.
        if (tris.Count == 0) return null;

        const float model = 0.86f;
        float mx = tris.Min(t => t.P.Min(p => p.X)), My = tris.Max(t => t.P.Max(p => p.X));
        float mz = tris.Min(t => t.P.Min(p => p.Y)), ma = tris.Max(t => t.P.Max(p => p.Y));
        // The longer extent fills 86% of the image; e.g. a figure 1.8 tall and 0.6 wide at size
        // 256 gets k = 256 × 0.86 / 1.8 ≈ 122 pixels per unit.
        float k = size * model / Math.Max(My - mx, ma - mz);
        float ox = size / 2f - (mx + My) / 2 * k;
        // Bitmap y grows downward, so heights are subtracted from this centered origin.
        float origin = size / 2f + (mz + ma) / 2 * k;

        using var bmp = new Bitmap(size, size);
        using (var g = Graphics.FromImage(bmp))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.Clear(global::System.Drawing.Color.Transparent);
            var drawn = tris.OrderByDescending(t => t.Depth);
            foreach (var t in drawn)
            {
                var P = t.P.Select(p => new PointF(ox + p.X * k, origin - p.Y * k)).ToArray();
                // Green and blue are scaled slightly below red to give a warm grey.
                int c = (int)(255 * Math.Clamp(t.Lit, 0, 1));
                using var fill = new SolidBrush(global::System.Drawing.Color.FromArgb(c, (int)(c * .99), (int)(c * .96)));
                g.FillPolygon(fill, P);
                // A whisper of an outline at this size.
                using var line = new Pen(fill.Color, .6f);
                g.DrawPolygon(line, P);
            }
        }
        using var ms = new MemoryStream();
        bmp.Save(ms, ImageFormat.Png);
        return ms.ToArray();
    }
}
