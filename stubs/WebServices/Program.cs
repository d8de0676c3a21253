// Stand-in for the Poly Haven, Poly Pizza and Sketchfab web services and their file and image
// hosts, for the plug-in's sources (src/Sources). One HttpListener on 127.0.0.1 serves
// BASE/HOST/PATH?QUERY, which is where the plug-in sends https://HOST/PATH?QUERY when
// ASSET_LIBRARY_SERVICES=BASE. Every answer is built from catalog.json on each request:
// filtering, paging and the key and token checks are real; model files are boxes of each entry's
// size (glTF, glb or a zip holding a glTF) and thumbnails are small drawn PNGs.
//   dotnet WebServices.dll --port P [--pizza-key K] [--sketchfab-token T]
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using SharpGLTF.Schema2;

var port = Option("--port") ?? "5123";
var pizzaKey = Option("--pizza-key") ?? "";
var sketchfabToken = Option("--sketchfab-token") ?? "";
var catalogFile = Path.Combine(AppContext.BaseDirectory, "catalog.json");

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Web services stand-in on http://127.0.0.1:{port}");
while (true)
{
    var context = await listener.GetContextAsync();
    _ = Task.Run(() => Serve(context));
}

string Option(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;

void Serve(HttpListenerContext context)
{
    var response = context.Response;
    try
    {
        var (status, type, body) = Answer(context.Request);
        response.StatusCode = status;
        response.ContentType = type;
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body);
    }
    catch (Exception e)
    {
        response.StatusCode = 500;
        response.OutputStream.Write(Encoding.UTF8.GetBytes(e.Message));
    }
    finally { response.Close(); }
}

(int, string, byte[]) Answer(HttpListenerRequest request)
{
    var catalog = Catalog.Load(catalogFile);
    var path = request.Url.AbsolutePath;
    var query = System.Web.HttpUtility.ParseQueryString(request.Url.Query);
    string Self(string host, string rest) => $"https://{host}/{rest}";
    Match m;

    // ---- Poly Haven -------------------------------------------------------------
    if (path == "/api.polyhaven.com/assets")
    {
        // The query string is ignored here, so every Poly Haven entry comes back; Poly Haven's
        // /assets narrows the list by its query, such as the asset type given in t.
        var all = new JsonObject();
        foreach (var e in catalog.PolyHaven)
            all[e.Id] = new JsonObject
            {
                ["name"] = e.Name, ["authors"] = new JsonObject(e.Authors.Select(a => KeyValuePair.Create(a, (JsonNode)"All"))),
                ["tags"] = new JsonArray(e.Tags.Select(t => (JsonNode)t).ToArray()),
                ["categories"] = new JsonArray(e.Category.Split('/').Select(c => (JsonNode)c).ToArray()),
                ["category"] = e.Category, ["dimensions"] = new JsonArray(e.Size.Select(s => (JsonNode)s).ToArray()),
                ["polycount"] = e.Polycount, ["download_count"] = e.Downloads,
            };
        return Json(all);
    }
    if ((m = Regex.Match(path, "^/api.polyhaven.com/files/([^/]+)$")).Success)
    {
        var e = catalog.PolyHaven.FirstOrDefault(x => x.Id == m.Groups[1].Value);
        if (e == null) return NotFound();
        // Each tier lists one texture, the entry's 64-pixel drawn PNG, where Poly Haven lists the
        // model's own texture maps at the tier's resolution.
        var tiers = new JsonObject();
        var textureSize = Models.Thumbnail(e, 64).Length;
        foreach (var res in e.Tiers)
        {
            string Dl(string file) => Self("dl.polyhaven.org", $"file/ph-assets/Models/gltf/{res}/{e.Id}/{file}");
            var (gltf, bin) = Models.Gltf(e, $"{e.Id}_{res}.bin");
            tiers[res] = new JsonObject
            {
                ["gltf"] = new JsonObject
                {
                    ["url"] = Dl($"{e.Id}_{res}.gltf"), ["size"] = gltf.Length,
                    ["include"] = new JsonObject
                    {
                        [$"{e.Id}_{res}.bin"] = new JsonObject { ["url"] = Dl($"{e.Id}_{res}.bin"), ["size"] = bin.Length },
                        [$"textures/{e.Id}_diff_{res}.png"] = new JsonObject { ["url"] = Dl($"textures/{e.Id}_diff_{res}.png"), ["size"] = textureSize },
                    },
                },
            };
        }
        return Json(new JsonObject { ["gltf"] = tiers });
    }
    if ((m = Regex.Match(path, @"^/dl.polyhaven.org/file/ph-assets/Models/gltf/([^/]+)/([^/]+)/(.+)$")).Success)
    {
        var (res, e, file) = (m.Groups[1].Value, catalog.PolyHaven.FirstOrDefault(x => x.Id == m.Groups[2].Value), m.Groups[3].Value);
        if (e == null || !e.Tiers.Contains(res)) return NotFound();
        var (gltf, bin) = Models.Gltf(e, $"{e.Id}_{res}.bin");
        if (file == $"{e.Id}_{res}.gltf") return ("model/gltf+json", gltf).Ok();
        if (file == $"{e.Id}_{res}.bin") return ("application/octet-stream", bin).Ok();
        if (file == $"textures/{e.Id}_diff_{res}.png") return ("image/png", Models.Thumbnail(e, 64)).Ok();
        return NotFound();
    }
    if ((m = Regex.Match(path, @"^/cdn.polyhaven.com/asset_img/thumbs/([^/]+)\.png$")).Success)
        return catalog.PolyHaven.FirstOrDefault(x => x.Id == m.Groups[1].Value) is { } e ? ("image/png", Models.Thumbnail(e, 256)).Ok() : NotFound();

    // ---- Poly Pizza -------------------------------------------------------------
    if ((m = Regex.Match(path, "^/api.poly.pizza/v1/(search/(.*)|popular)$")).Success)
    {
        if (pizzaKey.Length == 0 || request.Headers["X-Auth-Token"] != pizzaKey)
            return (403, "application/json", Encoding.UTF8.GetBytes("{\"error\":\"Invalid API key\"}"));
        var hits = m.Groups[2].Success
            ? catalog.PolyPizza.Where(e => e.Matches(Uri.UnescapeDataString(m.Groups[2].Value))).ToList()
            : catalog.PolyPizza.Where(e => e.Popular).ToList();
        var (page, next) = Page(hits, query["cursor"], int.Parse(query["limit"] ?? "32"));
        var result = new JsonObject
        {
            ["total"] = hits.Count,
            ["results"] = new JsonArray(page.Select(e => (JsonNode)new JsonObject
            {
                ["ID"] = e.Id, ["Title"] = e.Name, ["Creator"] = new JsonObject { ["Username"] = e.Creator },
                ["Licence"] = e.Licence, ["TriangleCount"] = e.Triangles,
                ["Thumbnail"] = Self("static.poly.pizza", e.Id + ".png"), ["Download"] = Self("static.poly.pizza", e.Id + ".glb"),
            }).ToArray()),
        };
        if (next != null) result["cursor"] = next;
        return Json(result);
    }
    if ((m = Regex.Match(path, @"^/static.poly.pizza/([^/]+)\.(png|glb)$")).Success)
    {
        var e = catalog.PolyPizza.FirstOrDefault(x => x.Id == m.Groups[1].Value);
        if (e == null) return NotFound();
        return m.Groups[2].Value == "png" ? ("image/png", Models.Thumbnail(e, 256)).Ok() : ("model/gltf-binary", Models.Glb(e)).Ok();
    }

    // ---- Sketchfab --------------------------------------------------------------
    if (path == "/api.sketchfab.com/v3/search")
    {
        IEnumerable<Entry> hits = catalog.Sketchfab;
        if (query["categories"] is { } cat) hits = hits.Where(e => e.Categories.Contains(cat));
        if (query["q"] is { } q) hits = hits.Where(e => e.Matches(q));
        if (query["staffpicked"] == "true") hits = hits.Where(e => e.StaffPick);
        // Only -likeCount is honoured here; any other sort_by value leaves the catalog order,
        // while Sketchfab's search sorts by each order it accepts.
        if (query["sort_by"] == "-likeCount") hits = hits.OrderByDescending(e => e.Likes);
        var (page, next) = Page(hits.ToList(), query["cursor"], int.Parse(query["count"] ?? "24"));
        string nextUrl = null;
        if (next != null)
        {
            query["cursor"] = next;
            nextUrl = Self("api.sketchfab.com", "v3/search?" + query);
        }
        return Json(new JsonObject
        {
            ["next"] = nextUrl,
            ["results"] = new JsonArray(page.Select(e => (JsonNode)new JsonObject
            {
                ["uid"] = e.Id, ["name"] = e.Name, ["faceCount"] = e.Faces,
                ["user"] = new JsonObject { ["displayName"] = e.User, ["username"] = e.User.Replace(" ", "").ToLowerInvariant() },
                ["license"] = new JsonObject { ["label"] = e.License },
                ["viewerUrl"] = Self("sketchfab.com", "3d-models/" + e.Id),
                ["thumbnails"] = new JsonObject
                {
                    ["images"] = new JsonArray(new[] { 1024, 200, 720, 100 }.Select(w => (JsonNode)new JsonObject
                        { ["width"] = w, ["url"] = Self("media.sketchfab.com", $"thumbs/{e.Id}/{w}.png") }).ToArray()),
                },
                ["archives"] = e.Download == "none" ? new JsonObject() : new JsonObject
                {
                    [e.Download] = new JsonObject { ["size"] = e.Download == "glb" ? Models.Glb(e).Length : Models.GltfZip(e).Length },
                },
            }).ToArray()),
        });
    }
    if ((m = Regex.Match(path, "^/api.sketchfab.com/v3/models/([^/]+)/download$")).Success)
    {
        if (sketchfabToken.Length == 0 || request.Headers["Authorization"] != "Token " + sketchfabToken)
            return (401, "application/json", Encoding.UTF8.GetBytes("{\"detail\":\"Invalid token.\"}"));
        var e = catalog.Sketchfab.FirstOrDefault(x => x.Id == m.Groups[1].Value);
        if (e == null) return NotFound();
        var download = new JsonObject();
        if (e.Download == "glb") download["glb"] = new JsonObject { ["url"] = Self("media.sketchfab.com", $"models/{e.Id}/model.glb"), ["size"] = Models.Glb(e).Length };
        if (e.Download == "gltf") download["gltf"] = new JsonObject { ["url"] = Self("media.sketchfab.com", $"models/{e.Id}/gltf.zip"), ["size"] = Models.GltfZip(e).Length };
        return Json(download);
    }
    if ((m = Regex.Match(path, @"^/media.sketchfab.com/(thumbs/([^/]+)/(\d+)\.png|models/([^/]+)/(model\.glb|gltf\.zip))$")).Success)
    {
        var e = catalog.Sketchfab.FirstOrDefault(x => x.Id == (m.Groups[2].Success ? m.Groups[2].Value : m.Groups[4].Value));
        if (e == null) return NotFound();
        if (m.Groups[3].Success) return ("image/png", Models.Thumbnail(e, int.Parse(m.Groups[3].Value))).Ok();
        if (m.Groups[5].Value == "model.glb" && e.Download == "glb") return ("model/gltf-binary", Models.Glb(e)).Ok();
        if (m.Groups[5].Value == "gltf.zip" && e.Download == "gltf") return ("application/zip", Models.GltfZip(e)).Ok();
    }
    return NotFound();
}

static (int, string, byte[]) Json(JsonNode node) => ("application/json", Encoding.UTF8.GetBytes(node.ToJsonString())).Ok();
static (int, string, byte[]) NotFound() => (404, "text/plain", Encoding.UTF8.GetBytes("not found"));

/// <summary>One page of hits from the cursor (an offset) on; the next cursor while more remain.</summary>
static (List<Entry>, string) Page(List<Entry> hits, string cursor, int size)
{
    int from = int.TryParse(cursor, out var c) ? c : 0;
    return (hits.Skip(from).Take(size).ToList(), from + size < hits.Count ? (from + size).ToString() : null);
}

static class Ok200
{
    public static (int, string, byte[]) Ok(this (string Type, byte[] Body) r) => (200, r.Type, r.Body);
}

/// <summary>One model of a service, as catalog.json describes it.</summary>
class Entry
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string Category { get; set; } = "";
    public string[] Tags { get; set; } = [];
    public string[] Authors { get; set; } = [];
    public double[] Size { get; set; } = [1000, 1000, 1000];
    public int Polycount { get; set; }
    public int Downloads { get; set; }
    public string[] Tiers { get; set; } = ["1k", "2k", "4k"];
    public string Creator { get; set; }
    public string Licence { get; set; }
    public int Triangles { get; set; }
    public bool Popular { get; set; }
    public string User { get; set; }
    public string License { get; set; }
    public string[] Categories { get; set; } = [];
    public int Faces { get; set; }
    public int Likes { get; set; }
    public bool StaffPick { get; set; }
    public string Download { get; set; } = "glb";

    /// <summary>Every word of the search appears in the name or the tags.</summary>
    public bool Matches(string words)
    {
        var text = (Name + " " + string.Join(" ", Tags)).ToLowerInvariant();
        return words.ToLowerInvariant().Split(' ', '+', StringSplitOptions.RemoveEmptyEntries).All(text.Contains);
    }
}

class Catalog
{
    public List<Entry> PolyHaven { get; set; } = [];
    public List<Entry> PolyPizza { get; set; } = [];
    public List<Entry> Sketchfab { get; set; } = [];
    public List<JsonObject> Families { get; set; } = [];

    static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Reads the catalog; each family adds numbered entries made from its template.</summary>
    public static Catalog Load(string file)
    {
        var c = JsonSerializer.Deserialize<Catalog>(File.ReadAllText(file), Options);
        foreach (var family in c.Families)
            for (int i = 1; i <= (int)family["count"]; i++)
            {
                var e = family.Deserialize<Entry>(Options);
                e.Id = string.Format((string)family["id"], i);
                e.Name = string.Format((string)family["name"], i);
                (family["service"]?.ToString() switch { "polyhaven" => c.PolyHaven, "polypizza" => c.PolyPizza, _ => c.Sketchfab }).Add(e);
            }
        return c;
    }
}

/// <summary>Model files (a box of the entry's size in metres, Y up) and thumbnails.</summary>
static class Models
{
    static ModelRoot Box(Entry e)
    {
        float x = (float)e.Size[0] / 2000, y = (float)e.Size[2] / 1000, z = (float)e.Size[1] / 2000;
        var corners = new float[] { -x, 0, -z, x, 0, -z, x, 0, z, -x, 0, z, -x, y, -z, x, y, -z, x, y, z, -x, y, z };
        var faces = new ushort[] { 0, 1, 2, 0, 2, 3, 4, 6, 5, 4, 7, 6, 0, 4, 5, 0, 5, 1, 1, 5, 6, 1, 6, 2, 2, 6, 7, 2, 7, 3, 3, 7, 4, 3, 4, 0 };
        var bytes = new byte[corners.Length * 4 + faces.Length * 2];
        System.Buffer.BlockCopy(corners, 0, bytes, 0, corners.Length * 4);
        System.Buffer.BlockCopy(faces, 0, bytes, corners.Length * 4, faces.Length * 2);

        var model = ModelRoot.CreateModel();
        var buffer = model.UseBuffer(bytes);
        var positions = model.CreateAccessor("POSITION");
        positions.SetVertexData(model.UseBufferView(buffer, 0, corners.Length * 4, 0, BufferMode.ARRAY_BUFFER), 0, 8, DimensionType.VEC3, EncodingType.FLOAT, false);
        var indices = model.CreateAccessor("indices");
        indices.SetIndexData(model.UseBufferView(buffer, corners.Length * 4, faces.Length * 2, 0, BufferMode.ELEMENT_ARRAY_BUFFER), 0, faces.Length, IndexEncodingType.UNSIGNED_SHORT);
        var mesh = model.CreateMesh(e.Name);
        var primitive = mesh.CreatePrimitive();
        primitive.SetVertexAccessor("POSITION", positions);
        primitive.SetIndexAccessor(indices);
        model.UseScene(0).CreateNode(e.Name).Mesh = mesh;
        return model;
    }

    public static byte[] Glb(Entry e) => Box(e).WriteGLB().ToArray();

    /// <summary>The .gltf text and its .bin, the .gltf naming the .bin as binName.</summary>
    public static (byte[] Gltf, byte[] Bin) Gltf(Entry e, string binName)
    {
        var dir = Directory.CreateTempSubdirectory("webservices-");
        try
        {
            Box(e).SaveGLTF(Path.Combine(dir.FullName, Path.ChangeExtension(binName, ".gltf")));
            return (File.ReadAllBytes(Path.Combine(dir.FullName, Path.ChangeExtension(binName, ".gltf"))), File.ReadAllBytes(Path.Combine(dir.FullName, binName)));
        }
        finally { dir.Delete(true); }
    }

    /// <summary>A zip holding scene.gltf and scene.bin, as Sketchfab's glTF archive does.</summary>
    public static byte[] GltfZip(Entry e)
    {
        var (gltf, bin) = Gltf(e, "scene.bin");
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create))
            foreach (var (name, data) in new[] { ("scene.gltf", gltf), ("scene.bin", bin) })
                using (var s = zip.CreateEntry(name).Open()) s.Write(data);
        return ms.ToArray();
    }

    /// <summary>A square of a colour taken from the id, with the name's initial.</summary>
    public static byte[] Thumbnail(Entry e, int size)
    {
        lock (Drawing) return Draw(e, size);
    }

    static readonly object Drawing = new();   // libgdiplus draws text on one thread at a time

    static byte[] Draw(Entry e, int size)
    {
        int h = e.Id.Aggregate(17, (a, ch) => a * 31 + ch) & 0xFFFFFF;
        using var bmp = new System.Drawing.Bitmap(size, size);
        using (var g = System.Drawing.Graphics.FromImage(bmp))
        {
            g.Clear(System.Drawing.Color.FromArgb(255, 80 + (h & 0x7F), 80 + (h >> 8 & 0x7F), 80 + (h >> 16 & 0x7F)));
            using var font = new System.Drawing.Font("DejaVu Sans", size / 3f, System.Drawing.GraphicsUnit.Pixel);
            g.DrawString(e.Name[..1], font, System.Drawing.Brushes.White, size / 3f, size / 4f);
        }
        using var ms = new MemoryStream();
        bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
        return ms.ToArray();
    }
}
