/*
 * Tests for SaveManager, which keeps named save sets and snapshots in its own folder and swaps
 * them into the live save folder. Start seeds three live saves, two of which give a name and
 * level, and returns the sandbox, the manager and the live path. The tests cover switching sets,
 * backup export and import, refusing damaged data, and rollback when a swap fails at a checkpoint.
 */
namespace Renrozo.ModManager.Tests;

public class SaveTests
{
    private static (Sandbox Box, SaveManager Saves, string Live) Start(Action<string>? checkpoint = null)
    {
        var box = new Sandbox();
        // cn.sv and cl.sv are expected to supply slot 1's name Ayla and level 3.
        box.Write("Saves/hero.save1", "level 3"); box.Write("Saves/cn.sv", "{\"Items\":[\"\",\"Ayla\"]}"); box.Write("Saves/cl.sv", "{\"Items\":[0,3]}");
        return (box, new SaveManager(Path.Combine(box.ExecutableDirectory, "saves"), Path.Combine(box.Root, "Saves"), checkpoint), Path.Combine(box.Root, "Saves"));
    }

    /// <summary>
    /// File names only, in the order GameFiles returns them.
    /// </summary>
    private static string[] Live(string folder) => SaveManager.GameFiles(folder).Select(Path.GetFileName).ToArray()!;

    [Fact]
    public void SaveSetsSwitchTheLiveSaves()
    {
        var (box, saves, live) = Start();
        using var _ = box;
        Assert.Equal("Live set: Shared saves (unmanaged)  ·  3 save files\nSlot 1: Ayla  · Level 3", saves.DescribeLive());
        var main = saves.CreateSet("Main", true);
        var empty = saves.CreateSet("Empty", false);
        // " main" duplicates "Main" after trimming and ignoring case.
        Assert.Throws<ArgumentException>(() => saves.CreateSet(" main", false));
        saves.Activate(empty);
        Assert.Empty(Live(live));
        Assert.StartsWith("Live set: Empty", saves.DescribeLive());
        // Written while Empty is live, so it should belong to Empty and return when Empty is
        // activated again.
        box.Write("Saves/new.sv", "made while Empty was live");
        saves.Activate(main);
        Assert.Equal(["cl.sv", "cn.sv", "hero.save1"], Live(live));
        saves.RenameSet(empty, "Second");
        saves.Activate(empty);
        Assert.Equal(["new.sv"], Live(live));
        // Empty (renamed Second) is the live set here, so archiving it is refused, while main can
        // be archived.
        Assert.Throws<IOException>(() => saves.ArchiveSet(empty));
        saves.ArchiveSet(main);
        // A new manager reading the same data folder should list only the set that was not
        // archived.
        Assert.Equal(["Second"], new SaveManager(saves.DataDirectory, live).State.Sets.Select(s => s.Name));
    }

    [Fact]
    public void BackupsAreExportedImportedAndRestored()
    {
        var (box, saves, live) = Start();
        using var _ = box;
        var backup = saves.Backup("Before boss", "Work");
        var archive = Path.Combine(box.Root, "backup.zip");
        saves.Export(backup, archive);
        File.WriteAllText(Path.Combine(live, "hero.save1"), "level 4");
        var imported = saves.Import(archive);
        Assert.Equal(("Imported Before boss", "Work"), (imported.Name, imported.ProfileName));
        Assert.Contains(saves.Snapshots(), s => s.Id == imported.Id);
        saves.Restore(imported);
        Assert.Equal("level 3", File.ReadAllText(Path.Combine(live, "hero.save1")));
        // Exporting over an existing archive is refused.
        Assert.Throws<IOException>(() => saves.Export(backup, archive));
        var longName = saves.Backup(new string('x', 100));
        saves.Export(longName, archive = Path.Combine(box.Root, "long.zip"));
        // The imported name is capped at 100 characters: "Imported " takes 9, leaving 91 of the
        // 100 x's.
        Assert.Equal("Imported " + new string('x', 91), saves.Import(archive).Name);
        saves.Restore(longName);
    }

    [Fact]
    public void DamagedBackupsAndArchivesAreRefused()
    {
        var (box, saves, live) = Start();
        using var _ = box;
        var backup = saves.Backup("Start");
        var archive = Path.Combine(box.Root, "backup.zip");
        saves.Export(backup, archive);
        // Tampering with a stored snapshot file must make Restore refuse before it touches the
        // live saves.
        File.WriteAllText(Path.Combine(saves.DataDirectory, "snapshots", backup.Id, "files/hero.save1"), "level 99");
        File.WriteAllText(Path.Combine(live, "hero.save1"), "level 4");
        Assert.Throws<InvalidDataException>(() => saves.Restore(backup));
        Assert.Equal("level 4", File.ReadAllText(Path.Combine(live, "hero.save1")));
        // Overwrites the start of cn.sv inside the exported archive, so Import must reject it.
        using (var zip = new System.IO.Compression.ZipArchive(File.Open(archive, FileMode.Open), System.IO.Compression.ZipArchiveMode.Update))
            using (var writer = new StreamWriter(zip.GetEntry("files/cn.sv")!.Open())) writer.Write("{}{}{}");
        Assert.Throws<InvalidDataException>(() => saves.Import(archive));
    }

    [Fact]
    public void InterruptedRestorePutsTheLiveSavesBack()
    {
        var fail = false;
        // Throws only when armed and only at the point where the live folder has been cleared.
        var (box, saves, live) = Start(point => { if (fail && point == "live-cleared") throw new IOException("Disk full"); });
        using var _ = box;
        var empty = saves.CreateSet("Empty", false);
        fail = true;
        Assert.Throws<IOException>(() => saves.Activate(empty));
        // After the failure the three original saves are back and no set is active.
        Assert.Equal(["cl.sv", "cn.sv", "hero.save1"], Live(live));
        Assert.Null(saves.State.ActiveSetId);
        fail = false;
        // Empty is the only set, so Single finds it.
        saves.Activate(saves.State.Sets.Single());
        Assert.Empty(Live(live));
    }
}
