/*
 * Publishes a build folder as a release in four steps: it signs in with the administrator
 * password, builds a manifest of every file with its size and SHA-256, creates a draft release
 * from that manifest, uploads each file, and then publishes the draft. The bearer token from
 * sign-in and the draft id from creation are used by every later request, so the steps must run in
 * this order.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

internal record AuthReply(string Token, string ExpiresAt, string Email);
internal record DraftReply(string ReleaseId);
internal record ErrorReply(string Error);
internal record FileSpec(string Path, long Size, string Sha256);
internal class Program {
    /// <summary>
    /// Arguments are server URL, email, folder, version and entry point, with an optional channel
    /// that defaults to "stable". With fewer than five arguments it prints usage and returns
    /// without doing anything.
    /// </summary>
    private static async Task Main(string[] args) {
        if (args.Length < 5) {
            Console.Error.WriteLine("Usage: DeniedGroundPublisher <server-url> <admin-email> <build-folder> <version> <entry-point> [channel]");
            return;
        }

        string server = args[0].TrimEnd('/');
        string username = args[1];
        string folder = Path.GetFullPath(args[2]);
        string version = args[3];
        // Backslashes become forward slashes so the entry point can be compared with the relative
        // paths in the manifest, which are normalized the same way.
        string entry = args[4].Replace('\\', '/');
        string channel = args.Length > 5 ? args[5] : "stable";

        if (!Directory.Exists(folder)) {
            throw new DirectoryNotFoundException(folder);
        }

        Console.Write("Administrator password: ");
        string password = ReadPassword();
        Console.WriteLine();

        // With an infinite timeout, HttpClient's default 100-second limit can't abort a large
        // upload.
        using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        HttpResponseMessage authResponse = await http.PostAsJsonAsync(
            server + "/api/publisher/auth",
            new { username, password });

        string authPayload = await authResponse.Content.ReadAsStringAsync();

        if (!authResponse.IsSuccessStatusCode) {
            throw new Exception(ReadError(authPayload));
        }

        // Only the token is used after this point, as the Bearer header on each later request.
        AuthReply auth = JsonSerializer.Deserialize<AuthReply>(authPayload, options);

        // Files are found recursively under the folder. Ordinal sorting makes the manifest order
        // stable whatever order the file system returns. Each file is read twice, once here for
        // hashing and once again when it is uploaded.
        List<FileSpec> files = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
            .Select(file => new FileSpec(Path.GetRelativePath(folder, file).Replace('\\', '/'),
                new FileInfo(file).Length,
                ComputeSha256(file)))
            .OrderBy(file => file.Path, StringComparer.Ordinal)
            .ToList();

        // The match ignores case, so "Game.exe" matches a file named "game.exe".
        if (!files.Any(file => string.Equals(file.Path, entry, StringComparison.OrdinalIgnoreCase))) {
            throw new Exception("Entry point is not inside the build folder: " + entry);
        }

        using var create = new HttpRequestMessage(HttpMethod.Post, server + "/api/publisher/releases") {
            Content = CreateJson(new {
                version,
                channel,
                entryPoint = entry,
                notes = "Published by Denied Ground Publisher",
                files
            })
        };
        create.Headers.Authorization = new AuthenticationHeaderValue("Bearer", auth.Token);

        using HttpResponseMessage createResponse = await http.SendAsync(create);

        string createPayload = await createResponse.Content.ReadAsStringAsync();

        if (!createResponse.IsSuccessStatusCode) {
            throw new Exception(ReadError(createPayload));
        }

        DraftReply draft = JsonSerializer.Deserialize<DraftReply>(createPayload, options);

        // Integer division truncates, so 5,000,000 bytes gives 4882 and then 4 MB, and a build
        // under 1 MiB shows 0 MB.
        Console.WriteLine("Draft " + draft.ReleaseId + " created. Uploading " + files.Count + " files (" + files.Sum(file => file.Size) / 1024 / 1024 + " MB)…");

        foreach (FileSpec file in files) {
            Console.Write("  " + file.Path + "… ");

            string path = Path.Combine(folder, file.Path.Replace('/', Path.DirectorySeparatorChar));
            using FileStream stream = File.OpenRead(path);

            // Each segment is escaped on its own so slashes still separate segments, for example
            // "my file/a.txt" becomes "my%20file/a.txt".
            string escaped = string.Join("/", file.Path.Split('/').Select(Uri.EscapeDataString));

            using var upload = new HttpRequestMessage(HttpMethod.Put,
                server + "/api/publisher/releases/" + Uri.EscapeDataString(draft.ReleaseId) + "/files/" + escaped) {
                Content = new StreamContent(stream)
            };
            upload.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            upload.Headers.Authorization = new AuthenticationHeaderValue("Bearer", auth.Token);

            using HttpResponseMessage uploaded = await http.SendAsync(upload);

            string uploadPayload = await uploaded.Content.ReadAsStringAsync();

            // The first failed upload throws, so the publish request below is never sent and the
            // draft stays unpublished.
            if (!uploaded.IsSuccessStatusCode) {
                throw new Exception(file.Path + ": " + ReadError(uploadPayload));
            }

            Console.WriteLine("verified");
        }

        using var publish = new HttpRequestMessage(HttpMethod.Post,
            server + "/api/publisher/releases/" + Uri.EscapeDataString(draft.ReleaseId) + "/publish");
        publish.Headers.Authorization = new AuthenticationHeaderValue("Bearer", auth.Token);

        using HttpResponseMessage published = await http.SendAsync(publish);

        string publishPayload = await published.Content.ReadAsStringAsync();

        if (!published.IsSuccessStatusCode) {
            throw new Exception(ReadError(publishPayload));
        }

        Console.WriteLine("Published " + version + " to " + channel + ". Authorized launchers can now update.");
    }

    /// <summary>
    /// The hash is read from a stream rather than loaded in memory. Lowercase hex is produced so
    /// the value has a fixed case in the manifest.
    /// </summary>
    static string ComputeSha256(string file) {
        using FileStream stream = File.OpenRead(file);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    static JsonContent CreateJson(object data) {
        // The object type parameter serializes the runtime type, including anonymous types.
        // JsonContent uses web defaults, so names become camelCase, such as "path", "size" and
        // "sha256".
        return JsonContent.Create<object>(data);
    }

    /// <summary>
    /// The error message is the server's "error" field when the body parses into one. If parsing
    /// fails or the field is null, the raw body is returned.
    /// </summary>
    static string ReadError(string value) {
        try {
            return JsonSerializer.Deserialize<ErrorReply>(value, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })?.Error ?? value;
        } catch {
            return value;
        }
    }

    /// <summary>
    /// Keys are read without echo. Backspace removes the last character and does nothing when the
    /// value is empty, and other control keys are ignored.
    /// </summary>
    static string ReadPassword() {
        string value = "";
        while (true) {
            ConsoleKeyInfo key = Console.ReadKey(true);
            if (key.Key == ConsoleKey.Enter) {
                return value;
            }
            if (key.Key == ConsoleKey.Backspace && value.Length > 0) {
                value = value[..^1];
            } else if (!char.IsControl(key.KeyChar)) {
                value += key.KeyChar;
            }
        }
    }
}
