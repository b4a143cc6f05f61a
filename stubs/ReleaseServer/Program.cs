// STAND-IN for the release server that DeniedGroundPublisher and DeniedGroundLauncher call; the
// real service can't be had here. It serves only the endpoints those two programs call, signs in
// only the accounts given at start, and keeps releases, uploaded files and tokens in a data folder:
//   dotnet ReleaseServer.dll --urls http://127.0.0.1:5080 --data ./release-data \
//       --account admin@example.test:adminpass:admin --account player@example.test:playerpass:player
using System.Security.Cryptography;
using System.Text.Json;

var accounts = new Dictionary<string, (string Password, string Role)>(StringComparer.OrdinalIgnoreCase);
string data = "release-data";
for (int i = 0; i + 1 < args.Length; i++)
{
    if (args[i] == "--data") data = args[i + 1];
    if (args[i] != "--account") continue;
    string value = args[i + 1];
    int first = value.IndexOf(':'), last = value.LastIndexOf(':');
    if (first < 0 || last == first) throw new ArgumentException("--account takes email:password:role, not " + value);
    accounts[value[..first]] = (value[(first + 1)..last], value[(last + 1)..]);
}
data = Path.GetFullPath(data);
Directory.CreateDirectory(data);
string storePath = Path.Combine(data, "store.json");
Store store = File.Exists(storePath) ? JsonSerializer.Deserialize<Store>(File.ReadAllText(storePath))! : new Store();
object gate = new();

var builder = WebApplication.CreateBuilder(args);
// Build files may be far larger than Kestrel's default 30 MB request body limit.
builder.WebHost.ConfigureKestrel(options => options.Limits.MaxRequestBodySize = null);
var app = builder.Build();

void Save() => File.WriteAllText(storePath, JsonSerializer.Serialize(store));
string FilePath(Release release, int index) => Path.Combine(data, "files", release.ReleaseId, index.ToString());
IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);
Release? Find(string releaseId) { lock (gate) return store.Releases.Find(release => release.ReleaseId == releaseId); }

// Issues a random token for a known account whose password matches, else returns null.
Session? SignIn(string? email, string? password)
{
    if (email is null || !accounts.TryGetValue(email, out var account) || account.Password != password) return null;
    var session = new Session(Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant(), email, account.Role, DateTimeOffset.UtcNow.AddHours(12));
    lock (gate) { store.Tokens[session.Token] = session; Save(); }
    return session;
}

// Null when the request carries a known, unexpired bearer token (of an admin, where asked).
IResult? Deny(HttpRequest request, bool admin)
{
    string header = request.Headers.Authorization.ToString();
    Session? session = null;
    lock (gate) if (header.StartsWith("Bearer ")) store.Tokens.TryGetValue(header[7..], out session);
    if (session is null || session.ExpiresAt <= DateTimeOffset.UtcNow) return Error(401, "Sign in is required.");
    return admin && session.Role != "admin" ? Error(403, "Administrator access is required.") : null;
}

app.MapPost("/api/publisher/auth", (Credentials body) =>
{
    Session? session = SignIn(body.Username, body.Password);
    if (session is null) return Error(401, "Invalid email or password.");
    return session.Role != "admin" ? Error(403, "Administrator access is required.") : Results.Ok(new { session.Token, session.ExpiresAt, session.Email });
});

app.MapPost("/api/launcher/auth", (Credentials body) =>
{
    Session? session = SignIn(body.Email, body.Password);
    return session is null ? Error(401, "Invalid email or password.") : Results.Ok(new { session.Token, session.Email, session.ExpiresAt, session.Role });
});

app.MapPost("/api/publisher/releases", (HttpRequest request, Release draft) =>
{
    if (Deny(request, true) is { } denied) return denied;
    if (string.IsNullOrWhiteSpace(draft.Version) || string.IsNullOrWhiteSpace(draft.Channel) || draft.Files.Count == 0)
        return Error(400, "A draft needs a version, a channel and at least one file.");
    draft.ReleaseId = Guid.NewGuid().ToString("N"); draft.Uploaded.Clear(); draft.PublishOrder = 0;
    lock (gate) { store.Releases.Add(draft); Save(); }
    return Results.Ok(new { draft.ReleaseId });
});

app.MapPut("/api/publisher/releases/{releaseId}/files/{**path}", async (HttpRequest request, string releaseId, string path) =>
{
    if (Deny(request, true) is { } denied) return denied;
    Release? release = Find(releaseId);
    if (release is null) return Error(404, "Unknown release " + releaseId + ".");
    if (release.PublishOrder > 0) return Error(400, "Release " + releaseId + " is already published.");
    int index = release.Files.FindIndex(file => file.Path == path);
    if (index < 0) return Error(400, path + " is not listed in the draft.");
    string target = FilePath(release, index), temp = target + ".upload";
    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
    using (var output = File.Create(temp)) await request.Body.CopyToAsync(output);
    long size = new FileInfo(temp).Length;
    string hash;
    using (var input = File.OpenRead(temp)) hash = Convert.ToHexString(await SHA256.HashDataAsync(input)).ToLowerInvariant();
    FileSpec spec = release.Files[index];
    string? failure = size != spec.Size ? $"{path}: size {size} does not match the listed {spec.Size}."
        : !string.Equals(hash, spec.Sha256, StringComparison.OrdinalIgnoreCase) ? $"{path}: SHA-256 {hash} does not match the listed {spec.Sha256}." : null;
    if (failure is not null) { File.Delete(temp); return Error(400, failure); }
    File.Move(temp, target, true);
    lock (gate) { release.Uploaded.Add(path); Save(); }
    return Results.Ok(new { path, size, sha256 = hash });
});

app.MapPost("/api/publisher/releases/{releaseId}/publish", (HttpRequest request, string releaseId) =>
{
    if (Deny(request, true) is { } denied) return denied;
    Release? release = Find(releaseId);
    if (release is null) return Error(404, "Unknown release " + releaseId + ".");
    lock (gate)
    {
        var missing = release.Files.Where(file => !release.Uploaded.Contains(file.Path)).Select(file => file.Path).ToList();
        if (missing.Count > 0) return Error(400, "Not every file was uploaded and verified: " + string.Join(", ", missing));
        if (release.PublishOrder == 0) release.PublishOrder = store.Releases.Max(other => other.PublishOrder) + 1;
        Save();
    }
    return Results.Ok(new { release.ReleaseId, release.Version, release.Channel });
});

app.MapGet("/api/launcher/manifest", (HttpRequest request, string? channel) =>
{
    if (Deny(request, false) is { } denied) return denied;
    channel ??= "stable";
    Release? release;
    lock (gate) release = store.Releases.Where(item => item.PublishOrder > 0 && item.Channel == channel).MaxBy(item => item.PublishOrder);
    return release is null ? Error(404, "No release has been published to channel " + channel + ".")
        : Results.Ok(new { release.ReleaseId, release.Version, release.Channel, release.EntryPoint, release.Notes, release.Files });
});

app.MapGet("/api/launcher/download/{releaseId}/{**path}", (HttpRequest request, string releaseId, string path) =>
{
    if (Deny(request, false) is { } denied) return denied;
    Release? release = Find(releaseId);
    int index = release is { PublishOrder: > 0 } ? release.Files.FindIndex(file => file.Path == path) : -1;
    return index < 0 ? Error(404, "No file " + path + " in a published release " + releaseId + ".")
        : Results.File(FilePath(release!, index), "application/octet-stream", enableRangeProcessing: true);
});

app.Run();

record Credentials(string? Username, string? Email, string? Password);
record Session(string Token, string Email, string Role, DateTimeOffset ExpiresAt);
record FileSpec(string Path, long Size, string Sha256);

class Release
{
    public string ReleaseId { get; set; } = "";
    public string Version { get; set; } = "";
    public string Channel { get; set; } = "";
    public string EntryPoint { get; set; } = "";
    public string? Notes { get; set; }
    public List<FileSpec> Files { get; set; } = new();
    public HashSet<string> Uploaded { get; set; } = new();
    // 0 while a draft; on publish, one more than any release before, so the highest is the latest.
    public int PublishOrder { get; set; }
}

class Store
{
    public Dictionary<string, Session> Tokens { get; set; } = new();
    public List<Release> Releases { get; set; } = new();
}
