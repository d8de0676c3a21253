using AssetLibrary.Doc;
using Rhino;
using Rhino.PlugIns;
using System.Security.Cryptography;
using System.Xml.Linq;

namespace AssetLibrary.UI;

/// The plugin's own toolbar, the same shape Rhino ships for every panel of its own:
/// an RUI generated at load and opened through the public ToolbarFiles API, so every
/// id inside it is an MD5 of the plugin id and it collides with nothing installed.
internal static class Toolbar
{
    /// First load: write the file, open it, and show the toolbar floating next to the
    /// main window. After that ToolbarFiles feeds it back on its own every startup.
    public static void Ensure(PlugIn plugin)
    {
        try
        {
            string asm = plugin.Assembly.Location;
            string path = Path.Combine(Path.GetDirectoryName(asm)!, Path.GetFileNameWithoutExtension(asm) + ".rui");
            var files = RhinoApp.ToolbarFiles;
            var settings = AssetLibraryPlugIn.Instance.Settings;
            // The hash is taken over the markup with a fixed position of 0,0, so moving the main
            // window doesn't count as a new toolbar version. Only a change to the contents does.
            string hash = Convert.ToHexString(MD5.HashData(System.Text.Encoding.UTF8.GetBytes(Rui(plugin.Id, 0, 0))));

            int x = 200, y = 200;
            // The floating position follows the main window when its rectangle can be read, and
            // falls back to 200,200 otherwise.
            if (Native.GetWindowRect(RhinoApp.MainWindowHandle(), out var rect))
            {
                x = rect.Left + 140;
                y = rect.Top + 220;
            }

            // Once the host already knows this file, it is only rewritten when the stored hash
            // differs, and it is never reopened or shown again. This keeps the user's own hiding
            // or moving of the toolbar.
            if (files.FindByPath(path) is not null)
            {
                // Reinstalling leaves the old .rui in place; refresh it so new commands show up.
                if (settings.GetString("ToolbarVersion", "") != hash)
                {
                    // UTF-8 is written without a BOM, so the text on disk matches the declaration
                    // written ahead of the root.
                    File.WriteAllText(path, Rui(plugin.Id, x, y), new System.Text.UTF8Encoding(false));
                    settings.SetString("ToolbarVersion", hash);
                    AssetLibraryPlugIn.Instance.SaveSettings();
                }
                return;
            }

            // A first install always writes the file first, since Open reads it from disk.
            File.WriteAllText(path, Rui(plugin.Id, x, y), new System.Text.UTF8Encoding(false));
            // The version is recorded only when Open succeeds, so a failed first install is tried
            // again on the next load.
            if (files.Open(path) is not null)
            {
                RhinoApp.RunScript("_-ShowToolbar \"" + Path.GetFileNameWithoutExtension(path) + "\"", false);
                settings.SetString("ToolbarVersion", hash);
                AssetLibraryPlugIn.Instance.SaveSettings();
            }
        }
        catch (Exception e) { RhinoApp.WriteLine("Asset Library: couldn't set up the toolbar: " + e.Message); }
    }

    /// A deterministic GUID of the plugin id plus a label: no state to keep on disk to
    /// find the .rui again, and still unreachable from any other plugin's toolbar GUIDs.
    private static string Id(Guid plugin, string what) =>
        new Guid(MD5.HashData(System.Text.Encoding.UTF8.GetBytes(plugin + "/" + what))).ToString();

    /// The same "1033" localisation Rhino writes for every toolbar string.
    private static XElement Text(string name, string value) =>
        new(name, new XElement("locale_1033", value));

    internal static string Rui(Guid plugin, int x, int y)
    {
        // Every id comes from the plugin id plus a fixed label, so the same plugin always produces
        // the same markup and the same hash. Changing a label changes the hash and forces a
        // rewrite.
        string rui = Id(plugin, "rui"), group = Id(plugin, "group"), groupItem = Id(plugin, "group-item");
        string toolbar = Id(plugin, "toolbar"), toolbarItem = Id(plugin, "toolbar-item");
        string open = Id(plugin, "macro-open"), settings = Id(plugin, "macro-settings"), icon = Id(plugin, "icon");
        const string docCmd = "AssetLibrary", settingsCmd = "AssetLibrarySettings";

        var doc = new XDocument(new XDeclaration("1.0", "utf-8", null),
            new XElement("RhinoUI",
                new XAttribute("major_ver", 5), new XAttribute("minor_ver", 0),
                new XAttribute("guid", rui), new XAttribute("plug_in_guid", plugin),
                new XElement("extend_rhino_menus"),
                new XElement("tool_bar_groups", new XElement("tool_bar_group",
                    new XAttribute("guid", group), new XAttribute("dock_bar_guid64", Id(plugin, "dock-bar")),
                    new XAttribute("active_tool_bar_group", toolbar), new XAttribute("single_file", "False"),
                    new XAttribute("hide_single_tab", "True"), new XAttribute("point_floating", $"{x},{y}"),
                    Text("text", "Asset Library"),
                    new XElement("tool_bar_group_item",
                        new XAttribute("guid", groupItem), new XAttribute("major_version", 1), new XAttribute("minor_version", 1),
                        Text("text", "Asset Library"), new XElement("tool_bar_id", toolbar)),
                    new XElement("dock_bar_info",
                        new XAttribute("dpi_scale", 100), new XAttribute("dock_bar", "False"), new XAttribute("docking", "True"),
                        new XAttribute("horz", "False"), new XAttribute("visible", "True"), new XAttribute("floating", "True"),
                        new XAttribute("mru_float_style", 8192), new XAttribute("bar_id", 59500), new XAttribute("mru_width", 40),
                        new XAttribute("point_pos", "-1,-1"), new XAttribute("float_point", $"{x},{y}"),
                        new XAttribute("rect_mru_dock_pos", "0,0,40,40"), new XAttribute("dock_location_u", 59419),
                        new XAttribute("dock_location", "top"), new XAttribute("float_size", "48,48")))),
                new XElement("tool_bars", new XElement("tool_bar",
                    new XAttribute("guid", toolbar), Text("text", "Asset Library"),
                    new XElement("tool_bar_item", new XAttribute("guid", toolbarItem),
                        new XElement("left_macro_id", open), new XElement("right_macro_id", settings)))),
                new XElement("macros",
                    Macro(open, icon, "Asset Library",
                        "Asset Library: browse free models and drag them into a viewport", "! _" + docCmd),
                    Macro(settings, icon, "Asset Library Settings", "Asset Library settings", "! _" + settingsCmd)),
                new XElement("icons", new XElement("icon",
                    new XAttribute("guid", icon), new XAttribute("name", icon + ".svg"),
                    new XElement("light", XElement.Parse(Icons.LightSvg)),
                    new XElement("dark", XElement.Parse(Icons.DarkSvg))))));
        // The declaration is joined on by hand because XDocument.ToString leaves it out.
        return doc.Declaration + Environment.NewLine + doc.Root;
    }

    private static XElement Macro(string id, string icon, string text, string tooltip, string script) =>
        new("macro_item",
            new XAttribute("guid", id), new XAttribute("bitmap_id", icon), Text("text", text),
            Text("tooltip", tooltip), Text("button_text", text), Text("menu_text", text),
            new XElement("script", script));
}
