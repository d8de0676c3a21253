using System.IO;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace AssetLibrary.Doc;

/// <summary>Places an asset AS a block instance: imports the downloaded file into the document,
/// fixes the real-world scale where it is clearly wrong, and registers one shared definition per
/// asset so a forest of trees stays a forest of small instances instead of thousands of copies.</summary>
internal static class Placer
{
    /// <summary>Find the local instance definition for this asset, if it has been added before
    /// (matched by the library key stored in its description).</summary>
    public static InstanceDefinition? FindDefinition(RhinoDoc doc, Sources.Asset asset)
    {
        static bool HasKey(InstanceDefinition d, string line)
            => (d.Description ?? "").Split('\n', '\r').Contains(line);
        var keyLine = KeyLine(asset);
        return doc.InstanceDefinitions.FirstOrDefault(d =>
                   d is { IsDeleted: false } && HasKey(d, keyLine));
    }

    private static string KeyLine(Sources.Asset asset) => $"Asset Library key: {asset.Key}";

    /// <summary>Place one copy at a world point. Returns the new object id.</summary>
    public static Guid Place(RhinoDoc doc, Sources.Asset asset, string modelPath, Point3d at)
    {
        // A definition is created only the first time an asset is used; later drops reuse it and
        // add just a new instance.
        var def = FindDefinition(doc, asset) ?? CreateDefinition(doc, asset, modelPath);
        if (def == null) return Guid.Empty;
        var id = doc.Objects.AddInstanceObject(def.Index,
            Transform.Translation(at - Point3d.Origin));
        if (id != Guid.Empty) { doc.Objects.UnselectAll(); doc.Objects.Select(id); }
        return id;
    }

    /// <summary>Import the model into the document and register its new objects as a block.</summary>
    private static InstanceDefinition? CreateDefinition(RhinoDoc doc, Sources.Asset asset, string modelPath)
    {
        // Taken before the import so that every object the import creates has a serial number at
        // or above it.
        var first = RhinoObject.NextRuntimeSerialNumber;
        if (!doc.Import(modelPath))
        {
            RhinoApp.WriteLine($"Asset Library: Rhino could not import {modelPath}");
            return null;
        }
        // EVERYTHING newly in the document belongs to the definition, hidden objects included.
        var geom = NewObjects(doc, first);
        if (geom.Length == 0)
        {
            RhinoApp.WriteLine($"Asset Library: {Path.GetFileName(modelPath)} contained no geometry.");
            return null;
        }

        // FBX and OBJ files may be Y-up while Rhino is Z-up, so imported pieces
        // arrive on their side.
        if (Path.GetExtension(modelPath).ToLowerInvariant() is ".fbx" or ".obj"
            && AssetLibraryPlugIn.Instance.FbxObjYUp)
        {
            var rotation = Transform.Rotation(Math.PI / 2, Vector3d.XAxis, Point3d.Origin);
            foreach (var o in geom)
                doc.Objects.Transform(o, rotation, true);
            // Lists are re-read after each step because transforming with deleteOriginal can
            // replace objects with new ones.
            geom = NewObjects(doc, first);
        }

        // Source-specific handling of what was imported.
        asset.Source.AfterImport(asset, modelPath, doc, geom);
        // The source hook can add, remove or replace objects, so the set is collected again.
        geom = NewObjects(doc, first);

        // Measure, then normalize the real-world scale when the size says it is off.
        RhinoObject.GetTightBoundingBox(geom, out var box);
        if (box.IsValid
            && FixScale(doc, asset, box) is { } fix)
        {
            foreach (var o in geom) doc.Objects.Transform(o, fix, true);
            geom = NewObjects(doc, first);
            RhinoObject.GetTightBoundingBox(geom, out box);
        }
        // The base point is the bottom center, so instances sit on the picked point rather than
        // being centred through it.
        var basePoint = box.IsValid ? new Point3d(box.Center.X, box.Center.Y, box.Min.Z) : Point3d.Origin;

        var name = UniqueName(doc, $"{asset.Name} ({asset.Source.Name})");
        var description = $"{asset.Name}\nSource: {asset.Source.Name}\nAuthor: {asset.Author}\nLicense: {asset.License}\n{asset.PageUrl}\n{KeyLine(asset)}";
        var sourceUrl = asset.PageUrl != null && asset.PageUrl.StartsWith("http") ? asset.PageUrl : "";
        var index = doc.InstanceDefinitions.Add(name, description, sourceUrl, asset.License ?? "", basePoint,
            geom.Select(o => o.Geometry), geom.Select(o => o.Attributes));
        // The definition owns the geometry now; the loose imported copies are removed.
        doc.Objects.Delete(geom.Select(o => o.Id), true);
        if (index < 0) return null;
        var def = doc.InstanceDefinitions[index];
        RhinoApp.WriteLine($"Asset Library: added block \"{name}\" ({asset.License}, {asset.Author}).");
        return def;
    }

    /// <summary>When a curated download obviously arrived in the wrong units, return a scale about
    /// its bottom center that maps it to the typical height for its subcategory. Returns null when
    /// auto-scaling is off, for other sources, when no typical height is known, and for anything
    /// already within a factor of three of it.</summary>
    private static Transform? FixScale(RhinoDoc doc, Sources.Asset asset, BoundingBox box)
    {
        if (!AssetLibraryPlugIn.Instance.AutoScale
            || asset.Source is not (Sources.SketchfabSource or Sources.PolyPizzaSource))
            return null;
        var typicalMeters = Sources.Categories.TypicalHeight(asset.Category, asset.Subcategory);
        if (typicalMeters <= 0) return null;
        var modelUnitsPerMeter = RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Meters);
        var height = (box.Max.Z - box.Min.Z) * modelUnitsPerMeter;
        // Only sizes off by three times or more are changed; for a typical height of 2 m, anything
        // from 0.67 m to 6 m is left alone.
        if (height <= 0 || (height < typicalMeters * 3 && height > typicalMeters / 3)) return null;
        RhinoApp.WriteLine($"Asset Library: {asset.Name} was {height:0.###} m tall; scaled to the typical {typicalMeters:0.##} m for {asset.Subcategory}.");
        // Example: a 200 m tree with a typical height of 10 m gets a factor of 0.05 about its
        // bottom center.
        return Transform.Scale(new Point3d(box.Center.X, box.Center.Y, box.Min.Z), typicalMeters / height);
    }

    /// <summary>A document name not already taken (names must be unique within a document).</summary>
    private static string UniqueName(RhinoDoc doc, string name)
    {
        foreach (var c in new[] { '/', '\\', ':', '*', '?', '"', '<', '>', '|' })
            name = name.Replace(c, ' ');
        var candidate = name;
        // Suffixes start at 2, so the second copy of "Oak" becomes "Oak 2".
        for (int i = 2; doc.InstanceDefinitions.Find(candidate) != null; i++)
            candidate = $"{name} {i}";
        return candidate;
    }

    /// <summary>Every object in the document created since the given runtime serial number.</summary>
    private static RhinoObject[] NewObjects(RhinoDoc doc, uint first) => doc.Objects
        .GetObjectList(new ObjectEnumeratorSettings { HiddenObjects = true, LockedObjects = true })
        .Where(o => o.RuntimeSerialNumber >= first).ToArray();

    /// <summary>Bounding box of what would be placed, for live drag rubber-banding.</summary>
    public static BoundingBox? PreviewBox(RhinoDoc doc, Sources.Asset asset)
    {
        if (FindDefinition(doc, asset) is { } def)
        {
            var box = BoundingBox.Empty;
            foreach (var o in def.GetObjects())
                box.Union(o.Geometry.GetBoundingBox(accurate: true));
            return box.IsValid ? box : null;
        }
        if (asset.SizeMm is not [var x, var y, var z])
            return null; // nothing known about its size
        var size = RhinoMath.UnitScale(UnitSystem.Millimeters, doc.ModelUnitSystem);
        return new BoundingBox(-x * size / 2, -y * size / 2, 0, x * size / 2, y * size / 2, z * size);
    }
}
