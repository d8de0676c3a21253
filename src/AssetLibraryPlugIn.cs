/*
 * Registers the asset library panel at host startup and keeps its icon matched to the light or
 * dark theme through two idle handlers. One handler removes itself after its first run and sets up
 * the toolbar; the other polls the theme. The plug-in also exposes persisted settings, where each
 * setter writes to the plug-in settings store and saves at once, plus a cache folder path. The
 * constructor sets the static instance, so other code can reach these settings.
 */
using AssetLibrary.UI;
using Rhino;
using Rhino.PlugIns;

namespace AssetLibrary;

public class AssetLibraryPlugIn : PlugIn
{
    /// <summary>
    /// Theme the current panel icon was drawn for; WatchTheme compares it with Theme.Dark to detect
    /// a change.
    /// </summary>
    bool _iconDark;
    /// <summary>
    /// Starts at the default DateTime, so the first idle poll passes the one-second check at once.
    /// </summary>
    DateTime _lastThemeCheck;

    public static AssetLibraryPlugIn Instance { get; private set; }

    public AssetLibraryPlugIn()
    {
        Instance = this;
    }

    public override PlugInLoadTime LoadTime => PlugInLoadTime.AtStartup;

    protected override LoadReturnCode OnLoad(ref string errorMessage)
    {
        _iconDark = Theme.Dark;
        Rhino.UI.Panels.RegisterPanel(this, typeof(LibraryPanel), "Asset Library", Icons.PanelIcon(_iconDark));
        RhinoApp.Idle += OnFirstIdle;
        RhinoApp.Idle += WatchTheme;
        return LoadReturnCode.Success;
    }

    void OnFirstIdle(object sender, EventArgs e)
    {
        // Unsubscribing first makes this handler run exactly once, on the first idle after load
        // rather than inside OnLoad.
        RhinoApp.Idle -= OnFirstIdle;
        Toolbar.Ensure(this);
    }

    // The panel icon follows the application theme; checked at most once a second.
    void WatchTheme(object sender, EventArgs e)
    {
        if ((DateTime.Now - _lastThemeCheck).TotalSeconds < 1) return;
        _lastThemeCheck = DateTime.Now;
        if (Theme.Dark == _iconDark) return;
        _iconDark = Theme.Dark;
        Rhino.UI.Panels.ChangePanelIcon(typeof(LibraryPanel), Icons.PanelIcon(_iconDark));
    }

    public string SketchfabToken
    {
        get => Settings.GetString("SketchfabToken", "");
        // Input is trimmed and null is stored as an empty string, so the getter's empty default
        // always means no token is set.
        set { Settings.SetString("SketchfabToken", value?.Trim() ?? ""); SaveSettings(); }
    }

    public string PolyPizzaKey
    {
        get => Settings.GetString("PolyPizzaKey", "");
        set { Settings.SetString("PolyPizzaKey", value?.Trim() ?? ""); SaveSettings(); }
    }

    public bool AutoScale
    {
        get => Settings.GetBool("AutoScale", true);
        set { Settings.SetBool("AutoScale", value); SaveSettings(); }
    }

    public string PolyHavenResolution
    {
        get => Settings.GetString("PolyHavenResolution", "2k");
        set { Settings.SetString("PolyHavenResolution", value); SaveSettings(); }
    }

    public bool FbxObjYUp
    {
        get => Settings.GetBool("FbxObjYUp", true);
        set { Settings.SetBool("FbxObjYUp", value); SaveSettings(); }
    }

    public string ThemeMode
    {
        get => Settings.GetString("Theme", "Auto");
        set { Settings.SetString("Theme", value); SaveSettings(); }
    }

    public string LastSource
    {
        get => Settings.GetString("LastSource", "All sources");
        set { Settings.SetString("LastSource", value); SaveSettings(); }
    }

    /// <summary>
    /// Only builds a path under the per-user local application data folder; nothing here creates
    /// the directory.
    /// </summary>
    public static string CacheRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RhinoAssetLibrary", "cache");
}
