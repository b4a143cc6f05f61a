/*
 * Runs the bundled publisher as a user would, mostly through the fixture's terminal-backed
 * Publish. It checks the publisher's argument rules, its output, and what the server then lists
 * for the channel. Each test uses its own build folder and channel so that results stay apart.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using static ReleaseServerFixture;

[Collection("server")]
public class PublisherTests(ReleaseServerFixture server)
{
    [Fact]
    public void FewerThanFiveArgumentsPrintUsageAndCreateNothing()
    {
        string folder = server.NewFolder("usage");
        // Four arguments are passed, one short of the five required. The empty folder is the
        // working directory, so any file the publisher created there would be caught.
        var process = Process.Start(new ProcessStartInfo("mono", $"\"{PublisherExe}\" {server.Url} {Admin} \"{folder}\" 1.0")
            { UseShellExecute = false, RedirectStandardError = true, WorkingDirectory = folder })!;
        string error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.StartsWith("Usage: DeniedGroundPublisher <server-url> <admin-email> <build-folder> <version> <entry-point> [channel]", error);
        Assert.Empty(Directory.EnumerateFileSystemEntries(folder));
    }

    [Fact]
    public void PublishesABuildFolderThatTheLaunchersManifestThenLists()
    {
        string build = server.NewFolder("build");
        Directory.CreateDirectory(Path.Combine(build, "Content", "Maps"));
        File.WriteAllBytes(Path.Combine(build, "Content", "Maps", "Big Map.pak"), Enumerable.Range(0, 70000).Select(i => (byte)i).ToArray());
        File.WriteAllText(Path.Combine(build, "Game.exe"), "entry");
        // The file name about.txt starts lower case, so ordinal order puts it after the
        // capitalised paths, and the expected list below is in that order.
        File.WriteAllText(Path.Combine(build, "about.txt"), "lower case sorts last ordinally");

        var (code, output) = server.Publish(Admin, AdminPassword, build, "1.2.3", "Game.exe", "publish");
        Assert.True(code == 0, output);
        // The typed password must not be echoed into the terminal output.
        Assert.DoesNotContain(AdminPassword, output);
        Assert.Contains("Content/Maps/Big Map.pak… verified", output);
        Assert.Contains("Published 1.2.3 to publish. Authorized launchers can now update.", output);

        var (status, manifest) = server.Manifest("publish");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal(("1.2.3", "Game.exe"), (manifest.GetProperty("version").GetString(), manifest.GetProperty("entryPoint").GetString()));
        // Each expected manifest line is the path with / separators, the size, and a lowercase hex
        // SHA-256 computed here. The manifest must list the files in exactly this order.
        var expected = new[] { "Content/Maps/Big Map.pak", "Game.exe", "about.txt" }.Select(path =>
        {
            using var stream = File.OpenRead(Path.Combine(build, path));
            return $"{path} {stream.Length} {BitConverter.ToString(SHA256.Create().ComputeHash(stream)).Replace("-", "").ToLowerInvariant()}";
        });
        Assert.Equal(expected, manifest.GetProperty("files").EnumerateArray().Select(f => $"{f.GetProperty("path")} {f.GetProperty("size")} {f.GetProperty("sha256")}"));
    }

    [Fact]
    public void AnEntryPointOutsideTheFolderLeavesNoReleaseOnTheChannel()
    {
        string build = server.NewFolder("build");
        File.WriteAllText(Path.Combine(build, "Game.exe"), "entry");
        // Missing.exe is not in the build folder, so the publisher fails, and the channel's
        // manifest answers 404.
        var (code, output) = server.Publish(Admin, AdminPassword, build, "1.0", "Missing.exe", "no-entry");
        Assert.NotEqual(0, code);
        Assert.Contains("Entry point is not inside the build folder: Missing.exe", output);
        Assert.Equal(HttpStatusCode.NotFound, server.Manifest("no-entry").Status);
    }

    [Fact]
    public void ARejectedSignInPrintsTheServersError()
    {
        string build = server.NewFolder("build");
        File.WriteAllText(Path.Combine(build, "Game.exe"), "entry");
        var (code, output) = server.Publish(Admin, "wrong", build, "1.0", "Game.exe", "rejected");
        Assert.NotEqual(0, code);
        Assert.Contains("Invalid email or password.", output);
    }
}
