/*
 * Builds the dashboard settings page: a monitor picker on top, a live preview in the middle, and a
 * side column of widget toggles, size, network adapter, unit, icon avoidance and a reset button.
 * Every edit changes the config object, redraws the preview and raises Changed through Notify.
 * Nothing is written back to engine.Store here; a caller reads the result through Draft. Switching
 * monitors reloads the toggles for that monitor under the loading flag, so their handlers stay
 * silent. While the panel is visible, a one-second timer refreshes the preview and shows current
 * metric values beside each toggle.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Zenvitia
{
    internal class DashboardPanel : UserControl
    {
        readonly Engine engine;
        readonly Screen[] screens;
        readonly ComboBox monitor = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 325 };
        readonly ComboBox adapter = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 225 };
        readonly ComboBox unit = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 225 };
        readonly ComboBox size = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 225 };
        readonly DashboardPreview preview = new DashboardPreview { Dock = DockStyle.Fill };
        readonly List<CheckBox> toggles = new List<CheckBox>();
        readonly Timer timer = new Timer { Interval = 1000 };
        /// <summary>
        /// Edited in place by every control handler and handed to the preview through
        /// preview.Settings, so both work on the same object.
        /// </summary>
        DashboardSettings config;
        Image image;
        /// <summary>
        /// True only while LoadMonitor sets the toggles, so their CheckedChanged handlers return
        /// early and Notify raises no Changed for a monitor switch.
        /// </summary>
        bool loading;
        public event EventHandler Changed;

        public DashboardPanel(Engine context)
        {
            engine = context;
            screens = Screen.AllScreens;
            // The handlers below change only this Json.Clone result, never engine.Store directly.
            config = Json.Clone(engine.Store.Machine.Dashboard);
            Dock = DockStyle.Fill;
            BackColor = Color.FromArgb(35, 36, 41);
            ForeColor = Color.White;

            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3, Padding = new Padding(12) };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 286));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
            Controls.Add(root);

            var top = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 76));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            top.Controls.Add(new Label { Text = "Monitor", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Margin = Padding.Empty }, 0, 0);
            monitor.Dock = DockStyle.Fill;
            monitor.Margin = new Padding(0, 8, 0, 8);
            top.Controls.Add(monitor, 1, 0);
            root.Controls.Add(top, 0, 0);
            root.SetColumnSpan(top, 2);

            preview.Margin = new Padding(0, 8, 16, 0);
            root.Controls.Add(preview, 0, 1);

            var side = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 0, AutoScroll = true, Padding = new Padding(0, 8, 0, 0), Margin = Padding.Empty };
            side.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.Controls.Add(side, 1, 1);

            AddSide(side, new Label { Text = "Anzeigen auf diesem Monitor", AutoSize = true, Font = new Font(Font, FontStyle.Bold) });
            foreach (var kind in DashboardSettings.Kinds)
            {
                var toggle = new CheckBox { Text = DashboardSettings.Label(kind), Tag = kind, AutoSize = true, Margin = new Padding(3, 2, 0, 3) };
                toggles.Add(toggle);
                AddSide(side, toggle);
                toggle.CheckedChanged += delegate
                {
                    if (loading)
                        return;
                    // The widget is looked up by the selected monitor and this toggle's kind at
                    // click time, so one set of toggles serves every monitor.
                    var item = config.Widgets.First(w => w.Monitor == screens[monitor.SelectedIndex].DeviceName && w.Kind == (string)toggle.Tag);
                    item.Enabled = toggle.Checked;
                    Notify();
                };
            }
            AddChoice(side, "Boxgröße", size);
            size.Items.AddRange(new object[] { "Klein", "Normal", "Groß" });
            // Scale maps to three sizes by thresholds: 0.8 or less is Klein, 1.25 or more is Groß,
            // and anything between, such as 0.9, is Normal. This runs before the
            // SelectedIndexChanged handler is attached further down, so the initial selection
            // neither rewrites Scale nor calls Notify; the same holds for adapter and unit.
            size.SelectedIndex = config.Scale <= 0.8 ? 0 : config.Scale >= 1.25 ? 2 : 1;
            AddChoice(side, "Download / Upload: Adapter", adapter);
            foreach (var choice in MetricsSampler.Adapters())
                adapter.Items.Add(choice);
            var adapters = adapter.Items.Cast<AdapterChoice>().ToList();
            var current = adapters.FindIndex(a => a.Id == config.AdapterId);
            // When the saved adapter id is not among the current adapters, a placeholder entry
            // carrying that id is added and selected, so config keeps the saved id instead of
            // switching to another adapter.
            if (current < 0)
            {
                adapter.Items.Add(new AdapterChoice { Id = config.AdapterId, Name = "Gespeicherter Adapter · nicht verfügbar" });
                current = adapter.Items.Count - 1;
            }
            adapter.SelectedIndex = current;
            AddChoice(side, "Netzwerk-Einheit", unit);
            unit.Items.AddRange(new object[] { "MB/s", "Mbit/s" });
            unit.SelectedItem = config.NetworkUnit;
            var avoid = new CheckBox { Text = "Desktop-Icons ausweichen", AutoSize = true, Checked = config.AvoidIcons };
            AddSide(side, avoid);
            avoid.CheckedChanged += delegate { config.AvoidIcons = avoid.Checked; Notify(); };
            var reset = new Button { Text = "Positionen zurücksetzen", AutoSize = true, MinimumSize = new Size(0, 36), FlatStyle = FlatStyle.Flat };
            AddSide(side, reset);
            reset.Click += delegate
            {
                var id = screens[monitor.SelectedIndex].DeviceName;
                for (var i = 0; i < DashboardSettings.Kinds.Length; i++)
                {
                    var item = config.Widgets.First(w => w.Monitor == id && w.Kind == DashboardSettings.Kinds[i]);
                    // Every kind on the selected monitor goes to X 0.98, with Y stepping by 0.17:
                    // 0.08, 0.25, 0.42 and so on. Draft treats exactly these values, together with
                    // Enabled false, as an untouched widget.
                    item.X = 0.98;
                    item.Y = 0.08 + i * 0.17;
                }
                Notify();
            };
            root.Controls.Add(new Label
            {
                Text = "Anzeigen einschalten und Boxen in der Vorschau ziehen. Pfeiltasten verschieben die ausgewählte Box.\nBlaue Flächen zeigen die Desktop-Icons. Zum Speichern unten auf „Übernehmen“ klicken.",
                Dock = DockStyle.Fill,
                Padding = new Padding(0, 10, 0, 0),
            }, 0, 2);
            // The label was just placed at column 0, row 2, so this lookup returns it and lets it
            // span both columns.
            root.SetColumnSpan(root.GetControlFromPosition(0, 2), 2);

            preview.Settings = config;
            // The preview pulls icon rectangles and metric snapshots through these delegates, so
            // it reads the engine's latest values each time it calls them.
            preview.Icons = delegate { return engine.Icons.Current; };
            preview.Snapshot = delegate { return engine.Metrics.Current; };
            preview.Changed += delegate { Notify(); };
            for (var i = 0; i < screens.Length; i++)
                monitor.Items.Add("Monitor " + (i + 1) + " · " + screens[i].Bounds.Width + " × " + screens[i].Bounds.Height + (screens[i].Primary ? " · Hauptmonitor" : ""));
            // Attached before the initial selection, so LoadMonitor runs once for it.
            monitor.SelectedIndexChanged += delegate { LoadMonitor(); };
            // FindIndex gives -1 when no screen is primary, and Math.Max turns that into the first
            // screen.
            monitor.SelectedIndex = Math.Max(0, Array.FindIndex(screens, s => s.Primary));
            size.SelectedIndexChanged += delegate { config.Scale = size.SelectedIndex == 0 ? 0.8 : size.SelectedIndex == 2 ? 1.25 : 1.0; Notify(); };
            adapter.SelectedIndexChanged += delegate { config.AdapterId = ((AdapterChoice)adapter.SelectedItem).Id; Notify(); };
            unit.SelectedIndexChanged += delegate { config.NetworkUnit = (string)unit.SelectedItem; Notify(); };
            timer.Tick += delegate
            {
                if (Visible)
                {
                    preview.Invalidate();
                    foreach (var checkbox in toggles)
                        checkbox.Text = DashboardSettings.Label((string)checkbox.Tag) + " · " + MetricText.Value((string)checkbox.Tag, engine.Metrics.Current, config.NetworkUnit);
                }
            };
            VisibleChanged += delegate
            {
                // The engine's metric preview and the label timer run only while the panel is
                // shown.
                engine.PreviewMetrics(Visible, config.AdapterId);
                timer.Enabled = Visible;
            };
        }

        /// <summary>
        /// Appends field in a new auto-sized row at the bottom of the one-column panel. Any margin
        /// set on the control before the call is replaced by an 8-pixel bottom gap; combo boxes
        /// fill the column width, while other controls keep their own size at the top left.
        /// </summary>
        static void AddSide(TableLayoutPanel panel, Control field)
        {
            var row = panel.RowCount++;
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            field.Margin = new Padding(0, 0, 0, 8);
            field.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            if (field is ComboBox)
                field.Dock = DockStyle.Fill;
            panel.Controls.Add(field, 0, row);
        }

        static void AddChoice(TableLayoutPanel panel, string label, Control field)
        {
            AddSide(panel, new Label { Text = label, AutoSize = true, Margin = new Padding(0, 6, 0, 4) });
            AddSide(panel, field);
        }

        void LoadMonitor()
        {
            if (monitor.SelectedIndex < 0)
                return;
            loading = true;
            var screen = screens[monitor.SelectedIndex];
            // Runs before the First lookups below, which throw InvalidOperationException when no
            // widget matches the monitor and kind.
            config.EnsureMonitor(screen.DeviceName);
            preview.ClearSelection();
            preview.Monitor = screen;
            foreach (var toggle in toggles)
                toggle.Checked = config.Widgets.First(w => w.Monitor == screen.DeviceName && w.Kind == (string)toggle.Tag).Enabled;
            loading = false;
            preview.Invalidate();
        }

        void Notify()
        {
            // Passing the current AdapterId again lets an adapter change reach the engine's metric
            // preview at once while the panel is visible.
            if (Visible)
                engine.PreviewMetrics(true, config.AdapterId);
            preview.Invalidate();
            if (!loading && Changed != null)
                Changed(this, EventArgs.Empty);
        }

        /// <summary>
        /// Returns a Json.Clone of config with every widget removed that is disabled and still at
        /// its reset position for a known kind. For the kind at index 2, that position is X 0.98
        /// and Y 0.08 + 2 × 0.17 = 0.42, computed with the same expression the reset handler uses.
        /// A widget that was moved or enabled is kept.
        /// </summary>
        public DashboardSettings Draft()
        {
            var value = Json.Clone(config);
            value.Widgets.RemoveAll(delegate(SystemWidget w)
            {
                return !w.Enabled && w.X == 0.98 && DashboardSettings.Kinds.Contains(w.Kind)
                    && w.Y == 0.08 + Array.IndexOf(DashboardSettings.Kinds, w.Kind) * 0.17;
            });
            value.Validate();
            return value;
        }

        public void SetImage(string path)
        {
            Image next;
            // Copying into a new Bitmap lets the loaded image be disposed, which releases the file
            // lock that Image.FromFile holds. The old image goes only once the new one has loaded,
            // so a file that fails to load leaves the preview as it was.
            using (var loaded = Image.FromFile(path))
                next = new Bitmap(loaded);
            if (image != null)
                image.Dispose();
            image = next;
            preview.Image = image;
            preview.Invalidate();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Stops the timer, turns the engine's metric preview off and releases the image
                // set through SetImage.
                timer.Stop();
                timer.Dispose();
                engine.PreviewMetrics(false, null);
                if (image != null)
                {
                    image.Dispose();
                    image = null;
                }
            }
            base.Dispose(disposing);
        }
    }
}
