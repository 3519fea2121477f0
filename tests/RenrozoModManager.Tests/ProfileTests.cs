/*
 * Tests the profile lifecycle: create, clone, rename, save the current list into a profile, load
 * it back after uninstalling, delete, and reopen. Names are compared ignoring case and surrounding
 * spaces, and loading a profile is expected to replace the current list with a new object whose
 * package files exist.
 */
namespace Renrozo.ModManager.Tests;

public class ProfileTests
{
    [Fact]
    public void ProfilesAreCreatedClonedRenamedSavedLoadedAndDeleted()
    {
        using var box = new Sandbox();
        using var manager = box.Manager();
        var list = manager.GetCurrentList();
        manager.Install(list, box.Plugin("com.test.a"));
        var work = manager.CreateProfile("Work");
        manager.SaveCurrentListToProfile(work);
        var copy = manager.CreateProfile("Copy", work);
        manager.Rename(copy, "Spare");
        // " work " clashes with "Work" after trimming and ignoring case.
        Assert.Throws<ArgumentException>(() => manager.CreateProfile(" work "));
        Assert.Throws<ArgumentException>(() => manager.Rename(copy, "Work"));
        manager.UninstallPackages(list, list.Mods);
        manager.LoadCurrentListFromProfile(copy);
        var loaded = manager.GetCurrentList();
        Assert.NotSame(list, loaded);
        Assert.Equal(["com.test.a"], loaded.Mods.Select(m => m.Name));
        Assert.True(File.Exists(Path.Combine(manager.PackageDirectory(loaded, loaded.Mods[0]), "com.test.a.dll")));
        manager.Delete(work);
        Assert.Equal(["Spare"], manager.State.Profiles.Select(p => p.Name));
        // Disposed early so the reopened manager can open the same game folder.
        manager.Dispose();
        using var reopened = box.Manager();
        Assert.Equal(["Spare"], reopened.State.Profiles.Select(p => p.Name));
        Assert.Equal(["com.test.a"], reopened.GetCurrentList().Mods.Select(m => m.Name));
    }
}
