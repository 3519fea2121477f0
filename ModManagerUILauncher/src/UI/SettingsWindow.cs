using System.Windows.Forms;
using Renrozo.ModManager;
using static ModManager.UILauncher.UI.UIControl;

namespace ModManager.UILauncher.UI;

/// <summary>
/// Edits one BepInEx settings file of a mod: each edit is checked at once, Save writes through the
/// core and Close discards.
/// </summary>
internal sealed class SettingsWindow : Form
{
    private readonly DataGridView grid = new() { AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };

    public SettingsWindow(ProfileManager manager, ModProfile list, ModPackage mod, ModConfigDocument document)
    {
        Text = mod.Name + " settings: " + document.RelativePath; Size = new(880, 480); StartPosition = FormStartPosition.CenterParent;
        foreach (var column in new[] { "Section", "Key", "Value", "Type", "Default", "Range or choices", "Description", "Problem" })
            grid.Columns.Add(column, column);
        foreach (var setting in document.Settings)
        {
            var row = grid.Rows[grid.Rows.Add(setting.Section, setting.Key, setting.Value, setting.Type, setting.DefaultValue,
                setting.Range ?? string.Join(", ", setting.Choices), setting.Description, "")];
            row.Tag = setting;
            // Settings that are not editable get a read-only row, so their Value cell cannot
            // change.
            row.ReadOnly = !setting.Editable;
        }
        grid.CellValueChanged += (_, e) =>
        {
            // Column 2 is Value in the header order above. The header row (index -1) and all other
            // columns are ignored.
            if (e.RowIndex < 0 || e.ColumnIndex != 2) return;
            var row = grid.Rows[e.RowIndex];
            var setting = (ModSetting)row.Tag;
            // A cleared cell holds null, which is stored as an empty string.
            setting.Value = row.Cells[2].Value as string ?? "";
            row.Cells[7].Value = setting.Validate() ?? "";
        };
        var save = new Button { Text = "Save", AutoSize = true };
        save.Click += (_, _) =>
        {
            try
            {
                // Commits a cell still being edited, which raises CellValueChanged, so that value
                // reaches the setting before saving.
                grid.EndEdit();
                var backup = manager.SaveModConfig(list, mod, document);
                Tell(this, backup is null ? "Nothing changed." : "Saved. The previous settings were backed up to " + backup);
                // A null backup means nothing was written, and the window then stays open.
                if (backup is not null) Close();
            }
            catch (Exception error) { Warn(this, error); }
        };
        var close = new Button { Text = "Close", AutoSize = true, DialogResult = DialogResult.Cancel };
        CancelButton = close;
        Arrange(this, grid, Row(DockStyle.Bottom, save, close));
    }
}
