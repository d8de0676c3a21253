// Stand-in for the CAD host's application API: RhinoApp, plug-ins with persistent settings,
// commands, toolbar files, and the application's colours. The behaviour lives in Runtime/Host.cs.
using System.Reflection;
using System.Xml.Linq;
using Rhino.Runtime;

namespace Rhino
{
    public static class RhinoApp
    {
        public static event EventHandler Idle;
        internal static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);

        public static void WriteLine(string message) => Host.Out.WriteLine(message);
        public static bool RunScript(string script, bool echo) => Host.Execute(script, echo);
        /// <summary>Lets the host run its idle work, timers and invoke queue once.</summary>
        public static void Wait() => Host.Pump();
        public static nint MainWindowHandle() => Host.MainWindowHandle;
        public static ToolbarFileCollection ToolbarFiles { get; } = new();
    }

    /// <summary>Named values of one plug-in, kept in a file of the host's folder.</summary>
    public class PersistentSettings
    {
        internal readonly Dictionary<string, string> Values = new();
        public string GetString(string key, string defaultValue) => Values.TryGetValue(key, out var v) ? v : defaultValue;
        public void SetString(string key, string value) => Values[key] = value ?? "";
        public bool GetBool(string key, bool defaultValue) => Values.TryGetValue(key, out var v) && bool.TryParse(v, out var b) ? b : defaultValue;
        public void SetBool(string key, bool value) => Values[key] = value.ToString();
    }

    public class ToolbarFile
    {
        internal ToolbarFile(string path) => Path = path;
        public string Path { get; }
        public string Name => System.IO.Path.GetFileNameWithoutExtension(Path);

        /// <summary>Runs the left or right macro of the button whose text is given; false when there is none.</summary>
        internal bool RunButton(string text, bool right)
        {
            var root = XDocument.Load(Path).Root;
            string Text(XElement e, string name) => e.Element(name)?.Element("locale_1033")?.Value;
            var macros = root.Element("macros").Elements("macro_item").ToDictionary(m => m.Attribute("guid").Value);
            foreach (var item in root.Descendants("tool_bar_item"))
            {
                var left = macros.GetValueOrDefault(item.Element("left_macro_id")?.Value ?? "");
                if (left == null || !string.Equals(Text(left, "text"), text, StringComparison.OrdinalIgnoreCase)) continue;
                var macro = right ? macros.GetValueOrDefault(item.Element("right_macro_id")?.Value ?? "") : left;
                if (macro == null) return false;
                Host.Execute(macro.Element("script").Value.TrimStart('!', ' '), true);
                return true;
            }
            return false;
        }
    }

    /// <summary>The toolbar files the host has open; remembered across starts.</summary>
    public class ToolbarFileCollection
    {
        internal readonly List<ToolbarFile> Files = new();

        public ToolbarFile FindByPath(string path) =>
            Files.FirstOrDefault(f => string.Equals(Path.GetFullPath(f.Path), Path.GetFullPath(path), StringComparison.Ordinal));

        public ToolbarFile Open(string path)
        {
            if (FindByPath(path) is { } open) return open;
            try { XDocument.Load(path).Root.Element("tool_bars").Elements().ToList(); }
            catch (Exception) { return null; }
            var file = new ToolbarFile(Path.GetFullPath(path));
            Files.Add(file);
            Host.SaveState();
            return file;
        }
    }

}

namespace Rhino.PlugIns
{
    public enum PlugInLoadTime { Disabled, AtStartup, WhenNeeded }
    public enum LoadReturnCode { Success, ErrorNoDialog }

    public abstract class PlugIn
    {
        PersistentSettings _settings;
        string SettingsFile => Path.Combine(Host.Home, Id + ".settings");

        public Guid Id => Guid.Parse(Assembly.GetCustomAttribute<System.Runtime.InteropServices.GuidAttribute>()?.Value ?? Guid.Empty.ToString());
        public Assembly Assembly => GetType().Assembly;
        public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;

        public PersistentSettings Settings
        {
            get
            {
                if (_settings != null) return _settings;
                _settings = new PersistentSettings();
                if (File.Exists(SettingsFile))
                    foreach (var line in File.ReadAllLines(SettingsFile))
                        if (line.Split('=', 2) is [var k, var v]) _settings.Values[Uri.UnescapeDataString(k)] = Uri.UnescapeDataString(v);
                return _settings;
            }
        }

        public void SaveSettings()
        {
            Directory.CreateDirectory(Host.Home);
            File.WriteAllLines(SettingsFile, Settings.Values.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value)));
        }

        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;
        internal LoadReturnCode Load(ref string errorMessage) => OnLoad(ref errorMessage);
    }
}

namespace Rhino.Commands
{
    public enum Result { Success, Cancel, Failure }
    public enum RunMode { Interactive, Scripted }

    [Flags]
    public enum Style { None = 0, Hidden = 1 }

    [AttributeUsage(AttributeTargets.Class)]
    public class CommandStyleAttribute(Style styles) : Attribute
    {
        public Style Styles { get; } = styles;
    }

    public abstract class Command
    {
        static int _running;
        public abstract string EnglishName { get; }
        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);
        public static bool InCommand() => _running > 0;

        internal Result Run(RhinoDoc doc, RunMode mode)
        {
            _running++;
            try { return RunCommand(doc, mode); }
            finally { _running--; }
        }
    }
}

namespace Rhino.Runtime
{
    public static class HostUtils
    {
        /// <summary>The stand-in host runs light unless RHINO_STANDIN_DARK=1.</summary>
        public static bool RunningInDarkMode => Environment.GetEnvironmentVariable("RHINO_STANDIN_DARK") == "1";
    }
}

namespace Rhino.ApplicationSettings
{
    public enum PaintColor { PanelBackground, TextEnabled }

    public static class AppearanceSettings
    {
        /// <summary>
        /// The colour is fixed and chosen only by dark mode, and every value other than TextEnabled
        /// gives the panel background; Rhino instead returns the colours set in its appearance
        /// options.
        /// </summary>
        public static System.Drawing.Color GetPaintColor(PaintColor whichColor)
        {
            bool dark = HostUtils.RunningInDarkMode;
            return whichColor switch
            {
                PaintColor.TextEnabled => dark ? System.Drawing.Color.FromArgb(230, 230, 230) : System.Drawing.Color.FromArgb(20, 20, 20),
                _ => dark ? System.Drawing.Color.FromArgb(50, 50, 52) : System.Drawing.Color.FromArgb(240, 240, 240),
            };
        }
    }
}
