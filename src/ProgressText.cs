using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace WelveVel;

/// <summary>Smoothed download speed from (elapsed seconds, bytes) samples: the rate over
/// the trailing 4 s (or since start), so ETA/speed don't jitter. A byte count that goes
/// back starts over. Pure (seconds passed in, not DateTime.Now), so it's testable.</summary>
public sealed class SpeedMeter
{
    private const double WindowSeconds = 4.0;
    private const double MinSpan = 0.5;

    /// <summary>
    /// Samples are kept oldest first; the first and the newest give the rate.
    /// </summary>
    private readonly LinkedList<(double Seconds, long Bytes)> _samples = new();
    /// <summary>
    /// Bytes -1 means no sample yet, so the first Add never triggers a reset.
    /// </summary>
    private (double Seconds, long Bytes) _last = (double.NaN, -1L);

    public void Reset()
    {
        _samples.Clear();
        _last = (double.NaN, -1L);
    }

    public void Add(double seconds, long bytes)
    {
        // A smaller byte count than the last one (a restarted download) drops all history; the new
        // sample starts over.
        if (_last.Bytes >= 0 && bytes < _last.Bytes)
        {
            Reset();
        }
        _samples.AddLast((seconds, bytes));
        _last = (seconds, bytes);
        // keep at least two samples; drop the oldest while the next one still spans the window
        while (_samples.Count > 2 && seconds - _samples.First!.Next!.Value.Seconds >= WindowSeconds)
        {
            // Example: samples at 0, 1, 2 and 5 s, then 6 s arrives: 0 and 1 are dropped (6−1 and
            // 6−2 are ≥ 4), leaving 2, 5 and 6, a 4 s span.
            _samples.RemoveFirst();
        }
    }

    /// <summary>Rate over the kept samples; 0 while there is no estimate yet.</summary>
    public double BytesPerSecond
    {
        get
        {
            if (_samples.Count < 2)
            {
                return 0;
            }
            var first = _samples.First!.Value;
            var span = _last.Seconds - first.Seconds;
            // Samples less than 0.5 s apart give no rate, so one burst cannot show a huge speed.
            if (span < MinSpan)
            {
                return 0;
            }
            return Math.Max(0, (_last.Bytes - first.Bytes) / span);
        }
    }
}

/// <summary>Progress-bar caption strings: "408 KB of 26 MB · 312 KB/s · ~1 min".
/// The size line uses " of " in the UI language (Loc).</summary>
[SuppressMessage("Globalization", "CA1305", Justification = "ProgressText uses one Loc culture")]
public static class ProgressText
{
    /// <summary>
    /// Loc.Culture sets the decimal separator in every figure.
    /// </summary>
    private static CultureInfo Culture => Loc.Culture;

    // The word separating the two amounts comes from the UI language's resources.
    private static string Of => " " + Loc.T("of") + " ";

    /// <summary>Full progress-bar line: "408 KB of 26 MB · 312 KB/s · ~1 min" (size, speed,
    /// ETA); speed and ETA are left out while unknown. Pure, so the tests lock it.</summary>
    public static string Line(long done, long total, double bytesPerSecond)
    {
        var parts = new List<string>
        {
            Size(done, total),
        };
        var speed = Speed(bytesPerSecond);
        if (speed.Length > 0)
        {
            parts.Add(speed);
        }
        var eta = Eta(total - done, bytesPerSecond);
        if (eta.Length > 0)
        {
            parts.Add(eta);
        }
        return string.Join(" · ", parts);
    }

    /// <summary>"done of total": whole KB (rounded up) when the total is under 1 MB,
    /// otherwise MB with one decimal under 10 MB and whole MB above.</summary>
    public static string Size(long done, long total)
    {
        // Negative done becomes 0, done past total becomes total; a negative total caps done at 0.
        done = Math.Clamp(done, 0L, Math.Max(total, 0L));
        const double kb = 1024.0, mb = 1024.0 * 1024.0;
        // Example: 425,984 of 1,003,520 bytes gives "416 of 980 KB".
        if (total < mb)
        {
            // KB rounded up, so an early 416 KB reads "416 of 980 KB"
            return Math.Ceiling(done / kb).ToString("0", Culture) + Of + Math.Ceiling(total / kb).ToString("0", Culture) + " KB";
        }
        // done rounded down to tenths while the total is small; totals of
        // 10 MB and above show whole MB.
        var tenths = total >= mb * 10 ? 1.0 : 10.0;
        var point = tenths == 1.0 ? "0" : "0.0";
        // done is floored but total is rounded by formatting: 3.47 of 8 MB gives "3.4 of 8.0 MB";
        // a finished download shows done rounded as the total is, so it reads complete.
        var value = done == total ? total / mb : Math.Floor(done / mb * tenths) / tenths;
        return value.ToString(point, Culture) + Of + (total / mb).ToString(point, Culture) + " MB";
    }

    /// <summary>Whole kilobytes per second ("312 KB/s", at least "1 KB/s"); from 1 MB/s on
    /// MB/s with tenths ("1.2 MB/s"); "" while there is no estimate yet.</summary>
    public static string Speed(double bytesPerSecond)
    {
        // NaN also fails this test, so it yields "".
        if (!(bytesPerSecond > 0))
        {
            // unknown: the size line alone
            return "";
        }
        const double kb = 1024.0, mb = 1024.0 * 1024.0;
        if (bytesPerSecond >= mb)
        {
            return (bytesPerSecond / mb).ToString("0.0", Culture) + " MB/s";
        }
        // Example: 200 B/s rounds to 0 KB and is shown as "1 KB/s".
        return Math.Max(1, Math.Round(bytesPerSecond / kb)).ToString("0", Culture) + " KB/s";
    }

    /// <summary>"~7 s" / "~4 min" / "~1 h" / "~2 h 15 min" / "" while unknown.</summary>
    public static string Eta(long remaining, double bytesPerSecond)
    {
        if (remaining <= 0 || !(bytesPerSecond > 0))
        {
            return "";
        }
        // Example: 1,000,000 bytes left at 319,488 B/s is 3.13 s, rounded up to "~4 s".
        long seconds = (long)Math.Ceiling(remaining / bytesPerSecond);
        if (seconds < 60)
        {
            return $"~{Math.Max(1L, seconds)} s";
        }
        // Example: 8,100 s is 135 min, shown as "~2 h 15 min".
        long minutes = (long)Math.Ceiling(seconds / 60.0);
        if (minutes < 60)
        {
            return $"~{minutes} min";
        }
        return minutes % 60 == 0
            ? $"~{minutes / 60} h"
            : $"~{minutes / 60} h {minutes % 60} min";
    }

    /// <summary>Whole percentage, rounded down and clamped to 0–100 ("66%", "100%").</summary>
    public static string Percent(double fraction)
        => $"{(int)Math.Floor(Math.Clamp(fraction, 0, 1) * 100)}%";
}
