/*
 * Tests the config files: loading writes sections in bind order, keeps unknown sections after them
 * and makes the Formations file; while playing, an edit is reloaded and a deleted file is written
 * again with the current values.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace SpiritAnimism.Tests;

public class SettingsTests
{
    static string[] Sections(string path) =>
        File.ReadAllLines(path).Where(line => line.StartsWith('[')).ToArray();

    [Fact]
    public void LoadWritesSectionsInBindOrderAndMakesTheFormationsFile()
    {
        string folder = Host.NewFolder();
        Directory.CreateDirectory(folder);
        string config = Path.Combine(folder, "Zalvirio.SpiritAnimism.cfg");
        // A section the mod does not bind, which must survive and end up after the bound ones.
        File.WriteAllText(config, "[Aardvark]\nKept = yes\n");

        Host.Start(folder, out string printed);

        Assert.Contains("SpiritAnimism 0.5.0 loaded", printed);
        Assert.Equal(["[Bear]", "[Boar]", "[Moose]", "[Wolf]", "[Dismiss]", "[Formations]", "[Pick]", "[Panel]", "[Aardvark]"],
            Sections(config));
        Assert.Contains("Kept = yes", File.ReadAllLines(config));
        Assert.True(File.Exists(Path.Combine(folder, "Zalvirio.SpiritAnimism.Formations.cfg")));
    }

    [Fact]
    public void AnEditIsReloadedWhilePlayingAndADeletedFileIsWrittenAgain()
    {
        string folder = Host.NewFolder();
        string config = Path.Combine(folder, "Zalvirio.SpiritAnimism.cfg");
        var world = Host.Start(folder, out _);

        // Host.Edit sleeps before writing, so the watcher sees a newer write time within the 1.5 s
        // wait.
        Host.Edit(config, "Panel", "OffsetX", "50");
        Assert.Contains("Config reloaded", world.Play("wait 1.5"));
        Assert.StartsWith("panel at (50, -220)", world.Status("panel at").Single());

        // The reloaded OffsetX of 50 must appear in the rewritten file.
        File.Delete(config);
        Assert.Contains("Config file recreated with the current settings", world.Play("wait 1.2"));
        Assert.Equal(["[Bear]", "[Boar]", "[Moose]", "[Wolf]", "[Dismiss]", "[Formations]", "[Pick]", "[Panel]"], Sections(config));
        Assert.Contains("OffsetX = 50", File.ReadAllLines(config));
    }
}
