/*
 * Drives the settings window, card placement and the restore switch against the folder each test
 * gets from TempFolder, building a second Engine whenever stored settings must be read back from
 * disk.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using Zenvitia;

public class AppTests : TempFolder
{
    /// <summary>
    /// Walks the control tree depth first, so buttons and check boxes inside nested panels are
    /// found.
    /// </summary>
    static IEnumerable<Control> All(Control parent)
    {
        return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
    }

    [Fact]
    public void ApplyStoresTheDraftForTheNextStart()
    {
        var engine = new Engine(folder);
        using (var form = App.SettingsWindow(engine))
        {
            form.Show();
            var apply = All(form).OfType<Button>().Single(b => b.Text == "Übernehmen");
            Assert.False(apply.Enabled);
            // Ticking the box tagged ram raises the panel's Changed event, which is what enables
            // Übernehmen.
            All(form).OfType<CheckBox>().Single(c => (string)c.Tag == "ram").Checked = true;
            Assert.True(apply.Enabled);
            apply.PerformClick();
            form.Close();
        }
        // A fresh Engine reads machine.json again, so this checks what Save wrote: only the ticked
        // RAM widget on the primary screen is expected back.
        var stored = Assert.Single(new Engine(folder).Store.Machine.Dashboard.Widgets);
        Assert.Equal("ram", stored.Kind);
        Assert.Equal(Screen.PrimaryScreen.DeviceName, stored.Monitor);
        Assert.True(stored.Enabled);
    }

    [Fact]
    public void CardsSitOnTheirWidgetsAndAvoidIcons()
    {
        var engine = new Engine(folder);
        var screen = Screen.PrimaryScreen;
        var settings = engine.Store.Machine.Dashboard;
        settings.Widgets.Add(new SystemWidget { Monitor = screen.DeviceName, Kind = "cpu", Enabled = true });
        settings.Widgets.Add(new SystemWidget { Monitor = screen.DeviceName, Kind = "ram", Enabled = false });
        var cards = new List<Card>();
        App.ShowCards(engine, cards);
        var card = Assert.Single(cards);
        // The widget's X and Y stay at their default 0, so at scale 1 the card sits at the working
        // area's top left with a size of 240 by 102.
        Assert.Equal(new Rectangle(screen.WorkingArea.Location, new Size(240, 102)), card.Bounds);
        card.Close();

        // An icon cell at that same corner overlaps the card, so SafeBounds must move it inside
        // the working area, while a blocker covering the whole working area leaves no room and
        // gives Empty.
        var icon = new Rectangle(screen.WorkingArea.X, screen.WorkingArea.Y, 80, 82);
        settings.AvoidIcons = true;
        var moved = App.CardBounds(settings, settings.Widgets[0], screen, new[] { icon });
        Assert.False(moved.IntersectsWith(icon));
        Assert.True(screen.WorkingArea.Contains(moved));
        Assert.Equal(Rectangle.Empty, App.CardBounds(settings, settings.Widgets[0], screen, new[] { screen.WorkingArea }));
    }

    [Fact]
    public void RestoreEndsAtOnceWithZero()
    {
        var exe = Path.Combine(Path.GetDirectoryName(typeof(App).Assembly.Location), "ZENVITIA.Desktop.exe");
        // With --restore, Main returns before it sets anything up, so the exit code stays 0.
        using (var process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" --restore") { UseShellExecute = false }))
        {
            Assert.True(process.WaitForExit(10000));
            Assert.Equal(0, process.ExitCode);
        }
    }
}
