using Rhino.Geometry;

namespace AssetLibrary.Figurines;

/// <summary>Tiny mesh-building kit: every figurine reduces to a few rounded solids laid along
/// axes. A Mesh instead of a Brep keeps them cheap to build and still smooth under shading.</summary>
internal class MeshKit
{
    public readonly Mesh Mesh = new();
    public int Segments = 10;

    public readonly record struct Ring(Point3d Center, Vector3d X, Vector3d Y, double Rx, double Ry);

    /// <summary>Lofts a surface through elliptical rings, one ring per station; a ring with
    /// zero radii becomes a single pole vertex.</summary>
    public void Loft(IList<Ring> rings)
    {
        int n = Segments;
        var row = new List<int[]>();
        foreach (var (c, x, y, rx, ry) in rings)
        {
            // Both radii near zero mark a pole; it becomes one shared vertex instead of a ring of
            // coincident points.
            if (rx <= 1e-9 && ry <= 1e-9) { row.Add(new[] { Mesh.Vertices.Add(c) }); continue; }
            var ids = new int[n];
            // Every non-pole ring has exactly Segments points, so rings of equal index line up
            // across stations.
            for (int j = 0; j < n; j++)
            {
                double a = 2 * Math.PI * j / n;
                ids[j] = Mesh.Vertices.Add(c + x * (Math.Cos(a) * rx) + y * (Math.Sin(a) * ry));
            }
            row.Add(ids);
        }
        for (int i = 0; i + 1 < row.Count; i++)
            for (int j = 0; j < n; j++)
            {
                int j2 = (j + 1) % n;
                var a = row[i]; var b = row[i + 1];
                // Two poles in a row leave nothing to span and would only give degenerate faces.
                if (a.Length == 1 && b.Length == 1) continue;
                // Fan triangles from a pole keep the same winding as the quads between full rings.
                if (a.Length == 1) Mesh.Faces.AddFace(a[0], b[j2], b[j]);
                else if (b.Length == 1) Mesh.Faces.AddFace(a[j], a[j2], b[0]);
                else Mesh.Faces.AddFace(a[j], a[j2], b[j2], b[j]);
            }
    }

    /// <summary>Basis in the plane perpendicular to dir.</summary>
    public static (Vector3d X, Vector3d Y) Frame(Vector3d dir)
    {
        dir.Unitize();
        // Crossing with Z fails when dir is near vertical, so Y is used past |Z| > 0.95.
        var x = Vector3d.CrossProduct(dir, Math.Abs(dir.Z) > .95 ? Vector3d.YAxis : Vector3d.ZAxis);
        x.Unitize();
        var y = Vector3d.CrossProduct(dir, x);
        y.Unitize();
        return (x, y);
    }

    /// <summary>A capsule (cylinder with hemispherical caps) between a and b.</summary>
    public void Capsule(Point3d a, Point3d b, double ra, double rb)
    {
        var d = b - a;
        // Coincident end points fall back to a vertical axis so the frame is still defined and a
        // sphere results.
        if (d.Length < 1e-9) d = Vector3d.ZAxis;
        d.Unitize();
        var (X, Y) = Frame(d);
        // The 45° ring puts one intermediate station on each cap, so a cap is pole, mid ring and
        // equator.
        double s = Math.Cos(Math.PI / 4), q = Math.Sin(Math.PI / 4);
        Loft(new[]
        {
            new Ring(a - d * ra, X, Y, 0, 0),
            new Ring(a - d * (ra * s), X, Y, ra * q, ra * q),
            new Ring(a, X, Y, ra, ra),
            new Ring(b, X, Y, rb, rb),
            new Ring(b + d * (rb * s), X, Y, rb * q, rb * q),
            new Ring(b + d * rb, X, Y, 0, 0),
        });
    }

    /// <summary>An ellipsoid with radii rx and ry across and rz along up, stacked from pole
    /// to pole.</summary>
    public void Ellipsoid(Point3d c, double rx, double ry, double rz, Vector3d? up = null, int stacks = 6)
    {
        var axis = up ?? Vector3d.ZAxis;
        axis.Unitize();
        var (X, Y) = Frame(axis);
        // For near-vertical axes, X is pinned to world X so that rx and ry follow world X and Y.
        if (Math.Abs(axis.Z) > .95) { X = Vector3d.XAxis; Y = Vector3d.CrossProduct(axis, X); }
        var rings = new List<Ring>();
        for (int i = 0; i <= stacks; i++)
        {
            double v = Math.PI * i / stacks;
            // The first ring sits at c - axis·rz and the last at c + axis·rz; both have zero
            // radius and become poles.
            rings.Add(new Ring(c - axis * (rz * Math.Cos(v)), X, Y, rx * Math.Sin(v), ry * Math.Sin(v)));
        }
        Loft(rings);
    }

    /// <summary>A torus around axis, centered at c.</summary>
    public void Torus(Point3d c, Vector3d axis, double R, double r, int around = 24)
    {
        axis.Unitize();
        var (X, Y) = Frame(axis);
        int n = Segments;
        // Vertex indices are offset by the count before this call, so the torus can share the mesh
        // with other parts.
        int start = Mesh.Vertices.Count;
        for (int i = 0; i < around; i++)
        {
            double u = 2 * Math.PI * i / around;
            var radial = X * Math.Cos(u) + Y * Math.Sin(u);
            var ctr = c + radial * R;
            for (int j = 0; j < n; j++)
            {
                double v = 2 * Math.PI * j / n;
                Mesh.Vertices.Add(ctr + radial * (Math.Cos(v) * r) + axis * (Math.Sin(v) * r));
            }
        }
        for (int i = 0; i < around; i++)
            for (int j = 0; j < n; j++)
            {
                // Both directions wrap around, so the torus is closed without extra seam vertices.
                int i2 = (i + 1) % around, j2 = (j + 1) % n;
                Mesh.Faces.AddFace(start + i * n + j, start + i2 * n + j, start + i2 * n + j2, start + i * n + j2);
            }
    }

    public Mesh Finish()
    {
        // Working on a copy leaves the kit's mesh unchanged, so Finish can be called again.
        var m = Mesh.DuplicateMesh();
        m.Faces.CullDegenerateFaces();
        // Unweld fully for faceted shading.
        m.Unweld(0, true);
        m.Normals.ComputeNormals();
        m.Compact();
        return m;
    }
}
