/*
 * Checks the sampler's arithmetic, the card texts and the card geometry, then does one live
 * sampler run on this machine.
 */
using System;
using System.Drawing;
using System.Threading;
using Xunit;
using Zenvitia;

public class MetricsTests
{
    [Fact]
    public void CpuDeltaIsTheBusyShareOrNothing()
    {
        // The expected 40 matches (800 + 200 − 600) / (800 + 200). It gives null when the first
        // value falls below its previous one, when no ticks pass, or when the first value exceeds
        // the other two together.
        Assert.Equal(40, MetricsSampler.CpuDelta(600, 800, 200, 0, 0, 0).Value, 6);
        Assert.Null(MetricsSampler.CpuDelta(10, 800, 200, 20, 0, 0));
        Assert.Null(MetricsSampler.CpuDelta(0, 0, 0, 0, 0, 0));
        Assert.Null(MetricsSampler.CpuDelta(1200, 800, 200, 0, 0, 0));
    }

    [Fact]
    public void RateNeedsGrowingCountersAndTime()
    {
        // The rate is growth per second, (3000000 − 0) / 2. A shrinking or negative counter, or a
        // zero or NaN interval, gives null.
        Assert.Equal(1500000, MetricsSampler.Rate(3000000, 0, 2).Value);
        Assert.Null(MetricsSampler.Rate(5, 10, 1));
        Assert.Null(MetricsSampler.Rate(-1, -5, 1));
        Assert.Null(MetricsSampler.Rate(10, 5, 0));
        Assert.Null(MetricsSampler.Rate(10, 5, double.NaN));
    }

    [Fact]
    public void MetricTextFormatsEachKind()
    {
        var s = new MetricsSnapshot(12.4, 75, 3 * 1073741824.0, 4 * 1073741824.0, 1250000, null, "eth0");
        Assert.Equal("12 %", MetricText.Value("cpu", s, "MB/s"));
        Assert.Equal("75 %", MetricText.Value("ram", s, "MB/s"));
        // 1250000 per second is 1.25 MB/s, or 10 Mbit/s times eight; the expected strings use the
        // current culture's decimal separator.
        Assert.Equal(10.ToString("0.00") + " Mbit/s", MetricText.Value("download", s, "Mbit/s"));
        Assert.Equal(1.25.ToString("0.00") + " MB/s", MetricText.Value("download", s, "MB/s"));
        Assert.Equal("—", MetricText.Value("upload", s, "MB/s"));
        Assert.Equal(3.ToString("0.0") + " / " + 4.ToString("0.0") + " GiB belegt", MetricText.Detail("ram", s));
        Assert.Equal("eth0", MetricText.Detail("upload", s));
        var empty = new MetricsSnapshot(null, null, null, null, null, null, "");
        Assert.Equal("Messung startet / nicht verfügbar", MetricText.Detail("cpu", empty));
        Assert.Equal("Keine aktive Verbindung", MetricText.Detail("download", empty));
    }

    [Fact]
    public void GeometryPlacesMovesAndAvoids()
    {
        var work = new Rectangle(0, 0, 1920, 1040);
        var widget = new SystemWidget { X = 0.5, Y = 1 };
        // A 240 by 102 card leaves 1680 by 938 of free travel, so X 0.5 gives 840 and Y 1 gives
        // 938. An area smaller than the card comes back as the area itself.
        Assert.Equal(new Rectangle(840, 938, 240, 102), WidgetGeometry.Bounds(widget, work, 1));
        Assert.Equal(new Rectangle(0, 0, 200, 100), WidgetGeometry.Bounds(widget, new Rectangle(0, 0, 200, 100), 1));

        // Dragging to x 1680, the rightmost start, gives X 1; y −50 clamps to Y 0.
        WidgetGeometry.Move(widget, work, 1, 1680, -50);
        Assert.Equal(1, widget.X);
        Assert.Equal(0, widget.Y);

        var desired = new Rectangle(1680, 0, 240, 102);
        Assert.Equal(desired, WidgetGeometry.SafeBounds(desired, work, new[] { new Rectangle(0, 0, 80, 82) }));
        // An icon at 1800..1880 overlaps the card's span of 1680..1920, so the card moves down to
        // y 82, just below the icon.
        Assert.Equal(new Rectangle(1680, 82, 240, 102), WidgetGeometry.SafeBounds(desired, work, new[] { new Rectangle(1800, 0, 80, 82) }));
        Assert.Equal(Rectangle.Empty, WidgetGeometry.SafeBounds(desired, work, new[] { work }));
    }

    [Fact]
    public void LiveSamplerReadsCpuAndMemory()
    {
        using (var sampler = new MetricsSampler())
        {
            sampler.Configure(true, "");
            // Waits up to 50 × 100 ms for the first CPU reading.
            for (var i = 0; i < 50 && sampler.Current.CpuPercent == null; i++)
                Thread.Sleep(100);
            var current = sampler.Current;
            Assert.InRange(current.CpuPercent.Value, 0, 100);
            Assert.InRange(current.MemoryPercent.Value, 0, 100);
            Assert.True(current.MemoryUsed < current.MemoryTotal);
        }
    }
}
