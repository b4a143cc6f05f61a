namespace DeniedGroundLauncher;

/// <summary>
/// AuthReply and ReleaseManifest are shapes for JSON replies; ReleaseFile pairs each path with a
/// size and SHA-256 hash for checking.
/// </summary>
public sealed record AuthReply(string Token, string Email, string ExpiresAt, string Role);
public sealed record ReleaseManifest(string ReleaseId, string Version, string Channel, string EntryPoint, string Notes, List<ReleaseFile> Files);
public sealed record ReleaseFile(string Path, long Size, string Sha256);
public sealed record ErrorReply(string Error);
