/*
 * Checks the progress line's units and rounding, and the sliding-window speed meter that feeds its
 * speed figure.
 */
namespace WelveVel.Tests;

public class ProgressTextTests
{
    [Fact]
    public void Line_ShowsKbUnderOneMbAndMbWithSpeedAndEtaAbove()
    {
        Loc.Current = Loc.Default;
        Assert.Equal("416 of 980 KB", ProgressText.Line(425_984, 1_003_520, 0));
        // 3,638,558 B is 3.47 MB yet shows 3.4, so the done figure is not rounded up; 319,488 B/s
        // is 312 KB/s; ETA is (8,388,608 − 3,638,558) / 319,488 ≈ 14.9, shown as ~15 s.
        Assert.Equal("3.4 of 8.0 MB · 312 KB/s · ~15 s", ProgressText.Line(3_638_558, 8_388_608, 319_488));
        // 25.7 MB done of 25.7 MB: complete, not "25 of 26 MB".
        Assert.Equal("26 of 26 MB", ProgressText.Line(26_948_403, 26_948_403, 0));
    }

    [Fact]
    public void SpeedMeter_KeepsTrailingWindowAndStartsOverWhenBytesGoBack()
    {
        var meter = new SpeedMeter();
        foreach (var (s, b) in new[] { (0.0, 0L), (1.0, 10_000L), (2.0, 11_000L), (5.0, 14_000L), (6.0, 15_000L) })
            meter.Add(s, b);
        // Samples 0 and 1 s fell out of the 4 s window: (15,000 − 11,000) / 4 s.
        Assert.Equal(1_000, meter.BytesPerSecond);

        // The byte count falls from 15,000 to 100, so the meter drops its history and one sample
        // gives 0.
        meter.Add(7.0, 100);
        Assert.Equal(0, meter.BytesPerSecond);
        // Two samples after the restart: (4,100 − 100) / (9 − 7) s = 2,000.
        meter.Add(9.0, 4_100);
        Assert.Equal(2_000, meter.BytesPerSecond);
    }
}
