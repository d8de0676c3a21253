// Stand-in for the CAD host's document (RhinoDoc and Rhino.DocObjects): objects with runtime
// serial numbers, block definitions and instances, selection, units and file import.
using System.Collections;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Display;
using Rhino.Geometry;

namespace Rhino
{
    public enum UnitSystem { None = 0, Millimeters = 2, Meters = 4 }

    public static class RhinoMath
    {
        public const double UnsetValue = -1.23432101234321e+308;
        public static bool IsValidDouble(double x) => x != UnsetValue && double.IsFinite(x);

        static double Meters(UnitSystem u) => u == UnitSystem.Millimeters ? 0.001 : 1;

        /// <summary>Factor that turns a length in `from` units into `to` units.</summary>
        public static double UnitScale(UnitSystem from, UnitSystem to) => Meters(from) / Meters(to);
    }

    public class RhinoDoc
    {
        static uint _nextSerial = 1;
        static readonly List<RhinoDoc> _open = new();

        public static RhinoDoc ActiveDoc { get; private set; }
        public uint RuntimeSerialNumber { get; } = _nextSerial++;
        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;
        public ObjectTable Objects { get; }
        public InstanceDefinitionTable InstanceDefinitions { get; } = new();
        public ViewTable Views { get; }

        RhinoDoc() { Objects = new ObjectTable(this); Views = new ViewTable(this); }

        /// <summary>The host opens one new, empty model at start.</summary>
        public static RhinoDoc CreateHeadless()
        {
            var doc = new RhinoDoc();
            _open.Add(doc);
            return ActiveDoc = doc;
        }

        public static RhinoDoc FromRuntimeSerialNumber(uint serial) => _open.FirstOrDefault(d => d.RuntimeSerialNumber == serial);

        /// <summary>Reads the stand-in's own .3dm format and glTF (.glb/.gltf), adding each mesh as an object.</summary>
        public bool Import(string path)
        {
            // Any extension not listed gives false with no message, while Rhino's import reads
            // many more formats.
            try
            {
                var meshes = Path.GetExtension(path).ToLowerInvariant() switch
                {
                    ".3dm" => FileIO.File3dm.ReadMeshes(path, ModelUnitSystem),
                    ".glb" or ".gltf" => FileIO.GltfImport.ReadMeshes(path, ModelUnitSystem),
                    _ => null,
                };
                if (meshes == null) return false;
                foreach (var (mesh, attrs) in meshes) Objects.Add(mesh, attrs);
                return true;
            }
            catch (Exception e)
            {
                RhinoApp.WriteLine($"Import of {path} failed: {e.Message}");
                return false;
            }
        }
    }
}

namespace Rhino.DocObjects
{
    [Flags]
    public enum ObjectType : uint
    {
        None = 0, Surface = 8, Brep = 0x10, Mesh = 0x20,
        InstanceReference = 0x1000, Extrusion = 0x40000000, SubD = 0x40000,
    }

    public enum MeshType { Default, Render }
    public enum ObjectMaterialSource { MaterialFromLayer, MaterialFromObject }

    public class ObjectAttributes
    {
        public string Name { get; set; }
        public int MaterialIndex { get; set; } = -1;
        public ObjectMaterialSource MaterialSource { get; set; }
        public ObjectAttributes Duplicate() => (ObjectAttributes)MemberwiseClone();
    }

    public class Material
    {
        public string Name { get; set; }
        public System.Drawing.Color DiffuseColor { get; set; }
    }

    public class ObjectEnumeratorSettings
    {
        public bool VisibleFilter { get; set; }
        public bool HiddenObjects { get; set; }
        public bool LockedObjects { get; set; } = true;
        public bool NormalObjects { get; set; } = true;
        public bool IncludeLights { get; set; }
        public ObjectType ObjectTypeFilter { get; set; }
    }

    public class RhinoObject
    {
        public static uint NextRuntimeSerialNumber { get; private set; } = 1;

        public Guid Id { get; } = Guid.NewGuid();
        public uint RuntimeSerialNumber { get; } = NextRuntimeSerialNumber++;
        public GeometryBase Geometry { get; internal set; }
        public ObjectAttributes Attributes { get; internal set; }
        public bool IsSelected { get; internal set; }
        public virtual ObjectType ObjectType => Geometry is Mesh ? ObjectType.Mesh : ObjectType.None;

        internal RhinoObject(GeometryBase geometry, ObjectAttributes attributes)
        {
            Geometry = geometry;
            Attributes = attributes ?? new ObjectAttributes();
        }

        /// <summary>
        /// The mesh type is ignored, and geometry other than a Mesh gives an empty array, whereas
        /// Rhino returns the meshes it holds for breps, extrusions and similar objects.
        /// </summary>
        public Mesh[] GetMeshes(MeshType type) => Geometry is Mesh m ? new[] { m } : Array.Empty<Mesh>();

        public static bool GetTightBoundingBox(IEnumerable<RhinoObject> objects, out BoundingBox box)
        {
            box = BoundingBox.Empty;
            foreach (var o in objects) box.Union(o.Geometry.GetBoundingBox(true));
            return box.IsValid;
        }
    }

    public class InstanceDefinition
    {
        internal readonly List<RhinoObject> Objects = new();
        public int Index { get; internal set; }
        public string Name { get; internal set; }
        public string Description { get; internal set; }
        public string Url { get; internal set; }
        public string UrlDescription { get; internal set; }
        public bool IsDeleted { get; internal set; }
        public RhinoObject[] GetObjects() => Objects.ToArray();
    }

    /// <summary>The geometry of a block instance: its definition moved by the instance transform.</summary>
    public class InstanceReferenceGeometry : GeometryBase
    {
        public InstanceDefinition Definition { get; }
        public Transform Xform { get; private set; }
        public InstanceReferenceGeometry(InstanceDefinition def, Transform xf) { Definition = def; Xform = xf; }

        public override BoundingBox GetBoundingBox(bool accurate)
        {
            var box = BoundingBox.Empty;
            foreach (var o in Definition.Objects)
            {
                var b = o.Geometry.GetBoundingBox(accurate);
                b.Transform(Xform);
                box.Union(b);
            }
            return box;
        }

        public override bool Transform(Transform xf) { Xform = xf * Xform; return true; }
        public override GeometryBase Duplicate() => new InstanceReferenceGeometry(Definition, Xform);
    }

    public class InstanceObject : RhinoObject
    {
        internal InstanceObject(InstanceReferenceGeometry geometry) : base(geometry, null) { }
        public override ObjectType ObjectType => ObjectType.InstanceReference;
        public InstanceDefinition InstanceDefinition => ((InstanceReferenceGeometry)Geometry).Definition;
        public Transform InstanceXform => ((InstanceReferenceGeometry)Geometry).Xform;

        /// <summary>The definition's objects with the transform that places each one in the world.</summary>
        public void Explode(bool explodeNestedInstances, out RhinoObject[] pieces, out ObjectAttributes[] pieceAttributes, out Transform[] pieceTransforms)
        {
            var p = new List<RhinoObject>();
            var x = new List<Transform>();
            void Walk(InstanceObject inst, Transform xf)
            {
                foreach (var o in inst.InstanceDefinition.Objects)
                    if (explodeNestedInstances && o is InstanceObject nested) Walk(nested, xf * nested.InstanceXform);
                    else { p.Add(o); x.Add(xf); }
            }
            Walk(this, InstanceXform);
            pieces = p.ToArray();
            pieceAttributes = p.Select(o => o.Attributes).ToArray();
            pieceTransforms = x.ToArray();
        }
    }
}

namespace Rhino.DocObjects.Tables
{
    public class ObjectTable : IEnumerable<RhinoObject>
    {
        readonly RhinoDoc _doc;
        readonly List<RhinoObject> _objects = new();
        internal ObjectTable(RhinoDoc doc) => _doc = doc;

        internal Guid Add(GeometryBase geometry, ObjectAttributes attrs)
        {
            var o = geometry is InstanceReferenceGeometry g ? new InstanceObject(g) : new RhinoObject(geometry, attrs);
            _objects.Add(o);
            return o.Id;
        }

        public RhinoObject Find(Guid id) => _objects.FirstOrDefault(o => o.Id == id);

        /// <summary>
        /// Only ObjectTypeFilter is honoured; the visible, hidden, locked, normal and light
        /// settings are ignored, unlike Rhino, which filters on them too.
        /// </summary>
        public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings settings) =>
            _objects.Where(o => settings.ObjectTypeFilter == ObjectType.None || (settings.ObjectTypeFilter & o.ObjectType) != 0).ToList();

        public Guid AddInstanceObject(int instanceDefinitionIndex, Transform instanceXform)
        {
            var def = _doc.InstanceDefinitions[instanceDefinitionIndex];
            return def == null || def.IsDeleted ? Guid.Empty : Add(new InstanceReferenceGeometry(def, instanceXform), null);
        }

        /// <summary>Transforms the object's geometry in place; the object keeps its id.</summary>
        public Guid Transform(RhinoObject obj, Transform xform, bool deleteOriginal)
        {
            // The deleteOriginal argument is ignored here, whereas in Rhino a false value keeps
            // the original and adds a transformed copy with a new id.
            if (obj == null || !_objects.Contains(obj)) return Guid.Empty;
            obj.Geometry.Transform(xform);
            return obj.Id;
        }

        public int Delete(IEnumerable<Guid> ids, bool quiet) => _objects.RemoveAll(o => ids.Contains(o.Id));

        public bool Select(Guid id)
        {
            var o = Find(id);
            if (o == null) return false;
            o.IsSelected = true;
            return true;
        }

        public int UnselectAll()
        {
            int n = _objects.Count(o => o.IsSelected);
            foreach (var o in _objects) o.IsSelected = false;
            return n;
        }

        public IEnumerator<RhinoObject> GetEnumerator() => _objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class InstanceDefinitionTable : IEnumerable<InstanceDefinition>
    {
        readonly List<InstanceDefinition> _defs = new();

        public InstanceDefinition this[int index] => index >= 0 && index < _defs.Count ? _defs[index] : null;

        public InstanceDefinition Find(string name) =>
            _defs.FirstOrDefault(d => !d.IsDeleted && string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>Stores copies of the geometry moved so that basePoint becomes the block's origin.</summary>
        public int Add(string name, string description, string url, string urlTag, Point3d basePoint,
            IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes)
        {
            if (string.IsNullOrWhiteSpace(name) || Find(name) != null) return -1;
            var def = new InstanceDefinition { Index = _defs.Count, Name = name, Description = description, Url = url, UrlDescription = urlTag };
            var move = Geometry.Transform.Translation(Point3d.Origin - basePoint);
            foreach (var (g, a) in geometry.Zip(attributes))
            {
                var copy = g.Duplicate();
                copy.Transform(move);
                def.Objects.Add(copy is InstanceReferenceGeometry r ? new InstanceObject(r) : new RhinoObject(copy, a?.Duplicate()));
            }
            if (def.Objects.Count == 0) return -1;
            _defs.Add(def);
            return def.Index;
        }

        public IEnumerator<InstanceDefinition> GetEnumerator() => _defs.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
