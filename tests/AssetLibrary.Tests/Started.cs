using System.Diagnostics;

namespace AssetLibrary.Tests;

/// <summary>Starts the example host program as ./start does, in its own home, and types lines into it.</summary>
public sealed class Started
{
    public static readonly string Root = FindRoot();
    public readonly string Home = Directory.CreateTempSubdirectory("assetlib-run-").FullName;
    public string HostHome => Path.Combine(Home, "host");
    /// <summary>Where the example and the web services stand-in were built, beside these tests.</summary>
    public static string Built(string project, string dll) => Path.Combine(Root, project, "bin", Configuration, "net10.0", dll);
    public static string Rui => Path.Combine(Root, "example", "bin", Configuration, "net10.0", "AssetLibrary.rui");
    static string Configuration => new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/')).Parent!.Name;

    static string FindRoot()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(d.FullName, "AssetLibrary.sln"))) d = d.Parent!;
        return d.FullName;
    }

    /// <summary>One start of the program: each line typed at the next prompt, then Exit; returns all
    /// it printed. A line "until TEXT" keeps looking at the screen (Wait 0.2, Screen) until the output
    /// shows TEXT, at most 30 s, as a user waits for a search or a download.</summary>
    public string Run(params string[] lines) => Run(new Dictionary<string, string?>(), lines);

    public string Run(Dictionary<string, string?> env, params string[] lines)
    {
        var psi = new ProcessStartInfo("dotnet", Built("example", "Example.dll"))
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        psi.Environment["HOME"] = Home;
        psi.Environment["RHINO_STANDIN_HOME"] = HostHome;
        psi.Environment["XDG_DATA_HOME"] = null;
        psi.Environment["ASSET_LIBRARY_SERVICES"] = "http://127.0.0.1:9";   // services stopped, unless env says
        psi.Environment["PATH"] = Path.Combine(Root, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH");
        foreach (var (k, v) in env) psi.Environment[k] = v;
        using var p = Process.Start(psi)!;
        var stderr = p.StandardError.ReadToEndAsync();
        var output = new System.Text.StringBuilder();
        var reader = Task.Run(() => { int c; while ((c = p.StandardOutput.Read()) >= 0) lock (output) output.Append((char)c); });
        string Since(int from) { lock (output) return output.ToString(from, output.Length - from); }
        int Type(string line)
        {
            int from; lock (output) from = output.Length;
            p.StandardInput.WriteLine(line);
            var deadline = DateTime.Now.AddSeconds(60);
            while (!System.Text.RegularExpressions.Regex.IsMatch(Since(from), @"(Command|Answer \([^)]*\)): $") && DateTime.Now < deadline && !p.HasExited)
                Thread.Sleep(10);
            return from;
        }
        int start = Type("");
        foreach (var line in lines)
            if (line.StartsWith("until "))
            {
                var deadline = DateTime.Now.AddSeconds(30);
                while (!Since(start).Contains(line[6..]) && DateTime.Now < deadline) { Type("Wait 0.2"); Type("Screen"); }
            }
            else Type(line);
        p.StandardInput.WriteLine("Exit");
        p.StandardInput.Close();
        Assert.True(p.WaitForExit(120_000), "the program did not exit");
        reader.Wait();
        return Since(0) + stderr.Result;
    }
}

/// <summary>The web services stand-in, started once for the whole test run on a free loopback port.</summary>
public static class Services
{
    public const string PizzaKey = "test-pizza-key", SketchfabToken = "test-sketchfab-token";
    public static readonly string Base = Start();

    static string Start()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var server = Process.Start(new ProcessStartInfo("dotnet",
            $"{Started.Built("stubs/WebServices", "WebServices.dll")} --port {port} --pizza-key {PizzaKey} --sketchfab-token {SketchfabToken}")
            { RedirectStandardOutput = true })!;
        AppDomain.CurrentDomain.ProcessExit += (_, _) => server.Kill();
        server.StandardOutput.ReadLine();   // listening
        return $"http://127.0.0.1:{port}";
    }
}
