namespace DeniedGroundLauncher;

public sealed class SettingsDialog : Form
{
    private readonly TextBox server = new() { Width = 390 };
    private readonly TextBox channel = new() { Width = 390 };
    private readonly TextBox install = new() { Width = 330 };
    /// <summary>
    /// Values are trimmed so stray spaces typed into the boxes never reach URLs or paths.
    /// </summary>
    public string ServerUrl => server.Text.Trim();
    public string Channel => channel.Text.Trim();
    public string InstallPath => install.Text.Trim();

    public SettingsDialog(LauncherState state)
    {
        Text = "Launcher settings"; Size = new Size(510, 285); StartPosition = FormStartPosition.CenterParent;
        var p = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(22) };
        // Null fields in state fall back to these defaults; an empty install path stays empty
        // until a folder is chosen.
        server.Text = state.ServerUrl ?? "https://releases.gamestudio.example";
        channel.Text = state.Channel ?? "stable"; install.Text = state.InstallPath ?? "";
        var browse = new Button { Text = "CHOOSE INSTALL FOLDER" };
        // The folder dialog is disposed after each use; cancelling leaves the current path
        // unchanged.
        browse.Click += (_, _) => { using var d = new FolderBrowserDialog(); if (d.ShowDialog() == DialogResult.OK) install.Text = d.SelectedPath; };
        var save = new Button { Text = "SAVE", DialogResult = DialogResult.OK };
        p.Controls.AddRange(new Control[] { new Label { Text = "Release server" }, server, new Label { Text = "Channel" }, channel, new Label { Text = "Install folder" }, install, browse, save });
        AcceptButton = save; Controls.Add(p);
    }
}
