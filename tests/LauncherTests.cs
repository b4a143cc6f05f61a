/*
 * Drives the launcher's form through the Ui helper against the shared release server to check
 * settings, sign-in, the update check, the startup check and the developer area. Tests that need a
 * release publish a placeholder build with the real publisher on a channel of their own, so one
 * test's releases never reach another's manifest. The developer area test starts the bundled
 * publisher from the form itself. It watches the publisher's prompt and types the admin password
 * through a pseudo-terminal opened with libc calls.
 */
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using DeniedGroundLauncher;
using static ReleaseServerFixture;

[Collection("server")]
public class LauncherTests(ReleaseServerFixture server)
{
    /// <summary>
    /// The state is already signed in as the player with a fresh token from the server, and it sets
    /// no install path or installed version.
    /// </summary>
    private LauncherState SignedIn(string channel) => new() { ServerUrl = server.Url, Channel = channel, Token = server.Token(Player, PlayerPassword), Email = Player, Role = "player" };

    private void PublishOne(string channel)
    {
        string build = server.NewFolder("build");
        // A text file named Game.exe is enough here, because these tests check release metadata
        // and never run the game.
        File.WriteAllText(Path.Combine(build, "Game.exe"), "game");
        Assert.Contains("Published 1.0 to " + channel, server.Publish(Admin, AdminPassword, build, "1.0", "Game.exe", channel).Output);
    }

    [Fact]
    public void SettingsAreSavedAndShownAfterARestartButNotWithoutSave() => Ui.Run(() =>
    {
        string folder = server.NewFolder("settings");
        var form = Ui.Open(folder, new LauncherState());
        Ui.WhenShown("Launcher settings", dialog =>
        {
            // The URL gets a trailing slash and the channel gets surrounding spaces. After the
            // restart the slash is kept and the channel is trimmed to beta.
            Ui.Field<TextBox>(dialog, "server").Text = server.Url + "/";
            Ui.Field<TextBox>(dialog, "channel").Text = " beta ";
            Ui.Field<TextBox>(dialog, "install").Text = Path.Combine(folder, "game");
            Ui.Click(dialog, "SAVE");
        });
        // OpenSettings returns only after the dialog closes, which the handler above does by
        // clicking SAVE.
        Ui.Call(form, "OpenSettings");
        Assert.Equal("Launcher settings saved.", Ui.Status(form));

        var restarted = Ui.Restart(folder);
        // The restarted form's state must hold what was saved, not what the first form held in
        // memory.
        Assert.Equal((server.Url + "/", "beta", Path.Combine(folder, "game")), (Ui.State(restarted).ServerUrl, Ui.State(restarted).Channel, Ui.State(restarted).InstallPath));
        Ui.WhenShown("Launcher settings", dialog =>
        {
            Assert.Equal("beta", Ui.Field<TextBox>(dialog, "channel").Text);
            // The edit is closed without SAVE, so it must be discarded both in the live state and
            // in the saved file.
            Ui.Field<TextBox>(dialog, "channel").Text = "other";
            dialog.Close();
        });
        Ui.Call(restarted, "OpenSettings");
        Assert.Equal("beta", Ui.State(restarted).Channel);
        Assert.Equal("beta", Ui.Saved(folder).Channel);
    });

    [Fact]
    public void SignInStoresTheSessionAndAWrongPasswordLeavesItSignedOut() => Ui.Run(() =>
    {
        string folder = server.NewFolder("signin");
        var form = Ui.Open(folder, new LauncherState { ServerUrl = server.Url, Channel = "nothing-published" });
        // The wrong password comes first, which also shows that a later correct sign-in still
        // works on the same form.
        foreach (string password in new[] { "wrong", PlayerPassword })
        {
            Ui.WhenShown("Authorized sign in", dialog =>
            {
                Ui.Field<TextBox>(dialog, "email").Text = Player;
                Ui.Field<TextBox>(dialog, "password").Text = password;
                Ui.Click(dialog, "SIGN IN");
            });
            // On a signed-out form, PrimaryAction opens the sign-in dialog that the handler fills
            // in.
            Ui.Wait(Ui.Call(form, "PrimaryAction"));
            if (password == "wrong")
            {
                Assert.Equal("ERROR: Invalid email or password.", Ui.Status(form));
                Assert.Equal(("", "SIGN IN"), (Ui.State(form).Token, Ui.Field<Button>(form, "primary").Text));
            }
        }
        var saved = Ui.Saved(folder);
        // Both the token and its expiry must reach the saved file once the correct password is
        // used.
        Assert.NotEmpty(saved.Token); Assert.NotEmpty(saved.TokenExpiresAt);
        Assert.Equal((Player, "player"), (saved.Email, saved.Role));
        // The account label shows the email in upper case.
        Assert.Equal("SIGNED IN: " + Player.ToUpperInvariant(), Ui.Field<Label>(form, "account").Text);
        Assert.Equal("CHECK FOR UPDATE", Ui.Field<Button>(form, "primary").Text);
        // The channel check that follows sign-in reports the server's error for an empty channel.
        Assert.Equal("ERROR: No release has been published to channel nothing-published.", Ui.Status(form));
    });

    [Fact]
    public void CheckForUpdateOffersTheLatestVersion() => Ui.Run(() =>
    {
        PublishOne("check");
        string folder = server.NewFolder("check");
        var form = Ui.Open(folder, SignedIn("check"));
        bool asked = false;
        // Answering No skips the install. The latest version is still saved, while the installed
        // version stays empty.
        Ui.WhenShown("Denied Ground update", box => { asked = true; Ui.Click(box, "No"); });
        Ui.Wait(Ui.Call(form, "PrimaryAction"));
        Assert.True(asked);
        Assert.Equal(("1.0", ""), (Ui.Saved(folder).LatestVersion, Ui.Saved(folder).InstalledVersion));

        // A token the server refuses is dropped, so SIGN IN is offered again.
        string revokedFolder = server.NewFolder("check");
        // The server issued no session for this token value, so its bearer check answers 401.
        var revoked = SignedIn("check"); revoked.Token = "revoked";
        var stale = Ui.Open(revokedFolder, revoked);
        Ui.Wait(Ui.Call(stale, "PrimaryAction"));
        Assert.Equal("ERROR: Sign in is required.", Ui.Status(stale));
        // The refused token and the email are both cleared from the saved file.
        Assert.Equal(("", "", "SIGN IN"), (Ui.Saved(revokedFolder).Token, Ui.Saved(revokedFolder).Email, Ui.Field<Button>(stale, "primary").Text));
    });

    [Fact]
    public void TheStartupCheckAsksNothingAndReportsFailuresInTheStatusBar() => Ui.Run(() =>
    {
        PublishOne("startup");
        bool asked = false;
        // Any update prompt during startup would set asked. The box is closed rather than
        // answered.
        Ui.WhenShown("Denied Ground update", box => { asked = true; box.Close(); });
        var form = Ui.Open(server.NewFolder("startup"), SignedIn("startup"));
        form.Show();
        // Show starts the startup check, and the status is polled because the result arrives after
        // Show returns.
        Ui.Until(() => Ui.Status(form).StartsWith("Version"));
        Assert.Equal("Version 1.0 is ready to install. Choose CHECK FOR UPDATE to install it.", Ui.Status(form));
        // A channel with nothing published makes the startup check fail. The failure is reported
        // in the status with the UPDATE STATUS prefix, not in a dialog.
        var failing = Ui.Open(server.NewFolder("startup"), SignedIn("startup-empty"));
        failing.Show();
        Ui.Until(() => Ui.Status(failing).StartsWith("UPDATE STATUS"));
        Assert.Equal("UPDATE STATUS: No release has been published to channel startup-empty.", Ui.Status(failing));
        // DoEvents drains pending messages, so a late prompt would have been shown before asked is
        // checked.
        Application.DoEvents();
        Assert.False(asked);
        form.Close(); failing.Close();
    });

    /// <summary>
    /// Raw libc calls for copying descriptors and for opening a pseudo-terminal, which tie this
    /// test to a system where libc loads.
    /// </summary>
    [DllImport("libc")] private static extern int dup(int fd);
    [DllImport("libc")] private static extern int dup2(int fd, int target);
    [DllImport("libc")] private static extern int open(string path, int flags, int mode);
    [DllImport("libc")] private static extern int close(int fd);
    [DllImport("libc")] private static extern int posix_openpt(int flags);
    [DllImport("libc")] private static extern int grantpt(int fd);
    [DllImport("libc")] private static extern int unlockpt(int fd);
    [DllImport("libc")] private static extern IntPtr ptsname(int fd);
    [DllImport("libc")] private static extern nint read(int fd, byte[] buffer, nint count);
    [DllImport("libc")] private static extern nint write(int fd, byte[] buffer, nint count);

    [Fact]
    public void TheDeveloperAreaIsForAdminsAndPublishesThroughTheBundledPublisher() => Ui.Run(() =>
    {
        string folder = server.NewFolder("developer");
        // A player role keeps the developer button hidden even once the form is shown.
        var player = Ui.Open(folder, new LauncherState { Role = "player" });
        player.Show(); Application.DoEvents();
        Assert.False(Ui.Field<Button>(player, "developer").Visible);
        player.Close();
        var admin = Ui.Open(folder, new LauncherState { ServerUrl = server.Url, Email = Admin, Role = "admin" });
        admin.Show(); Application.DoEvents();
        Assert.True(Ui.Field<Button>(admin, "developer").Visible);

        string build = Directory.CreateDirectory(Path.Combine(folder, "My Build")).FullName;
        File.WriteAllText(Path.Combine(build, "Game.exe"), "game");
        // The publisher asks for the password on the terminal it inherits, so this process's
        // standard streams point at a pseudo-terminal while it starts.
        const int ReadWriteNoControllingTerminal = 0x102;
        // This is the master side of a new pseudo-terminal. The test reads the publisher's prompt
        // and output from it and writes the password into it.
        int master = posix_openpt(ReadWriteNoControllingTerminal);
        // grantpt and unlockpt must both return 0 before the slave side can be opened.
        Assert.Equal((0, 0), (grantpt(master), unlockpt(master)));
        // Opens the slave side by the device name that ptsname returns.
        int terminal = open(Marshal.PtrToStringAnsi(ptsname(master))!, ReadWriteNoControllingTerminal, 0);
        Ui.WhenShown("Denied Ground — Developer Area", dialog =>
        {
            Assert.Contains(dialog.Controls.Cast<Control>(), c => c.Text == "Build Publisher installed and ready.");
            // The first three text boxes in control order are taken as the build folder, the
            // version and the entry point.
            var boxes = Ui.Controls(dialog).OfType<TextBox>().ToArray();
            (boxes[0].Text, boxes[1].Text, boxes[2].Text) = (build, "2.0", "Game.exe");
            // Copies of descriptors 0, 1 and 2 are kept so the test's own streams can be restored
            // after the publisher starts.
            int[] saved = { dup(0), dup(1), dup(2) };
            for (int fd = 0; fd < 3; fd++) dup2(terminal, fd);
            try { Ui.Click(dialog, "OPEN BUILD PUBLISHER"); }
            finally { for (int fd = 0; fd < 3; fd++) { dup2(saved[fd], fd); close(saved[fd]); } close(terminal); }
            dialog.Close();
        });
        // OpenDeveloperArea returns after the dialog handler above has started the publisher and
        // closed the dialog.
        Ui.Call(admin, "OpenDeveloperArea");
        var output = new StringBuilder();
        // read blocks until the publisher writes, so the master is read on a background task.
        // Chunks are appended under the lock that Output also takes.
        var reader = Task.Run(() => { var buffer = new byte[256]; nint count; while ((count = read(master, buffer, buffer.Length)) > 0) lock (output) output.Append(Encoding.UTF8.GetString(buffer, 0, (int)count)); });
        string Output() { lock (output) return output.ToString(); }
        Ui.Until(() => Output().Contains("password: "));
        // The password ends with a carriage return, as the Enter key sends on a terminal.
        byte[] typed = Encoding.ASCII.GetBytes(AdminPassword + "\r");
        write(master, typed, typed.Length);
        // Reading ends once the publisher has exited and the terminal is closed on its side.
        Ui.Until(() => reader.IsCompleted);
        close(master);
        // No channel was typed in the dialog, and the release was published to stable.
        Assert.Contains("Published 2.0 to stable.", Output());
        var (status, manifest) = server.Manifest("stable");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("2.0", manifest.GetProperty("version").GetString());

        // Moving the bundled publisher away makes the developer area report it missing. The
        // finally puts it back so later tests find it.
        File.Move(PublisherExe, PublisherExe + ".moved");
        try
        {
            bool warned = false;
            Ui.WhenShown("Denied Ground — Developer Area", dialog =>
            {
                Assert.Contains(dialog.Controls.Cast<Control>(), c => c.Text == "Build Publisher is missing from this launcher package.");
                // The warning box is expected from the button click while the publisher is
                // missing.
                Ui.WhenShown("Publisher unavailable", box => { warned = true; box.Close(); });
                Ui.Click(dialog, "OPEN BUILD PUBLISHER");
                dialog.Close();
            });
            Ui.Call(admin, "OpenDeveloperArea");
            Assert.True(warned);
        }
        finally { File.Move(PublisherExe + ".moved", PublisherExe); }
        admin.Close();
    });
}
