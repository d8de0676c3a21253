// Stand-in for the CAD host's geometry classes (Rhino.Geometry): a real indexed mesh with the
// operations the plug-in calls, and the other geometry kinds only as far as the plug-in names them.
namespace Rhino.Geometry
{
    public abstract class GeometryBase
    {
        public abstract BoundingBox GetBoundingBox(bool accurate);
        public abstract bool Transform(Transform xf);
        public abstract GeometryBase Duplicate();
    }

    public struct MeshFace
    {
        public int A, B, C, D;
        public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }
        public readonly bool IsQuad => C != D;
        /// <summary>The face as triangles: a quad splits along A-C.</summary>
        public readonly IEnumerable<(int, int, int)> Triangles()
        {
            yield return (A, B, C);
            if (IsQuad) yield return (A, C, D);
        }
    }

    public class MeshVertexList : List<Point3f>
    {
        public int Add(Point3d p) { Add(new Point3f((float)p.X, (float)p.Y, (float)p.Z)); return Count - 1; }
    }

    public class MeshFaceList : List<MeshFace>
    {
        private readonly Mesh _mesh;
        internal MeshFaceList(Mesh mesh) => _mesh = mesh;
        public int AddFace(int a, int b, int c) => AddFace(a, b, c, c);
        public int AddFace(int a, int b, int c, int d) { Add(new MeshFace(a, b, c, d)); return Count - 1; }

        /// <summary>Removes faces with repeated corners or no area; returns how many went.</summary>
        public int CullDegenerateFaces() => RemoveAll(f => f.Triangles().All(t => _mesh.TriangleArea(t) <= 1e-14));
    }

    public class MeshVertexNormalList : List<Vector3d>
    {
        private readonly Mesh _mesh;
        internal MeshVertexNormalList(Mesh mesh) => _mesh = mesh;

        /// <summary>Area-weighted vertex normals from the faces.</summary>
        public bool ComputeNormals()
        {
            var n = new Vector3d[_mesh.Vertices.Count];
            foreach (var f in _mesh.Faces)
                foreach (var (a, b, c) in f.Triangles())
                {
                    var fn = _mesh.TriangleNormal((a, b, c));
                    n[a] += fn; n[b] += fn; n[c] += fn;
                }
            Clear();
            foreach (var v in n) { var u = v; u.Unitize(); Add(u); }
            return Count > 0;
        }
    }

    public class Mesh : GeometryBase
    {
        public MeshVertexList Vertices { get; } = new();
        public MeshFaceList Faces { get; }
        public MeshVertexNormalList Normals { get; }

        public Mesh() { Faces = new MeshFaceList(this); Normals = new MeshVertexNormalList(this); }

        internal Vector3d TriangleNormal((int A, int B, int C) t)
        {
            Point3d a = (Point3d)Vertices[t.A], b = (Point3d)Vertices[t.B], c = (Point3d)Vertices[t.C];
            return Vector3d.CrossProduct(b - a, c - a);
        }

        internal double TriangleArea((int, int, int) t) => TriangleNormal(t).Length / 2;

        public Mesh DuplicateMesh()
        {
            var m = new Mesh();
            m.Vertices.AddRange(Vertices);
            m.Faces.AddRange(Faces);
            m.Normals.AddRange(Normals);
            return m;
        }

        public override GeometryBase Duplicate() => DuplicateMesh();

        /// <summary>Gives faces their own vertices; angleToleranceRadians 0 splits every shared vertex.</summary>
        public void Unweld(double angleToleranceRadians, bool modifyNormals)
        {
            // angleToleranceRadians is ignored here, so every face gets vertices of its own
            // whatever the angle between faces; RhinoCommon splits only the edges whose faces
            // differ in normal by the tolerance or more.
            var verts = new List<Point3f>(Vertices);
            Vertices.Clear();
            for (int i = 0; i < Faces.Count; i++)
            {
                var f = Faces[i];
                int a = Vertices.Count;
                Vertices.AddRange(new[] { verts[f.A], verts[f.B], verts[f.C] });
                if (f.IsQuad) Vertices.Add(verts[f.D]);
                Faces[i] = new MeshFace(a, a + 1, a + 2, f.IsQuad ? a + 3 : a + 2);
            }
            if (modifyNormals) Normals.ComputeNormals();
            else Normals.Clear();
        }

        /// <summary>Drops vertices that no face uses.</summary>
        public bool Compact()
        {
            var map = new int[Vertices.Count];
            Array.Fill(map, -1);
            var verts = new MeshVertexList();
            var normals = new List<Vector3d>();
            int Use(int i)
            {
                if (map[i] < 0)
                {
                    map[i] = verts.Count;
                    verts.Add(Vertices[i]);
                    if (i < Normals.Count) normals.Add(Normals[i]);
                }
                return map[i];
            }
            for (int i = 0; i < Faces.Count; i++)
            {
                var f = Faces[i];
                Faces[i] = new MeshFace(Use(f.A), Use(f.B), Use(f.C), Use(f.D));
            }
            Vertices.Clear(); Vertices.AddRange(verts);
            Normals.Clear(); Normals.AddRange(normals);
            return true;
        }

        public override bool Transform(Transform xf)
        {
            for (int i = 0; i < Vertices.Count; i++)
            {
                var p = xf * (Point3d)Vertices[i];
                Vertices[i] = new Point3f((float)p.X, (float)p.Y, (float)p.Z);
            }
            if (Normals.Count > 0) Normals.ComputeNormals();
            return true;
        }

        public override BoundingBox GetBoundingBox(bool accurate) => new(Vertices.Select(v => (Point3d)v));

        // Nothing in the stand-in makes breps, surfaces or SubDs, so they mesh to nothing.
        public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters mp) => Array.Empty<Mesh>();
        public static Mesh CreateFromSurface(Surface surface, MeshingParameters mp) => null;
        public static Mesh CreateFromSubD(SubD subd, int displayDensity) => null;
    }

    public class MeshingParameters
    {
        public static MeshingParameters FastRenderMesh { get; } = new();
    }

    /// <summary>Geometry kinds the plug-in names when picking; the stand-in never makes one.</summary>
    public abstract class Brep : GeometryBase { }
    public abstract class Surface : GeometryBase { }
    /// <summary>
    /// ToBrep gives null in this stub, while RhinoCommon returns a Brep of the extrusion.
    /// </summary>
    public abstract class Extrusion : Surface { public Brep ToBrep() => null; }
    public abstract class SubD : GeometryBase { }
}

namespace Rhino.Geometry.Intersect
{
    public static class Intersection
    {
        /// <summary>The part of the finite line inside the box, by the slab method.</summary>
        public static bool LineBox(Line line, BoundingBox box, double tolerance, out Interval lineParameters)
        {
            lineParameters = default;
            if (!box.IsValid) return false;
            box.Inflate(tolerance);
            double t0 = 0, t1 = 1;
            var d = line.Direction;
            double[] from = { line.From.X, line.From.Y, line.From.Z }, dir = { d.X, d.Y, d.Z };
            double[] min = { box.Min.X, box.Min.Y, box.Min.Z }, max = { box.Max.X, box.Max.Y, box.Max.Z };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(dir[i]) < 1e-300)
                {
                    if (from[i] < min[i] || from[i] > max[i]) return false;
                    continue;
                }
                double a = (min[i] - from[i]) / dir[i], b = (max[i] - from[i]) / dir[i];
                if (a > b) (a, b) = (b, a);
                t0 = Math.Max(t0, a);
                t1 = Math.Min(t1, b);
                if (t0 > t1) return false;
            }
            lineParameters = new Interval(t0, t1);
            return true;
        }

        /// <summary>Ray parameter of the first mesh face hit (quads split in two), negative when none.</summary>
        public static double MeshRay(Mesh mesh, Ray3d ray)
        {
            double best = double.MaxValue;
            foreach (var f in mesh.Faces)
                foreach (var (ia, ib, ic) in f.Triangles())
                {
                    Point3d a = (Point3d)mesh.Vertices[ia], b = (Point3d)mesh.Vertices[ib], c = (Point3d)mesh.Vertices[ic];
                    Vector3d e1 = b - a, e2 = c - a, p = Vector3d.CrossProduct(ray.Direction, e2);
                    double det = e1 * p;
                    if (Math.Abs(det) < 1e-15) continue;
                    var s = ray.Position - a;
                    double u = s * p / det;
                    if (u < 0 || u > 1) continue;
                    var q = Vector3d.CrossProduct(s, e1);
                    double v = ray.Direction * q / det;
                    if (v < 0 || u + v > 1) continue;
                    double t = e2 * q / det;
                    if (t >= 0 && t < best) best = t;
                }
            return best == double.MaxValue ? -1 : best;
        }

        /// <summary>Parameter on the (unbounded) line where it crosses the plane; false when parallel.</summary>
        public static bool LinePlane(Line line, Plane plane, out double lineParameter)
        {
            lineParameter = 0;
            double denom = plane.Normal * line.Direction;
            if (Math.Abs(denom) < 1e-15) return false;
            lineParameter = plane.Normal * (plane.Origin - line.From) / denom;
            return true;
        }
    }
}
