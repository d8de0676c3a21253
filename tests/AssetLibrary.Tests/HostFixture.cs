using Rhino.Runtime;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AssetLibrary.Tests;

/// <summary>The plug-in loaded once into the stand-in host, as the example program does, with its
/// settings, cache and host state in a temporary home.</summary>
public sealed class HostFixture
{
    static readonly StringWriter _output = new();
    public readonly string Home = Directory.CreateTempSubdirectory("assetlib-").FullName;

    public HostFixture()
    {
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        Environment.SetEnvironmentVariable("RHINO_STANDIN_HOME", Path.Combine(Home, "host"));
        Environment.SetEnvironmentVariable("ASSET_LIBRARY_SERVICES", Services.Base);
        Host.Out = TextWriter.Synchronized(_output);
        _ = new Eto.Forms.Application(new HeadlessPlatform());
        Host.LoadPlugIn(typeof(AssetLibraryPlugIn).Assembly);
        Host.Pump();
    }

    public string Output => _output.ToString();

    /// <summary>Types the lines on the host's command line; returns what they printed.</summary>
    public string Run(params string[] lines)
    {
        int from = _output.GetStringBuilder().Length;
        Host.RunCommandLine(new StringReader(string.Join("\n", lines)));
        return _output.ToString()[from..];
    }

    /// <summary>Types the lines, then keeps looking at the screen until the output shows the text
    /// (at most 20 s), as a user waits for a search or a download; returns all that was printed.</summary>
    public string Until(string shown, params string[] lines)
    {
        var output = Run(lines);
        var until = DateTime.Now.AddSeconds(20);
        while (!output.Contains(shown) && DateTime.Now < until) output += Run("Wait 0.2", "Screen");
        Assert.Contains(shown, output);
        return output;
    }

    /// <summary>Runs the idle loop until the condition holds (at most 20 s).</summary>
    public static void PumpUntil(Func<bool> done)
    {
        var until = DateTime.Now.AddSeconds(20);
        while (!done() && DateTime.Now < until) { Host.Pump(); Thread.Sleep(10); }
        Assert.True(done(), "timed out");
    }
}

[CollectionDefinition("host")]
public class HostCollection : ICollectionFixture<HostFixture> { }
