using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace WelveVel;

/// <summary>Latest news item from the site's news endpoint
/// (/api/news/latest?lang=&lt;uilang&gt;), shown above the progress bar.</summary>
public sealed record LatestNews(string Title, string Summary, long PublishedAt, string Url);

/// <summary>Fetch + parse the payload from the site's news API. Returns null on any failure:
/// an idle news section ({"news": null}), timeout, oversized body, or anything unexpected
/// (the news is never worth a launcher error).</summary>
public static class News
{
    /// <summary>
    /// Longer titles and summaries are cut to these lengths in UTF-16 chars, after trimming.
    /// </summary>
    private const int TitleMax = 140;
    private const int SummaryMax = 400;

    // Response size cap: cap the body we read so a misbehaving endpoint cannot exhaust memory.
    private const int MaxBody = 65_536;

    // === JSON helpers & validation ==============================================================

    private static string Str(JsonElement o, string name)
        => o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";

    // === Fetch ==================================================================================

    /// <summary>GET the news API with ?lang= set to the UI language.
    /// Success needs a success status code, a declared length ≤ 64 KB (if any) and real
    /// bytes ≤ 64 KB, then a valid JSON shape (see <see cref="Parse"/>).
    /// Anything else → null.</summary>
    public static async Task<LatestNews?> FetchAsync(HttpClient http, string lang, CancellationToken ct)
    {
        try
        {
            // The linked source keeps the caller's cancellation and adds a 5 s cap over the
            // request and the body read together.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(5)); // news must not stall the launcher long
            // ResponseHeadersRead returns once headers arrive, so the length check below runs
            // before any body is buffered; the relative path needs http.BaseAddress set.
            using var resp = await http.GetAsync("api/news/latest?lang=" + Uri.EscapeDataString(lang),
                    HttpCompletionOption.ResponseHeadersRead, cts.Token)
                .ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();
            var declared = resp.Content.Headers.ContentLength;
            // A missing Content-Length is null, which compares false here, so it falls through to
            // the bounded read.
            if (declared > MaxBody)
            {
                return null; // reject without reading a byte
            }
            // read what the server actually sent; a body that turns out larger than
            // MaxBody (missing/forged Content-Length) is rejected too, buffer stays bounded
            await using var src = await resp.Content.ReadAsStreamAsync(cts.Token).ConfigureAwait(false);
            using var buf = new MemoryStream();
            var chunk = new byte[8192];
            int n;
            while ((n = await src.ReadAsync(chunk.AsMemory(), cts.Token).ConfigureAwait(false)) > 0)
            {
                // Checking before writing keeps the buffer at no more than MaxBody bytes.
                if (buf.Length + n > MaxBody)
                {
                    return null;
                }
                buf.Write(chunk, 0, n);
            }
            // The body is always decoded as UTF-8, whatever charset the response declares.
            return Parse(Encoding.UTF8.GetString(buf.ToArray()));
        }
        catch
        {
            return null; // network errors, timeouts, TLS failures, ...: silence
        }
    }

    /// <summary>Pure function for the JSON shape (exposed internally so tests can feed it
    /// payloads without sockets): news is null or has the four fields, a non-empty title
    /// and a safe url.</summary>
    internal static LatestNews? Parse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("news", out var news)
                || news.ValueKind != JsonValueKind.Object)
            {
                // {"news": null} (idle section) or an unexpected shape: nothing to show
                return null;
            }
            var title = Str(news, "title").Trim();
            var summary = Str(news, "summary").Trim();
            var urlStr = Str(news, "url").Trim();
            // Provide a safe default for published_at if it’s missing or invalid
            long publishedAt = 0;
            // A fractional number or one outside Int64 fails TryGetInt64 and leaves 0.
            if (news.TryGetProperty("published_at", out var v) &&
                v.ValueKind == JsonValueKind.Number &&
                v.TryGetInt64(out var seconds))
            {
                publishedAt = seconds;
            }
            // Both checks apply to the trimmed values; an empty summary is still accepted.
            if (title.Length == 0 || !IsSafeUrl(urlStr))
            {
                return null; // malformed news: not shown
            }
            if (title.Length > TitleMax) title = title.Substring(0, TitleMax);
            if (summary.Length > SummaryMax) summary = summary.Substring(0, SummaryMax);
            // Reasonable range: 2000-01-01 (946684800) to 2100-01-01 (4102444800)
            if (publishedAt < 946684800L || publishedAt >= 4102444800L)
                publishedAt = 0; // clamp invalid timestamps
            // A PublishedAt of 0 means missing or out of range.
            return new LatestNews(title, summary, publishedAt, urlStr);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Absolute http(s) url on a trusted site host, without userinfo; the main site
    /// itself only over https.</summary>
    internal static bool IsSafeUrl(string url)
    {
        // Relative or malformed strings fail here.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u))
        {
            return false;
        }
        if (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps)
        {
            return false;
        }
        if (!string.IsNullOrEmpty(u.UserInfo) || !Config.IsTrustedSiteHost(u.Host))
        {
            return false;
        }
        // what the launcher opens in the browser: no plain http:// for the main site
        return !(u.Host.Equals("mubiaonline.example", StringComparison.OrdinalIgnoreCase)
                 || u.Host.Equals("www.mubiaonline.example", StringComparison.OrdinalIgnoreCase))
            || u.Scheme == Uri.UriSchemeHttps;
    }
}
