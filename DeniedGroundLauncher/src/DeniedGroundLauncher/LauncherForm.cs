/*
 * A Windows Forms launcher that signs a user in against a game server, fetches a release manifest
 * for a channel, downloads and verifies each listed file into an install folder, and then starts
 * the game. Session, settings and install details live in one LauncherState object that is loaded
 * from a JSON file at construction and rewritten by SaveState after every change. RefreshIdentity
 * redraws the labels and resets the primary button from that state. The button is then relabelled
 * to PLAY DENIED GROUND, with PlayClick attached, once a manifest check or install finds the
 * current version present. Every server call carries the saved bearer token, and a 401 wipes the
 * session.
 */
namespace DeniedGroundLauncher;

using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

public sealed class LauncherForm : Form
{
    /// <summary>
    /// An infinite timeout keeps large downloads from being cut off by HttpClient's default
    /// 100-second limit.
    /// </summary>
    private readonly HttpClient http = new() { Timeout = Timeout.InfiniteTimeSpan };
    /// <summary>
    /// Per-user file holding the serialized LauncherState, kept under the local application data
    /// folder.
    /// </summary>
    private readonly string statePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelveVo", "DeniedGround", "launcher.json");
    private LauncherState state = new();
    private readonly Label status = new() { AutoSize = false, Height = 52, Dock = DockStyle.Bottom, Padding = new Padding(22, 12, 22, 0) };
    private readonly Button primary = new() { Text = "SIGN IN", Width = 210, Height = 48 };
    private readonly Button manage = new() { Text = "MANAGE INSTALL", Width = 160, Height = 48 };
    /// <summary>
    /// Hidden until RefreshIdentity sees the admin role.
    /// </summary>
    private readonly Button developer = new() { Text = "DEVELOPER", Width = 160, Height = 44, Visible = false };
    private readonly Label account = new() { AutoSize = true, Font = new Font("Segoe UI", 10, FontStyle.Bold) };
    private readonly Label version = new() { AutoSize = true, Font = new Font("Segoe UI", 12, FontStyle.Bold) };
    private readonly ProgressBar progress = new() { Height = 12, Style = ProgressBarStyle.Continuous };
    private readonly Color ink = Color.FromArgb(16, 19, 21);
    private readonly Color panel = Color.FromArgb(27, 32, 35);
    private readonly Color orange = Color.FromArgb(235, 152, 49);
    private readonly Color pale = Color.FromArgb(232, 228, 218);

    public LauncherForm()
    {
        Text = "Denied Ground — Launcher";
        MinimumSize = new Size(1050, 680);
        Size = new Size(1320, 790);
        BackColor = ink;
        ForeColor = pale;
        Font = new Font("Segoe UI", 10);
        // State is loaded before the controls are built, and the Shown handler reads it later.
        LoadState();

        var header = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = Color.FromArgb(18, 22, 24), Padding = new Padding(22, 12, 22, 8) };
        header.Controls.Add(new Label { Text = "DENIED GROUND", ForeColor = orange, AutoSize = true, Font = new Font("Impact", 24), Location = new Point(22, 15) });
        header.Controls.Add(new Label { Text = "HOME", ForeColor = pale, AutoSize = true, Font = new Font("Segoe UI", 11, FontStyle.Bold), Location = new Point(240, 21) });
        header.Controls.Add(new Label { Text = "MY ACCOUNT", ForeColor = pale, AutoSize = true, Font = new Font("Segoe UI", 11, FontStyle.Bold), Location = new Point(310, 21) });

        var sidebar = new Panel { Dock = DockStyle.Left, Width = 264, BackColor = Color.FromArgb(18, 24, 27), Padding = new Padding(16, 20, 16, 16) };
        var card = new Panel { Width = 230, Height = 250, BackColor = Color.FromArgb(35, 43, 46), Location = new Point(16, 22) };
        card.Controls.Add(new Label { Text = "DENIED\nGROUND", ForeColor = pale, AutoSize = true, Font = new Font("Impact", 31), Location = new Point(22, 57) });
        card.Controls.Add(new Label { Text = "MELVEVO", ForeColor = orange, AutoSize = true, Font = new Font("Consolas", 8), Location = new Point(23, 175) });
        sidebar.Controls.Add(card);
        sidebar.Controls.Add(new Label { Text = "ENVIRONMENT", ForeColor = Color.FromArgb(164, 177, 171), AutoSize = true, Font = new Font("Consolas", 9), Location = new Point(17, 309) });
        sidebar.Controls.Add(new Label { Text = "PRODUCTION", ForeColor = pale, BackColor = Color.FromArgb(46, 55, 58), AutoSize = false, Width = 230, Height = 42, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(14, 0, 0, 0), Font = new Font("Segoe UI", 10, FontStyle.Bold), Location = new Point(17, 331) });
        developer.BackColor = Color.FromArgb(45, 55, 58); developer.ForeColor = pale; developer.FlatStyle = FlatStyle.Flat; developer.FlatAppearance.BorderColor = Color.FromArgb(87, 103, 105); developer.Location = new Point(17, 402);
        developer.Click += (_, _) => OpenDeveloperArea();
        sidebar.Controls.Add(developer);

        var dashboard = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(13, 17, 19) };
        dashboard.Controls.Add(new Label { Text = "DENIED\nGROUND", ForeColor = Color.FromArgb(28, 35, 37), AutoSize = true, Font = new Font("Impact", 108), Location = new Point(60, 72) });

        var update = new Panel { BackColor = Color.FromArgb(26, 31, 33), Size = new Size(510, 395), Anchor = AnchorStyles.Top | AnchorStyles.Right, Location = new Point(0, 42), Padding = new Padding(27) };
        update.Controls.Add(new Label { Text = "LATEST UPDATE", ForeColor = Color.FromArgb(188, 198, 190), AutoSize = true, Font = new Font("Segoe UI", 11), Location = new Point(27, 26) });
        update.Controls.Add(new Label { Text = "DENIED GROUND", ForeColor = pale, AutoSize = true, Font = new Font("Impact", 35), Location = new Point(26, 57) });
        update.Controls.Add(new Label { Text = "Secure access, verified downloads, and mod.io support.", ForeColor = Color.FromArgb(200, 207, 202), AutoSize = true, Font = new Font("Segoe UI", 11), Location = new Point(28, 117) });
        account.Location = new Point(29, 159); account.ForeColor = orange; update.Controls.Add(account);
        version.Location = new Point(29, 195); version.ForeColor = pale; update.Controls.Add(version);
        primary.Location = new Point(29, 247); primary.BackColor = orange; primary.ForeColor = Color.Black; primary.FlatStyle = FlatStyle.Flat; primary.FlatAppearance.BorderSize = 0; primary.Font = new Font("Segoe UI", 10, FontStyle.Bold);
        // While the button reads PLAY DENIED GROUND, PlayClick alone handles the click.
        primary.Click += async (_, _) => { if (primary.Text != "PLAY DENIED GROUND") await PrimaryAction(); };
        update.Controls.Add(primary);
        manage.Location = new Point(248, 247); manage.BackColor = panel; manage.ForeColor = pale; manage.FlatStyle = FlatStyle.Flat; manage.FlatAppearance.BorderColor = Color.FromArgb(75, 86, 89);
        manage.Click += (_, _) => OpenSettings();
        update.Controls.Add(manage);
        progress.Location = new Point(29, 322); progress.Width = 440; progress.Visible = false;
        update.Controls.Add(progress);
        // Keeps the update panel 45 px from the right edge but never left of x=285, e.g. width
        // 1000 gives 1000-510-45=445, while width 700 gives 145, which is clamped to 285.
        dashboard.Resize += (_, _) => update.Left = Math.Max(285, dashboard.ClientSize.Width - update.Width - 45);
        dashboard.Controls.Add(update);

        Controls.Add(dashboard); Controls.Add(sidebar); Controls.Add(status); Controls.Add(header);
        SetStatus("Ready. Sign in to verify your game access.");
        // At startup the check is non-interactive, so it only reports through the status bar. It
        // runs only when a token was saved.
        Shown += async (_, _) => { RefreshIdentity(); if (!string.IsNullOrWhiteSpace(state.Token)) try { await CheckForUpdate(false); } catch (Exception ex) { SetStatus("UPDATE STATUS: " + ex.Message); } };
    }

    /// <summary>
    /// Rebuilds the account, version and button texts from state, so callers invoke it after any
    /// state change.
    /// </summary>
    private void RefreshIdentity()
    {
        account.Text = string.IsNullOrWhiteSpace(state.Email) ? "NO AUTHORIZED ACCOUNT" : "SIGNED IN: " + state.Email.ToUpperInvariant();
        version.Text = string.IsNullOrWhiteSpace(state.InstalledVersion) ? "GAME NOT INSTALLED" : "INSTALLED VERSION: " + state.InstalledVersion;
        // Resetting the text also detaches PlayClick, so SIGN IN and CHECK FOR UPDATE never start the game.
        primary.Text = string.IsNullOrWhiteSpace(state.Token) ? "SIGN IN" : "CHECK FOR UPDATE"; primary.Click -= PlayClick;
        developer.Visible = string.Equals(state.Role, "admin", StringComparison.OrdinalIgnoreCase);
    }
    private void SetStatus(string value) => status.Text = value;

    private void LoadState()
    {
        // A missing file keeps the fresh default state. Unreadable or malformed JSON, or a JSON
        // null, also falls back to defaults instead of failing construction.
        try { if (File.Exists(statePath)) state = JsonSerializer.Deserialize<LauncherState>(File.ReadAllText(statePath)) ?? new(); }
        catch { state = new(); }
    }
    private void SaveState()
    {
        // The folder may not exist on first run, so it is created before writing.
        Directory.CreateDirectory(Path.GetDirectoryName(statePath)!);
        File.WriteAllText(statePath, JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Falls back to the built-in server when none is configured. The trailing slash is trimmed so
    /// appended "/api/..." paths never get a double slash.
    /// </summary>
    private string BaseUrl => (state.ServerUrl ?? "https://deniedground.melvevo.example").TrimEnd('/');

    /// <summary>
    /// Signs in when no token is stored, otherwise runs an interactive update check. Any exception
    /// from either path ends up as an ERROR status line.
    /// </summary>
    private async Task PrimaryAction()
    {
        try
        {
            if (string.IsNullOrWhiteSpace(state.Token))
            {
                using var dialog = new SignInDialog();
                // Cancelling the dialog leaves the state untouched.
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                await SignIn(dialog.Email, dialog.Password);
                return;
            }
            await CheckForUpdate(true);
        }
        catch (Exception ex) { SetStatus("ERROR: " + ex.Message); }
    }

    /// <summary>
    /// Posts the credentials as JSON. On success it stores the returned token, email, role and
    /// expiry, then goes straight into an interactive update check.
    /// </summary>
    private async Task SignIn(string email, string password)
    {
        SetStatus("Verifying account access…");
        using var content = JsonContent(new { email, password });
        using var response = await http.PostAsync(BaseUrl + "/api/launcher/auth", content);
        var text = await response.Content.ReadAsStringAsync();
        // The exception carries the server's error text, which PrimaryAction shows.
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException(ReadError(text));
        var reply = JsonSerializer.Deserialize<AuthReply>(text, JsonOptions()) ?? throw new InvalidOperationException("Server response was invalid.");
        state.Token = reply.Token; state.Email = reply.Email; state.Role = reply.Role; state.TokenExpiresAt = reply.ExpiresAt;
        SaveState(); RefreshIdentity(); SetStatus("Access verified. Checking release channel…");
        await CheckForUpdate(true);
    }

    /// <summary>
    /// Asks for the manifest of the saved channel ("stable" if null). If the current version is
    /// already installed it arms the PLAY button. Otherwise it either reports that an update is
    /// available (interactive false) or offers to install it.
    /// </summary>
    private async Task CheckForUpdate(bool interactive)
    {
        EnsureToken();
        SetStatus("Checking the secure release channel…");
        using var request = new HttpRequestMessage(HttpMethod.Get, BaseUrl + "/api/launcher/manifest?channel=" + Uri.EscapeDataString(state.Channel ?? "stable"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", state.Token);
        using var response = await http.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        // A token the server refuses (expired or revoked) is dropped with its session, so SIGN IN is offered again.
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized) { state.Token = ""; state.Email = ""; state.Role = ""; state.TokenExpiresAt = ""; SaveState(); RefreshIdentity(); }
        // A 401 also lands here after the session is cleared, so the caller still sees an error.
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException(ReadError(text));
        var release = JsonSerializer.Deserialize<ReleaseManifest>(text, JsonOptions()) ?? throw new InvalidOperationException("Release manifest was invalid.");
        state.LatestVersion = release.Version; SaveState(); RefreshIdentity();
        // Play is offered only when the installed version matches and the manifest's entry point
        // file is present in the install folder.
        if (state.InstalledVersion == release.Version && File.Exists(Path.Combine(state.InstallPath, release.EntryPoint)))
        {
            // Removing before adding keeps exactly one PlayClick handler however often this runs.
            primary.Text = "PLAY DENIED GROUND"; primary.Click -= PlayClick; primary.Click += PlayClick;
            SetStatus("You are on the current release: " + release.Version); return;
        }
        if (!interactive) { SetStatus("Version " + release.Version + " is ready to install. Choose CHECK FOR UPDATE to install it."); return; }
        var answer = MessageBox.Show(this, "Version " + release.Version + " is ready to install.\n\n" + (release.Notes ?? "No release notes supplied."), "Denied Ground update", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
        if (answer == DialogResult.Yes) await Install(release);
    }

    /// <summary>
    /// Starts the entry point saved at install time through the shell, with its own folder as the
    /// working directory. Failures go to the status bar.
    /// </summary>
    private void PlayClick(object? sender, EventArgs e)
    {
        try
        {
            var exe = Path.Combine(state.InstallPath, state.EntryPoint);
            if (!File.Exists(exe)) throw new FileNotFoundException("Game executable not found.", exe);
            Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = Path.GetDirectoryName(exe)!, UseShellExecute = true });
            SetStatus("Denied Ground launched.");
        }
        catch (Exception ex) { SetStatus("ERROR: " + ex.Message); }
    }

    /// <summary>
    /// Asks for a folder if none is set, then downloads the manifest's files one after another.
    /// InstalledVersion and EntryPoint are saved only after every file has passed verification, so
    /// a failure partway leaves the previous version recorded.
    /// </summary>
    private async Task Install(ReleaseManifest release)
    {
        EnsureToken();
        if (string.IsNullOrWhiteSpace(state.InstallPath))
        {
            using var dialog = new FolderBrowserDialog { Description = "Choose an empty or existing Denied Ground install folder" };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            state.InstallPath = dialog.SelectedPath;
        }
        Directory.CreateDirectory(state.InstallPath);
        // Disabling the button stops a second install from starting while this one runs. The
        // finally block re-enables it even on failure.
        progress.Visible = true; progress.Value = 0; primary.Enabled = false;
        try
        {
            // The percentage uses the summed sizes, e.g. 50 MB done of 200 MB gives 25.
            // Math.Max(1, total) avoids dividing by zero for an empty or zero-size manifest.
            long total = release.Files.Sum(file => file.Size), done = 0;
            foreach (var file in release.Files)
            {
                var target = SafeInstallPath(file.Path);
                // Bytes resumed from a .part file are reported once the server accepts the range.
                await DownloadFile(release.ReleaseId, file.Path, target, file.Size, file.Sha256, advance => { done += advance; progress.Value = (int)Math.Min(100, done * 100 / Math.Max(1, total)); SetStatus("Downloading " + file.Path + "  " + (done / 1048576) + " MB / " + (total / 1048576) + " MB"); });
            }
            state.InstalledVersion = release.Version; state.EntryPoint = release.EntryPoint; SaveState(); RefreshIdentity();
            primary.Text = "PLAY DENIED GROUND"; primary.Click -= PlayClick; primary.Click += PlayClick;
            SetStatus("Installation verified. Denied Ground is ready.");
        }
        finally { primary.Enabled = true; progress.Visible = false; }
    }

    /// <summary>
    /// Maps a manifest path with either slash style onto the install folder. It rejects any path
    /// that resolves outside that folder, such as "../x.exe", and creates the parent directories of
    /// an accepted one.
    /// </summary>
    private string SafeInstallPath(string releasePath)
    {
        var safe = releasePath.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
        var target = Path.GetFullPath(Path.Combine(state.InstallPath, safe));
        var root = Path.GetFullPath(state.InstallPath);
        // The trailing separator stops a sibling such as "C:\Games\DG2" from passing as inside
        // "C:\Games\DG".
        if (!root.EndsWith(Path.DirectorySeparatorChar)) root += Path.DirectorySeparatorChar;
        if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Unsafe release file path.");
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        return target;
    }

    /// <summary>
    /// Downloads into target + ".part", resuming from the bytes already there. The finished file
    /// replaces the target only when its length and SHA-256 both match the manifest.
    /// </summary>
    private async Task DownloadFile(string releaseId, string releasePath, string target, long expected, string expectedHash, Action<long> progressUpdate)
    {
        var part = target + ".part";
        long existing = File.Exists(part) ? new FileInfo(part).Length : 0;
        // A partial file bigger than the expected size cannot be a valid prefix, and one of exactly
        // that size leaves no range to ask for, so the download starts over.
        if (existing >= expected) { File.Delete(part); existing = 0; }
        // Each path segment is escaped on its own so the slashes between segments stay intact.
        using var request = new HttpRequestMessage(HttpMethod.Get, BaseUrl + "/api/launcher/download/" + Uri.EscapeDataString(releaseId) + "/" + string.Join("/", releasePath.Split('/').Select(Uri.EscapeDataString)));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", state.Token);
        // An open-ended range asks for everything from the current partial length onward.
        if (existing > 0) request.Headers.Range = new RangeHeaderValue(existing, null);
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        // A 200 in answer to a range request means the server sent the whole file, so the old
        // partial data is discarded to avoid appending a duplicate.
        if (response.StatusCode == System.Net.HttpStatusCode.OK && existing > 0) { File.Delete(part); existing = 0; }
        response.EnsureSuccessStatusCode();
        if (existing > 0) progressUpdate(existing);
        using (var source = await response.Content.ReadAsStreamAsync())
        using (var output = new FileStream(part, FileMode.Append, FileAccess.Write, FileShare.None))
        {
            var buffer = new byte[1024 * 1024]; int read;
            // A 1 MiB buffer is used, and progress is credited per chunk written.
            while ((read = await source.ReadAsync(buffer)) > 0) { await output.WriteAsync(buffer.AsMemory(0, read)); progressUpdate(read); }
        }
        // The hash comparison is case-sensitive against HashFile's lowercase hex, so the
        // manifest's Sha256 must be lowercase too.
        if (new FileInfo(part).Length != expected || await HashFile(part) != expectedHash) { File.Delete(part); throw new InvalidOperationException("Integrity check failed for " + releasePath + ". The partial file was removed."); }
        // Overwrites any earlier copy of the file in place.
        File.Move(part, target, true);
    }

    /// <summary>
    /// Streams the file through SHA-256 and returns 64 lowercase hex characters.
    /// </summary>
    private static async Task<string> HashFile(string file)
    {
        using var stream = File.OpenRead(file);
        var bytes = await SHA256.HashDataAsync(stream);
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    private void EnsureToken() { if (string.IsNullOrWhiteSpace(state.Token)) throw new InvalidOperationException("Sign in is required."); }
    private static JsonContent JsonContent(object value) => System.Net.Http.Json.JsonContent.Create(value);
    /// <summary>
    /// Uses the server's "error" field when the body is JSON that has one, and falls back to the
    /// raw body text otherwise.
    /// </summary>
    private static string ReadError(string text) { try { return JsonSerializer.Deserialize<ErrorReply>(text, JsonOptions())?.Error ?? text; } catch { return text; } }
    /// <summary>
    /// Case-insensitive matching lets camelCase server JSON bind to the PascalCase properties.
    /// </summary>
    private static JsonSerializerOptions JsonOptions() => new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Applies server, channel and install folder only on OK. The refresh that follows resets the
    /// button away from PLAY until a new check runs.
    /// </summary>
    private void OpenSettings()
    {
        using var dialog = new SettingsDialog(state);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        state.ServerUrl = dialog.ServerUrl; state.Channel = dialog.Channel; state.InstallPath = dialog.InstallPath;
        SaveState(); RefreshIdentity(); SetStatus("Launcher settings saved.");
    }

    private void OpenDeveloperArea()
    {
        // The role is checked again here rather than relying on the button's visibility alone.
        if (!string.Equals(state.Role, "admin", StringComparison.OrdinalIgnoreCase)) return;
        using var dialog = new DeveloperDialog(BaseUrl, state.Email);
        dialog.ShowDialog(this);
    }
}

/// <summary>
/// Everything the launcher persists between runs, serialized as-is to the state file. Empty strings
/// mean "not set". ServerUrl is nullable so BaseUrl can supply its default.
/// </summary>
public sealed class LauncherState
{
    public string? ServerUrl { get; set; }
    public string Channel { get; set; } = "stable";
    public string Token { get; set; } = "";
    public string Email { get; set; } = "";
    public string Role { get; set; } = "";
    public string TokenExpiresAt { get; set; } = "";
    public string InstallPath { get; set; } = "";
    public string InstalledVersion { get; set; } = "";
    public string LatestVersion { get; set; } = "";
    public string EntryPoint { get; set; } = "";
}
