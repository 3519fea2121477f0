using System.Windows.Forms;
using Renrozo.ModManager;

namespace ModManager.UILauncher.UI;

/// <summary>Starts the window and holds the small dialogs and list helpers that the windows share.</summary>
internal static class UIControl
{
    internal const string Title = "Renrozo Mod Manager";

    /// <summary>
    /// Reopens the last game folder, or asks for one, then runs the main window until it closes.
    /// A failure to start is shown instead of ending silently.
    /// </summary>
    public static void LaunchUI()
    {
        Application.EnableVisualStyles();
        try
        {
            var storage = new PortableStorage(AppContext.BaseDirectory);
            var game = storage.LastGameDirectory();
            if (game is null || !IsGame(game)) game = AskForGame(null);
            if (game is null) return;
            storage.RememberGameDirectory(game);
            var saves = new SaveManager(Path.Combine(storage.RootDirectory, "saves"));
            using var window = new MainWindow(storage, new ProfileManager(game), saves);
            Application.Run(window);
        }
        catch (Exception error) { Warn(null, error); }
    }

    private static bool IsGame(string folder)
    {
        try { ProfileManager.ValidateGame(folder); return true; }
        catch (IOException) { return false; }
    }

    /// <summary>Asks until a folder passes ProfileManager.ValidateGame; null when cancelled.</summary>
    internal static string? AskForGame(IWin32Window? owner)
    {
        using var dialog = new FolderBrowserDialog { Description = "Choose the Renrozo folder, the one holding Renrozo.exe." };
        while (dialog.ShowDialog(owner) == DialogResult.OK)
        {
            try { ProfileManager.ValidateGame(dialog.SelectedPath); return dialog.SelectedPath; }
            catch (Exception error) { Warn(owner, error); }
        }
        return null;
    }

    internal static void Warn(IWin32Window? owner, Exception error)
        => MessageBox.Show(owner, error.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);

    internal static void Tell(IWin32Window owner, string message)
        => MessageBox.Show(owner, message, Title, MessageBoxButtons.OK, MessageBoxIcon.Information);

    /// <summary>A small dialog around one control with OK and Cancel; true when OK was pressed.</summary>
    private static bool Dialog(IWin32Window owner, string title, Control content)
    {
        using var form = new Form { Text = title, Size = new(460, content is TextBox ? 130 : 320), StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false };
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 36 };
        buttons.Controls.AddRange([cancel, ok]);
        content.Dock = DockStyle.Fill;
        form.Controls.Add(content); form.Controls.Add(buttons);
        form.AcceptButton = ok; form.CancelButton = cancel;
        return form.ShowDialog(owner) == DialogResult.OK;
    }

    /// <summary>Asks for a name; null when cancelled.</summary>
    internal static string? Ask(IWin32Window owner, string title, string text = "")
    {
        var box = new TextBox { Text = text };
        return Dialog(owner, title, box) ? box.Text : null;
    }

    /// <summary>Lets the user pick one of several texts; null when cancelled.</summary>
    internal static string? Choose(IWin32Window owner, string title, IEnumerable<string> choices)
    {
        var list = new ListBox();
        list.Items.AddRange(choices.ToArray<object>()); list.SelectedIndex = 0;
        return Dialog(owner, title, list) ? (string)list.SelectedItem : null;
    }

    internal static ListView List(params (string Name, int Width)[] columns)
    {
        var view = new ListView { View = View.Details, FullRowSelect = true, HideSelection = false, Dock = DockStyle.Fill };
        foreach (var (name, width) in columns) view.Columns.Add(name, width);
        return view;
    }

    /// <summary>Replaces the rows; each row's Tag is its item.</summary>
    internal static void Fill<T>(ListView view, IEnumerable<T> items, Func<T, string[]> columns)
    {
        view.BeginUpdate(); view.Items.Clear();
        foreach (var item in items) view.Items.Add(new ListViewItem(columns(item)) { Tag = item });
        view.EndUpdate();
    }

    internal static T Selected<T>(ListView view)
        => view.SelectedItems.Count > 0 ? (T)view.SelectedItems[0].Tag : throw new InvalidOperationException("Select a row in the list first.");

    /// <summary>Docks the edges in the order given, outermost first, and fills the rest.</summary>
    internal static void Arrange(Control parent, Control fill, params Control[] edges)
    {
        fill.Dock = DockStyle.Fill;
        parent.Controls.Add(fill);
        foreach (var edge in Enumerable.Reverse(edges)) parent.Controls.Add(edge);
    }

    internal static FlowLayoutPanel Row(DockStyle dock, params Control[] controls)
    {
        var row = new FlowLayoutPanel { Dock = dock, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        row.Controls.AddRange(controls);
        return row;
    }
}
