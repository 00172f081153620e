/*
 * Checks the settings model and the panel built on it. It covers how EnsureMonitor and Validate
 * repair widget lists and files, and when the engine keeps the sampler running. It also checks
 * which widgets a draft keeps, and that the preview still draws after an image fails to load.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using Zenvitia;

public class DashboardTests : TempFolder
{
    [Fact]
    public void SettingsAddMonitorsAndRepairFiles()
    {
        var settings = new DashboardSettings();
        settings.EnsureMonitor("A");
        // Index 1 is ram in the Kinds order; the second EnsureMonitor must add nothing and leave
        // this moved X alone.
        settings.Widgets[1].X = 0.3;
        settings.EnsureMonitor("A");
        Assert.Equal(DashboardSettings.Kinds, settings.Widgets.Select(w => w.Kind));
        Assert.Equal(0.3, settings.Widgets[1].X);
        // Download is index 2, so its reset Y is 0.08 + 2 × 0.17 = 0.42.
        Assert.Equal(0.08 + 2 * 0.17, settings.Widgets[2].Y);
        Assert.False(settings.VisibleOn("A"));
        settings.Widgets[3].Enabled = true;
        Assert.True(settings.VisibleOn("A"));
        Assert.False(settings.VisibleOn("B"));

        Directory.CreateDirectory(folder);
        // The file holds an out-of-range cpu entry, a second cpu entry, a null and an unknown
        // unit. Validate keeps the first cpu entry and clamps X 4 to 1 and Y −1 to 0. It also
        // restores Scale, AdapterId and MB/s, which the serializer leaves unset.
        File.WriteAllText(Path.Combine(folder, "machine.json"), "{\"Dashboard\":{\"Widgets\":[{\"Monitor\":\"A\",\"Kind\":\"cpu\",\"Enabled\":true,\"X\":4,\"Y\":-1},{\"Monitor\":\"A\",\"Kind\":\"cpu\",\"X\":0.5},null],\"NetworkUnit\":\"kB\"}}");
        var loaded = new SettingsStore(folder).Machine.Dashboard;
        var cpu = Assert.Single(loaded.Widgets);
        Assert.Equal(1, cpu.X);
        Assert.Equal(0, cpu.Y);
        Assert.True(cpu.Enabled);
        Assert.Equal(1.0, loaded.Scale);
        Assert.Equal("", loaded.AdapterId);
        Assert.Equal("MB/s", loaded.NetworkUnit);
    }

    [Fact]
    public void SamplerRunsForThePageOrAStoredWidget()
    {
        var engine = new Engine(folder);
        // A fresh folder has no stored widgets, so the sampler stays off whatever adapter is
        // passed.
        engine.PreviewMetrics(false, "x");
        Assert.False(engine.Metrics.Enabled);
        engine.PreviewMetrics(true, "draft");
        Assert.True(engine.Metrics.Enabled);
        Assert.Equal("draft", engine.Metrics.SelectedAdapter);
        engine.Store.Machine.Dashboard.AdapterId = "stored";
        engine.Store.Machine.Dashboard.Widgets.Add(new SystemWidget { Monitor = "A", Kind = "cpu", Enabled = true });
        // Once a stored widget is on, the inactive call keeps the sampler running with the stored
        // adapter and ignores the draft's.
        engine.PreviewMetrics(false, "draft");
        Assert.True(engine.Metrics.Enabled);
        Assert.Equal("stored", engine.Metrics.SelectedAdapter);
        engine.Metrics.Dispose();
    }

    [Fact]
    public void DraftDropsUntouchedDefaults()
    {
        var engine = new Engine(folder);
        var device = Screen.PrimaryScreen.DeviceName;
        // Only this ram entry is moved away from the reset position, so the draft is expected to
        // keep it alone.
        engine.Store.Machine.Dashboard.Widgets.Add(new SystemWidget { Monitor = device, Kind = "ram", X = 0.5, Y = 0.5 });
        using (var panel = new DashboardPanel(engine))
        {
            var kept = Assert.Single(panel.Draft().Widgets);
            Assert.Equal("ram", kept.Kind);
            Assert.Equal(0.5, kept.X);
        }
        engine.Metrics.Dispose();
    }

    [Fact]
    public void AnImageThatCannotLoadKeepsThePreviewDrawable()
    {
        var engine = new Engine(folder);
        Directory.CreateDirectory(folder);
        var wallpaper = Path.Combine(folder, "wallpaper.png");
        using (var bitmap = new Bitmap(64, 36))
            bitmap.Save(wallpaper);
        using (var panel = new DashboardPanel(engine) { Size = new Size(1000, 600) })
        {
            panel.SetImage(wallpaper);
            // The second call throws, yet drawing the preview afterwards must still succeed.
            Assert.ThrowsAny<Exception>(() => panel.SetImage(Path.Combine(folder, "missing.png")));
            var preview = panel.Controls[0].Controls.OfType<DashboardPreview>().Single();
            using (var shot = new Bitmap(preview.Width, preview.Height))
                preview.DrawToBitmap(shot, new Rectangle(Point.Empty, shot.Size));
        }
        engine.Metrics.Dispose();
    }
}
