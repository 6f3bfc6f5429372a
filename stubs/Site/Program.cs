// Stand-in for the game's site, which can't be had here: serves the launcher's news API and
// its self-update releases on this machine (start with --urls http://127.0.0.1:<port>).
//   GET api/news/latest?lang=<code>  newest item of news.json in that language, or {"news": null}
//   GET launcher/launcher.json       manifest of the file given by --release-file
//   GET launcher/launcher.sig        base64 ECDSA P-256 / SHA-256 signature over those bytes
//   GET launcher/<file name>         the file itself, with Range support
// --release-file, --release-version and --release-key (PEM private key) publish a release;
// without them there is none.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

var news = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "news.json")))!["items"]!.AsArray();

app.MapGet("/api/news/latest", (string? lang) =>
{
    var newest = news
        .Where(n => string.Equals((string?)n!["lang"], lang, StringComparison.OrdinalIgnoreCase))
        .MaxBy(n => (long)n!["published_at"]!);
    return Results.Json(new JsonObject
    {
        ["news"] = newest is null ? null : new JsonObject
        {
            ["title"] = (string?)newest["title"],
            ["summary"] = (string?)newest["summary"],
            ["published_at"] = (long)newest["published_at"]!,
            ["url"] = (string?)newest["url"],
        },
    });
});

var releaseFile = app.Configuration["release-file"];
var releaseVersion = app.Configuration["release-version"];
var releaseKey = app.Configuration["release-key"];
if (releaseFile is not null && releaseVersion is not null && releaseKey is not null)
{
    // The file as it is at start: the manifest describes these bytes and they are what is served.
    var file = File.ReadAllBytes(releaseFile);
    var name = Path.GetFileName(releaseFile);
    var manifest = JsonSerializer.SerializeToUtf8Bytes(new
    {
        version = releaseVersion,
        url = "launcher/" + name,
        size = file.LongLength,
        sha256 = Convert.ToHexString(SHA256.HashData(file)).ToLowerInvariant(),
    });
    using var key = ECDsa.Create();
    key.ImportFromPem(File.ReadAllText(releaseKey));
    var sig = Convert.ToBase64String(key.SignData(manifest, HashAlgorithmName.SHA256));

    app.MapGet("/launcher/launcher.json", () => Results.Bytes(manifest, "application/json"));
    app.MapGet("/launcher/launcher.sig", () => Results.Text(sig));
    app.MapGet("/launcher/" + name, () =>
        Results.File(file, "application/octet-stream", enableRangeProcessing: true));
}

app.Run();
