using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace WelveVel;

/// <summary>
/// Auto-update of the launcher executable itself.
///
/// <para>A release is published as <c>launcher/launcher.json</c> plus
/// <c>launcher/launcher.sig</c>. The second file holds the base64 signature over
/// the manifest's exact raw bytes. That signature is checked by the
/// caller-supplied verifier.</para>
///
/// <para>Flow: fetch and verify the manifest -> compare versions -> download
/// the new exe into a <c>.part</c> file next to the running one. The download
/// can resume and is bounded by the declared size, a stall timeout and an
/// overall time limit -> check the SHA-256 -> <see cref="Swap"/> replaces the
/// exe and keeps the previous one as <c>.old</c>. <see cref="CleanupOld"/>
/// removes the leftovers on a later run.</para>
/// </summary>
public static class SelfUpdate
{
    /// <summary>
    /// Followed on the command line by the version that was just swapped in.
    /// </summary>
    public const string JustUpdatedArg = "--just-updated";

    /// <summary>Remote path of the manifest, relative to the release base URL.</summary>
    public const string ReleaseJsonPath = "launcher/launcher.json";

    /// <summary>Remote path of the signature over the manifest bytes.</summary>
    public const string ReleaseSigPath = "launcher/launcher.sig";

    /// <summary>Time without received data after which a download is abandoned.</summary>
    public static readonly TimeSpan DefaultIdleTimeout = TimeSpan.FromSeconds(30);

    /// <summary>Upper bound for a whole download.</summary>
    public static readonly TimeSpan DefaultMaxDuration = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Release asset paths live under <c>launcher/</c> and are deliberately
    /// boring: ASCII letters, digits, dots, underscores and dashes only.
    /// </summary>
    private static readonly Regex SafeUrl = new(
        @"^launcher/[A-Za-z0-9_\-][A-Za-z0-9._\-]*\z",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// \z rather than $, because $ also matches before a trailing newline.
    /// </summary>
    private static readonly Regex Sha256Hex = new("^[0-9A-Fa-f]{64}\\z", RegexOptions.CultureInvariant);

    /// <summary>
    /// Parse the release manifest. <paramref name="verify"/> must accept the
    /// signature over the raw manifest bytes first. After that only shape is
    /// checked: the version parses, the url is a plain
    /// <c>launcher/&lt;name&gt;</c>, the size is positive, and sha256 is
    /// exactly 64 hex chars. Returns null if any of that fails.
    /// </summary>
    public static LauncherRelease? ParseSigned(
        byte[] json, byte[] sig, Func<byte[], byte[], bool> verify)
    {
        try
        {
            // The signature covers the raw bytes, so it is checked before anything is parsed; a
            // verifier that throws also ends in null.
            if (!verify(json, sig))
                return null;

            var dto = JsonSerializer.Deserialize<ReleaseDto>(
                json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            if (dto?.Version is null || dto.Url is null || dto.Sha256 is null)
                return null;
            if (!TryParseVersion(dto.Version, out _))
                return null;
            // The pattern allows dots inside the name, so "launcher/a..b" would still match; this
            // check rejects any double dot.
            if (!SafeUrl.IsMatch(dto.Url) || dto.Url.Contains("..", StringComparison.Ordinal))
                return null;
            if (dto.Size <= 0 || !Sha256Hex.IsMatch(dto.Sha256))
                return null;

            return new LauncherRelease(dto.Version.Trim(), dto.Url, dto.Size, dto.Sha256);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Fetch <see cref="ReleaseJsonPath"/> and <see cref="ReleaseSigPath"/> from
    /// <paramref name="http"/> and hand both to <see cref="ParseSigned"/>.
    /// Any failure (network, missing files, bad signature, bad shape) means
    /// "no usable manifest" → null. Cancellation by the caller is rethrown.
    /// </summary>
    public static async Task<LauncherRelease?> FetchAsync(
        HttpClient http,
        Func<byte[], byte[], bool> verify,
        CancellationToken ct)
    {
        try
        {
            var json = await http.GetByteArrayAsync(ReleaseJsonPath, ct);
            var sigB64 = (await http.GetStringAsync(ReleaseSigPath, ct)).Trim();
            // Malformed base64 throws FormatException, which the catch below turns into null.
            var sig = Convert.FromBase64String(sigB64);
            return ParseSigned(json, sig, verify);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            return null;
        }
    }

    public static bool ShouldUpdate(Version current, LauncherRelease release, string? justUpdatedTo)
    {
        if (!TryParseVersion(release.Version, out var latest))
            return false;
        // Normalize both sides: Version("3.45") has Build -1, so unnormalized 3.45 < 3.45.0 and
        // the same release would look newer.
        if (latest <= Normalize(current))
            return false;

        // Anti-loop: if we just swapped in what we're now running, never
        // schedule another swap of the same version.
        if (justUpdatedTo is not null)
        {
            // The text match covers identical strings; the parsed match covers "3.45" against
            // "3.45.0".
            if (string.Equals(justUpdatedTo.Trim(), release.Version.Trim(), StringComparison.Ordinal))
                return false;

            if (TryParseVersion(justUpdatedTo, out var justRan) && justRan == latest)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Each release gets its own part file, keyed by the first 16 hash chars, so a resume never
    /// appends to bytes of another build.
    /// </summary>
    public static string PartPath(string exePath, LauncherRelease r)
        => exePath + "." + r.Sha256[..16].ToLowerInvariant() + ".part";

    public static void CleanupParts(string exePath, string? keep = null)
    {
        try
        {
            var dir = Path.GetDirectoryName(exePath);
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;

            foreach (var part in Directory.EnumerateFiles(dir, Path.GetFileName(exePath) + ".*.part"))
            {
                if (keep is not null
                    && string.Equals(Path.GetFullPath(part), Path.GetFullPath(keep), StringComparison.OrdinalIgnoreCase))
                    continue;
                TryDelete(part);
            }
        }
        catch
        {
            // Best effort; next run will try once more.
        }
    }

    /// <summary>
    /// Streams the new launcher into its <see cref="PartPath"/> file. If a
    /// partial file is there, the download resumes with an HTTP Range request.
    /// The download is cut off after <paramref name="idleTimeout"/> without
    /// data or after <paramref name="maxDuration"/> overall. Progress is
    /// written/total. Once exactly the declared size is on disk and the SHA-256
    /// matches, the file is swapped in via <see cref="Swap"/>.
    /// </summary>
    public static async Task<bool> ApplyAsync(
        HttpClient http, LauncherRelease r, string exePath, IProgress<UpdateProgress> p,
        CancellationToken ct,
        TimeSpan? idleTimeout = null, TimeSpan? maxDuration = null)
    {
        var part = PartPath(exePath, r);
        var stallWindow = idleTimeout ?? DefaultIdleTimeout;
        try
        {
            TryDelete(exePath + ".new");

            // Part files of other releases go; this release's file is kept for resume.
            CleanupParts(exePath, keep: part);

            p.Report(new UpdateProgress(Loc.T("updating_launcher"), "", 0, 0, 0));

            long resumeFrom = File.Exists(part) ? new FileInfo(part).Length : 0;
            // A part file longer than the release cannot be a prefix of it. One of exactly the
            // right size skips the download and goes straight to the hash check.
            if (resumeFrom > r.Size) { TryDelete(part); resumeFrom = 0; }
            if (resumeFrom < r.Size)
            {
                // Three cancellation sources: the caller, the stall timer and the overall ceiling.
                // Only the caller's is rethrown.
                using var stallCts = new CancellationTokenSource();
                using var ceiling = new CancellationTokenSource(maxDuration ?? DefaultMaxDuration);
                using var combo = CancellationTokenSource.CreateLinkedTokenSource(
                    ct, stallCts.Token, ceiling.Token);
                var linked = combo.Token;
                try
                {
                    // The first arming also bounds the wait for response headers; each received
                    // chunk re-arms it.
                    stallCts.CancelAfter(stallWindow);

                    using var rq = new HttpRequestMessage(HttpMethod.Get, r.Url);
                    if (resumeFrom > 0) rq.Headers.Range = new(resumeFrom, null);

                    using var resp = await http.SendAsync(
                        rq, HttpCompletionOption.ResponseHeadersRead, linked);

                    var mode = FileMode.Create;
                    // Append only on 206; a 200 answer to a Range request carries the whole file,
                    // which the else branch writes from scratch.
                    if (resumeFrom > 0 && resp.StatusCode == HttpStatusCode.PartialContent)
                    {
                        var cr = resp.Content.Headers.ContentRange;
                        // The appended bytes only line up if the server resumes at our offset and
                        // reports the declared total; a "*" total gives a null Length and fails.
                        bool rangeOk = cr is not null
                            && cr.From == resumeFrom
                            && cr.Length == r.Size;
                        if (!rangeOk)
                        {
                            TryDelete(part); return false;
                        }

                        mode = FileMode.Append;
                        // resumeFrom already counted; continue from it.
                    }
                    else
                    {
                        resp.EnsureSuccessStatusCode();
                        // Reached with 206 only when no Range was sent, so the body is a fragment
                        // of unknown position.
                        if (resp.StatusCode == HttpStatusCode.PartialContent)
                        {
                            TryDelete(part); return false;
                        }

                        // A missing Content-Length is accepted; the byte count in the read loop
                        // still enforces the size.
                        if (resp.Content.Headers.ContentLength is { } completeLen)
                        {
                            if (completeLen != r.Size)
                            {
                                TryDelete(part); return false;
                            }
                        }

                        resumeFrom = 0;
                    }

                    var total = r.Size;
                    var written = resumeFrom;

                    await using (var body = await resp.Content.ReadAsStreamAsync(linked))
                    {
                        await using (var fs = new FileStream(part, mode, FileAccess.Write, FileShare.None))
                        {
                            var buf = new byte[81920];
                            int n;
                            while ((n = await body.ReadAsync(buf.AsMemory(), linked)) > 0)
                            {
                                stallCts.CancelAfter(stallWindow);
                                // The overflowing chunk is not written, but written is pushed past
                                // total so the check below deletes the part file.
                                if (written + n > total)
                                {
                                    written += n;
                                    break;
                                }
                                await fs.WriteAsync(buf.AsMemory(0, n), linked);
                                written += n;

                                p.Report(new UpdateProgress(
                                    Loc.T("updating_launcher"),
                                    $"{written / 1_048_576.0:0.0} MB de {total / 1_048_576.0:0.0} MB",
                                    total > 0 ? (double)written / total : 0,
                                    written, total));
                            }
                        }
                    }

                    if (written > total)
                    {
                        TryDelete(part);
                        return false;
                    }

                    // The body ended early; the part file stays so the next attempt resumes.
                    if (written < total)
                        return false;
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    // Stall or overall time limit hit; the partial .part stays for resume.
                    return false;
                }
            }

            // Also runs when the part file was already complete from an earlier run, so a corrupt
            // leftover is caught and removed.
            if (!HashMatches(part, r.Sha256))
            {
                TryDelete(part);
                return false;
            }

            return Swap(part, exePath);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            return false;   // partial .part stays on disk for resume
        }
    }

    /// <summary>
    /// Best-effort in-place swap. The running exe cannot be deleted on Windows
    /// but it can be replaced with a backup, so the new file takes its name and
    /// the old image is kept as <c>.old</c>. The next launch starts on the new
    /// build. Returns false if either file is missing or the swap fails.
    /// </summary>
    internal static bool Swap(string newPath, string exePath,
        Action<string, string, string>? replace = null)
    {
        var old = exePath + ".old";

        if (!File.Exists(newPath) || !File.Exists(exePath))
            return false;

        try
        {
            (replace ?? ((n, e, o) => File.Replace(n, e, o, true)))(newPath, exePath, old);

            // Deliberately do NOT delete `.old` here — the running image is
            // mapped into it. CleanupOld picks it up on the next run.
            return true;
        }
        catch
        {
            // Replace interrupted after the old exe was moved aside: the exe
            // path is empty, so put the old one back.
            if (!File.Exists(exePath) && File.Exists(old))
            {
                try { File.Move(old, exePath); }
                catch { /* leave .old intact for a later recovery attempt */ }
            }

            // Stale file from a failed attempt shouldn't linger in the install dir.
            TryDelete(newPath);
            return false;
        }
    }

    /// <summary>Removes the previously-replaced launcher (and stale .new). Safe to call at any time.</summary>
    public static void CleanupOld(string exePath)
    {
        TryDelete(exePath + ".old");
        TryDelete(exePath + ".new");
    }

    /// <summary>Returns the version passed after <see cref="JustUpdatedArg"/>, if any.</summary>
    public static string? GetJustUpdated(IReadOnlyList<string> args)
    {
        // args[0] is taken as the program path. The bound stops before the last element, so a
        // trailing marker without a value is ignored.
        for (var i = 1; i < args.Count - 1; i++)
        {
            if (string.Equals(args[i], JustUpdatedArg, StringComparison.OrdinalIgnoreCase))
                return args[i + 1];
        }
        return null;
    }

    /// <summary>
    /// Args for the re-launch: the original ones (minus any stale marker) plus
    /// the marker, so re-parsing is deterministic regardless of input order.
    /// </summary>
    public static List<string> BuildRestartArgs(IReadOnlyList<string> args, string version)
    {
        var result = new List<string>();
        // Example: ["app","-x","--just-updated","1.0","-y"] with "2.0" gives
        // ["-x","-y","--just-updated","2.0"]; args[0] is not copied.
        for (var i = 1; i < args.Count; i++)
        {
            if (string.Equals(args[i], JustUpdatedArg, StringComparison.OrdinalIgnoreCase))
                i++; // skip the version value too
            else
                result.Add(args[i]);
        }
        result.Add(JustUpdatedArg);
        result.Add(version);
        return result;
    }

    /// <summary>
    /// Parse of release versions such as "3.45.0" or "3.45", surrounding
    /// whitespace allowed.
    /// </summary>
    private static bool TryParseVersion(string text, out Version version)
    {
        // An out parameter must be assigned even on failure.
        version = new Version(0, 0);
        if (!Version.TryParse(text.Trim(), out var v))
            return false;

        version = Normalize(v);
        return true;
    }

    /// <summary>Strip negative sentinel components so odd manifest versions don't throw.</summary>
    private static Version Normalize(Version v)
        => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    private static bool HashMatches(string path, string expectedHex)
    {
        using var fs = File.OpenRead(path);
        // ToHexString yields uppercase, and manifests may use either case.
        var hash = Convert.ToHexString(SHA256.HashData(fs));
        return string.Equals(hash, expectedHex, StringComparison.OrdinalIgnoreCase);
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                // A read-only attribute would make File.Delete throw.
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
            }
        }
        catch
        {
            // Leftover file is harmless — CleanupOld retries on the next run.
        }
    }

    /// <summary>Manifest fields: version, url, size, sha256.</summary>
    private sealed record ReleaseDto(string? Version, string? Url, long Size, string? Sha256);
}
