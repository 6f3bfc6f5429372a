/*
 * Exercises the self-update path end to end on disk: resuming a partial download, hash checking,
 * swapping the executable in with a backup, restart arguments that stop an update loop, and signed
 * manifest checks. Each test gets its own temp directory holding a fake WelveVel.exe, and a
 * LocalSite serves the new bytes or manifest. Release builds a LauncherRelease whose size and hash
 * match the random payload unless a hash is passed in.
 */
using System.Security.Cryptography;
using System.Text;

namespace WelveVel.Tests;

public sealed class SelfUpdateTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test, so every test has a fresh directory, which Dispose
    /// deletes.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("welvevel").FullName;
    /// <summary>
    /// Random content makes any mix-up between old, part and new files show as a byte mismatch.
    /// </summary>
    private readonly byte[] _newExe = RandomNumberGenerator.GetBytes(200_000);

    private string Exe => Path.Combine(_dir, "WelveVel.exe");

    private LauncherRelease Release(string? sha256 = null) => new(
        "2.0.0", "launcher/WelveVel.exe", _newExe.Length, sha256 ?? Convert.ToHexString(SHA256.HashData(_newExe)));

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public async Task ApplyAsync_ResumesPartThroughRangeAndSwapsKeepingOld()
    {
        File.WriteAllText(Exe, "old build");
        var release = Release();
        // A part file holding the first 50,000 bytes stands for an interrupted download; its path
        // comes from PartPath so ApplyAsync finds it.
        File.WriteAllBytes(SelfUpdate.PartPath(Exe, release), _newExe[..50_000]);
        string? range = null;
        using var site = new LocalSite(ctx =>
        {
            range = ctx.Request.Headers["Range"];
            // The server answers with 206 and a Content-Range that starts at 50,000, so the rest
            // appends to the part file.
            ctx.Response.StatusCode = 206;
            ctx.Response.AddHeader("Content-Range", $"bytes 50000-{_newExe.Length - 1}/{_newExe.Length}");
            LocalSite.Send(ctx, _newExe[50_000..]);
        });
        using var http = site.Client();
        var reports = new List<UpdateProgress>();

        var ok = await SelfUpdate.ApplyAsync(http, release, Exe, new Program.InOrderProgress(reports.Add), CancellationToken.None);

        Assert.True(ok);
        // The Range header asks for an open-ended tail starting at the part file's length.
        Assert.Equal("bytes=50000-", range);
        Assert.Equal(_newExe, File.ReadAllBytes(Exe));
        // The replaced executable is kept beside the new one with an .old suffix.
        Assert.Equal("old build", File.ReadAllText(Exe + ".old"));
        Assert.False(File.Exists(SelfUpdate.PartPath(Exe, release)));
        // The last progress report must cover the whole file, with the fraction exactly 1.0.
        Assert.Equal((_newExe.Length, 1.0), (reports[^1].Done, reports[^1].Fraction));
    }

    [Fact]
    public async Task ApplyAsync_RemovesPartWhenHashDoesNotMatch()
    {
        File.WriteAllText(Exe, "old build");
        var release = Release(new string('0', 64));
        using var site = new LocalSite(ctx => LocalSite.Send(ctx, _newExe));
        using var http = site.Client();

        var ok = await SelfUpdate.ApplyAsync(http, release, Exe, new Program.InOrderProgress(_ => { }), CancellationToken.None);

        // When verification fails, the downloaded part is deleted and the running executable is
        // left as it was.
        Assert.False(ok);
        Assert.False(File.Exists(SelfUpdate.PartPath(Exe, release)));
        Assert.Equal("old build", File.ReadAllText(Exe));
    }

    [Fact]
    public void Swap_PutsOldExeBackWhenReplaceFailsHalfway()
    {
        File.WriteAllText(Exe, "old build");
        var part = Exe + ".part";
        File.WriteAllText(part, "new build");

        // The injected replace step moves the executable to the backup path and then throws, so
        // Swap must move the backup back into place.
        var ok = SelfUpdate.Swap(part, Exe, (_, e, o) =>
        {
            File.Move(e, o);
            throw new IOException("interrupted");
        });

        Assert.False(ok);
        Assert.Equal("old build", File.ReadAllText(Exe));
        // The part file is removed even though the swap failed.
        Assert.False(File.Exists(part));
    }

    [Fact]
    public void ShouldUpdate_NeverSwapsAgainToTheVersionJustSwappedIn()
    {
        // argv[0] and any earlier --just-updated pair are dropped, and the flag with the new
        // version is appended last.
        var restart = SelfUpdate.BuildRestartArgs(["app", "-x", "--just-updated", "1.0", "-y"], "2.0");
        Assert.Equal(["-x", "-y", "--just-updated", "2.0"], restart);
        var justUpdated = SelfUpdate.GetJustUpdated(["app", .. restart]);
        Assert.Equal("2.0", justUpdated);
        // A flag with no value after it gives null rather than throwing.
        Assert.Null(SelfUpdate.GetJustUpdated(["app", "--just-updated"]));

        var release = Release();
        Assert.True(SelfUpdate.ShouldUpdate(new Version(1, 0), release, null));
        // The version just swapped in blocks another update to the same release, so an update
        // cannot loop through restarts.
        Assert.False(SelfUpdate.ShouldUpdate(new Version(1, 0), release, justUpdated));
        // Already running the released version means no update.
        Assert.False(SelfUpdate.ShouldUpdate(new Version(2, 0), release, null));
    }

    [Fact]
    public async Task FetchAsync_AcceptsOnlyManifestSignedForConfiguredKey()
    {
        // A fresh P-256 key whose public half is written as PEM to the file that the environment
        // variable will point to.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var keyFile = Path.Combine(_dir, "release.pub");
        File.WriteAllText(keyFile, key.ExportSubjectPublicKeyInfoPem());
        var json = Encoding.UTF8.GetBytes(
            $$"""{"version": "2.0.0", "url": "launcher/WelveVel.exe", "size": 200000, "sha256": "{{new string('a', 64)}}"}""");
        // The signature is served as base64 text from any path ending in .sig.
        var sig = Encoding.ASCII.GetBytes(Convert.ToBase64String(key.SignData(json, HashAlgorithmName.SHA256)));
        // served is captured by the lambda, so reassigning it later changes what the site returns.
        var served = json;
        using var site = new LocalSite(ctx =>
            LocalSite.Send(ctx, ctx.Request.Url!.AbsolutePath.EndsWith(".sig") ? sig : served));
        using var http = site.Client();

        Environment.SetEnvironmentVariable("WELVEVEL_RELEASE_KEY", null);
        // Without the key variable set, FetchAsync returns null even for a correctly signed
        // manifest.
        Assert.Null(await SelfUpdate.FetchAsync(http, Config.VerifyRelease, CancellationToken.None));
        Environment.SetEnvironmentVariable("WELVEVEL_RELEASE_KEY", keyFile);
        try
        {
            Assert.Equal(
                new LauncherRelease("2.0.0", "launcher/WelveVel.exe", 200_000, new string('a', 64)),
                await SelfUpdate.FetchAsync(http, Config.VerifyRelease, CancellationToken.None));
            // One byte changed, the manifest still well-formed: "2.0.1" for "2.0.0".
            served = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(json).Replace("2.0.0", "2.0.1"));
            Assert.Null(await SelfUpdate.FetchAsync(http, Config.VerifyRelease, CancellationToken.None));
        }
        finally
        {
            // Environment variables are process-wide, so the key path is cleared even when an
            // assertion fails.
            Environment.SetEnvironmentVariable("WELVEVEL_RELEASE_KEY", null);
        }
    }
}
