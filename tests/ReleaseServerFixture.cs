/*
 * Shared xUnit fixture for every test class in the server collection. One release server process,
 * one temp folder and one HttpClient serve the whole run, and parallel test runs are turned off so
 * tests use them one at a time. The constructor picks a free port, starts the server with an admin
 * and a player account, and polls until it answers. Publish, Token and Manifest are the helpers
 * the tests use to publish, sign in and read a channel's manifest.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Starts the release server stand-in on a free loopback port with a temp data folder, and runs
/// the DeniedGroundPublisher.exe bundled in DeveloperTools/ as its user does, in a terminal.
/// </summary>
public sealed class ReleaseServerFixture : IDisposable
{
    public const string Admin = "admin@test.example", AdminPassword = "adminpass", Player = "player@test.example", PlayerPassword = "playerpass";
    /// <summary>
    /// The publisher is expected beside the test assembly under DeveloperTools. One test moves it
    /// away and back, so the path is shared.
    /// </summary>
    public static readonly string PublisherExe = Path.Combine(AppContext.BaseDirectory, "DeveloperTools", "DeniedGroundPublisher.exe");
    public string Url { get; }
    public string Temp { get; } = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dg-tests-" + Guid.NewGuid().ToString("N"))).FullName;
    private readonly Process server;
    private readonly HttpClient http = new();

    public ReleaseServerFixture()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        // Binding port 0 lets the operating system pick a free port, which is read and then
        // released for the server to use.
        listener.Start(); int port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
        Url = "http://127.0.0.1:" + port;
        // The server DLL path comes from the assembly metadata entry keyed ReleaseServer, and
        // Single throws if that entry is absent or repeated.
        string dll = typeof(ReleaseServerFixture).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "ReleaseServer").Value!;
        server = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {Url} --data \"{Path.Combine(Temp, "server")}\" --account {Admin}:{AdminPassword}:admin --account {Player}:{PlayerPassword}:player")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
        // Both outputs are read asynchronously so that the server never blocks on a full pipe.
        server.BeginOutputReadLine(); server.BeginErrorReadLine();
        for (int i = 0; ; i++)
        {
            // Any reply, even a 401, means the server is listening. The filter stops catching
            // after 200 tries of 100 ms or once the process has exited, and the exception then
            // surfaces.
            try { http.GetAsync(Url + "/api/launcher/manifest").Result.Dispose(); break; }
            catch when (i < 200 && !server.HasExited) { Thread.Sleep(100); }
        }
    }

    public string NewFolder(string name) => Directory.CreateDirectory(Path.Combine(Temp, name + "-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>Runs the publisher in a pseudo-terminal (util-linux script) and types the password at its prompt.</summary>
    public (int ExitCode, string Output) Publish(string email, string password, params string[] args)
    {
        // Each argument is wrapped in single quotes for the shell that script runs, so paths with
        // spaces stay one argument.
        string command = "mono " + string.Join(" ", new[] { PublisherExe, Url, email }.Concat(args).Select(a => "'" + a + "'"));
        // script -qec runs the command in a pseudo-terminal without its own messages and returns
        // the command's exit code, with /dev/null as its typescript file.
        var process = Process.Start(new ProcessStartInfo("script", "-qec \"" + command + "\" /dev/null")
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true })!;
        var output = new StringBuilder();
        process.BeginErrorReadLine();
        // Output is read in character chunks rather than lines, because the password prompt ends
        // without a newline.
        var reader = Task.Run(() => { var buffer = new char[256]; int read; while ((read = process.StandardOutput.Read(buffer, 0, buffer.Length)) > 0) lock (output) output.Append(buffer, 0, read); });
        // Waits up to 30 seconds (300 × 100 ms) for the prompt. The password is typed afterwards
        // in any case, unless the process has already exited.
        for (int i = 0; i < 300 && !process.HasExited; i++) { lock (output) if (output.ToString().Contains("password: ")) break; Thread.Sleep(100); }
        if (!process.HasExited) { process.StandardInput.Write(password + "\r"); process.StandardInput.Flush(); }
        // Two minutes are allowed for the upload and publish.
        Assert.True(process.WaitForExit(120000), "The publisher did not finish: " + output);
        reader.Wait(5000);
        lock (output) return (process.ExitCode, output.ToString());
    }

    public string Token(string email, string password)
    {
        using var reply = http.PostAsync(Url + "/api/launcher/auth", new StringContent(JsonSerializer.Serialize(new { email, password }), Encoding.UTF8, "application/json")).Result;
        return JsonDocument.Parse(reply.EnsureSuccessStatusCode().Content.ReadAsStringAsync().Result).RootElement.GetProperty("token").GetString()!;
    }

    /// <summary>GET /api/launcher/manifest with a player's token: the status and the body.</summary>
    public (HttpStatusCode Status, JsonElement Body) Manifest(string channel)
    {
        // The channel is escaped for the query string.
        using var request = new HttpRequestMessage(HttpMethod.Get, Url + "/api/launcher/manifest?channel=" + Uri.EscapeDataString(channel));
        // Each call signs in again to get a fresh player token.
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", Token(Player, PlayerPassword));
        using var reply = http.SendAsync(request).Result;
        // Clone gives an element that does not depend on the parsed document.
        return (reply.StatusCode, JsonDocument.Parse(reply.Content.ReadAsStringAsync().Result).RootElement.Clone());
    }

    public void Dispose()
    {
        // Kill throws InvalidOperationException when the process has already exited, and that is
        // ignored.
        try { server.Kill(); server.WaitForExit(10000); } catch (InvalidOperationException) { }
        // A temp folder that cannot be fully deleted is left behind rather than failing the run.
        try { Directory.Delete(Temp, true); } catch (IOException) { }
    }
}

[CollectionDefinition("server")]
public sealed class ServerCollection : ICollectionFixture<ReleaseServerFixture> { }
