using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;

namespace Zenvitia
{
    /// <summary>
    /// One gauge on one monitor. X and Y are fractions of the free travel, as WidgetGeometry uses
    /// them.
    /// </summary>
    public sealed class SystemWidget
    {
        public string Monitor { get; set; }
        public string Kind { get; set; }
        public bool Enabled { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
    }

    public sealed class DashboardSettings
    {
        // The reset column and DashboardPanel.Draft rely on this order.
        public static readonly string[] Kinds = { "cpu", "ram", "download", "upload" };

        public List<SystemWidget> Widgets { get; set; } = new List<SystemWidget>();
        public double Scale { get; set; } = 1.0;
        public string AdapterId { get; set; } = "";
        public string NetworkUnit { get; set; } = "MB/s";
        public bool AvoidIcons { get; set; }

        public static string Label(string kind)
        {
            // The preview shortens CPU and RAM itself, so these stay the long names.
            switch (kind)
            {
                case "cpu": return "CPU-Auslastung";
                case "ram": return "Arbeitsspeicher";
                case "download": return "Download";
                case "upload": return "Upload";
                default: return kind;
            }
        }

        public void EnsureMonitor(string device)
        {
            // Missing kinds start switched off at the reset position, the same expression that
            // the reset button and Draft use.
            for (var i = 0; i < Kinds.Length; i++)
                if (!Widgets.Any(w => w.Monitor == device && w.Kind == Kinds[i]))
                    Widgets.Add(new SystemWidget { Monitor = device, Kind = Kinds[i], Enabled = false, X = 0.98, Y = 0.08 + i * 0.17 });
        }

        public bool VisibleOn(string device)
        {
            return Widgets.Any(w => w.Enabled && w.Monitor == device);
        }

        /// <summary>
        /// A file read by the serializer skips the initializers above, and it may hold anything:
        /// this puts back the defaults, keeps X and Y in 0..1 (NaN becomes 0) and keeps one entry
        /// per monitor and kind, since the panel's First lookups expect one.
        /// </summary>
        public void Validate()
        {
            Widgets = (Widgets ?? new List<SystemWidget>())
                .Where(w => w != null && w.Monitor != null && w.Kind != null)
                .GroupBy(w => Tuple.Create(w.Monitor, w.Kind)).Select(g => g.First()).ToList();
            foreach (var widget in Widgets)
            {
                widget.X = widget.X >= 0 ? Math.Min(1, widget.X) : 0;
                widget.Y = widget.Y >= 0 ? Math.Min(1, widget.Y) : 0;
            }
            if (!(Scale > 0) || double.IsInfinity(Scale))
                Scale = 1.0;
            AdapterId = AdapterId ?? "";
            if (NetworkUnit != "Mbit/s")
                NetworkUnit = "MB/s";
        }
    }

    public sealed class MachineSettings
    {
        public DashboardSettings Dashboard { get; set; } = new DashboardSettings();
    }

    /// <summary>
    /// The machine settings in machine.json in the data folder; a missing file gives the defaults.
    /// </summary>
    public sealed class SettingsStore
    {
        readonly string file;

        public SettingsStore(string folder)
        {
            file = Path.Combine(folder, "machine.json");
            Machine = File.Exists(file) ? Json.Load<MachineSettings>(file) : new MachineSettings();
            if (Machine.Dashboard == null)
                Machine.Dashboard = new DashboardSettings();
            Machine.Dashboard.Validate();
        }

        public MachineSettings Machine { get; private set; }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            Json.Save(file, Machine);
        }
    }

    public static class Json
    {
        public static T Clone<T>(T value)
        {
            using (var stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value);
                stream.Position = 0;
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
            }
        }

        public static T Load<T>(string file)
        {
            using (var stream = File.OpenRead(file))
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
        }

        public static void Save<T>(string file, T value)
        {
            using (var stream = File.Create(file))
                new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value);
        }
    }
}
