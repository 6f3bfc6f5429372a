/*
 * Tests News.FetchAsync and News.Parse against a LocalSite that serves canned JSON. The site
 * lambda records the request or picks a reply, and the shared Payload is edited per case. Parse
 * decides which article links it accepts, and FetchAsync gives null when the body is too large or
 * the news section is null.
 */
using System.Text;

namespace WelveVel.Tests;

public class NewsTests
{
    private const string Payload =
        """{"news": {"title": " Winter festival ", "summary": "Snow.", "published_at": 1797015600, "url": "https://mubiaonline.example/news/1"}}""";

    [Fact]
    public async Task FetchAsync_ReadsLatestNewsInTheAskedLanguage()
    {
        string? query = null;
        using var site = new LocalSite(ctx =>
        {
            // Captured so the test can check the path and that the lang query carries the asked
            // code unchanged.
            query = ctx.Request.Url!.PathAndQuery;
            LocalSite.Send(ctx, Encoding.UTF8.GetBytes(Payload));
        });
        using var http = site.Client();

        var news = await News.FetchAsync(http, "pt-BR", CancellationToken.None);

        Assert.Equal("/api/news/latest?lang=pt-BR", query);
        Assert.Equal(new LatestNews("Winter festival", "Snow.", 1797015600, "https://mubiaonline.example/news/1"), news);
    }

    [Theory]
    [InlineData("declared-oversized")]
    [InlineData("chunked-oversized")]
    [InlineData("idle")]
    public async Task FetchAsync_GivesNullForOversizedBodyOrIdleSection(string answer)
    {
        // Seventy thousand characters in the summary push the body past what FetchAsync accepts,
        // so the reply must be dropped rather than parsed.
        var padded = Encoding.UTF8.GetBytes(Payload.Replace("Snow.", new string('x', 70_000)));
        using var site = new LocalSite(ctx =>
        {
            // With a null news object the server is up but has nothing to show, which must also
            // give null and not throw.
            if (answer == "idle") LocalSite.Send(ctx, """{"news": null}"""u8.ToArray());
            else LocalSite.Send(ctx, padded, chunked: answer == "chunked-oversized");
        });
        using var http = site.Client();

        Assert.Null(await News.FetchAsync(http, "en-GB", CancellationToken.None));
    }

    [Fact]
    public void Parse_AcceptsOnlyTrustedHostsAndTheMainSiteOverHttps()
    {
        // Only the url field changes, so a null result here comes from the link check alone.
        static LatestNews? WithUrl(string url) => News.Parse(Payload.Replace("https://mubiaonline.example/news/1", url));

        // The main host is refused over plain http, and so are a longer host that merely starts
        // with its name, a host that merely ends with it, and any link with user info.
        Assert.Null(WithUrl("http://mubiaonline.example/news/1"));
        Assert.Null(WithUrl("http://WWW.mubiaonline.example/news/1"));
        Assert.Null(WithUrl("https://mubiaonline.example.evil.example/news/1"));
        Assert.Null(WithUrl("https://evilmubiaonline.example/news/1"));
        Assert.Null(WithUrl("https://user@mubiaonline.example/news/1"));
        // The forum subdomain may use http, and host matching ignores letter case.
        Assert.NotNull(WithUrl("http://forum.mubiaonline.example/t/1"));
        Assert.NotNull(WithUrl("https://Forum.MubiaOnline.example/t/1"));
    }
}
