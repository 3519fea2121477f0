using System.Windows.Forms;
using Renrozo.ModManager;
using static ModManager.UILauncher.UI.UIControl;

namespace ModManager.UILauncher.UI;

/// <summary>The Saves tab: the live saves, the save sets and the backups of the SaveManager.</summary>
internal sealed partial class MainWindow
{
    private readonly Label live = new() { AutoSize = true }, listSet = new() { AutoSize = true };
    private readonly ListView sets = List(("Save set", 320), ("", 80)), backups = List(("Backup", 320), ("Profile", 200), ("Time", 180));

    private TabPage SavesTab()
    {
        var tab = new TabPage("Saves");
        // Only one control can fill the tab, so the sets list is docked with a fixed height and
        // the backups list takes the rest.
        sets.Dock = DockStyle.Top; sets.Height = 120;
        // Edges dock outermost first, so the live label and set actions sit above the sets list,
        // and the list-set label and backup actions sit below it.
        Arrange(tab, backups, Row(DockStyle.Top, live),
            Row(DockStyle.Top,
                Action("New empty set...", () => Named("New empty save set", name => saves.CreateSet(name, false))),
                Action("New set from live saves...", () => Named("New save set from the live saves", name => saves.CreateSet(name, true))),
                Action("Rename...", () => { var set = Selected<SavedGameSet>(sets); Named("Rename " + set.Name, name => saves.RenameSet(set, name), set.Name); }),
                Action("Archive", () => saves.ArchiveSet(Selected<SavedGameSet>(sets))),
                Action("Activate", () => saves.Activate(Selected<SavedGameSet>(sets))),
                Action("Use for current list", () => { manager.GetCurrentList().SaveSetId = Selected<SavedGameSet>(sets).Id; manager.Save(); })),
            sets, Row(DockStyle.Top, listSet),
            Row(DockStyle.Top,
                Action("Back up now...", () => Named("Back up the live saves", name => saves.Backup(name,
                    manager.State.Profiles.FirstOrDefault(p => p.Id == manager.State.CurrentListSourceProfileId)?.Name))),
                Action("Restore", () => saves.Restore(Selected<SaveSnapshot>(backups))),
                Action("Export...", ExportBackup), Action("Import...", ImportBackup)));
        return tab;
    }

    private void ReloadSaves()
    {
        live.Text = saves.DescribeLive();
        Fill(sets, saves.State.Sets, s => [s.Name, s.Id == saves.State.ActiveSetId ? "active" : ""]);
        var used = saves.State.Sets.FirstOrDefault(s => s.Id == manager.GetCurrentList().SaveSetId);
        // A SaveSetId that matches no set, including a stale one, reads as no save set.
        // ActivateSaveSet does nothing in that same case.
        listSet.Text = "The current modlist uses: " + (used?.Name ?? "no save set; Play leaves the live saves as they are");
        Fill(backups, saves.Snapshots(), s => [s.Name, s.ProfileName ?? "", s.CreatedUtc.ToLocalTime().ToString("g")]);
    }

    /// <summary>Activates the save set of the list, when it has one that is not live yet.</summary>
    private void ActivateSaveSet(ModProfile list)
    {
        // Nothing happens when the list's id matches no set or names the set already active, so
        // Play never re-activates the live set.
        if (saves.State.Sets.FirstOrDefault(s => s.Id == list.SaveSetId) is { } set && set.Id != saves.State.ActiveSetId)
            saves.Activate(set);
    }

    private void ExportBackup()
    {
        var backup = Selected<SaveSnapshot>(backups);
        using var dialog = new SaveFileDialog { Title = "Export backup", Filter = "ZIP archive (*.zip)|*.zip", FileName = backup.Name + ".zip", OverwritePrompt = false };
        if (dialog.ShowDialog(this) == DialogResult.OK) saves.Export(backup, dialog.FileName);
    }

    private void ImportBackup()
    {
        using var dialog = new OpenFileDialog { Title = "Import backup", Filter = "ZIP archive (*.zip)|*.zip" };
        if (dialog.ShowDialog(this) == DialogResult.OK) saves.Import(dialog.FileName);
    }
}
