using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;

namespace WelveVel;

/// <summary>
/// Console start of the launcher: one launch. Sets the UI language, tidies up after an
/// earlier self-update, shows the latest news, then checks for a launcher release and, when
/// there is one, downloads it, swaps it in and restarts on it.
/// </summary>
public static class Program
{
    public static async Task<int> Main()
    {
        // args[0] is the program path, as GetJustUpdated and BuildRestartArgs expect.
        var args = Environment.GetCommandLineArgs();
        var exe = Environment.ProcessPath!;

        Loc.Current = CultureInfo.CurrentUICulture.Name;
        Console.WriteLine($"{Loc.T("language")}: {Loc.LanguageName(Loc.Current)}");

        var justUpdated = SelfUpdate.GetJustUpdated(args);
        if (justUpdated is not null)
            ShellIcons.RefreshInBackground(exe);
        SelfUpdate.CleanupOld(exe);

        using var cts = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
        using var http = new HttpClient { BaseAddress = new Uri(Config.SiteUrl) };
        try
        {
            var news = await News.FetchAsync(http, Loc.Current, cts.Token);
            if (news is null)
            {
                Console.WriteLine(Loc.T("news_none"));
            }
            else
            {
                Console.WriteLine(Loc.T("news_title"));
                // A PublishedAt of 0 means no date.
                Console.WriteLine(news.PublishedAt > 0
                    ? $"{news.Title} ({DateTimeOffset.FromUnixTimeSeconds(news.PublishedAt).LocalDateTime.ToString("d", Loc.Culture)})"
                    : news.Title);
                Console.WriteLine(news.Summary);
                Console.WriteLine($"{Loc.T("news_more")}: {news.Url}");
            }

            Console.WriteLine(Loc.T("searching"));
            var release = await SelfUpdate.FetchAsync(http, Config.VerifyRelease, cts.Token);
            if (release is null
                || !SelfUpdate.ShouldUpdate(typeof(Program).Assembly.GetName().Version!, release, justUpdated))
            {
                SelfUpdate.CleanupParts(exe);
                Console.WriteLine(Loc.T("up_to_date"));
                return 0;
            }

            var meter = new SpeedMeter();
            var clock = Stopwatch.StartNew();
            var progress = new InOrderProgress(u =>
            {
                meter.Add(clock.Elapsed.TotalSeconds, u.Done);
                Console.WriteLine($"{u.Status} {ProgressText.Percent(u.Fraction)} {ProgressText.Line(u.Done, u.Total, meter.BytesPerSecond)}");
            });
            if (!await SelfUpdate.ApplyAsync(http, release, exe, progress, cts.Token))
            {
                Console.WriteLine(Loc.T("failed"));
                Console.WriteLine(Loc.T("failed_hint"));
                return 1;
            }

            try
            {
                // The downloaded file has no execute bit on Unix; it takes the old launcher's mode.
                if (!OperatingSystem.IsWindows())
                    File.SetUnixFileMode(exe, File.GetUnixFileMode(exe + ".old"));
                Process.Start(exe, SelfUpdate.BuildRestartArgs(args, release.Version)).Dispose();
            }
            catch
            {
                // The swap stands; the new launcher runs on the next launch.
                Console.WriteLine(Loc.T("next_open", release.Version));
            }
            return 0;
        }
        catch (OperationCanceledException)
        {
            Console.WriteLine(Loc.T("cancelled"));
            return 1;
        }
    }

    /// <summary>
    /// Handles each report on the reporting thread, so reports come in order, one at a time
    /// (Progress&lt;T&gt; would post them to the thread pool).
    /// </summary>
    internal sealed class InOrderProgress(Action<UpdateProgress> handler) : IProgress<UpdateProgress>
    {
        public void Report(UpdateProgress value) => handler(value);
    }
}
