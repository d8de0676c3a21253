using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Display;
using Rhino.DocObjects;

namespace AssetLibrary.Doc;

/// <summary>Hit-testing surface set for where an asset drop lands. Built once per drag: every
/// visible object's render mesh (nested block instances exploded to their world-space parts)
/// plus each mesh's own bounding box, so a cursor ray is tested against boxes first and the mesh
/// is hit only when the ray actually passes through the box.</summary>
internal class DropTarget
{
    private readonly List<(Mesh Mesh, BoundingBox Box)> _items = new();

    /// <summary>Snapshot the document's 3D scene for picking.</summary>
    public static DropTarget Build(RhinoDoc doc)
    {
        var target = new DropTarget();
        var filter = new ObjectEnumeratorSettings
        {
            VisibleFilter = true,
            HiddenObjects = false,
            LockedObjects = true,
            NormalObjects = true,
            IncludeLights = false,
            ObjectTypeFilter = ObjectType.Mesh | ObjectType.Brep | ObjectType.Extrusion
                | ObjectType.Surface | ObjectType.SubD | ObjectType.InstanceReference,
        };
        foreach (var obj in doc.Objects.GetObjectList(filter))
            target.Add(obj, Transform.Identity, 0);
        return target;
    }

    /// <summary>Collect meshes; block instances recurse (depth-limited) into local-space parts
    /// with the instance's accumulated transform.</summary>
    private void Add(RhinoObject obj, Transform xf, int depth)
    {
        if (obj is InstanceObject inst)
        {
            // Any nesting deeper than eight levels is silently left out of picking.
            if (depth > 8) return; // self-referential definitions would otherwise recurse forever
            inst.Explode(true, out var pieces, out _, out var xforms);
            for (var i = 0; i < pieces.Length; i++)
                Add(pieces[i], xf * xforms[i], depth + 1);
            return;
        }
        var meshes = obj.GetMeshes(MeshType.Render);
        if (meshes == null || meshes.Length == 0)
            meshes = MeshFromGeometry(obj.Geometry); // unmeshed surfaces/breps (no user meshing done yet)
        if (meshes == null) return;
        foreach (var m in meshes)
        {
            if (m == null) continue;
            var mesh = m;
            if (!xf.IsIdentity)
            {
                mesh = m.DuplicateMesh(); // leave the document's meshes untouched
                mesh.Transform(xf);
            }
            var box = mesh.GetBoundingBox(false);
            // The tiny absolute term keeps a flat or zero-size box from having no thickness; the
            // relative term scales with size, e.g. a 10 m diagonal adds 0.01 mm.
            box.Inflate(2.3283064365386963e-10 + box.Diagonal.Length * 1e-6);
            _items.Add((mesh, box));
        }
    }

    private static Mesh[]? MeshFromGeometry(GeometryBase geo) => geo switch
    {
        Mesh m => new[] { m },
        Brep b => Mesh.CreateFromBrep(b, MeshingParameters.FastRenderMesh),
        Extrusion e => e.ToBrep() is { } b ? Mesh.CreateFromBrep(b, MeshingParameters.FastRenderMesh) : null,
        Surface s => new[] { Mesh.CreateFromSurface(s, MeshingParameters.FastRenderMesh) },
        SubD d => new[] { Mesh.CreateFromSubD(d, 2) },
        _ => null
    };

    /// <summary>Where a screen point would land: the nearest hit surface, else the construction plane.</summary>
    public bool Pick(RhinoViewport vp, int x, int y, out Point3d point, out bool onSurface)
    {
        point = Point3d.Unset;
        onSurface = false;
        // Frustum lines point AWAY from the camera (far end first); flip so the ray
        // travels in front of the camera instead of passing behind it.
        if (!vp.GetFrustumLine(x, y, out var frustum)) return false;
        // After the flip, parameters 0 to 1 run from the near end to the far end, which the plane
        // test below relies on.
        var f = new Line(frustum.To, frustum.From);
        var dir = f.Direction;
        dir.Unitize();
        var ray = new Ray3d(f.From, dir);
        var best = double.MaxValue;
        foreach (var (mesh, box) in _items)
            if (Intersection.LineBox(f, box, 0, out _)) // ray crosses this mesh's box
            {
                var t = Intersection.MeshRay(mesh, ray);
                // A negative result means no hit; the smallest distance along the unit ray is the
                // nearest surface.
                if (t >= 0 && t < best) best = t;
            }
        if (best < double.MaxValue)
        {
            point = ray.PointAt(best);
            onSurface = true;
        }
        // Always prefer the surface actually under the cursor; otherwise fall back to the
        // construction plane, clamped to the portion of the ray in front of the camera.
        var plane = vp.ConstructionPlane();
        if (Intersection.LinePlane(f, plane, out var t2) && t2 >= 0 && t2 <= 1)
        {
            var cp = f.PointAt(t2);
            // The ray is a unit vector, so best is a world distance and can be compared directly
            // with the plane point's distance from the near end.
            if (!onSurface || cp.DistanceTo(f.From) < best)
            {
                point = cp;
                onSurface = false;
            }
        }
        // Returns false when there is neither a surface hit nor a plane crossing inside the
        // frustum.
        return point.IsValid;
    }
}
