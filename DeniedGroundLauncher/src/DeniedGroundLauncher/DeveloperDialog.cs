using System.Diagnostics;
using System.IO;

namespace DeniedGroundLauncher;

public sealed class DeveloperDialog : Form
{
    public DeveloperDialog(string server, string email)
    {
        Text = "Denied Ground — Developer Area";
        Size = new Size(650, 390); StartPosition = FormStartPosition.CenterParent;
        BackColor = Color.FromArgb(20, 25, 27); ForeColor = Color.Gainsboro;
        var title = new Label { Text = "DEVELOPER AREA", ForeColor = Color.FromArgb(235,152,49), AutoSize = true, Font = new Font("Impact", 30), Location = new Point(30,28) };
        var copy = new Label { Text = "Publish an Unreal packaged build to the protected release channel.\nOnly website administrators can access this area.", AutoSize = true, Location = new Point(34,92), Font = new Font("Segoe UI",11) };
        // The publisher path is resolved next to the launcher executable, not the working
        // directory.
        var publisher = Path.Combine(AppContext.BaseDirectory, "DeveloperTools", "DeniedGroundPublisher.exe");
        // Existence is checked once here for the status text, then again on click, since the file
        // may appear or vanish while the dialog is open.
        var status = new Label { Text = File.Exists(publisher) ? "Build Publisher installed and ready." : "Build Publisher is missing from this launcher package.", AutoSize = true, ForeColor = File.Exists(publisher) ? Color.FromArgb(154,226,175) : Color.FromArgb(255,181,115), Location=new Point(34,157)};
        var build = new TextBox { Width = 320, Location = new Point(290,203) }; var version = new TextBox { Width = 100, Location = new Point(290,250) }; var entry = new TextBox { Width = 210, Location = new Point(400,250) };
        // UseShellExecute starts the publisher as a separate process, where it asks for the password;
        // the launcher neither waits for it nor reads its output. Its arguments are the launcher's
        // server and account with the build folder, version and entry point typed here, as a list.
        var open = new Button { Text = "OPEN BUILD PUBLISHER", Width = 235, Height = 48, Location=new Point(34,205), BackColor=Color.FromArgb(235,152,49), ForeColor=Color.Black, FlatStyle=FlatStyle.Flat }; open.Click += (_,_) => { if (!File.Exists(publisher)) { MessageBox.Show(this,"Rebuild the launcher package with DeveloperTools included.","Publisher unavailable",MessageBoxButtons.OK,MessageBoxIcon.Warning); return; } var start = new ProcessStartInfo(publisher){UseShellExecute=true}; foreach (var argument in new[] { server, email, build.Text.Trim(), version.Text.Trim(), entry.Text.Trim() }) start.ArgumentList.Add(argument); Process.Start(start); };
        var info = new Label { Text="The publisher securely uploads a packaged UE build, verifies every file, then publishes it to authorized launchers.", AutoSize=false,Size=new Size(540,48),Location=new Point(34,284),ForeColor=Color.FromArgb(172,184,178),Font=new Font("Segoe UI",9)};
        Controls.AddRange(new Control[]{title,copy,status,open,info,build,version,entry,
            new Label { Text="Build folder", AutoSize=true, Location=new Point(290,186) }, new Label { Text="Version", AutoSize=true, Location=new Point(290,233) }, new Label { Text="Entry point", AutoSize=true, Location=new Point(400,233) }});
    }
}
