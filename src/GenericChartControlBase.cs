/*
 * Holds the shared state and helpers for chart user controls: the observation records, the
 * settings, a per-class visibility mask, and tools for drawing, axis scaling, value formatting and
 * building the layout. Data arrives through SetRecords, SetCurrentFileName and ApplySettings, and
 * each of these asks for a repaint; while the control is hidden, minimized or has no handle, that
 * repaint is held back and replayed once it becomes visible. Numeric and text value maps are
 * memoized in caches keyed by records version, definition id, log flag and class mask, and
 * SetRecords clears those caches. The class toggle buttons and SetGenericClassMask keep
 * GenericClassMask and the checkboxes in step, guarded by a reentrancy flag. Derived classes
 * supply saving and restoring of presets and build their UI from the shell, panel and
 * compact-toolbar helpers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace MpcObsFilmStudio {
    internal abstract class GenericChartControlBase : UserControl {
        /// <summary>
        /// One tooltip component serves every control made by the Make* helpers, and each tip stays
        /// up for 20 seconds.
        /// </summary>
        protected readonly ToolTip Tips = new ToolTip { AutoPopDelay = 20000, InitialDelay = 350, ReshowDelay = 100, ShowAlways = true };
        protected List<ObservationRecord> Records = new List<ObservationRecord>();
        protected string CurrentFileName = "";
        protected AnalysisSettings Settings;
        /// <summary>
        /// Chart font size in thousandths of the control height; ApplySettings clamps it to 8..80.
        /// </summary>
        protected int FontPermille = 20;
        /// <summary>
        /// Filter used by VisibleGenericRecords and passed into the value caches, where it becomes
        /// part of the cache key.
        /// </summary>
        protected ObservationObjectClassMask GenericClassMask = ObservationObjectClassMask.All;
        private readonly Dictionary<ObservationObjectClass, CheckBox> genericClassButtons = new Dictionary<ObservationObjectClass, CheckBox>();
        private CheckBox genericAllClassButton;
        /// <summary>
        /// Set while code itself changes checkboxes, so their CheckedChanged handlers return early
        /// instead of rewriting the mask and calling the change callback again.
        /// </summary>
        private bool syncingGenericClassButtons;
        /// <summary>
        /// First-seen size of each toolbar control, so every relayout scales from the original size
        /// instead of shrinking an already shrunk one again.
        /// </summary>
        private readonly Dictionary<Control, Size> compactToolbarOriginalSizes = new Dictionary<Control, Size>();
        private readonly Dictionary<Control, Font> scaledFonts = new Dictionary<Control, Font>();

        /// <summary>
        /// Keys also carry RecordsVersion, so an entry built from an older record list can never
        /// match a lookup made after SetRecords.
        /// </summary>
        private readonly Dictionary<string, Dictionary<ObservationRecord, double>> numericValueCache =
            new Dictionary<string, Dictionary<ObservationRecord, double>>(StringComparer.Ordinal);
        private readonly Dictionary<string, Dictionary<ObservationRecord, string>> textValueCache =
            new Dictionary<string, Dictionary<ObservationRecord, string>>(StringComparer.Ordinal);
        protected int RecordsVersion;
        /// <summary>
        /// Set when a repaint was requested while painting was not possible; OnVisibleChanged
        /// replays it.
        /// </summary>
        private bool pendingGenericRepaint;
        public event EventHandler SaveRequested;
        public abstract GenericChartPreset CurrentPreset();
        public abstract void ApplyPreset(GenericChartPreset preset);
        /// <summary>
        /// A null list becomes an empty one. The list is stored by reference, so changing its
        /// contents later does not bump the version and does not clear the caches.
        /// </summary>
        public void SetRecords(List<ObservationRecord> records) {
            Records = records ?? new List<ObservationRecord>();
            RecordsVersion++;
            numericValueCache.Clear();
            textValueCache.Clear();
            RequestGenericRepaint();
        }
        public void SetCurrentFileName(string name) {
            CurrentFileName = name ?? "";
            RequestGenericRepaint();
        }
        public virtual void ApplySettings(AnalysisSettings settings) {
            Settings = settings;
            // Examples: ChartFontPermille 5 gives 8, 100 gives 80, and null settings give 20.
            FontPermille = Math.Max(8, Math.Min(80, settings == null ? 20 : settings.ChartFontPermille));
            UpdateScaledFont();
            RequestGenericRepaint();
        }

        private void RequestGenericRepaint() {
            Form parent = FindForm();
            // With no parent form yet, only the handle and visibility decide; invalidating without
            // a handle would be pointless.
            bool canPaint = IsHandleCreated && Visible && (parent == null || parent.WindowState != FormWindowState.Minimized);
            if (canPaint) {
                pendingGenericRepaint = false;
                InvalidateTree(this);
            }
            else {
                pendingGenericRepaint = true;
            }
        }

        /// <summary>
        /// Under Mono Invalidate(true) reaches only the direct children, and the plot sits deeper.
        /// </summary>
        private static void InvalidateTree(Control control) {
            control.Invalidate();
            foreach (Control child in control.Controls) InvalidateTree(child);
        }

        protected override void OnVisibleChanged(EventArgs e) {
            base.OnVisibleChanged(e);
            // Replays a repaint that was requested while hidden, so data set in the background
            // still shows up.
            if (Visible && pendingGenericRepaint) RequestGenericRepaint();
        }
        protected void RaiseSaveRequested() { if (SaveRequested != null) SaveRequested(this, EventArgs.Empty); }
        protected void SaveLast(string kind) { GenericChartPresetStore.SaveLast(kind, CurrentPreset()); }
        protected void UpdateScaledFont() {
            // Height 400 at 20‰ gives 8pt; Height 100 counts as 160, which gives 3.2 and is raised
            // to 6; Height 1000 at 80‰ gives 80, which is capped at 16.
            float size = Math.Max(6f, Math.Min(16f, Math.Max(160, Height) * FontPermille / 1000f));
            SetScaledFont(this, new Font("Segoe UI", size));
        }
        protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); UpdateScaledFont(); }
        /// <summary>
        /// A control does not dispose a font it is given, so the one set here before is disposed
        /// once replaced; an inherited font is never set here and never disposed.
        /// </summary>
        private void SetScaledFont(Control control, Font font) { Font old; scaledFonts.TryGetValue(control, out old); control.Font = font; scaledFonts[control] = font; if (old != null) old.Dispose(); }

        /// <summary>
        /// Centers only horizontally; y is the top edge of the text.
        /// </summary>
        protected static void DrawCentered(Graphics g, string text, Font font, Brush brush, float x, float y) { SizeF s = g.MeasureString(text ?? "", font); g.DrawString(text ?? "", font, brush, x - s.Width / 2f, y); }
        protected static void DrawRight(Graphics g, string text, Font font, Brush brush, float x, float y) { SizeF s = g.MeasureString(text ?? "", font); g.DrawString(text ?? "", font, brush, x - s.Width, y); }
        /// <summary>
        /// Linear mapping onto the plot width; a near-zero range puts every value in the middle and
        /// avoids dividing by zero. Example: Left 50, Width 200, range 0..10, value 2.5 gives 50 +
        /// 0.25·200 = 100.
        /// </summary>
        protected static float MapX(double value, Rectangle plot, double min, double max) {
            if (Math.Abs(max - min) < 0.0000001) return plot.Left + plot.Width / 2f;
            return plot.Left + (float)((value - min) / (max - min) * plot.Width);
        }
        /// <summary>
        /// Inverted because screen y grows downward. Example: Top 20, Height 100 (Bottom 120),
        /// range 0..10, value 2.5 gives 120 − 25 = 95.
        /// </summary>
        protected static float MapY(double value, Rectangle plot, double min, double max) {
            if (Math.Abs(max - min) < 0.0000001) return plot.Top + plot.Height / 2f;
            return plot.Bottom - (float)((value - min) / (max - min) * plot.Height);
        }
        /// <summary>
        /// Values with the "utc" id are OLE Automation dates in days, so a span over 370 days shows
        /// only the year, over 32 days the date, and otherwise day, month and time. If FromOADate
        /// throws on a value out of range, the catch falls through to numeric formatting.
        /// </summary>
        protected static string FormatValue(ObservationValueDefinition def, double value, double span) {
            if (def != null && def.Id == "utc") {
                try { DateTime dt = DateTime.FromOADate(value); if (span > 370) return dt.ToString("yyyy", CultureInfo.InvariantCulture); if (span > 32) return dt.ToString("dd.MM.yy", CultureInfo.InvariantCulture); return dt.ToString("dd.MM HH:mm", CultureInfo.InvariantCulture); } catch { }
            }
            // Fewer decimals as the span grows: span 0.05 gives 4 ("0.####"), span 250 gives 0
            // ("0"). The '#' digits drop trailing zeros.
            double abs = Math.Abs(span);
            int decimals = abs <= 0 || double.IsNaN(abs) || double.IsInfinity(abs) ? 2 : abs < 0.001 ? 6 : abs < 0.01 ? 5 : abs < 0.1 ? 4 : abs < 1 ? 3 : abs < 10 ? 2 : abs < 100 ? 1 : 0;
            string fmt = decimals <= 0 ? "0" : "0." + new string('#', decimals);
            return value.ToString(fmt, CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Rounds up to 1, 2, 5 or 10 times a power of ten. Example: 37 has exponent 1 and mantissa
        /// 3.7, which gives 5·10 = 50; 0.012 has mantissa 1.2, which gives 0.02. A non-positive,
        /// NaN or infinite input gives 1.
        /// </summary>
        protected internal static double NiceStep(double raw) {
            if (raw <= 0 || double.IsNaN(raw) || double.IsInfinity(raw)) return 1;
            double expo = Math.Floor(Math.Log10(raw)); double f = raw / Math.Pow(10, expo); double n = f <= 1 ? 1 : f <= 2 ? 2 : f <= 5 ? 5 : 10;
            return n * Math.Pow(10, expo);
        }
        /// <summary>
        /// Rounds the mantissa up to one decimal: 3.74 gives 3.8 and 9.96 gives 10. If rounding
        /// yields more than 10, it rolls over to 1 in the next decade.
        /// </summary>
        protected static double NiceStepTenth(double raw) {
            if (raw <= 0 || double.IsNaN(raw) || double.IsInfinity(raw)) return 1;
            double expo = Math.Floor(Math.Log10(raw)); double power = Math.Pow(10, expo); double f = raw / power; double rounded = Math.Ceiling(f * 10) / 10.0;
            if (rounded <= 0) rounded = 0.1;
            if (rounded > 10) { rounded = 1; power *= 10; }
            return rounded * power;
        }
        /// <summary>
        /// Axis maximum for counts. Example: 37 gives a step of NiceStep(7.4) = 10, then
        /// ceil(3.7)·10 = 40. Zero or a negative value gives 1.
        /// </summary>
        protected internal static int NiceMax(int value) { if (value <= 0) return 1; double step = NiceStep(value / 5.0); return (int)(Math.Ceiling(value / step) * step); }
        /// <summary>
        /// Values at or below zero are clamped to 1e-9, so the result is never below −9 and never
        /// an infinity.
        /// </summary>
        protected static double TransformLog(double value) { return Math.Log10(Math.Max(0.000000001, value)); }
        /// <summary>
        /// When class colors are off, every record gets the same fixed blue.
        /// </summary>
        protected static Color ClassColor(ObservationRecord rec, bool useClassColors) { return useClassColors ? ObjectClassInfo.Color(rec.ObjectClass) : Color.FromArgb(30, 95, 170); }
        /// <summary>
        /// The mask is copied to a local, so the lazy query filters by the mask that was current
        /// when it was called.
        /// </summary>
        protected IEnumerable<ObservationRecord> VisibleGenericRecords() { ObservationObjectClassMask mask = GenericClassMask; return (Records ?? new List<ObservationRecord>()).Where(x => (mask & ObjectClassInfo.Mask(x.ObjectClass)) != 0); }
        /// <summary>
        /// Leaves out records whose class is masked out, whose value is missing, NaN or infinite,
        /// or, in log mode, whose value is ≤ 0. Log values are stored already transformed. The
        /// returned dictionary is the cached instance, shared by every call with the same key.
        /// </summary>
        protected Dictionary<ObservationRecord, double> CachedNumericValueMap(ObservationValueDefinition def, bool logarithmic, ObservationObjectClassMask mask) {
            if (def == null || def.Numeric == null) return new Dictionary<ObservationRecord, double>();
            // Example key for version 3, id "mag", log on and mask 5: "3|n|mag|1|5".
            string key = RecordsVersion.ToString(CultureInfo.InvariantCulture) + "|n|" + (def.Id ?? "") + "|" + (logarithmic ? "1" : "0") + "|" + ((int)mask).ToString(CultureInfo.InvariantCulture);
            Dictionary<ObservationRecord, double> map;
            if (numericValueCache.TryGetValue(key, out map)) return map;
            map = new Dictionary<ObservationRecord, double>();
            foreach (ObservationRecord rec in Records ?? new List<ObservationRecord>()) {
                if ((mask & ObjectClassInfo.Mask(rec.ObjectClass)) == 0) continue;
                double? v = def.Numeric(rec);
                if (!v.HasValue || double.IsNaN(v.Value) || double.IsInfinity(v.Value)) continue;
                double value = v.Value;
                if (logarithmic) { if (value <= 0) continue; value = TransformLog(value); }
                map[rec] = value;
            }
            numericValueCache[key] = map;
            return map;
        }
        /// <summary>
        /// Every record that passes the mask gets an entry. Blank or null text becomes "(leer)", so
        /// all empty values fall under one label.
        /// </summary>
        protected Dictionary<ObservationRecord, string> CachedTextValueMap(ObservationValueDefinition def, ObservationObjectClassMask mask) {
            if (def == null || def.Text == null) return new Dictionary<ObservationRecord, string>();
            string key = RecordsVersion.ToString(CultureInfo.InvariantCulture) + "|t|" + (def.Id ?? "") + "|" + ((int)mask).ToString(CultureInfo.InvariantCulture);
            Dictionary<ObservationRecord, string> map;
            if (textValueCache.TryGetValue(key, out map)) return map;
            map = new Dictionary<ObservationRecord, string>();
            foreach (ObservationRecord rec in Records ?? new List<ObservationRecord>()) {
                if ((mask & ObjectClassInfo.Mask(rec.ObjectClass)) == 0) continue;
                string value = def.Text(rec);
                map[rec] = string.IsNullOrWhiteSpace(value) ? "(leer)" : value;
            }
            textValueCache[key] = map;
            return map;
        }

        /// <summary>
        /// Builds an "all" toggle plus one toggle per class, all checked at first. The dictionary
        /// is cleared, so the handlers refer only to the newest set. Call SetGenericClassMask
        /// afterwards if the mask is not All.
        /// </summary>
        protected void AddGenericClassButtons(FlowLayoutPanel toolbar, Action changed) {
            if (toolbar == null) return;
            genericClassButtons.Clear();
            genericAllClassButton = MakeToggleButton("Alle", "Alle Objektklassen in dieser freien Grafik anzeigen oder ausblenden.");
            genericAllClassButton.Width = 44; genericAllClassButton.Checked = true; toolbar.Controls.Add(genericAllClassButton);
            foreach (ObservationObjectClass cls in ObjectClassInfo.Classes) {
                CheckBox item = MakeToggleButton(ObjectClassInfo.ShortLabel(cls), ObjectClassInfo.Label(cls) + " additiv in dieser freien Grafik anzeigen oder ausblenden.");
                item.Width = 48; item.Checked = true; item.ForeColor = ObjectClassInfo.Color(cls); genericClassButtons[cls] = item; toolbar.Controls.Add(item);
                ObservationObjectClass captured = cls;
                // Toggles only this class's bit, then updates the all-button under the flag so its
                // handler does not overwrite every class.
                item.CheckedChanged += delegate {
                    if (syncingGenericClassButtons) return;
                    ObservationObjectClassMask bit = ObjectClassInfo.Mask(captured);
                    GenericClassMask = item.Checked ? (GenericClassMask | bit) : (GenericClassMask & ~bit);
                    syncingGenericClassButtons = true;
                    genericAllClassButton.Checked = genericClassButtons.Values.All(x => x.Checked);
                    syncingGenericClassButtons = false;
                    if (changed != null) changed();
                };
            }
            // Sets every class box under the flag so their handlers skip. The mask is then set to
            // All or None directly, and the callback runs once instead of once per class.
            genericAllClassButton.CheckedChanged += delegate {
                if (syncingGenericClassButtons) return;
                syncingGenericClassButtons = true;
                foreach (CheckBox item in genericClassButtons.Values) item.Checked = genericAllClassButton.Checked;
                syncingGenericClassButtons = false;
                GenericClassMask = genericAllClassButton.Checked ? ObservationObjectClassMask.All : ObservationObjectClassMask.None;
                if (changed != null) changed();
            };
        }
        /// <summary>
        /// Meant for restoring state: it does not run the change callback. Before the buttons
        /// exist, only the mask is stored.
        /// </summary>
        protected void SetGenericClassMask(ObservationObjectClassMask mask) {
            GenericClassMask = mask;
            if (genericAllClassButton == null || genericClassButtons.Count == 0) return;
            syncingGenericClassButtons = true;
            foreach (KeyValuePair<ObservationObjectClass, CheckBox> pair in genericClassButtons) pair.Value.Checked = (mask & ObjectClassInfo.Mask(pair.Key)) != 0;
            genericAllClassButton.Checked = genericClassButtons.Values.All(x => x.Checked);
            syncingGenericClassButtons = false;
        }
        protected Button MakeCommandButton(string text, string tip) { Button b = new Button { Text = text, Width = 54, Height = 24, FlatStyle = FlatStyle.System, Margin = new Padding(2, 1, 2, 1) }; Tips.SetToolTip(b, tip ?? ""); return b; }
        protected CheckBox MakeToggleButton(string text, string tip) { CheckBox c = new CheckBox { Text = text, Width = 54, Height = 24, Appearance = Appearance.Button, TextAlign = ContentAlignment.MiddleCenter, FlatStyle = FlatStyle.System, Margin = new Padding(2, 1, 2, 1) }; Tips.SetToolTip(c, tip ?? ""); return c; }
        /// <summary>
        /// The value is clamped into range. Ticks fall every fifth of the range and a large change
        /// is a tenth, both at least 1.
        /// </summary>
        protected TrackBar MakeToolbarSlider(int minimum, int maximum, int value, string tip) { TrackBar t = new TrackBar { Width = 86, Height = 28, Minimum = minimum, Maximum = maximum, TickFrequency = Math.Max(1, (maximum - minimum) / 5), Value = Math.Max(minimum, Math.Min(maximum, value)), SmallChange = 1, LargeChange = Math.Max(1, (maximum - minimum) / 10), Margin = new Padding(2, 0, 2, 0) }; Tips.SetToolTip(t, tip ?? ""); return t; }
        protected Label MakeToolbarLabel(string text, string tip) { Label l = new Label { Text = text, AutoSize = true, Padding = new Padding(4, 5, 0, 0), Margin = new Padding(0) }; Tips.SetToolTip(l, tip ?? ""); return l; }
        /// <summary>
        /// Lays the toolbar out again whenever this control or the toolbar is resized, and once
        /// right away.
        /// </summary>
        protected void AttachCompactToolbar(FlowLayoutPanel toolbar) {
            if (toolbar == null) return;
            EventHandler relayout = delegate { ApplyCompactToolbar(toolbar); };
            SizeChanged += relayout;
            toolbar.SizeChanged += relayout;
            ApplyCompactToolbar(toolbar);
        }
        /// <summary>
        /// A width of zero or less counts as 720, which is compact. Font size example: width 630
        /// gives 6.0; width 400 gives 3.8, raised to 5.8; 900 and above gives a fixed 8.8.
        /// </summary>
        private void ApplyCompactToolbar(FlowLayoutPanel toolbar) {
            if (toolbar == null) return;
            int w = Width <= 0 ? 720 : Width;
            bool compact = w < 760;
            bool veryCompact = w < 520;
            toolbar.Height = veryCompact ? 48 : compact ? 56 : 64;
            float fontSize = w >= 900 ? 8.8f : Math.Max(5.8f, Math.Min(8.4f, w / 105f));
            foreach (Control c in toolbar.Controls) {
                if (!compactToolbarOriginalSizes.ContainsKey(c)) compactToolbarOriginalSizes[c] = c.Size;
                Size original = compactToolbarOriginalSizes[c];
                // At full width, original sizes come back, so shrinking never lasts.
                if (!compact) { c.Size = original; SetScaledFont(c, new Font("Segoe UI", fontSize, c.Font.Style)); continue; }
                double factor = veryCompact ? 0.48 : 0.7;
                // Example: a 120-pixel combo box becomes 57 when very compact and 84 when compact,
                // never below 48.
                if (c is ComboBox) c.Width = Math.Max(48, (int)(original.Width * factor));
                else if (c is TrackBar) c.Width = Math.Max(38, (int)(original.Width * (veryCompact ? 0.44 : 0.62)));
                else if (c is Button || c is CheckBox) c.Width = Math.Max(28, (int)(original.Width * (veryCompact ? 0.52 : 0.72)));
                else c.Width = original.Width;
                // Only widths shrink; the height stays at the original so rows line up.
                c.Height = original.Height;
                SetScaledFont(c, new Font("Segoe UI", fontSize, c.Font.Style));
            }
        }
        protected Label MakeSideLabel(string text, string tip) { Label l = new Label { Text = text, Dock = DockStyle.Top, Height = 18, TextAlign = ContentAlignment.MiddleCenter }; Tips.SetToolTip(l, tip ?? ""); return l; }
        /// <summary>
        /// Controls are added in reverse because a later-added Top-docked control docks above the
        /// earlier ones; this way the first argument ends up on top. Null entries are skipped, and
        /// a null array gives an empty panel.
        /// </summary>
        protected Panel MakeGenericRightPanel(params Control[] controlsTopDown) { Panel p = new Panel { Dock = DockStyle.Fill, Padding = new Padding(2), Font = new Font(Font.FontFamily, 8f) }; if (controlsTopDown == null) return p; for (int i = controlsTopDown.Length - 1; i >= 0; i--) { Control c = controlsTopDown[i]; if (c == null) continue; c.Dock = DockStyle.Top; c.Margin = new Padding(0, 1, 0, 1); if (c is Button || c is CheckBox) c.Height = 22; else if (c is TrackBar) c.Height = 30; p.Controls.Add(c); } return p; }
        /// <summary>
        /// Two columns (plot filling the width, 62-pixel side panel) and two rows (auto-sized
        /// toolbar, plot filling the rest); the side panel spans both rows.
        /// </summary>
        protected TableLayoutPanel MakeGenericChartShell(FlowLayoutPanel toolbar, Control plotControl, Control right) {
            TableLayoutPanel shell = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(0), ColumnCount = 2, RowCount = 2 };
            shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f)); shell.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 62f));
            shell.RowStyles.Add(new RowStyle(SizeType.AutoSize)); shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            toolbar.Dock = DockStyle.Fill; plotControl.Dock = DockStyle.Fill; right.Dock = DockStyle.Fill;
            shell.Controls.Add(toolbar, 0, 0); shell.Controls.Add(plotControl, 0, 1); shell.Controls.Add(right, 1, 0); shell.SetRowSpan(right, 2); return shell;
        }
        /// <summary>
        /// Returns in top the y coordinate below the header, where the plot may start. Example: Top
        /// 0, title font height 20, control font height 15: y = 30, then 49 with a file name or 34
        /// without.
        /// </summary>
        protected void DrawChartHeader(Graphics g, Rectangle bounds, string title, string fileName, Font titleFont, Brush brush, out int top) {
            g.DrawString(title ?? "", titleFont, brush, bounds.Left + 8, bounds.Top + 8);
            int y = bounds.Top + 8 + titleFont.Height + 2;
            if (!string.IsNullOrWhiteSpace(fileName)) { DrawCentered(g, fileName, Font, brush, bounds.Left + bounds.Width / 2f, y); y += Font.Height + 4; }
            else y += 4;
            top = y;
        }
    }
}
