/*
 * Checks the launcher's install path end to end against the shared release server. Each test
 * publishes a real build through the publisher, opens a launcher form on a fresh folder with a
 * player's token, and drives the form's methods through the Ui helper. A build holds a small
 * console program compiled at test time and a 300000-byte data file, so comparing build and
 * install byte for byte checks the download. The tests cover install then update, a refused path
 * outside the install folder, a failed hash check, resuming a .part file, and starting the
 * installed entry point.
 */
using System.CodeDom.Compiler;
using System.Text.Json;
using DeniedGroundLauncher;
using static ReleaseServerFixture;

[Collection("server")]
public class InstallTests(ReleaseServerFixture server)
{
    /// <summary>
    /// A relative release path with a subfolder and a space, used as the manifest path and also
    /// under the build and install folders.
    /// </summary>
    private const string Data = "Content/data file.bin";

    /// <summary>Publishes a build whose entry point is a console program that Mono runs: it writes played.txt.</summary>
    private string PublishGame(string channel, string version, byte seed)
    {
        string build = server.NewFolder("game");
        Directory.CreateDirectory(Path.Combine(build, "Content"));
        // A real executable is compiled rather than a placeholder written, so the play test can
        // check that launching runs it with the install folder as its working directory.
        var compiled = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(
            new CompilerParameters { GenerateExecutable = true, OutputAssembly = Path.Combine(build, "Game.exe") },
            "class Game { static void Main() { System.IO.File.WriteAllText(\"played.txt\", System.Environment.CurrentDirectory); } }");
        Assert.Empty(compiled.Errors);
        // The data bytes are i*seed wrapped to a byte. For example, seed 3 gives 0, 3, 6, … and
        // wraps at i=86 to 2. Builds with different seeds therefore have different data files, so
        // an update must replace the file.
        File.WriteAllBytes(Path.Combine(build, Data), Enumerable.Range(0, 300000).Select(i => (byte)(i * seed)).ToArray());
        // Publishing runs the real publisher in a terminal, and its output must report the version
        // or the test stops here.
        Assert.Contains("Published " + version, server.Publish(Admin, AdminPassword, build, version, "Game.exe", channel).Output);
        return build;
    }

    /// <summary>
    /// Every form starts signed in as the player with installed version 0.9. A saved 0.9 after a
    /// failed install therefore shows that the install left the record alone.
    /// </summary>
    private LauncherForm Open(string folder, string channel, string install) => Ui.Open(folder, new LauncherState
        { ServerUrl = server.Url, Channel = channel, Token = server.Token(Player, PlayerPassword), Email = Player, Role = "player", InstallPath = install, InstalledVersion = "0.9" });

    /// <summary>
    /// The manifest is read into the launcher's own record type with case-insensitive names,
    /// because the server writes camelCase properties such as entryPoint.
    /// </summary>
    private ReleaseManifest Manifest(string channel) => JsonSerializer.Deserialize<ReleaseManifest>(server.Manifest(channel).Body.GetRawText(), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;

    private static void AssertSameFiles(string build, string install)
    {
        foreach (string path in new[] { "Game.exe", Data })
            Assert.Equal(File.ReadAllBytes(Path.Combine(build, path)), File.ReadAllBytes(Path.Combine(install, path)));
    }

    [Fact]
    public void InstallsAPublishedReleaseAndUpdatesItToANewerOne() => Ui.Run(() =>
    {
        string build = PublishGame("install", "1.0", 3), folder = server.NewFolder("launcher"), install = Path.Combine(folder, "game");
        var form = Open(folder, "install", install);
        // The handler for the update prompt is registered before the call that shows it, and it
        // answers Yes so the install goes ahead.
        Ui.WhenShown("Denied Ground update", box => Ui.Click(box, "Yes"));
        Ui.Wait(Ui.Call(form, "PrimaryAction"));
        Assert.Equal("Installation verified. Denied Ground is ready.", Ui.Status(form));
        AssertSameFiles(build, install);
        Assert.Equal(("1.0", "Game.exe"), (Ui.Saved(folder).InstalledVersion, Ui.Saved(folder).EntryPoint));
        Assert.Equal(("INSTALLED VERSION: 1.0", "PLAY DENIED GROUND"), (Ui.Field<Label>(form, "version").Text, Ui.Field<Button>(form, "primary").Text));

        // With nothing newer on the channel, a second PrimaryAction reports the current release
        // instead of installing again.
        Ui.Wait(Ui.Call(form, "PrimaryAction"));
        Assert.Equal("You are on the current release: 1.0", Ui.Status(form));

        // Publishing 1.1 on the same channel gives it the higher publish order, so the manifest
        // now returns it. Seed 7 makes its data file differ from 1.0's.
        string newer = PublishGame("install", "1.1", 7);
        Ui.WhenShown("Denied Ground update", box => Ui.Click(box, "Yes"));
        Ui.Wait(Ui.Call(form, "PrimaryAction"));
        AssertSameFiles(newer, install);
        Assert.Equal("1.1", Ui.Saved(folder).InstalledVersion);
    });

    [Fact]
    public void APathOutsideTheInstallFolderIsRefusedBeforeItIsWritten() => Ui.Run(() =>
    {
        string folder = server.NewFolder("launcher");
        var form = Open(folder, "unsafe", Path.Combine(folder, "game"));
        // This manifest is built by hand. Its only file climbs out of the install folder with ..,
        // and the expected message shows that the path check fires before the size or hash matter.
        var release = new ReleaseManifest("r", "6.6", "unsafe", "Game.exe", "", new List<ReleaseFile> { new("../outside.txt", 1, "00") });
        var error = Assert.Throws<InvalidOperationException>(() => Ui.Wait(Ui.Call(form, "Install", release)));
        Assert.Equal("Unsafe release file path.", error.Message);
        // Neither the file nor its .part download may appear in the launcher folder, which is the
        // parent of the install folder where ../ would land.
        Assert.False(File.Exists(Path.Combine(folder, "outside.txt")) || File.Exists(Path.Combine(folder, "outside.txt.part")));
    });

    [Fact]
    public void AFileThatFailsItsCheckIsRemovedAndKeepsThePreviousVersion() => Ui.Run(() =>
    {
        PublishGame("integrity", "1.0", 5);
        string folder = server.NewFolder("launcher"), install = Path.Combine(folder, "game");
        var form = Open(folder, "integrity", install);
        var release = Manifest("integrity");
        int index = release.Files.FindIndex(file => file.Path == Data);
        // Only the listed hash is replaced. The downloaded bytes still match the size but fail the
        // hash check.
        release.Files[index] = release.Files[index] with { Sha256 = new string('0', 64) };
        var error = Assert.Throws<InvalidOperationException>(() => Ui.Wait(Ui.Call(form, "Install", release)));
        Assert.Equal("Integrity check failed for " + Data + ". The partial file was removed.", error.Message);
        Assert.False(File.Exists(Path.Combine(install, Data + ".part")) || File.Exists(Path.Combine(install, Data)));
        // The saved installed version is still the 0.9 that Open wrote.
        Assert.Equal("0.9", Ui.Saved(folder).InstalledVersion);
    });

    [Fact]
    public void APartFileIsResumedAndItsBytesAreReported() => Ui.Run(() =>
    {
        string build = PublishGame("resume", "1.0", 11), folder = server.NewFolder("launcher"), install = Path.Combine(folder, "game");
        var form = Open(folder, "resume", install);
        var release = Manifest("resume");
        byte[] whole = File.ReadAllBytes(Path.Combine(build, Data));
        string target = Path.Combine(install, "Content", "data file.bin");
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // The first 12345 bytes are written as a .part file, as an interrupted download would
        // leave it.
        File.WriteAllBytes(target + ".part", whole.Take(12345).ToArray());
        var reported = new List<long>();
        // DownloadFile is called directly with the full size and the listed hash, and each
        // progress report is appended to reported.
        Ui.Wait(Ui.Call(form, "DownloadFile", release.ReleaseId, Data, target, (long)whole.Length, release.Files.Single(f => f.Path == Data).Sha256, new Action<long>(reported.Add)));
        // The first report is the 12345 bytes already on disk, and the total equals the whole
        // length. For 300000 bytes, the later reads therefore add up to 287655.
        Assert.Equal((12345L, whole.LongLength), (reported[0], reported.Sum()));
        Assert.Equal(whole, File.ReadAllBytes(target));
        Assert.False(File.Exists(target + ".part"));
    });

    [Fact]
    public void PlayStartsTheInstalledEntryPointInItsFolder() => Ui.Run(() =>
    {
        PublishGame("play", "1.0", 13);
        string folder = server.NewFolder("launcher"), install = Path.Combine(folder, "game");
        var form = Open(folder, "play", install);
        Ui.Wait(Ui.Call(form, "Install", Manifest("play")));
        // A click on PLAY DENIED GROUND only plays: no update check offers the newer release.
        PublishGame("play", "1.1", 17);
        bool asked = false;
        Ui.WhenShown("Denied Ground update", box => { asked = true; Ui.Click(box, "No"); });
        // The click goes through the button's OnClick, as a user's would, rather than through
        // PrimaryAction.
        Ui.Call(Ui.Field<Button>(form, "primary"), "OnClick", EventArgs.Empty);
        Assert.Equal("Denied Ground launched.", Ui.Status(form));
        string played = Path.Combine(install, "played.txt");
        // The game runs as its own process, so the test polls until played.txt holds the working
        // directory that the game wrote.
        Ui.Until(() => File.Exists(played) && File.ReadAllText(played).Length > 0);
        Assert.Equal(install, File.ReadAllText(played));
        // Waits up to two seconds for an update prompt that must not appear.
        var end = DateTime.UtcNow.AddSeconds(2);
        Ui.Until(() => asked || DateTime.UtcNow > end);
        Assert.False(asked);
        Assert.Equal("PLAY DENIED GROUND", Ui.Field<Button>(form, "primary").Text);

        File.Delete(Path.Combine(install, "Game.exe"));
        // With the entry point deleted, PlayClick reports the missing executable instead of
        // starting anything.
        Ui.Call(form, "PlayClick", null, EventArgs.Empty);
        Assert.Equal("ERROR: Game executable not found.", Ui.Status(form));
    });
}
