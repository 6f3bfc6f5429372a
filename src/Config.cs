using System.IO;
using System.Security.Cryptography;

namespace WelveVel;

/// <summary>
/// Launcher settings: the site the news and releases come from, which hosts count as the
/// site, and the check of the release manifest's signature.
/// </summary>
public static class Config
{
    /// <summary>
    /// Base URL of the site (news API and launcher releases), ending in a slash so relative
    /// paths append to it. WELVEVEL_SITE_URL overrides the main site.
    /// </summary>
    public static string SiteUrl =>
        Environment.GetEnvironmentVariable("WELVEVEL_SITE_URL") ?? "https://mubiaonline.example/";

    /// <summary>The main site and its subdomains, ignoring case; nothing else.</summary>
    public static bool IsTrustedSiteHost(string host)
        => host.Equals("mubiaonline.example", StringComparison.OrdinalIgnoreCase)
           || host.EndsWith(".mubiaonline.example", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// ECDSA P-256 / SHA-256 signature over the manifest's raw bytes, checked against the PEM
    /// public key in the file that WELVEVEL_RELEASE_KEY names. With no key set, or one that
    /// can't be read, nothing verifies, so no update is applied.
    /// </summary>
    public static bool VerifyRelease(byte[] json, byte[] sig)
    {
        try
        {
            var path = Environment.GetEnvironmentVariable("WELVEVEL_RELEASE_KEY");
            if (string.IsNullOrEmpty(path))
                return false;
            using var key = ECDsa.Create();
            key.ImportFromPem(File.ReadAllText(path));
            return key.VerifyData(json, sig, HashAlgorithmName.SHA256);
        }
        catch
        {
            return false;
        }
    }
}
