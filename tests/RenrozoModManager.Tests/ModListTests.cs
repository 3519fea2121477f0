/*
 * Tests for game-folder validation, mod installation, diagnostics, deployment and recovery. Each
 * test builds a fresh sandbox with a game folder and the loader, opens a ProfileManager on it and
 * drives the current list through Install, Diagnose, Apply and ReviewDeployment. The last test
 * uses the manager's checkpoint callback to freeze the game folder and journal mid-apply, then
 * checks that the next manager rolls the half-done deployment back.
 */
using BepInEx;

namespace Renrozo.ModManager.Tests;

public class ModListTests
{
    [Fact]
    public void StorageRemembersTheGameFolderAndRefusesAnotherFolder()
    {
        using var box = new Sandbox();
        var storage = new PortableStorage(box.ExecutableDirectory);
        Assert.Null(storage.LastGameDirectory());
        // The trailing space is added on purpose: the stored folder is expected to come back
        // trimmed.
        storage.RememberGameDirectory(box.Game + " ");
        Assert.Equal(box.Game, new PortableStorage(box.ExecutableDirectory).LastGameDirectory());
        // The manager folder holds no Renrozo.exe, so it must not pass as a game folder.
        Assert.Throws<IOException>(() => ProfileManager.ValidateGame(box.ExecutableDirectory));
        using var manager = box.Manager();
        // Data lives under the executable's folder, keyed per game and starting with the game
        // folder's name.
        Assert.StartsWith(Path.Combine(box.ExecutableDirectory, "RenrozoModManagerData", "games", "Game"), manager.DataDirectory);
        // While one manager is open on this game, a second one is refused.
        Assert.Throws<IOException>(() => box.Manager());
    }

    [Fact]
    public void InstallsZipAndDllKeepingReadmesThenUninstalls()
    {
        using var box = new Sandbox();
        using var manager = box.Manager();
        var list = manager.GetCurrentList();
        // The plugin sits one folder deeper inside A/, next to a README, to check that the
        // wrapping folder is stripped and the readme kept.
        var zip = box.Zip("A.zip", ("A/BepInEx/plugins/A/A.dll", box.Plugin("com.test.a")),
            ("A/README.md", box.Write("readme.txt", "About A")));
        var a = manager.Install(list, zip);
        var b = manager.Install(list, box.Plugin("com.test.b"));
        Assert.Equal(["com.test.a", "com.test.b"], manager.GetCurrentList().Mods.Select(m => m.Name));
        Assert.True(File.Exists(Path.Combine(manager.PackageDirectory(list, a), "A/A.dll")));
        Assert.Equal("About A", File.ReadAllText(manager.FindReadme(list, a)!));
        Assert.Null(manager.FindReadme(list, b));
        // Uninstall should drop the mod, delete its folder and leave no removal pending.
        manager.UninstallPackages(list, [a]);
        Assert.Equal(["com.test.b"], list.Mods.Select(m => m.Name));
        Assert.Empty(manager.State.PendingPackageRemovals);
        Assert.False(Directory.Exists(Path.Combine(manager.ProfileDirectory(list), "mods", a.FolderName!)));
    }

    [Fact]
    public void InstallRefusesEntriesEscapingTheirFolderAndNonPlugins()
    {
        using var box = new Sandbox();
        using var manager = box.Manager();
        var list = manager.GetCurrentList();
        // An entry starting with ../ would land outside the extraction folder; nothing may be
        // written there.
        Assert.Throws<InvalidDataException>(() => manager.Install(list, box.Zip("Evil.zip", ("../evil.dll", box.Plugin("com.test.evil")))));
        Assert.False(File.Exists(Path.Combine(manager.DataDirectory, "work", "evil.dll")));
        // A file that is not a valid assembly is refused as a plugin.
        Assert.Throws<InvalidDataException>(() => manager.Install(list, box.Write("Files/Broken.dll", "not a dll")));
        // Content under BepInEx/core belongs to the loader, so this archive is not accepted as a
        // mod.
        Assert.Throws<InvalidDataException>(() => manager.Install(list, box.Zip("Loader.zip", ("BepInEx/core/x.dll", box.Plugin("com.test.x")))));
        Assert.Empty(list.Mods);
    }

    [Fact]
    public void DiagnoseReportsDependencyAndGuidRules()
    {
        using var box = new Sandbox();
        using var manager = box.Manager();
        var list = manager.GetCurrentList();
        var hard = BepInDependency.DependencyFlags.HardDependency;
        // One plugin per rule: a duplicate GUID from a second file, a missing hard dependency, a
        // missing soft one, a version too low, an incompatibility, a foreign process, this game's
        // own process, and f and g depending on each other.
        foreach (var plugin in new[] {
            box.Plugin("com.test.a"), box.Plugin("com.test.a", file: "Copy"),
            box.Plugin("com.test.missing", attributes: Sandbox.Attribute<BepInDependency>("com.absent", hard)),
            box.Plugin("com.test.optional", attributes: Sandbox.Attribute<BepInDependency>("com.absent.soft", BepInDependency.DependencyFlags.SoftDependency)),
            box.Plugin("com.test.old", attributes: Sandbox.Attribute<BepInDependency>("com.test.a", "2.0")),
            box.Plugin("com.test.rival", attributes: Sandbox.Attribute<BepInIncompatibility>("com.test.a")),
            box.Plugin("com.test.other", attributes: Sandbox.Attribute<BepInProcess>("Other.exe")),
            box.Plugin("com.test.own", attributes: Sandbox.Attribute<BepInProcess>("Renrozo.exe")),
            box.Plugin("com.test.f", attributes: Sandbox.Attribute<BepInDependency>("com.test.g", hard)),
            box.Plugin("com.test.g", attributes: Sandbox.Attribute<BepInDependency>("com.test.f", hard)) })
            manager.Install(list, plugin);
        var diagnostics = manager.Diagnose(list).Select(d => d.ToString()).ToList();
        // com.test.own targets Renrozo.exe, so it yields no line; com.test.old finds com.test.a at
        // 1.0.0, below 2.0. Only the missing soft dependency is a NOTICE.
        Assert.Equal([
            "ERROR  Duplicate plugin GUID com.test.a: com.test.a, com.test.a",
            "ERROR  com.test.missing: missing dependency com.absent.",
            "NOTICE  com.test.optional: optional dependency absent com.absent.soft.",
            "ERROR  com.test.old needs com.test.a >= 2.0; found 1.0.0.",
            "ERROR  com.test.rival conflicts with com.test.a.",
            "ERROR  com.test.other targets another game process.",
            "ERROR  Required dependencies contain a cycle."], diagnostics);
        // With ERROR diagnostics present, Apply is expected to refuse the list.
        Assert.Throws<InvalidDataException>(() => manager.Apply(list));
    }

    [Fact]
    public void ApplyDeploysEnabledModsAndReviewsConflicts()
    {
        using var box = new Sandbox();
        using var manager = box.Manager();
        var list = manager.GetCurrentList();
        manager.Install(list, box.Plugin("com.test.a"));
        // Install returns the new entry, so it can be disabled before saving; only com.test.a
        // should then be deployed.
        manager.Install(list, box.Plugin("com.test.b")).Enabled = false;
        manager.Save();
        Assert.False(manager.ReviewDeployment(list).HasConflict);
        manager.Apply(list);
        var plugins = Path.Combine(box.Game, "BepInEx/plugins");
        Assert.Equal(["com.test.a.dll"], Directory.GetFiles(plugins).Select(Path.GetFileName));
        Assert.Contains("HideManagerGameObject = true", File.ReadAllText(Path.Combine(box.Game, "BepInEx/config/BepInEx.cfg")));

        // A hand edit after deployment must be seen as a conflict. Apply without a review refuses,
        // while passing the reviewed result lets it overwrite the file with the package copy.
        File.WriteAllText(Path.Combine(plugins, "com.test.a.dll"), "changed by hand");
        var review = manager.ReviewDeployment(list);
        Assert.True(review.HasConflict);
        Assert.Contains(review.Differences, d => d.RelativePath == "BepInEx/plugins/com.test.a.dll" && d.GameStatus == "Changed in game folder since last deployment");
        Assert.Throws<IOException>(() => manager.Apply(list));
        manager.Apply(list, review);
        Assert.Equal(File.ReadAllBytes(Path.Combine(manager.PackageDirectory(list, list.Mods[0]), "com.test.a.dll")), File.ReadAllBytes(Path.Combine(plugins, "com.test.a.dll")));
        Assert.False(manager.ReviewDeployment(list).HasConflict);
    }

    [Fact]
    public void ImportsInstalledModsIntoTheListAndAsProfile()
    {
        using var box = new Sandbox();
        // A plugin and its config are placed in the game by hand before the manager opens, so they
        // count as unmanaged files.
        Directory.CreateDirectory(Path.Combine(box.Game, "BepInEx/plugins/A"));
        File.Copy(box.Plugin("com.test.a"), Path.Combine(box.Game, "BepInEx/plugins/A/A.dll"));
        box.Write("Game/BepInEx/config/com.test.a.cfg", "Speed = 1\n");
        using var manager = box.Manager();
        Assert.True(manager.ReviewDeployment(manager.GetCurrentList()).HasConflict);
        var list = manager.ImportInstalledToCurrentList();
        Assert.Equal(["com.test.a"], list.Mods.Select(m => m.Name));
        Assert.Same(list, manager.GetCurrentList());
        Assert.False(manager.ReviewDeployment(list).HasConflict);
        var profile = manager.ImportCurrent("Installed");
        Assert.Equal(["com.test.a"], profile.Mods.Select(m => m.Name));
        Assert.Equal(profile.Id, manager.State.ActiveProfileId);
        // A symbolic link inside plugins must make import fail.
        System.Diagnostics.Process.Start("ln", $"-s \"{box.Game}/Renrozo.exe\" \"{box.Game}/BepInEx/plugins/Link.dll\"")!.WaitForExit();
        Assert.Throws<IOException>(() => manager.ImportInstalledToCurrentList());
    }

    [Fact]
    public void InterruptedApplyIsRolledBackAndReplayedOnTheNextStart()
    {
        using var box = new Sandbox();
        var crashed = Path.Combine(box.Root, "Crashed");
        // Set once the manager exists, because the journal path depends on its data directory.
        string pending = "";
        // At the checkpoint after BepInEx/config is deployed, copies the whole game folder and the
        // journal aside, then throws to stop Apply there.
        void Crash(string point)
        {
            if (point != "deployed:BepInEx/config") return;
            foreach (var file in Directory.GetFiles(box.Game, "*", SearchOption.AllDirectories))
            {
                // Strips the game folder and its separator, giving the path relative to the game.
                var copy = Path.Combine(crashed, file.Substring(box.Game.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(copy)!); File.Copy(file, copy);
            }
            File.Copy(pending, Path.Combine(box.Root, "pending.json"));
            throw new IOException("Power cut");
        }
        var deployed = Path.Combine(box.Game, "BepInEx/plugins/com.test.a.dll");
        using (var manager = box.Manager(Crash))
        {
            pending = Path.Combine(manager.DataDirectory, "pending.json");
            var list = manager.GetCurrentList();
            manager.Install(list, box.Plugin("com.test.a"));
            // Within the same run, the failed Apply is expected to undo its own work and leave no
            // active profile.
            Assert.Throws<IOException>(() => manager.Apply(list));
            Assert.False(File.Exists(deployed));
            Assert.Null(manager.State.ActiveProfileId);
        }
        // The process stopped at the checkpoint: its files and journal stand as they were then.
        Directory.Delete(box.Game, true); Directory.Move(crashed, box.Game);
        // Puts back the game files and journal as they stood at the checkpoint, so the plugin is
        // deployed again.
        File.Move(Path.Combine(box.Root, "pending.json"), pending);
        Assert.True(File.Exists(deployed));
        using (var manager = box.Manager())
        {
            // Opening a new manager should read the journal, remove the half-deployed plugin and
            // delete the journal.
            Assert.False(File.Exists(deployed));
            Assert.False(File.Exists(pending));
            Assert.Null(manager.State.ActiveProfileId);
        }
    }
}
