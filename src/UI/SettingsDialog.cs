/*
 * Builds a modal settings form whose controls are filled from the plugin's stored values when it
 * opens. Nothing is written back until OK, which copies every field to the plugin in one step and
 * closes with true. Cancel closes with false and leaves the stored values untouched. The cache
 * buttons act at once, so Cancel does not undo them.
 */
using AssetLibrary.Sources;
using Eto.Drawing;
using Eto.Forms;

namespace AssetLibrary.UI;

/// <summary>
/// The panel's settings: API tokens, default texture resolution, and where the asset
/// download cache lives. Reached from the panel's gear button and from the tooltip
/// hint that points at it.
/// </summary>
internal class SettingsDialog : Dialog<bool>
{
    /// <summary>Shows the dialog modally; true if the user pressed OK.</summary>
    public static bool ShowFor(Control? owner) => new SettingsDialog().ShowModal(owner);

    /// <summary>
    /// Private, so the dialog is only reached through ShowFor, whose ShowModal result is the value
    /// passed to Close.
    /// </summary>
    private SettingsDialog()
    {
        // The same instance supplies the starting values below and receives the edited ones in the
        // OK handler.
        var plugin = AssetLibraryPlugIn.Instance;
        Title = "Asset Library Settings";
        Padding = 12;
        Resizable = false;
        // A height of 0 sets no height floor, so only the 520 width is enforced.
        MinimumSize = new Size(520, 0);

        // ---- Sketchfab ------------------------------------------------------
        var token = new PasswordBox { Text = plugin.SketchfabToken, Width = 300 };
        var sketchfabLink = new LinkButton { Text = "Get your token (Settings > Password & API)" };
        // Uses the same open helper as the cache folder button.
        sketchfabLink.Click += (_, _) => TileGrid.Open("https://sketchfab.com/settings/password");

        // ---- Poly Pizza -----------------------------------------------------
        var pizzaKey = new PasswordBox { Text = plugin.PolyPizzaKey, Width = 300 };
        var pizzaLink = new LinkButton { Text = "Get your key (poly.pizza > Settings > API)" };
        pizzaLink.Click += (_, _) => TileGrid.Open("https://poly.pizza/settings/api");

        // ---- Poly Haven -----------------------------------------------------
        var resolution = new DropDown { DataStore = PolyHavenSource.Resolutions, SelectedValue = plugin.PolyHavenResolution };

        // ---- Colors ---------------------------------------------------------
        var theme = new DropDown { DataStore = Theme.Modes, SelectedValue = plugin.ThemeMode, ToolTip = "Auto follows Rhino's light / dark mode" };

        // ---- Import ---------------------------------------------------------
        var autoScale = new CheckBox
        {
            Text = "Fix the size of Sketchfab / Poly Pizza models that are far off (e.g. a 40 m chair)",
            Checked = plugin.AutoScale,
        };

        // ---- Cache ----------------------------------------------------------
        var cacheLabel = new Label
        {
            Text = AssetLibraryPlugIn.CacheRoot,
            TextColor = new Color(SystemColors.ControlText, 0.6f),
        };
        var openCache = new Button { Text = "Open" };
        openCache.Click += (_, _) =>
        {
            // Creating the folder first means there is always a folder to open, even before
            // anything has been downloaded.
            Directory.CreateDirectory(AssetLibraryPlugIn.CacheRoot);
            TileGrid.Open(AssetLibraryPlugIn.CacheRoot);
        };
        var clearCache = new Button { Text = "Clear" };
        clearCache.Click += (_, _) =>
        {
            // Clearing is destructive, so it runs only after an explicit Yes.
            if (MessageBox.Show(this, "Delete all downloaded assets? Blocks already in your models stay.",
                                "Asset Library", MessageBoxButtons.YesNo, MessageBoxType.Question) == DialogResult.Yes)
            {
                Downloads.ClearCache();
            }
        };

        // Eto triggers the default button on Enter and the abort button on Escape, so both keys
        // follow the same paths as the clicks.
        DefaultButton = new Button { Text = "OK" };
        DefaultButton.Click += (_, _) =>
        {
            plugin.SketchfabToken = token.Text;
            plugin.PolyPizzaKey = pizzaKey.Text;
            // SelectedValue is null when no entry is selected, and the string cast passes that
            // null through to the "2k" fallback.
            plugin.PolyHavenResolution = (string)resolution.SelectedValue ?? "2k";
            // Checked is nullable; an indeterminate box counts as off.
            plugin.AutoScale = autoScale.Checked ?? false;
            // With no selection the mode falls back to "Auto", which follows Rhino's own light or
            // dark setting.
            plugin.ThemeMode = (string)theme.SelectedValue ?? "Auto";
            Close(true);
        };
        AbortButton = new Button { Text = "Cancel" };
        AbortButton.Click += (_, _) => Close(false);

        var layout = new DynamicLayout { DefaultSpacing = new Size(8, 6) };
        layout.AddRow(new Label { Text = "Sketchfab", Font = SystemFonts.Bold() });
        layout.AddRow("API token", token);
        // The null leaves the label column empty, so the link sits under the field it belongs to.
        layout.AddRow(null, sketchfabLink);
        // A row holding only null acts as a blank spacer between sections.
        layout.AddRow(null);
        layout.AddRow(new Label { Text = "Poly Pizza", Font = SystemFonts.Bold() });
        layout.AddRow("API key", pizzaKey);
        layout.AddRow(null, pizzaLink);
        layout.AddRow(null);
        layout.AddRow(new Label { Text = "Poly Haven", Font = SystemFonts.Bold() });
        layout.AddRow("Textures", resolution);
        layout.AddRow(null);
        layout.AddRow(new Label { Text = "Import", Font = SystemFonts.Bold() });
        layout.AddRow(null, autoScale);
        layout.AddRow(null);
        layout.AddRow(new Label { Text = "Colors", Font = SystemFonts.Bold() });
        layout.AddRow("Colors", theme);
        layout.AddRow(null);
        layout.AddRow(new Label { Text = "Download cache", Font = SystemFonts.Bold() });
        layout.AddRow("Location", TableLayout.Horizontal(4, cacheLabel, openCache, clearCache));
        layout.AddRow(null);
        // A separate row does not share the form's column widths, and the leading null takes the
        // spare space, pushing both buttons to the right.
        layout.AddSeparateRow(null, DefaultButton, AbortButton);
        Content = layout;
    }
}
