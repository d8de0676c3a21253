// Stand-in for the CAD host's file I/O (Rhino.FileIO). File3dm here writes and reads the stand-in's
// own plain-text model format under the .3dm extension; it is NOT openNURBS and no other program
// reads it. GltfImport reads .glb/.gltf through SharpGLTF.Core for the host's Import.
using System.Globalization;
using System.Numerics;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.FileIO;

public class File3dm : IDisposable
{
    const string Magic = "RhinoStandIn-3dm 1";
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public File3dmSettings Settings { get; } = new();
    public List<Material> AllMaterials { get; } = new();
    public File3dmObjectTable Objects { get; } = new();

    /// <summary>Lines: the magic, "units NAME", "material NAME R G B", then per mesh
    /// "mesh NAME MATERIAL" with "v X Y Z" and "f A B C D" lines and "end".</summary>
    public bool Write(string path, int version)
    {
        try
        {
            using var w = new StreamWriter(path);
            w.WriteLine(Magic);
            w.WriteLine("units " + Settings.ModelUnitSystem);
            foreach (var m in AllMaterials)
                w.WriteLine($"material {Uri.EscapeDataString(m.Name ?? "")} {m.DiffuseColor.R} {m.DiffuseColor.G} {m.DiffuseColor.B}");
            foreach (var (mesh, a) in Objects.Meshes)
            {
                w.WriteLine($"mesh {Uri.EscapeDataString(a?.Name ?? "")} {a?.MaterialIndex ?? -1}");
                foreach (var v in mesh.Vertices) w.WriteLine(string.Format(Inv, "v {0} {1} {2}", v.X, v.Y, v.Z));
                foreach (var f in mesh.Faces) w.WriteLine($"f {f.A} {f.B} {f.C} {f.D}");
                w.WriteLine("end");
            }
            return true;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>The meshes of a file written by Write, scaled to the given units.</summary>
    internal static List<(Mesh, ObjectAttributes)> ReadMeshes(string path, UnitSystem to)
    {
        var lines = File.ReadAllLines(path);
        if (lines.Length == 0 || lines[0] != Magic) throw new InvalidDataException("not a stand-in .3dm file");
        var result = new List<(Mesh, ObjectAttributes)>();
        double scale = 1;
        Mesh mesh = null;
        foreach (var line in lines.Skip(1))
        {
            var p = line.Split(' ');
            switch (p[0])
            {
                case "units": scale = RhinoMath.UnitScale(Enum.Parse<UnitSystem>(p[1]), to); break;
                case "mesh":
                    mesh = new Mesh();
                    result.Add((mesh, new ObjectAttributes { Name = Uri.UnescapeDataString(p[1]), MaterialIndex = int.Parse(p[2]) }));
                    break;
                case "v": mesh.Vertices.Add(new Point3d(D(p[1]) * scale, D(p[2]) * scale, D(p[3]) * scale)); break;
                case "f": mesh.Faces.AddFace(int.Parse(p[1]), int.Parse(p[2]), int.Parse(p[3]), int.Parse(p[4])); break;
                case "end": mesh.Normals.ComputeNormals(); break;
            }
        }
        return result;
        static double D(string s) => double.Parse(s, Inv);
    }

    public void Dispose() { }
}

public class File3dmSettings
{
    public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;
}

public class File3dmObjectTable
{
    internal readonly List<(Mesh, ObjectAttributes)> Meshes = new();
    public Guid AddMesh(Mesh mesh, ObjectAttributes attributes)
    {
        Meshes.Add((mesh.DuplicateMesh(), attributes));
        return Guid.NewGuid();
    }
}

internal static class GltfImport
{
    /// <summary>Every mesh of the default scene with its node's world matrix, turned from glTF's
    /// Y-up meters to Z-up model units.</summary>
    internal static List<(Mesh, ObjectAttributes)> ReadMeshes(string path, UnitSystem to)
    {
        var model = SharpGLTF.Schema2.ModelRoot.Load(path);
        double s = RhinoMath.UnitScale(UnitSystem.Meters, to);
        var result = new List<(Mesh, ObjectAttributes)>();
        void Visit(SharpGLTF.Schema2.Node node)
        {
            if (node.Mesh != null)
            {
                var mesh = new Mesh();
                var world = node.WorldMatrix;
                foreach (var prim in node.Mesh.Primitives)
                {
                    int start = mesh.Vertices.Count;
                    foreach (var v in prim.GetVertexAccessor("POSITION").AsVector3Array())
                    {
                        var p = Vector3.Transform(v, world);
                        mesh.Vertices.Add(new Point3d(p.X * s, -p.Z * s, p.Y * s));
                    }
                    foreach (var (a, b, c) in prim.GetTriangleIndices())
                        mesh.Faces.AddFace(start + a, start + b, start + c);
                }
                mesh.Normals.ComputeNormals();
                result.Add((mesh, new ObjectAttributes { Name = node.Name ?? node.Mesh.Name }));
            }
            foreach (var child in node.VisualChildren) Visit(child);
        }
        foreach (var n in model.DefaultScene.VisualChildren) Visit(n);
        return result;
    }
}
