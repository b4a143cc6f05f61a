namespace DeniedGroundLauncher;

public sealed class SignInDialog : Form
{
    public string Email => email.Text;
    public string Password => password.Text;
    private readonly TextBox email = new() { Width = 330 };
    private readonly TextBox password = new() { Width = 330, UseSystemPasswordChar = true };

    public SignInDialog()
    {
        Text = "Authorized sign in";
        Size = new Size(420, 245);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Color.FromArgb(27, 32, 35);
        ForeColor = Color.White;
        var p = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(28), AutoScroll = true };
        p.Controls.AddRange(new Control[] {
            new Label { Text = "DENIED GROUND ACCOUNT", AutoSize = true, ForeColor = Color.Orange, Font = new Font("Segoe UI", 12, FontStyle.Bold) },
            new Label { Text = "Email", AutoSize = true }, email, new Label { Text = "Password", AutoSize = true }, password
        });
        // DialogResult OK closes the dialog on click with no handler; the caller reads Email and
        // Password after ShowDialog returns OK.
        var ok = new Button { Text = "SIGN IN", DialogResult = DialogResult.OK, Width = 130, Height = 34, BackColor = Color.Orange, ForeColor = Color.Black };
        // Setting AcceptButton lets Enter in either box submit the dialog.
        p.Controls.Add(ok); AcceptButton = ok; Controls.Add(p);
    }
}
