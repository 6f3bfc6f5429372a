/*
 * Runs the built launcher as a child process, pointed at a LocalSite through WELVEVEL_SITE_URL, as
 * if it had just been restarted after an update. The test then checks the exit code, the language
 * sent with the news request, every line written to stdout, and that the leftover backup
 * executable has been deleted.
 */
using System.Diagnostics;
using System.Text;

namespace WelveVel.Tests;

public class StartTests
{
    [Fact]
    public async Task Launch_AfterUpdateShowsLanguageAndNewsCleansUpAndIsUpToDate()
    {
        var exe = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "WelveVel.exe" : "WelveVel");
        // A leftover backup from the previous launcher, which the launcher is expected to remove
        // after an update.
        File.WriteAllText(exe + ".old", "previous launcher");
        string? lang = null;
        using var site = new LocalSite(ctx =>
        {
            if (ctx.Request.Url!.AbsolutePath != "/api/news/latest")
            {
                // Every request other than the news endpoint is sent with a null body, and the
                // launcher then reports that it is up to date.
                LocalSite.Send(ctx, null);
                return;
            }
            lang = ctx.Request.QueryString["lang"];
            LocalSite.Send(ctx, Encoding.UTF8.GetBytes(
                """{"news": {"title": "Festival", "summary": "Neve.", "published_at": 1797015600, "url": "https://mubiaonline.example/n/1"}}"""));
        });
        // --just-updated marks this run as the restart that follows a swap.
        var start = new ProcessStartInfo(exe, ["--just-updated", "1.0.0"]) { RedirectStandardOutput = true };
        start.Environment["WELVEVEL_SITE_URL"] = site.BaseAddress.ToString();
        // The launcher takes its UI language from the locale, so pt_BR gives pt-BR text and the
        // lang query.
        start.Environment["LC_ALL"] = "pt_BR.UTF-8";
        // A fixed time zone keeps the date formatted from published_at stable on any machine.
        start.Environment["TZ"] = "UTC";

        using var launcher = Process.Start(start)!;
        var output = await launcher.StandardOutput.ReadToEndAsync();
        await launcher.WaitForExitAsync();

        Assert.Equal(0, launcher.ExitCode);
        Assert.Equal("pt-BR", lang);
        // The whole output is compared line by line, in order, with blank lines and carriage
        // returns removed.
        Assert.Equal(
            ["Idioma: Português (Brasil)", "ÚLTIMA NOTÍCIA", "Festival (11/12/2026)", "Neve.", "Ler mais: https://mubiaonline.example/n/1",
             "Procurando atualizações…", "O Daltevik está atualizado."],
            output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.TrimEnd('\r')));
        Assert.False(File.Exists(exe + ".old"));
    }
}
