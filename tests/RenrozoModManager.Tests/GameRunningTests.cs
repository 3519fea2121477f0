using System.Diagnostics;

namespace Renrozo.ModManager.Tests;

[CollectionDefinition("Game running", DisableParallelization = true)]
public class GameRunningCollection;

/// <summary>
/// The check looks at every process of the machine, so this runs alone: a native program named
/// Renrozo.exe (a copy of sleep) is seen as the game.
/// </summary>
[Collection("Game running")]
public class GameRunningTests
{
    [Fact]
    public void ChangesAreRefusedWhileTheGameRuns()
    {
        using var box = new Sandbox();
        using var manager = box.Manager();
        var list = manager.GetCurrentList();
        manager.Install(list, box.Plugin("com.test.a"));
        var game = Path.Combine(box.Root, "Renrozo.exe");
        File.Copy("/bin/sleep", game);
        Process.Start("chmod", $"+x \"{game}\"")!.WaitForExit();
        using var running = Process.Start(new ProcessStartInfo(game, "30") { UseShellExecute = false })!;
        try { Assert.Equal("Close Renrozo before changing mods, installing BepInEx or recovering a deployment.", Assert.Throws<IOException>(() => manager.Apply(list)).Message); }
        finally { running.Kill(); running.WaitForExit(); }
        manager.Apply(list);
    }
}
