using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Zenvitia
{
    /// <summary>
    /// One sample of the gauges; null means no reading.
    /// </summary>
    public sealed class MetricsSnapshot
    {
        public MetricsSnapshot(double? cpu, double? memory, double? used, double? total, double? download, double? upload, string adapterName)
        {
            CpuPercent = cpu;
            MemoryPercent = memory;
            MemoryUsed = used;
            MemoryTotal = total;
            Download = download;
            Upload = upload;
            AdapterName = adapterName;
        }

        public double? CpuPercent { get; }
        public double? MemoryPercent { get; }
        public double? MemoryUsed { get; }
        public double? MemoryTotal { get; }
        public double? Download { get; }
        public double? Upload { get; }
        public string AdapterName { get; }
    }

    public sealed class AdapterChoice
    {
        public string Id { get; set; }
        public string Name { get; set; }

        // The adapter ComboBox shows this.
        public override string ToString()
        {
            return Name;
        }
    }

    internal sealed class Engine
    {
        public Engine(string folder)
        {
            Store = new SettingsStore(folder);
            Metrics = new MetricsSampler();
            Icons = new DesktopIcons();
        }

        public SettingsStore Store { get; }
        public MetricsSampler Metrics { get; }
        public DesktopIcons Icons { get; }

        /// <summary>
        /// While the settings page shows, the sampler runs with the draft's adapter; otherwise only
        /// a stored widget that is switched on keeps it running, with the stored adapter.
        /// </summary>
        public void PreviewMetrics(bool active, string adapter)
        {
            var stored = Store.Machine.Dashboard;
            if (active)
                Metrics.Configure(true, adapter);
            else
                Metrics.Configure(stored.Widgets.Any(w => w.Enabled), stored.AdapterId);
        }
    }

    internal static class Win
    {
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern IntPtr FindWindow(string type, string title);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern IntPtr FindWindowEx(IntPtr parent, IntPtr after, string type, string title);

        /// <summary>
        /// The desktop window that holds the icon view SHELLDLL_DefView: Progman, or the WorkerW
        /// that Windows moves the view into behind an animated wallpaper.
        /// </summary>
        public static IntPtr Host()
        {
            var progman = FindWindow("Progman", null);
            if (FindWindowEx(progman, IntPtr.Zero, "SHELLDLL_DefView", null) != IntPtr.Zero)
                return progman;
            for (var worker = FindWindowEx(IntPtr.Zero, IntPtr.Zero, "WorkerW", null); worker != IntPtr.Zero; worker = FindWindowEx(IntPtr.Zero, worker, "WorkerW", null))
                if (FindWindowEx(worker, IntPtr.Zero, "SHELLDLL_DefView", null) != IntPtr.Zero)
                    return worker;
            return progman;
        }
    }

    internal static class App
    {
        // The folder the installer names and the uninstaller keeps.
        public static readonly string Data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZENVITIA", "Desktop");

        /// <summary>
        /// Logging failures are swallowed so they never replace the real error.
        /// </summary>
        public static void Log(string text)
        {
            try
            {
                Directory.CreateDirectory(Data);
                File.AppendAllText(Path.Combine(Data, "app.log"), DateTime.Now.ToString("s") + " " + text + Environment.NewLine);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The settings window: the panel, and below it „Übernehmen“, which stores the draft as
        /// the machine settings. The cards pick that up on their next refresh.
        /// </summary>
        internal static Form SettingsWindow(Engine engine)
        {
            var form = new Form { Text = "ZENVITIA Desktop · Einstellungen", ClientSize = new Size(1000, 640), StartPosition = FormStartPosition.CenterScreen };
            var panel = new DashboardPanel(engine);
            var apply = new Button { Text = "Übernehmen", Enabled = false, Size = new Size(150, 38), BackColor = Color.FromArgb(242, 138, 32), ForeColor = Color.Black };
            var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 54, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(12, 4, 12, 8), BackColor = panel.BackColor };
            bar.Controls.Add(apply);
            form.Controls.Add(panel);
            form.Controls.Add(bar);
            panel.Changed += delegate { apply.Enabled = true; };
            apply.Click += delegate
            {
                engine.Store.Machine.Dashboard = panel.Draft();
                engine.Store.Save();
                apply.Enabled = false;
            };
            // The preview shows the user's wallpaper where Windows names it.
            using (var desktop = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop"))
            {
                var wallpaper = desktop == null ? null : desktop.GetValue("Wallpaper") as string;
                if (File.Exists(wallpaper))
                    panel.SetImage(wallpaper);
            }
            return form;
        }

        /// <summary>
        /// Where a widget's card goes, in screen coordinates: placed in monitor-local working-area
        /// coordinates exactly as DashboardPreview draws it. Empty when AvoidIcons finds no room.
        /// </summary>
        internal static Rectangle CardBounds(DashboardSettings settings, SystemWidget widget, Screen screen, Rectangle[] icons)
        {
            var origin = screen.Bounds.Location;
            var work = new Rectangle(screen.WorkingArea.X - origin.X, screen.WorkingArea.Y - origin.Y, screen.WorkingArea.Width, screen.WorkingArea.Height);
            var local = WidgetGeometry.Bounds(widget, work, settings.Scale);
            if (settings.AvoidIcons)
                local = WidgetGeometry.SafeBounds(local, work, icons.Select(r => new Rectangle(r.X - origin.X, r.Y - origin.Y, r.Width, r.Height)));
            return local.IsEmpty ? Rectangle.Empty : new Rectangle(local.X + origin.X, local.Y + origin.Y, local.Width, local.Height);
        }

        /// <summary>
        /// Shows one card for every stored widget that is switched on and has room, reusing the
        /// windows already open and closing the rest.
        /// </summary>
        internal static void ShowCards(Engine engine, List<Card> cards)
        {
            var settings = engine.Store.Machine.Dashboard;
            var icons = engine.Icons.Current;
            var placed = (from widget in settings.Widgets
                          where widget.Enabled
                          from screen in Screen.AllScreens
                          where screen.DeviceName == widget.Monitor
                          let bounds = CardBounds(settings, widget, screen, icons)
                          where !bounds.IsEmpty
                          select Tuple.Create(widget, bounds)).ToList();
            while (cards.Count > placed.Count)
            {
                cards[cards.Count - 1].Close();
                cards.RemoveAt(cards.Count - 1);
            }
            while (cards.Count < placed.Count)
                cards.Add(new Card(engine));
            for (var i = 0; i < placed.Count; i++)
            {
                cards[i].Widget = placed[i].Item1;
                cards[i].Bounds = placed[i].Item2;
                cards[i].Show();
                cards[i].Invalidate();
            }
        }

        [STAThread]
        static void Main(string[] args)
        {
            // The cards live only in this program's windows, so once the uninstaller has ended
            // it, nothing is left on the desktop to undo.
            if (args.Contains("--restore"))
                return;
            Application.EnableVisualStyles();
            try
            {
                string user = null;
                try
                {
                    user = WindowsIdentity.GetCurrent().User.Value;
                }
                catch (Exception ex)
                {
                    Log("Ohne Instanzprotokoll gestartet, der Benutzer ist nicht bestimmbar: " + ex.GetType().Name);
                }
                Mutex instance = null;
                EventWaitHandle quit = null, restore = null;
                if (user != null)
                {
                    // The installer and the uninstaller find a running app by this mutex and end
                    // it through the two events.
                    bool created;
                    instance = new Mutex(true, @"Local\ZENVITIA.Desktop." + user + ".instance", out created);
                    if (!created)
                        return;
                    quit = new EventWaitHandle(false, EventResetMode.ManualReset, @"Local\ZENVITIA.Desktop." + user + ".quit");
                    restore = new EventWaitHandle(false, EventResetMode.ManualReset, @"Local\ZENVITIA.Desktop." + user + ".restore");
                }
                var engine = new Engine(Data);
                engine.PreviewMetrics(false, null);
                var cards = new List<Card>();
                var timer = new System.Windows.Forms.Timer { Interval = 1000 };
                timer.Tick += delegate
                {
                    if (quit != null && (quit.WaitOne(0) || restore.WaitOne(0)))
                    {
                        timer.Stop();
                        foreach (var card in cards)
                            card.Close();
                        Application.ExitThread();
                        return;
                    }
                    ShowCards(engine, cards);
                };
                ShowCards(engine, cards);
                timer.Start();
                // Closing the settings window ends the settings only; the cards stay.
                if (args.Contains("--settings"))
                    SettingsWindow(engine).Show();
                Application.Run();
                GC.KeepAlive(instance);
            }
            catch (Exception ex)
            {
                Environment.ExitCode = 1;
                Log(ex.ToString());
            }
        }
    }

    /// <summary>
    /// A desktop card: a borderless window without taskbar entry, painted from the current sample.
    /// </summary>
    internal sealed class Card : Form
    {
        readonly Engine engine;
        public SystemWidget Widget;

        public Card(Engine engine)
        {
            this.engine = engine;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            DoubleBuffered = true;
            BackColor = Color.FromArgb(23, 25, 31);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            WidgetPainter.Card(e.Graphics, ClientRectangle, Widget, engine.Metrics.Current, engine.Store.Machine.Dashboard.NetworkUnit, false);
        }
    }
}
