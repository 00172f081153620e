/*
 * Samples whole-system CPU load, physical memory use and network throughput once a second on a
 * background timer, turns the readings into text, places widget cards inside a work area and
 * paints them. MetricsSampler publishes each tick as one new MetricsSnapshot through Current, so a
 * reader never mixes fields from different ticks. The timer stays stopped until Configure is
 * called with active true, and any switch of state or adapter flags a reset so that no rate spans
 * a pause or a change of adapter. WidgetGeometry maps a widget's X/Y fractions to pixels and back,
 * and WidgetPainter draws a card from a snapshot via MetricText.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Automation;
using System.Windows.Forms;

namespace Zenvitia
{
    public sealed class MetricsSampler : IDisposable
    {
        /// <summary>
        /// Holds an adapter's cumulative byte counters and the clock time, in seconds, at which
        /// they were read; the next tick turns the difference into a rate.
        /// </summary>
        private sealed class NetworkSample { public long Received, Sent; public double Time; }
        /// <summary>
        /// GlobalMemoryStatusEx needs Length set to the struct size before the call, and the field
        /// order must match the native layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MemoryStatus {
            public uint Length, Load;
            public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtended;
        }
        /// <summary>
        /// Returns cumulative idle, kernel and user times. Kernel time includes idle time, which is
        /// why CpuDelta counts idle inside the kernel plus user total.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetSystemTimes(out ulong idle, out ulong kernel, out ulong user);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GlobalMemoryStatusEx(ref MemoryStatus memory);
        /// <summary>
        /// Called with ushort.MaxValue to count processors in all groups; Sample takes no CPU
        /// reading above 64.
        /// </summary>
        [DllImport("kernel32.dll")] private static extern uint GetActiveProcessorCount(ushort group);

        /// <summary>
        /// Keyed by adapter Id. Cleared on reset or disable, and pruned each tick of adapters that
        /// were not seen.
        /// </summary>
        private readonly Dictionary<string, NetworkSample> previousNetwork = new Dictionary<string, NetworkSample>();
        /// <summary>
        /// Monotonic clock for network intervals, so wall-clock changes cannot distort the rates.
        /// </summary>
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly System.Threading.Timer timer;
        private ulong previousIdle, previousKernel, previousUser;
        /// <summary>
        /// False means no CPU baseline yet: the next successful tick only stores counters and
        /// reports a null CPU value.
        /// </summary>
        private bool cpuReady;
        /// <summary>
        /// busy is a 0/1 guard so an overlapping timer callback returns at once; reset set to 1
        /// makes the next tick drop all baselines.
        /// </summary>
        private int busy, reset;
        private volatile bool disposed;
        private volatile bool enabled;
        /// <summary>
        /// Empty means automatic selection among all qualifying adapters.
        /// </summary>
        private volatile string adapterId = "";
        private volatile MetricsSnapshot current = new MetricsSnapshot(null, null, null, null, null, null, "");

        public MetricsSnapshot Current { get { return current; } }
        public bool Enabled { get { return enabled; } }
        internal string SelectedAdapter { get { return adapterId; } }

        public MetricsSampler()
        {
            // Due time Infinite: nothing is sampled until Configure enables the sampler.
            timer = new System.Threading.Timer(Sample, null, Timeout.Infinite, 1000);
        }

        /// <summary>
        /// A null adapter counts as automatic. Changing the adapter flags a reset even while the
        /// state stays the same; enabling starts a tick at once, and disabling stops the timer.
        /// Repeating the current state does not touch the timer.
        /// </summary>
        public void Configure(bool active, string adapter)
        {
            if (disposed) return;
            var selected = adapter ?? "";
            if (selected != adapterId) Interlocked.Exchange(ref reset, 1);
            adapterId = selected;
            if (enabled != active) {
                enabled = active;
                Interlocked.Exchange(ref reset, 1);
                timer.Change(active ? 0 : Timeout.Infinite, 1000);
            }
        }

        /// <summary>
        /// Percent busy over one interval. Example: idle 100→160 (60), kernel 200→300 (100), user
        /// 50→70 (20) gives total 120 and wait 60, so 50 %. Null if any counter went backwards, no
        /// time passed, or idle exceeds the total.
        /// </summary>
        public static double? CpuDelta(ulong idle, ulong kernel, ulong user,
                                       ulong oldIdle, ulong oldKernel, ulong oldUser) {
            if (idle < oldIdle || kernel < oldKernel || user < oldUser) return null;
            var total = (double)(kernel - oldKernel) + (user - oldUser);
            var wait = idle - oldIdle;
            if (total <= 0 || wait > total) return null;
            return Math.Max(0, Math.Min(100, 100 * (1 - wait / total)));
        }

        /// <summary>
        /// Bytes per second: 1,000,000 → 3,500,000 over 2.5 s gives 1,000,000. Null for negative or
        /// falling counters and for an interval that is not a positive finite number.
        /// </summary>
        public static double? Rate(long value, long previous, double seconds) {
            if (value < 0 || previous < 0 || value < previous || seconds <= 0 ||
                double.IsNaN(seconds) || double.IsInfinity(seconds)) return null;
            return (value - previous) / seconds;
        }

        /// <summary>
        /// The first entry, with Id "", is the automatic option. Loopback and tunnel adapters are
        /// left out and disconnected ones get a suffix; on NetworkInformationException the list
        /// holds whatever was added before it.
        /// </summary>
        public static List<AdapterChoice> Adapters() {
            var result = new List<AdapterChoice> { new AdapterChoice {
                Id = "", Name = "Automatisch · aktive Verbindung" } };
            try {
                foreach (var network in NetworkInterface.GetAllNetworkInterfaces()
                         .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                                    n.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                         .OrderBy(n => n.Name))
                    result.Add(new AdapterChoice { Id = network.Id,
                        Name = network.Name + (network.OperationalStatus == OperationalStatus.Up
                            ? "" : " · getrennt") });
            } catch (NetworkInformationException) {}
            return result;
        }

        private void Sample(object unused) {
            // The busy exchange lets only one callback run at a time; it is released in finally.
            if (disposed || Interlocked.Exchange(ref busy, 1) != 0) return;
            try {
                // A tick that arrives while disabled drops the baselines, so re-enabling starts
                // fresh.
                if (!enabled) { cpuReady = false; previousNetwork.Clear(); return; }
                // Consumes the reset flag that Configure set.
                if (Interlocked.Exchange(ref reset, 0) != 0) { cpuReady = false; previousNetwork.Clear(); }
                double? cpu = null, memory = null, used = null, total = null, down = null, up = null;
                string name = "";
                ulong idle, kernel, user;
                // If the count is too high or the call fails, cpuReady goes false so a new
                // baseline is built before the next delta.
                if (GetActiveProcessorCount(ushort.MaxValue) <= 64 && GetSystemTimes(out idle, out kernel, out user)) {
                    if (cpuReady) cpu = CpuDelta(idle, kernel, user, previousIdle, previousKernel, previousUser);
                    previousIdle = idle; previousKernel = kernel; previousUser = user; cpuReady = true;
                } else cpuReady = false;
                var memoryStatus = new MemoryStatus { Length = (uint)Marshal.SizeOf(typeof(MemoryStatus)) };
                // Rejects a zero total or a reading whose available memory exceeds the total.
                // Example: 16 GiB total with 4 GiB available gives 12 GiB used, 75 %.
                if (GlobalMemoryStatusEx(ref memoryStatus) && memoryStatus.TotalPhys > 0 &&
                    memoryStatus.AvailPhys <= memoryStatus.TotalPhys) {
                    total = memoryStatus.TotalPhys;
                    used = memoryStatus.TotalPhys - memoryStatus.AvailPhys;
                    memory = used / total * 100;
                }
                try {
                    // Items are the adapter, the download rate, the upload rate and whether it has
                    // a real gateway.
                    var candidates = new List<Tuple<NetworkInterface, double?, double?, bool>>();
                    var now = clock.Elapsed.TotalSeconds;
                    // Reads adapterId once so the whole tick filters by a single value even if
                    // Configure changes it meanwhile.
                    var selected = adapterId;
                    var seen = new HashSet<string>();
                    foreach (var network in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        if (network.OperationalStatus != OperationalStatus.Up ||
                            network.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                            network.NetworkInterfaceType == NetworkInterfaceType.Tunnel ||
                            (selected.Length > 0 && network.Id != selected)) continue;
                        try {
                            var statistics = network.GetIPStatistics();
                            double? receivedRate = null, sentRate = null;
                            NetworkSample previous;
                            if (previousNetwork.TryGetValue(network.Id, out previous)) {
                                receivedRate = Rate(statistics.BytesReceived, previous.Received, now - previous.Time);
                                sentRate = Rate(statistics.BytesSent, previous.Sent, now - previous.Time);
                            }
                            // The baseline is replaced on every tick, so an adapter seen for the
                            // first time reports null rates once and real rates from the next
                            // tick.
                            previousNetwork[network.Id] = new NetworkSample {
                                Received = statistics.BytesReceived,
                                Sent = statistics.BytesSent, Time = now };
                            seen.Add(network.Id);
                            var hasGateway = network.GetIPProperties().GatewayAddresses.Any(
                                a => !a.Address.Equals(IPAddress.Any) && !a.Address.Equals(IPAddress.IPv6Any));
                            candidates.Add(Tuple.Create(network, receivedRate, sentRate, hasGateway));
                        } catch (NetworkInformationException) {}
                    }
                    // Dropping adapters that vanished makes one that returns start over instead of
                    // measuring across the gap.
                    foreach (var stale in previousNetwork.Keys.Where(id => !seen.Contains(id)).ToArray())
                        previousNetwork.Remove(stale);
                    // Adapters with a gateway are preferred; if none has one, every candidate
                    // stays eligible.
                    var scoped = candidates.Any(c => c.Item4)
                        ? candidates.Where(c => c.Item4) : candidates;
                    // Picks the highest combined rate, with null counted as 0; ties, such as all
                    // rates null on a first tick, fall to the lowest Id in ordinal order, so the
                    // choice stays stable.
                    var best = scoped.OrderByDescending(
                        c => (c.Item2 ?? 0) + (c.Item3 ?? 0)).ThenBy(c => c.Item1.Id,
                        StringComparer.Ordinal).FirstOrDefault();
                    if (best != null)
                        { down = best.Item2; up = best.Item3; name = best.Item1.Name; }
                } catch (NetworkInformationException) {}
                // A tick that finishes after Dispose does not publish.
                if (!disposed) current = new MetricsSnapshot(cpu, memory, used, total, down, up, name);
            } catch (Exception ex) {
                if (!disposed) current = new MetricsSnapshot(null, null, null, null, null, null, "");
                App.Log("Systemanzeigen: " + ex.GetType().Name);
            } finally { Interlocked.Exchange(ref busy, 0); }
        }

        /// <summary>
        /// The disposed flag makes Configure and any running Sample stop publishing.
        /// </summary>
        public void Dispose() { disposed = true; enabled = false; timer.Dispose(); }
    }

    public static class MetricText {
        /// <summary>
        /// cpu and ram show rounded whole percent; any other kind is network, with "download"
        /// taking Download and the rest Upload. Bytes/s become bits via ×8 for Mbit/s, otherwise
        /// divided by 1,000,000: 1,250,000 B/s shows as 10.00 Mbit/s or 1.25 in the other unit.
        /// </summary>
        public static string Value(string kind, MetricsSnapshot s, string unit) {
            if (kind == "cpu") return s.CpuPercent == null ? "—" : s.CpuPercent.Value.ToString("0") + " %";
            if (kind == "ram") return s.MemoryPercent == null ? "—" : s.MemoryPercent.Value.ToString("0") + " %";
            var raw = kind == "download" ? s.Download : s.Upload;
            if (raw == null) return "—";
            var value = unit == "Mbit/s" ? raw.Value * 8 / 1000000 : raw.Value / 1000000;
            return value.ToString("0.00") + " " + unit;
        }
        public static string Detail(string kind, MetricsSnapshot s) {
            if (kind == "cpu") return s.CpuPercent == null ? "Messung startet / nicht verfügbar" : "Gesamte CPU · letztes Messintervall";
            // Divides by 2^30 for GiB: 12884901888 of 17179869184 bytes shows as 12.0 / 16.0.
            if (kind == "ram") return s.MemoryUsed == null || s.MemoryTotal == null ? "Nicht verfügbar" :
                (s.MemoryUsed.Value / 1073741824L).ToString("0.0") + " / " +
                (s.MemoryTotal.Value / 1073741824L).ToString("0.0") + " GiB belegt";
            return string.IsNullOrEmpty(s.AdapterName) ? "Keine aktive Verbindung" : s.AdapterName;
        }
    }

    public static class WidgetGeometry {
        /// <summary>
        /// Base size 240×102 times scale, capped at the work area. X and Y are fractions of the
        /// free space: width 1920, scale 1.5 gives a 360-wide card and 1560 free, so X 0.5 puts
        /// left at 780.
        /// </summary>
        public static Rectangle Bounds(SystemWidget widget, Rectangle work, double scale) {
            var width = Math.Min(work.Width, (int)Math.Round(240 * scale));
            var height = Math.Min(work.Height, (int)Math.Round(102 * scale));
            var left = work.X + (int)Math.Round(widget.X * Math.Max(0, work.Width - width));
            var top = work.Y + (int)Math.Round(widget.Y * Math.Max(0, work.Height - height));
            return new Rectangle(left, top, width, height);
        }

        /// <summary>
        /// Inverse of Bounds: left 780 in that example gives 780 / 1560 = 0.5. The result is
        /// clamped to 0..1 and is 0 when the card fills that axis.
        /// </summary>
        public static void Move(SystemWidget widget, Rectangle work, double scale, double left, double top) {
            var size = Bounds(widget, work, scale);
            widget.X = work.Width > size.Width ? Math.Max(0, Math.Min(1, (left - work.X) / (work.Width - size.Width))) : 0;
            widget.Y = work.Height > size.Height ? Math.Max(0, Math.Min(1, (top - work.Y) / (work.Height - size.Height))) : 0;
        }

        /// <summary>
        /// Rectangles outside the work area are ignored. Candidate positions are the desired spot,
        /// the work edges and the positions flush against each blocked rectangle; the ones that fit
        /// are tried nearest first by squared distance, ties by y then x, and Rectangle.Empty means
        /// nothing fits.
        /// </summary>
        public static Rectangle SafeBounds(Rectangle desired, Rectangle work, IEnumerable<Rectangle> occupied) {
            var blocked = occupied.Where(r => r.IntersectsWith(work)).ToArray();
            if (!blocked.Any(r => r.IntersectsWith(desired))) return desired;
            var xs = new HashSet<int> { desired.X, work.Left, work.Right - desired.Width };
            var ys = new HashSet<int> { desired.Y, work.Top, work.Bottom - desired.Height };
            foreach (var rectangle in blocked) { xs.Add(rectangle.Right); xs.Add(rectangle.Left - desired.Width); ys.Add(rectangle.Bottom); ys.Add(rectangle.Top - desired.Height); }
            foreach (var point in xs.Where(x => x >= work.Left && x + desired.Width <= work.Right)
                .SelectMany(x => ys, (x, y) => new { x, y })
                .Where(a => a.y >= work.Top && a.y + desired.Height <= work.Bottom)
                .OrderBy(a => (long)(a.x - desired.X) * (a.x - desired.X) + (long)(a.y - desired.Y) * (a.y - desired.Y))
                .ThenBy(a => a.y).ThenBy(a => a.x)
                .Select(a => new Rectangle(a.x, a.y, desired.Width, desired.Height)))
                if (!blocked.Any(o => o.IntersectsWith(point))) return point;
            return Rectangle.Empty;
        }
    }

    internal static class WidgetPainter {
        public static void Card(Graphics g, RectangleF box, SystemWidget widget,
                                MetricsSnapshot metrics, string unit, bool selected) {
            // Scale is relative to the 240-wide design size used by Bounds.
            if (box.Width <= 0 || box.Height <= 0) return;
            var scale = box.Width / 240f;
            using (var fill = new SolidBrush(Color.FromArgb(225, 23, 25, 31))) g.FillRectangle(fill, box);
            // DrawRectangle covers width plus one pixel, so the size is reduced by 1 to keep the
            // border inside the box.
            using (var border = new Pen(selected ? Color.White : Color.FromArgb(255, 90, 71, 48) /* #5A4730 */,
                         Math.Max(1, scale)))
                   g.DrawRectangle(border, box.X, box.Y, box.Width - 1, box.Height - 1);
            using (var accent = new SolidBrush(Color.FromArgb(255, 242, 138, 32))) g.FillRectangle(accent, box.X, box.Y, 3 * scale, box.Height);
            // Pixel font sizes scale with the card, so text keeps its place on any display scale.
            using (var labelFont = new Font("Segoe UI", 13 * scale, FontStyle.Regular, GraphicsUnit.Pixel))
            using (var valueFont = new Font("Segoe UI", 26 * scale, FontStyle.Bold, GraphicsUnit.Pixel))
            using (var detailFont = new Font("Segoe UI", 11 * scale, FontStyle.Regular, GraphicsUnit.Pixel))
            using (var labelBrush = new SolidBrush(Color.FromArgb(222, 223, 229)))
            using (var valueBrush = new SolidBrush(Color.White))
            using (var format = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap }) {
                // Label, value and detail rows sit at design offsets 10, 32 and 77; a single line
                // each, cut with an ellipsis.
                g.DrawString(DashboardSettings.Label(widget.Kind), labelFont, labelBrush,
                    new RectangleF(box.X + 14 * scale, box.Y + 10 * scale, box.Width - 27 * scale, 20 * scale), format);
                g.DrawString(MetricText.Value(widget.Kind, metrics, unit), valueFont, valueBrush,
                    new RectangleF(box.X + 13 * scale, box.Y + 32 * scale, box.Width - 26 * scale, 36 * scale), format);
                g.DrawString(MetricText.Detail(widget.Kind, metrics), detailFont, labelBrush,
                    new RectangleF(box.X + 14 * scale, box.Y + 77 * scale, box.Width - 26 * scale, 17 * scale), format);
            }
        }
    }
}
