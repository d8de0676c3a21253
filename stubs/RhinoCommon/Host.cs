// Stand-in for the CAD host program itself: loads a plug-in where the real host would (its
// constructor, commands, OnLoad at startup), owns the document, the main window with its dock bar,
// the idle loop (Idle, Eto timers and the invoke queue) and the command line on stdin/stdout.
using System.Reflection;
using System.Runtime.InteropServices;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.PlugIns;

namespace Rhino.Runtime;

public static partial class Host
{
    public const nint MainWindowHandle = 1, TopViewHandle = 2, PerspectiveViewHandle = 3;
    public static readonly System.Drawing.Rectangle MainWindowRect = new(0, 0, 1920, 1080);
    public static readonly System.Drawing.Rectangle TopViewRect = new(20, 100, 780, 480);
    public static readonly System.Drawing.Rectangle PerspectiveViewRect = new(810, 100, 780, 480);

    /// <summary>Where settings and remembered host state live: $RHINO_STANDIN_HOME, else ~/.config/RhinoStandIn.</summary>
    public static string Home => Environment.GetEnvironmentVariable("RHINO_STANDIN_HOME") is { Length: > 0 } h ? h
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "RhinoStandIn");
    static string StateFile => Path.Combine(Home, "host-state.txt");

    public static TextWriter Out { get; set; } = Console.Out;
    internal static readonly List<Command> Commands = new();
    static readonly HashSet<string> _shownToolbars = new(StringComparer.OrdinalIgnoreCase);
    static bool _exit;

    static Eto.Forms.Form _main;
    static Eto.Forms.Panel _dockBar;
    /// <summary>The main window: the dock bar on its right, the views left of it.</summary>
    internal static Eto.Forms.Form MainWindow => _main ??= new Eto.Forms.Form
    {
        Title = "CAD host stand-in", Location = new Eto.Drawing.Point(0, 0), Size = new Eto.Drawing.Size(1920, 1080), Content = DockBar,
    };
    internal static Eto.Forms.Panel DockBar => _dockBar ??= new Eto.Forms.Panel { Size = new Eto.Drawing.Size(300, 940) };

    [DllImport("user32.dll")] static extern void StandInSetWindow(nint hwnd, nint parent, int left, int top, int right, int bottom);

    /// <summary>Opens a new model, creates the plug-in and its commands, and loads it when it asks to load at startup.</summary>
    public static PlugIn LoadPlugIn(Assembly assembly)
    {
        foreach (var (h, p, r) in new[] { (MainWindowHandle, (nint)0, MainWindowRect), (TopViewHandle, MainWindowHandle, TopViewRect), (PerspectiveViewHandle, MainWindowHandle, PerspectiveViewRect) })
            StandInSetWindow(h, p, r.Left, r.Top, r.Right, r.Bottom);
        // The per-user data folder a Windows host always has (.NET reports it only once it exists).
        Directory.CreateDirectory(Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } data ? data
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share"));
        RhinoDoc.CreateHeadless();
        LoadState();
        var plugin = (PlugIn)Activator.CreateInstance(assembly.GetTypes().First(t => t.IsSubclassOf(typeof(PlugIn)) && !t.IsAbstract));
        foreach (var t in assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(Command)) && !t.IsAbstract))
            Commands.Add((Command)Activator.CreateInstance(t));
        if (plugin.LoadTime == PlugInLoadTime.AtStartup)
        {
            string error = "";
            var rc = plugin.Load(ref error);
            Out.WriteLine(rc == LoadReturnCode.Success ? $"Plug-in {assembly.GetName().Name} loaded." : $"Plug-in {assembly.GetName().Name} failed to load: {error}");
        }
        return plugin;
    }

    static void LoadState()
    {
        if (!File.Exists(StateFile)) return;
        foreach (var line in File.ReadAllLines(StateFile))
            if (line.StartsWith("toolbar-file ")) RhinoApp.ToolbarFiles.Files.Add(new ToolbarFile(line[13..]));
            else if (line.StartsWith("toolbar-shown ")) _shownToolbars.Add(line[14..]);
    }

    internal static void SaveState()
    {
        Directory.CreateDirectory(Home);
        File.WriteAllLines(StateFile, RhinoApp.ToolbarFiles.Files.Select(f => "toolbar-file " + f.Path)
            .Concat(_shownToolbars.Select(n => "toolbar-shown " + n)));
    }

    /// <summary>One pass of the idle loop: the user's next move of a drag, due timers, queued invokes, then Idle.</summary>
    public static void Pump()
    {
        if (_dragSteps.TryDequeue(out var step)) step();
        HeadlessPlatform.RunDue();
        RhinoApp.RaiseIdle();
        HeadlessPlatform.RunDue();
    }

    /// <summary>Reads commands until Exit or the end of the input.</summary>
    public static void RunCommandLine(TextReader input)
    {
        _in = input;
        Pump();
        _exit = false;
        while (!_exit && ReadAndRun()) { }
    }

    static TextReader _in;

    /// <summary>The next line the user types, shown after the prompt when it does not come from a
    /// terminal; the idle loop keeps running while the user has not typed it yet.</summary>
    static string ReadLine(string prompt)
    {
        Out.Write(prompt);
        var read = Task.Run(() => _in?.ReadLine());
        while (!read.Wait(10)) Pump();
        var line = read.Result;
        if (line == null) Out.WriteLine();
        else if (_in != Console.In || Console.IsInputRedirected) Out.WriteLine(line);
        return line;
    }

    static bool ReadAndRun()
    {
        var line = ReadLine("Command: ");
        if (line == null) return false;
        Execute(line, true);
        Pump();
        return true;
    }

    static string[] Words(string line)
    {
        var words = new List<string>();
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(line, "\"([^\"]*)\"|(\\S+)"))
            words.Add(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value);
        return words.ToArray();
    }

    /// <summary>Runs one command line: a plug-in command by EnglishName or a built-in verb.</summary>
    public static bool Execute(string line, bool echo)
    {
        var w = Words(line.Trim());
        if (w.Length == 0) return true;
        var verb = w[0].TrimStart('_', '-', '!');
        var rest = line.Trim()[w[0].Length..].Trim();
        try
        {
            if (Commands.FirstOrDefault(c => string.Equals(c.EnglishName, verb, StringComparison.OrdinalIgnoreCase)) is { } cmd)
            {
                var result = cmd.Run(RhinoDoc.ActiveDoc, echo ? RunMode.Interactive : RunMode.Scripted);
                if (echo) Out.WriteLine($"{cmd.EnglishName}: {result}");
                return result == Result.Success;
            }
            switch (verb.ToLowerInvariant())
            {
                case "exit": _exit = true; return true;
                case "list": List(); return true;
                case "showtoolbar":
                    if (w.Length < 2 || !RhinoApp.ToolbarFiles.Files.Any(f => string.Equals(f.Name, w[1], StringComparison.OrdinalIgnoreCase)))
                        return Fail($"No toolbar named \"{(w.Length > 1 ? w[1] : "")}\" is open.");
                    _shownToolbars.Add(w[1]);
                    SaveState();
                    Out.WriteLine($"Toolbar \"{w[1]}\" shown.");
                    return true;
                case "toolbar":
                    bool right = w.Length > 2 && w[^1].Equals("right", StringComparison.OrdinalIgnoreCase);
                    var text = w.Length > 1 ? w[1] : "";
                    return RhinoApp.ToolbarFiles.Files.Where(f => _shownToolbars.Contains(f.Name)).Any(f => f.RunButton(text, right))
                        || Fail($"No shown toolbar has a button \"{text}\".");
                case "wait":
                    var until = DateTime.Now.AddSeconds(w.Length > 1 && double.TryParse(w[1], System.Globalization.CultureInfo.InvariantCulture, out var s) ? s : 1);
                    do { Pump(); Thread.Sleep(10); } while (DateTime.Now < until);
                    return true;
                default:
                    return Input(verb.ToLowerInvariant(), w.Skip(1).ToArray(), rest) ?? Fail($"Unknown command: {w[0]}");
            }
        }
        catch (Exception e)
        {
            Out.WriteLine($"{w[0]} failed: {e.GetType().Name}: {e.Message}");
            return false;
        }
    }

    static bool Fail(string message) { Out.WriteLine(message); return false; }

    static void List()
    {
        var doc = RhinoDoc.ActiveDoc;
        Out.WriteLine($"Model units: {doc.ModelUnitSystem}");
        var objects = doc.Objects.ToList();
        Out.WriteLine($"{objects.Count} object(s):");
        foreach (var o in objects)
        {
            var kind = o is InstanceObject i ? $"block instance of \"{i.InstanceDefinition.Name}\"" : o.ObjectType.ToString().ToLowerInvariant();
            Out.WriteLine($"  {kind}{(o.IsSelected ? " (selected)" : "")}: {o.Geometry.GetBoundingBox(true)}");
        }
        var defs = doc.InstanceDefinitions.Where(d => !d.IsDeleted).ToList();
        Out.WriteLine($"{defs.Count} block definition(s):");
        foreach (var d in defs)
            Out.WriteLine($"  \"{d.Name}\": {d.GetObjects().Length} object(s), {(d.Description ?? "").Split('\n')[0]}");
    }
}
