/*
 * Each test starts the example program several times through one Started, so the host's settings
 * file in its home and the built toolbar file stay in place between starts. The first test reads
 * the toolbar file's write time to show that it is written on the first start, left alone when
 * nothing changed, and rewritten when the settings no longer match. The second test checks that
 * the source picked in one start is still picked in the next, and that a download from the first
 * start is found on disk.
 */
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
        // The write time after the first start is the baseline. An equal time later means the file
        // was not written again, and a different time means it was.
        var written = File.GetLastWriteTimeUtc(Started.Rui);

        var second = run.Run("Toolbar \"Asset Library\"");
        Assert.DoesNotContain("shown", second);
        Assert.Contains("AssetLibrary: Success", second);
        Assert.Equal(written, File.GetLastWriteTimeUtc(Started.Rui));

        var settings = Directory.GetFiles(run.HostHome, "*.settings").Single();
        // Replacing the whole settings file with a stale toolbar version makes the next start
        // rewrite the toolbar file and drop the old value.
        File.WriteAllText(settings, "ToolbarVersion=older");
        run.Run();
        Assert.NotEqual(written, File.GetLastWriteTimeUtc(Started.Rui));
        Assert.DoesNotContain("older", File.ReadAllText(settings));
    }

    [Fact]
    public void Next_start_remembers_the_source_redocks_the_panel_and_answers_downloads_from_disk()
    {
        var run = new Started();
        var first = run.Run("AssetLibrary", "Select 1 Internal", "Click People", "Drag \"Family\" Top 200 200", "until added block");
        Assert.Contains("added block \"Family (Internal)\"", first);

        var second = run.Run("AssetLibrary", "Screen", "Click People", "RightClick Family", "Click \"Show downloaded files\"", "until [explorer.exe]");
        Assert.Contains("Panel \"Asset Library\" floating, 260 px wide.", second);
        Assert.Contains("Panel \"Asset Library\" docked beside Properties and Layers.", second);
        Assert.Contains("drop-down: All sources, [Internal]", second);
        Assert.Contains("Menu: Show in Explorer | Show downloaded files", second);
        Assert.Contains("[explorer.exe] show /select,", second);
        Assert.Contains("family.3dm", second);
    }
}
