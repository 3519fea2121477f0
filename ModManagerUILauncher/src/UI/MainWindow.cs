using System.Diagnostics;
using System.Windows.Forms;
using Renrozo.ModManager;
using static ModManager.UILauncher.UI.UIControl;

namespace ModManager.UILauncher.UI;

/// <summary>
/// The game folder and its loader, the current modlist with its checks, the saved profiles and
/// the saves.
/// Every action shows the core's message when it fails, then shows the state anew.
/// </summary>
internal sealed partial class MainWindow : Form
{
    private readonly PortableStorage storage;
    private readonly SaveManager saves;
    private ProfileManager manager;
    private readonly Label game = new() { AutoSize = true }, loader = new() { AutoSize = true }, progress = new() { AutoSize = true };
    private readonly ListView mods = List(("Mod", 420), ("Folder", 260)), checks = List(("Checks", 820)), profiles = List(("Profile", 320), ("Mods", 80));
    private readonly Button installLoader;
    /// <summary>
    /// Set while Reload ticks the boxes, so ItemChecked does not save each programmatic change and
    /// start another Reload.
    /// </summary>
    private bool filling;

    public MainWindow(PortableStorage storage, ProfileManager manager, SaveManager saves)
    {
        this.storage = storage; this.manager = manager; this.saves = saves;
        Text = UIControl.Title; Size = new(900, 640);
        // Run takes only a synchronous Action, so the awaited install is attached as its own Click
        // handler. The empty action still gives a Reload per click.
        installLoader = Action("Install BepInEx", () => { });
        installLoader.Click += async (_, _) => await InstallLoader();
        // Uses this.manager rather than the parameter, so the handler reaches whichever manager
        // ChangeGame swapped in.
        mods.CheckBoxes = true; mods.ItemChecked += (_, e) => { if (!filling) Run(() => { ((ModPackage)e.Item.Tag).Enabled = e.Item.Checked; this.manager.Save(); }); };
        checks.Dock = DockStyle.Bottom; checks.Height = 150;

        var tabs = new TabControl();
        var modsTab = new TabPage("Mods");
        Arrange(modsTab, mods, Row(DockStyle.Top,
            Action("Install mod...", InstallMod), Action("Uninstall", Uninstall),
            Action("Import installed mods", () => this.manager.ImportInstalledToCurrentList()),
            Action("Refresh checks", () => this.manager.CleanupUninstalledPackages()), Action("Play Renrozo", Play),
            Action("Settings...", Settings), Action("Readme", Readme)), checks);
        var profilesTab = new TabPage("Profiles");
        Arrange(profilesTab, profiles, Row(DockStyle.Top,
            Action("New profile...", () => Named("New profile", name => this.manager.CreateProfile(name))),
            Action("Clone...", () => { var source = Selected<ModProfile>(profiles); Named("Clone " + source.Name, name => this.manager.CreateProfile(name, source)); }),
            Action("Rename...", () => { var profile = Selected<ModProfile>(profiles); Named("Rename " + profile.Name, name => this.manager.Rename(profile, name), profile.Name); }),
            Action("Delete", () => this.manager.Delete(Selected<ModProfile>(profiles))),
            Action("New from installed mods...", () => Named("New profile from installed mods", name => this.manager.ImportCurrent(name))),
            Action("Save current list here", () => this.manager.SaveCurrentListToProfile(Selected<ModProfile>(profiles))),
            Action("Load into current list", () => this.manager.LoadCurrentListFromProfile(Selected<ModProfile>(profiles)))));
        tabs.TabPages.AddRange([modsTab, profilesTab, SavesTab()]);
        Arrange(this, tabs,
            Row(DockStyle.Top, game, Action("Change game folder...", ChangeGame)),
            Row(DockStyle.Top, loader, installLoader, progress));
        Reload();
    }

    private Button Action(string text, Action action)
    {
        var button = new Button { Text = text, AutoSize = true };
        button.Click += (_, _) => Run(action);
        return button;
    }

    private void Run(Action action)
    {
        try { action(); } catch (Exception error) { Warn(this, error); }
        // A separate try keeps a failing action from skipping the Reload, and a failing Reload is
        // shown rather than thrown out of the event.
        try { Reload(); } catch (Exception error) { Warn(this, error); }
    }

    private void Named(string title, Action<string> action, string text = "")
    {
        if (Ask(this, title, text) is { } name) action(name);
    }

    private void Reload()
    {
        game.Text = "Game folder: " + manager.GameDirectory;
        loader.Text = manager.LoaderStatus();
        var list = manager.GetCurrentList();
        filling = true;
        Fill(mods, list.Mods, m => [m.Name, m.FolderName ?? ""]);
        // Fill creates unchecked items, so the boxes are set afterwards while filling is still
        // true.
        foreach (ListViewItem item in mods.Items) item.Checked = ((ModPackage)item.Tag).Enabled;
        filling = false;
        Fill(checks, manager.Diagnose(list), d => [d.ToString()]);
        Fill(profiles, manager.State.Profiles, p => [p.Name, p.Mods.Count.ToString()]);
        ReloadSaves();
    }

    private void ChangeGame()
    {
        if (AskForGame(this) is not { } folder) return;
        var previous = manager.GameDirectory;
        // The old manager is disposed before the new one opens. If opening fails, the previous
        // folder is reopened, the error goes on to Run, and nothing is remembered.
        manager.Dispose();
        try { manager = new ProfileManager(folder); }
        catch { manager = new ProfileManager(previous); throw; }
        storage.RememberGameDirectory(folder);
        progress.Text = "";
    }

    private async Task InstallLoader()
    {
        // Disabled during the await so a second click cannot start another install. It is
        // re-enabled even after a failure, because the catch does not rethrow.
        installLoader.Enabled = false;
        try { await manager.InstallBepInEx(new Progress<string>(message => progress.Text = message)); }
        catch (Exception error) { Warn(this, error); }
        installLoader.Enabled = true;
        // The click's own Run reloaded before the install finished; this one shows the result.
        Run(() => { });
    }

    private void InstallMod()
    {
        using var dialog = new OpenFileDialog { Title = "Install mod", Filter = "Mod ZIP or DLL (*.zip;*.dll)|*.zip;*.dll" };
        if (dialog.ShowDialog(this) == DialogResult.OK) manager.Install(manager.GetCurrentList(), dialog.FileName);
    }

    private void Uninstall()
        => manager.UninstallPackages(manager.GetCurrentList(), mods.SelectedItems.Cast<ListViewItem>().Select(i => (ModPackage)i.Tag).ToArray());

    private void Settings()
    {
        var list = manager.GetCurrentList();
        var mod = Selected<ModPackage>(mods);
        var files = manager.FindModConfigs(list, mod);
        if (files.Count == 0) { Tell(this, mod.Name + " has no settings file yet. Play Renrozo once with the mod ticked so that it writes one."); return; }
        if ((files.Count == 1 ? files[0] : Choose(this, "Choose a settings file of " + mod.Name, files)) is not { } file) return;
        using var window = new SettingsWindow(manager, list, mod, manager.OpenModConfig(list, mod, file));
        window.ShowDialog(this);
    }

    private void Readme()
    {
        var mod = Selected<ModPackage>(mods);
        if (manager.FindReadme(manager.GetCurrentList(), mod) is not { } readme) { Tell(this, mod.Name + " has no readme."); return; }
        using var window = new Form { Text = mod.Name + ": " + Path.GetFileName(readme), Size = new(700, 520), StartPosition = FormStartPosition.CenterParent };
        window.Controls.Add(new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill,
            Text = File.ReadAllText(readme).Replace("\r\n", "\n").Replace("\n", Environment.NewLine) });
        window.ShowDialog(this);
    }

    /// <summary>
    /// Deploys the current list, after a review when the game folder differs from the last
    /// deployment, then makes the list's save set live and starts the game.
    /// </summary>
    private void Play()
    {
        var list = manager.GetCurrentList();
        var review = manager.ReviewDeployment(list);
        if (!review.HasConflict) manager.Apply(list);
        else
        {
            using var window = new ReviewWindow(review);
            var choice = window.ShowDialog(this);
            // Keep game files imports them into the current list and, like Cancel, returns without
            // starting the game.
            if (choice == DialogResult.No) manager.ImportInstalledToCurrentList(review);
            if (choice != DialogResult.Yes) return;
            manager.Apply(list, review);
        }
        // Reached only after a deployment, so a failed Apply leaves the saves and the game
        // untouched.
        ActivateSaveSet(list);
        // Process.Start may return null. The handle is disposed at once, while the game keeps
        // running.
        Process.Start(new ProcessStartInfo(Path.Combine(manager.GameDirectory, "Renrozo.exe"))
            { UseShellExecute = false, WorkingDirectory = manager.GameDirectory })?.Dispose();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        manager.Dispose();
        base.OnFormClosed(e);
    }
}
