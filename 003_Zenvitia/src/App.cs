using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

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

        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            try
            {
                var engine = new Engine(Data);
                var form = new Form { Text = "ZENVITIA Desktop · Einstellungen", ClientSize = new System.Drawing.Size(960, 600), StartPosition = FormStartPosition.CenterScreen };
                form.Controls.Add(new DashboardPanel(engine));
                Application.Run(form);
            }
            catch (Exception ex)
            {
                Environment.ExitCode = 1;
                Log(ex.ToString());
            }
        }
    }
}
