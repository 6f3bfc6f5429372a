namespace WelveVel;

/// <summary>
/// An available launcher release: version, download URL, size in bytes and SHA-256 digest.
/// </summary>
public record LauncherRelease(
    string Version,
    string Url,
    long Size,
    string Sha256);
