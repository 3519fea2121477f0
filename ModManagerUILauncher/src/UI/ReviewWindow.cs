using System.Windows.Forms;
using Renrozo.ModManager;
using static ModManager.UILauncher.UI.UIControl;

namespace ModManager.UILauncher.UI;

/// <summary>
/// Lists how the game folder differs from the last deployment and the manager list. Yes deploys
/// the manager list, No keeps the game files, Cancel does neither.
/// </summary>
internal sealed class ReviewWindow : Form
{
    public ReviewWindow(DeploymentReview review)
    {
        Text = "Game files differ from the last deployment"; Size = new(880, 480); StartPosition = FormStartPosition.CenterParent;
        var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        CancelButton = cancel;
        var rows = List(("Path", 260), ("Game folder", 200), ("Manager list", 220), ("Reason", 180));
        Fill(rows, review.Differences, d => [d.RelativePath, d.GameStatus, d.ManagerStatus, d.Reason]);
        Arrange(this, rows,
            new Label { Dock = DockStyle.Top, Height = 36, Text = "Game folder: " + review.GameDirectory + "\nChoose which files to keep." },
            Row(DockStyle.Bottom,
                new Button { Text = "Deploy manager list", AutoSize = true, DialogResult = DialogResult.Yes },
                new Button { Text = "Keep game files", AutoSize = true, DialogResult = DialogResult.No },
                cancel));
    }
}
