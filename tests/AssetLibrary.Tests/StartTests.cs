namespace AssetLibrary.Tests;

/// <summary>Jobs seen across starts of the program.</summary>
public class StartTests
{
    [Fact]
    public void Toolbar_is_written_once_remembered_and_rewritten_only_when_changed()
    {
        var run = new Started();
        var first = run.Run();
        Assert.Contains("Plug-in AssetLibrary loaded.", first);
        Assert.Contains("Toolbar \"AssetLibrary\" shown.", first);
        var written = File.GetLastWriteTimeUtc(Started.Rui);

        var second = run.Run("Toolbar \"Asset Library\"");
        Assert.DoesNotContain("shown", second);
        Assert.Contains("AssetLibrary: Success", second);
        Assert.Equal(written, File.GetLastWriteTimeUtc(Started.Rui));

        var settings = Directory.GetFiles(run.HostHome, "*.settings").Single();
        File.WriteAllText(settings, "ToolbarVersion=older");
        run.Run();
        Assert.NotEqual(written, File.GetLastWriteTimeUtc(Started.Rui));
        Assert.DoesNotContain("older", File.ReadAllText(settings));
    }
}
