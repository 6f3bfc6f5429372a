using System.Net;
using System.Net.Sockets;

// Loc's language and the release key setting are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelveVel.Tests;

/// <summary>A site on 127.0.0.1 for the tests: each request is answered by the handler.</summary>
internal sealed class LocalSite : IDisposable
{
    private readonly HttpListener _listener = new();

    public LocalSite(Action<HttpListenerContext> handle)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        BaseAddress = new Uri($"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/");
        probe.Stop();
        _listener.Prefixes.Add(BaseAddress.ToString());
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch { return; }
                try { handle(ctx); }
                catch { ctx.Response.StatusCode = 500; }
                try { ctx.Response.Close(); }
                catch { /* the client went away */ }
            }
        });
    }

    public Uri BaseAddress { get; }

    public HttpClient Client() => new() { BaseAddress = BaseAddress };

    /// <summary>Answers with the body; 404 when it is null.</summary>
    public static void Send(HttpListenerContext ctx, byte[]? body, bool chunked = false)
    {
        if (body is null)
        {
            ctx.Response.StatusCode = 404;
            return;
        }
        if (chunked) ctx.Response.SendChunked = true;
        else ctx.Response.ContentLength64 = body.Length;
        ctx.Response.OutputStream.Write(body);
    }

    public void Dispose() => _listener.Close();
}
