/*
 * Builds a free 3D scatter chart of three numeric observation values and draws it as three
 * side-by-side stereo panels. The chosen values, log flags, class mask, point size and font are
 * kept as a preset and restored from one. BuildPoints pairs up the records present in all three
 * value maps and scales each axis to -1..1. Normalize stores the axis ranges in fields, which the
 * tick labels read later in the same paint. Mouse drag and wheel change yaw, pitch and zoom, which
 * only re-project the cached points. The loading flag stops programmatic control changes from
 * triggering Changed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;

namespace MpcObsFilmStudio
{
    /// <summary>
    /// Three-axis chart control; the nested PlotControl does the painting and mouse handling and
    /// writes directly to this instance's view fields (yaw, pitch, zoom, dragging, last mouse
    /// position).
    /// </summary>
    internal sealed class GenericThreeDControl : GenericChartControlBase
    {
        private readonly ComboBox xBox;
        private readonly ComboBox yBox;
        private readonly ComboBox zBox;
        private readonly CheckBox logXButton;
        private readonly CheckBox logYButton;
        private readonly CheckBox logZButton;
        private readonly CheckBox monoButton;
        private readonly TrackBar pointSlider;
        private readonly TrackBar fontSlider;
        private readonly Button resetButton;
        private readonly Button refreshButton;
        private readonly Button rememberButton;
        private readonly Button saveButton;
        private readonly PlotControl plot;
        /// <summary>
        /// While true, Changed and the font slider handler return at once, so a batch of
        /// programmatic control changes does not rebuild, save and repaint once per control.
        /// </summary>
        private bool loading;
        /// <summary>
        /// View rotation in radians. It is changed only by mouse drag and reset, and it is not part
        /// of the preset or the cache key, so rotating only re-projects existing points.
        /// </summary>
        private double yaw;
        private double pitch;
        /// <summary>
        /// Perspective scale factor, kept between 0.35 and 5 by the wheel handler; 1 is the reset
        /// value.
        /// </summary>
        private double zoom = 1;
        private bool dragging;
        private int lastMouseX;
        private int lastMouseY;
        /// <summary>
        /// Joined text of data identity, count, axis ids, log flags and class mask; an empty string
        /// forces the next CachedPoints call to rebuild.
        /// </summary>
        private string cachedPointKey = "";
        private List<GenericPoint3D> cachedPoints;
        private ObservationValueDefinition cachedXDef;
        private ObservationValueDefinition cachedYDef;
        private ObservationValueDefinition cachedZDef;
        /// <summary>
        /// Axis ranges of the current point set, written by Normalize and read by the tick labels;
        /// they stay 0..1 when there are no points.
        /// </summary>
        private double cachedXMin;
        private double cachedYMin;
        private double cachedZMin;
        private double cachedXMax = 1;
        private double cachedYMax = 1;
        private double cachedZMax = 1;

        public GenericThreeDControl()
        {
            FlowLayoutPanel top = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 64,
                Padding = new Padding(4, 4, 4, 0),
                WrapContents = true,
                AutoScroll = false
            };

            // All three combos list the catalog's numeric definitions, so any value can be put on
            // any axis.
            xBox = new ComboBox { Width = 110, DropDownStyle = ComboBoxStyle.DropDownList, DataSource = ObservationValueCatalog.NumericDefinitions() };
            yBox = new ComboBox { Width = 110, DropDownStyle = ComboBoxStyle.DropDownList, DataSource = ObservationValueCatalog.NumericDefinitions().ToList() };
            zBox = new ComboBox { Width = 110, DropDownStyle = ComboBoxStyle.DropDownList, DataSource = ObservationValueCatalog.NumericDefinitions().ToList() };
            // A combo fills its list only in a binding context; an own one lets the selections and
            // presets below take effect before the control sits in a form (the film draws it so).
            foreach (ComboBox box in new[] { xBox, yBox, zBox }) box.BindingContext = new BindingContext();
            // Toggle buttons; each CheckedChanged recolours the toggles and then calls Changed.
            logXButton = MakeToggleButton("Log X", "x-Achse logarithmisch darstellen. Werte <= 0 werden ausgelassen.");
            logYButton = MakeToggleButton("Log Y", "y-Achse logarithmisch darstellen. Werte <= 0 werden ausgelassen.");
            logZButton = MakeToggleButton("Log Z", "z-Achse logarithmisch darstellen. Werte <= 0 werden ausgelassen.");
            monoButton = MakeToggleButton("mono", "Punkte einfarbig darstellen, unabhängig von Objektklassen.");
            // Point size slider, 50..500 with 180 as the reference size that the radius formula
            // divides by.
            pointSlider = MakeToolbarSlider(50, 500, 180, "Punktgröße für diese freie 3D-Grafik einstellen.");
            // Font slider range 8..80 matches the clamp used in ApplyPreset and ResetToDefault.
            fontSlider = MakeToolbarSlider(8, 80, FontPermille, "Schriftgröße dieser 3D-Grafik einstellen. Die Stellung wird gespeichert.");
            resetButton = MakeCommandButton("Reset", "3D-Achsen, Ansicht, Log-Schalter, Punktgröße, Schrift und Farbe auf Standard zurücksetzen.");
            refreshButton = MakeCommandButton("Aktual.", "Diese 3D-Grafik mit den aktuellen Daten neu zeichnen.");
            rememberButton = MakeCommandButton("Merken", "Aktuelle 3D-Einstellung als zuletzt genutzte 3D-Grafik merken.");
            saveButton = MakeCommandButton("Save", "Aktuelle 3D-Auswahl unter Grafiken > 3D speichern.");

            AddGenericClassButtons(top, Changed);
            top.Controls.Add(MakeToolbarLabel("X:", "Wert für die 3D-x-Achse."));
            top.Controls.Add(xBox);
            top.Controls.Add(MakeToolbarLabel("Y:", "Wert für die 3D-y-Achse."));
            top.Controls.Add(yBox);
            top.Controls.Add(MakeToolbarLabel("Z:", "Wert für die 3D-z-Achse."));
            top.Controls.Add(zBox);
            top.Controls.Add(logXButton);
            top.Controls.Add(logYButton);
            top.Controls.Add(logZButton);
            top.Controls.Add(saveButton);

            // The plot gets a back reference so its paint and mouse handlers can reach the drawing
            // code and view state.
            plot = new PlotControl(this) { Dock = DockStyle.Fill };
            Panel right = MakeGenericRightPanel(resetButton, refreshButton, rememberButton, MakeSideLabel("Schrift", "Schriftgröße in Promille der Zeichenfläche."), fontSlider, MakeSideLabel("Punkte", "Punktgröße in dieser 3D-Grafik."), pointSlider, monoButton);
            Controls.Add(MakeGenericChartShell(top, plot, right));
            AttachCompactToolbar(top);

            Tips.SetToolTip(xBox, "Wert für die 3D-x-Achse auswählen.");
            Tips.SetToolTip(yBox, "Wert für die 3D-y-Achse auswählen.");
            Tips.SetToolTip(zBox, "Wert für die 3D-z-Achse auswählen.");
            xBox.SelectedIndexChanged += delegate { Changed(); };
            yBox.SelectedIndexChanged += delegate { Changed(); };
            zBox.SelectedIndexChanged += delegate { Changed(); };
            logXButton.CheckedChanged += delegate { UpdateButtonBackColors(); Changed(); };
            logYButton.CheckedChanged += delegate { UpdateButtonBackColors(); Changed(); };
            logZButton.CheckedChanged += delegate { UpdateButtonBackColors(); Changed(); };
            monoButton.CheckedChanged += delegate { UpdateButtonBackColors(); Changed(); };
            pointSlider.ValueChanged += delegate { Changed(); };
            // Only a user move copies the slider into FontPermille; programmatic sets under
            // loading leave FontPermille to the caller.
            fontSlider.ValueChanged += delegate { if (!loading) { FontPermille = fontSlider.Value; UpdateScaledFont(); Changed(); } };
            resetButton.Click += delegate { ResetToDefault(); };
            // Clears the cache even when the key would be unchanged, so data changed in place in
            // the same list with the same count are reread.
            refreshButton.Click += delegate { cachedPointKey = ""; cachedPoints = null; plot.Invalidate(true); };
            rememberButton.Click += delegate { SaveLast("3D"); };
            saveButton.Click += delegate { RaiseSaveRequested(); };
            // Default axes are set under loading, so building the control does not save a
            // last-used chart or repaint.
            loading = true;
            SelectValue(xBox, "ra_h");
            SelectValue(yBox, "dec_deg");
            SelectValue(zBox, "obj_alt");
            loading = false;
            UpdateButtonBackColors();
        }

        public override void ApplySettings(AnalysisSettings settings)
        {
            // The null check covers a call that arrives before the constructor has assigned the
            // slider. The slider is set under loading so its handler does not write FontPermille
            // back.
            base.ApplySettings(settings);
            if (fontSlider != null)
            {
                loading = true;
                fontSlider.Value = Math.Max(fontSlider.Minimum, Math.Min(fontSlider.Maximum, FontPermille));
                loading = false;
            }
        }

        /// <summary>
        /// When an axis has no selection, its name falls back to the letter X, Y or Z and its id to
        /// the default value (ra_h, dec_deg, obj_alt).
        /// </summary>
        public override GenericChartPreset CurrentPreset()
        {
            ObservationValueDefinition x = xBox.SelectedItem as ObservationValueDefinition;
            ObservationValueDefinition y = yBox.SelectedItem as ObservationValueDefinition;
            ObservationValueDefinition z = zBox.SelectedItem as ObservationValueDefinition;
            return new GenericChartPreset
            {
                Name = "3D " + (x == null ? "X" : x.Label) + " / " + (y == null ? "Y" : y.Label) + " / " + (z == null ? "Z" : z.Label),
                Kind = "3D",
                XId = x == null ? "ra_h" : x.Id,
                YId = y == null ? "dec_deg" : y.Id,
                ZId = z == null ? "obj_alt" : z.Id,
                LogX = logXButton.Checked,
                LogY = logYButton.Checked,
                LogZ = logZButton.Checked,
                Mono = monoButton.Checked,
                ClassMask = GenericClassMask,
                PointSizePercent = pointSlider.Value,
                FontPermille = FontPermille
            };
        }

        public override void ApplyPreset(GenericChartPreset preset)
        {
            if (preset == null)
            {
                return;
            }
            // Every control change below runs under loading, so Changed never fires from them. The
            // cache reset, SaveLast and repaint at the end take its place, and they run exactly
            // once.
            loading = true;
            SelectValue(xBox, preset.XId);
            SelectValue(yBox, preset.YId);
            SelectValue(zBox, preset.ZId);
            logXButton.Checked = preset.LogX;
            logYButton.Checked = preset.LogY;
            logZButton.Checked = preset.LogZ;
            monoButton.Checked = preset.Mono;
            SetGenericClassMask(preset.ClassMask);
            pointSlider.Value = Math.Max(pointSlider.Minimum, Math.Min(pointSlider.Maximum, preset.PointSizePercent));
            // A preset font of zero or less keeps the current font. The result is clamped to
            // 8..80, for example 120 becomes 80.
            FontPermille = Math.Max(8, Math.Min(80, preset.FontPermille <= 0 ? FontPermille : preset.FontPermille));
            fontSlider.Value = Math.Max(fontSlider.Minimum, Math.Min(fontSlider.Maximum, FontPermille));
            cachedPointKey = "";
            cachedPoints = null;
            loading = false;
            UpdateScaledFont();
            UpdateButtonBackColors();
            // Applying a preset also records it as the last used 3D chart.
            SaveLast("3D");
            plot.Invalidate();
        }

        /// <summary>
        /// Unlike ApplyPreset, this also resets yaw, pitch and zoom and then goes through Changed,
        /// which saves and repaints.
        /// </summary>
        private void ResetToDefault()
        {
            loading = true;
            SelectValue(xBox, "ra_h");
            SelectValue(yBox, "dec_deg");
            SelectValue(zBox, "obj_alt");
            logXButton.Checked = false;
            logYButton.Checked = false;
            logZButton.Checked = false;
            monoButton.Checked = false;
            SetGenericClassMask(ObservationObjectClassMask.All);
            pointSlider.Value = 180;
            // Without settings the default font is 20 per mille; otherwise the chart font setting
            // is used, clamped to 8..80.
            FontPermille = Math.Max(8, Math.Min(80, Settings == null ? 20 : Settings.ChartFontPermille));
            fontSlider.Value = FontPermille;
            yaw = 0;
            pitch = 0;
            zoom = 1;
            cachedPointKey = "";
            cachedPoints = null;
            loading = false;
            UpdateScaledFont();
            UpdateButtonBackColors();
            Changed();
        }

        /// <summary>
        /// Selects the first item whose Id matches ignoring case. An unknown or null id leaves the
        /// current selection as it was.
        /// </summary>
        private static void SelectValue(ComboBox combo, string id)
        {
            foreach (object item in combo.Items)
            {
                ObservationValueDefinition def = item as ObservationValueDefinition;
                if (def != null && string.Equals(def.Id, id, StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedItem = item;
                    return;
                }
            }
        }

        /// <summary>
        /// Any real user change drops the cached points, saves the state as last used and repaints.
        /// </summary>
        private void Changed()
        {
            if (loading)
            {
                return;
            }
            cachedPointKey = "";
            cachedPoints = null;
            SaveLast("3D");
            plot.Invalidate();
        }

        /// <summary>
        /// A checked toggle is shown light blue, an unchecked one in the system control colour.
        /// </summary>
        private void UpdateButtonBackColors()
        {
            logXButton.BackColor = logXButton.Checked ? Color.FromArgb(205, 228, 255) : SystemColors.Control;
            logYButton.BackColor = logYButton.Checked ? Color.FromArgb(205, 228, 255) : SystemColors.Control;
            logZButton.BackColor = logZButton.Checked ? Color.FromArgb(205, 228, 255) : SystemColors.Control;
            monoButton.BackColor = monoButton.Checked ? Color.FromArgb(205, 228, 255) : SystemColors.Control;
        }

        /// <summary>
        /// Returns the point set for the selected axes and rebuilds only when the key differs. The
        /// key uses the identity hash of the Records list, not its contents. The same list object
        /// with the same count is therefore treated as unchanged. Point size, mono and view angles
        /// are not in the key because they affect drawing only.
        /// </summary>
        private List<GenericPoint3D> CachedPoints(out ObservationValueDefinition xDef, out ObservationValueDefinition yDef, out ObservationValueDefinition zDef)
        {
            // An axis with no selection falls back to the catalog definition of its default value.
            xDef = xBox.SelectedItem as ObservationValueDefinition ?? ObservationValueCatalog.Find("ra_h");
            yDef = yBox.SelectedItem as ObservationValueDefinition ?? ObservationValueCatalog.Find("dec_deg");
            zDef = zBox.SelectedItem as ObservationValueDefinition ?? ObservationValueCatalog.Find("obj_alt");
            string key = string.Join("|", new string[] {
                System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(Records).ToString(CultureInfo.InvariantCulture), Records.Count.ToString(CultureInfo.InvariantCulture),
                xDef.Id ?? "", yDef.Id ?? "", zDef.Id ?? "", logXButton.Checked ? "1" : "0", logYButton.Checked ? "1" : "0", logZButton.Checked ? "1" : "0", GenericClassMask.ToString()
            });
            if (cachedPoints != null && string.Equals(cachedPointKey, key, StringComparison.Ordinal))
            {
                // On a hit the definitions stored at build time are returned; their ids match the
                // key, so labels agree with the cached points.
                xDef = cachedXDef ?? xDef;
                yDef = cachedYDef ?? yDef;
                zDef = cachedZDef ?? zDef;
                return cachedPoints;
            }
            // Building also rewrites the cachedXMin..cachedZMax ranges (through Normalize), so
            // ranges and points always come from the same build.
            cachedPoints = BuildPoints(xDef, yDef, zDef);
            cachedPointKey = key;
            cachedXDef = xDef;
            cachedYDef = yDef;
            cachedZDef = zDef;
            return cachedPoints;
        }

        /// <summary>
        /// Joins the three value maps on the record. A record missing from any map is left out, so
        /// only records with all three values become points. Point order follows the x map's
        /// enumeration.
        /// </summary>
        private List<GenericPoint3D> BuildPoints(ObservationValueDefinition xDef, ObservationValueDefinition yDef, ObservationValueDefinition zDef)
        {
            Dictionary<ObservationRecord, double> xMap = CachedNumericValueMap(xDef, logXButton.Checked, GenericClassMask);
            Dictionary<ObservationRecord, double> yMap = CachedNumericValueMap(yDef, logYButton.Checked, GenericClassMask);
            Dictionary<ObservationRecord, double> zMap = CachedNumericValueMap(zDef, logZButton.Checked, GenericClassMask);
            List<GenericPoint3D> points = new List<GenericPoint3D>();
            foreach (KeyValuePair<ObservationRecord, double> pair in xMap)
            {
                double yValue;
                double zValue;
                if (!yMap.TryGetValue(pair.Key, out yValue) || !zMap.TryGetValue(pair.Key, out zValue))
                {
                    continue;
                }
                points.Add(new GenericPoint3D { X = pair.Value, Y = yValue, Z = zValue, Record = pair.Key });
            }
            Normalize(points);
            return points;
        }

        /// <summary>
        /// Ranges are first reset to 0..1, so an empty set leaves tick labels with a harmless
        /// range. Otherwise each axis gets its own min and max, and NX/NY/NZ are filled from them.
        /// </summary>
        private void Normalize(List<GenericPoint3D> points)
        {
            cachedXMin = 0;
            cachedXMax = 1;
            cachedYMin = 0;
            cachedYMax = 1;
            cachedZMin = 0;
            cachedZMax = 1;
            if (points.Count == 0)
            {
                return;
            }
            cachedXMin = points.Min(delegate(GenericPoint3D p) { return p.X; });
            cachedXMax = points.Max(delegate(GenericPoint3D p) { return p.X; });
            cachedYMin = points.Min(delegate(GenericPoint3D p) { return p.Y; });
            cachedYMax = points.Max(delegate(GenericPoint3D p) { return p.Y; });
            cachedZMin = points.Min(delegate(GenericPoint3D p) { return p.Z; });
            cachedZMax = points.Max(delegate(GenericPoint3D p) { return p.Z; });
            foreach (GenericPoint3D point in points)
            {
                point.NX = NormalizeValue(point.X, cachedXMin, cachedXMax);
                point.NY = NormalizeValue(point.Y, cachedYMin, cachedYMax);
                point.NZ = NormalizeValue(point.Z, cachedZMin, cachedZMax);
            }
        }

        /// <summary>
        /// Maps min..max onto -1..1. Example: min 2, max 6, value 5 gives (3/4 × 2) − 1 = 0.5. A
        /// span under 1e-7 (all values equal) maps everything to 0, the centre, and avoids a
        /// division by zero.
        /// </summary>
        private static double NormalizeValue(double value, double min, double max)
        {
            if (Math.Abs(max - min) < 0.0000001)
            {
                return 0;
            }
            return ((value - min) / (max - min) * 2.0) - 1.0;
        }

        /// <summary>
        /// Paint entry point. It fetches the points before any panel is drawn, so the range fields
        /// used by the tick labels are current for this paint.
        /// </summary>
        private void Draw3D(Graphics g, Rectangle bounds)
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (SolidBrush back = new SolidBrush(Color.White)) g.FillRectangle(back, bounds);
            ObservationValueDefinition xDef;
            ObservationValueDefinition yDef;
            ObservationValueDefinition zDef;
            List<GenericPoint3D> points = CachedPoints(out xDef, out yDef, out zDef);
            using (SolidBrush brush = new SolidBrush(Color.Black))
            using (Font title = new Font(Font, FontStyle.Bold))
            {
                int headerBottom;
                DrawChartHeader(g, bounds, "3D - " + xDef.Label + " / " + yDef.Label + " / " + zDef.Label, CurrentFileName, title, brush, out headerBottom);

                // Windows narrower than 520 or lower than 300 pixels get tighter margins, gaps and
                // footer space.
                bool compactFree3D = bounds.Width < 520 || bounds.Height < 300;
                int topPlot = headerBottom + (compactFree3D ? 3 : 8);
                int footerBottom = bounds.Bottom - (compactFree3D ? 18 : 36);
                int panelHeight = Math.Max(40, footerBottom - topPlot);
                int gap = compactFree3D ? 4 : 8;
                // Three equal panels share the width. Example: a 900-pixel-wide normal layout
                // gives (900 − 16 − 16) / 3 = 289 pixels per panel, placed at x offsets 8, 305 and
                // 602 from the window's left edge.
                int panelWidth = Math.Max(30, (bounds.Width - (2 * gap) - (compactFree3D ? 8 : 16)) / 3);
                Rectangle[] rects = new Rectangle[] { new Rectangle(compactFree3D ? 4 : 8, topPlot, panelWidth, panelHeight), new Rectangle((compactFree3D ? 4 : 8) + panelWidth + gap, topPlot, panelWidth, panelHeight), new Rectangle((compactFree3D ? 4 : 8) + (panelWidth + gap) * 2, topPlot, panelWidth, panelHeight) };
                // The panels use rotation offsets of −0.055, +0.055 and −0.055 rad. The left pair
                // serves parallel viewing and the right pair cross-eyed viewing, with the middle
                // image shared.
                DrawPanel(g, rects[0], points, -0.055, "parallel L", xDef, yDef, zDef);
                DrawPanel(g, rects[1], points, 0.055, "parallel R / kreuz L", xDef, yDef, zDef);
                DrawPanel(g, rects[2], points, -0.055, "kreuz R", xDef, yDef, zDef);
                // Footer text is drawn in dim gray 22 pixels above the bottom edge, inside the
                // footer space reserved below the panels.
                using (SolidBrush copyBrush = new SolidBrush(Color.DimGray))
                {
                    g.DrawString("© Sample Author | info@sample-astro.example | www.sample-astro.example/charts", Font, copyBrush, 8f, bounds.Bottom - 22f);
                }
            }
        }

        /// <summary>
        /// Draws one stereo view: background, a 4×4 guide grid, three coloured axes, tick labels,
        /// the title and then the points sorted by depth.
        /// </summary>
        private void DrawPanel(Graphics g, Rectangle rect, List<GenericPoint3D> points, double eyeShift, string title, ObservationValueDefinition xDef, ObservationValueDefinition yDef, ObservationValueDefinition zDef)
        {
            using (SolidBrush panelBrush = new SolidBrush(Color.FromArgb(248, 248, 248)))
            using (Pen border = new Pen(Color.FromArgb(120, 120, 120)))
            using (Pen grid = new Pen(Color.FromArgb(220, 220, 220)))
            using (Pen xPen = new Pen(Color.FromArgb(44, 105, 176), 1.4f))
            using (Pen yPen = new Pen(Color.FromArgb(46, 145, 92), 1.4f))
            using (Pen zPen = new Pen(Color.FromArgb(206, 66, 66), 1.4f))
            using (SolidBrush axisBrush = new SolidBrush(Color.FromArgb(60, 60, 60)))
            {
                g.FillRectangle(panelBrush, rect);
                g.DrawRectangle(border, rect);
                // Lines at 1/4, 2/4 and 3/4 of the panel width and height; they are flat guides
                // and do not rotate.
                for (int i = 1; i < 4; i++)
                {
                    int x = rect.Left + rect.Width * i / 4;
                    int y = rect.Top + rect.Height * i / 4;
                    g.DrawLine(grid, x, rect.Top, x, rect.Bottom);
                    g.DrawLine(grid, rect.Left, y, rect.Right, y);
                }
                // Each axis runs from −1.1 to 1.1, a little past the −1..1 data cube, so its label
                // sits beyond the outermost points.
                DrawAxis(g, rect, -1.1, 0, 0, 1.1, 0, 0, eyeShift, xPen, xDef.Label);
                DrawAxis(g, rect, 0, -1.1, 0, 0, 1.1, 0, eyeShift, yPen, yDef.Label);
                DrawAxis(g, rect, 0, 0, -1.1, 0, 0, 1.1, eyeShift, zPen, zDef.Label);
                DrawAxisValues(g, rect, eyeShift, xDef, yDef, zDef);
                g.DrawString(title, Font, axisBrush, rect.Left + 4, rect.Top + 4);
                if (points.Count == 0)
                {
                    DrawCentered(g, "Keine 3D-Punkte", Font, axisBrush, rect.Left + rect.Width / 2f, rect.Top + rect.Height / 2f);
                    return;
                }
                // Thins the drawing while dragging, to keep rotation responsive. Example: 100,000
                // points give a stride of ceil(100000/16000) = 7 while dragging and
                // ceil(100000/45000) = 3 at rest. Mouse up repaints at the full density.
                double maxPlotted = dragging ? 16000 : 45000;
                int stride = Math.Max(1, (int)Math.Ceiling(points.Count / maxPlotted));
                List<GenericProjectedPoint> projected = new List<GenericProjectedPoint>();
                for (int i = 0; i < points.Count; i += stride)
                {
                    GenericPoint3D p = points[i];
                    GenericProjectedPoint proj = Project(p.NX, p.NY, p.NZ, rect, eyeShift);
                    if (!proj.Visible)
                    {
                        continue;
                    }
                    proj.Record = p.Record;
                    // Nearer points (higher NZ) get larger dots. At the default slider value of
                    // 180 the radius runs from 1.2 to 3.2 pixels. At 50 every dot falls below 1
                    // and is clamped to 1 pixel.
                    proj.Radius = Math.Max(1f, (float)(((2.2 + p.NZ) * pointSlider.Value / 180.0)));
                    projected.Add(proj);
                }
                // Drawn in descending Depth: a larger zz is farther away (smaller scale), so nearer
                // points are painted over farther ones.
                foreach (GenericProjectedPoint p in projected.OrderByDescending(delegate(GenericProjectedPoint point) { return point.Depth; }))
                {
                    // Class colours are used unless mono is on or the settings turn them off. A
                    // new brush is made per point because the colour can differ per record.
                    using (SolidBrush pointBrush = new SolidBrush(ClassColor(p.Record, !monoButton.Checked && (Settings == null || Settings.UseObjectClassColors))))
                    {
                        g.FillEllipse(pointBrush, p.X - p.Radius, p.Y - p.Radius, p.Radius * 2f, p.Radius * 2f);
                    }
                }
            }
        }

        /// <summary>
        /// Projects both ends with the panel's eye shift, so axes rotate with the points, and puts
        /// the label at the positive end.
        /// </summary>
        private void DrawAxis(Graphics g, Rectangle rect, double x1, double y1, double z1, double x2, double y2, double z2, double eyeShift, Pen pen, string label)
        {
            GenericProjectedPoint a = Project(x1, y1, z1, rect, eyeShift);
            GenericProjectedPoint b = Project(x2, y2, z2, rect, eyeShift);
            g.DrawLine(pen, a.X, a.Y, b.X, b.Y);
            using (SolidBrush brush = new SolidBrush(pen.Color))
            {
                DrawSpaceLabel(g, label, Font, brush, b.X, b.Y, rect);
            }
        }

        /// <summary>
        /// Tick labels are skipped in panels smaller than 115×85 pixels. The label font is 80 % of
        /// the control font, at least 5 points.
        /// </summary>
        private void DrawAxisValues(Graphics g, Rectangle rect, double eyeShift, ObservationValueDefinition xDef, ObservationValueDefinition yDef, ObservationValueDefinition zDef)
        {
            if (rect.Width < 115 || rect.Height < 85)
            {
                return;
            }
            using (SolidBrush xBrush = new SolidBrush(Color.FromArgb(44, 105, 176)))
            using (SolidBrush yBrush = new SolidBrush(Color.FromArgb(46, 145, 92)))
            using (SolidBrush zBrush = new SolidBrush(Color.FromArgb(206, 66, 66)))
            using (Font valueFont = new Font(Font.FontFamily, Math.Max(5f, Font.Size * 0.80f), Font.Style))
            {
                // Uses the ranges stored by the last Normalize, which belong to the points drawn
                // in this paint.
                DrawAxisTickValues(g, rect, eyeShift, xDef, cachedXMin, cachedXMax, logXButton.Checked, 0, xBrush, valueFont);
                DrawAxisTickValues(g, rect, eyeShift, yDef, cachedYMin, cachedYMax, logYButton.Checked, 1, yBrush, valueFont);
                DrawAxisTickValues(g, rect, eyeShift, zDef, cachedZMin, cachedZMax, logZButton.Checked, 2, zBrush, valueFont);
            }
        }

        /// <summary>
        /// Chooses tick values as multiples of a step derived from the span, about 3 ticks in small
        /// panels and 5 otherwise, with at most 9. Example: if NiceStep gives 5 for the range
        /// 0.3..23.7, the ticks are 5, 10, 15 and 20. 25 is past 23.7 + 1 and stops the loop. A
        /// zero span draws a single label at the centre.
        /// </summary>
        private void DrawAxisTickValues(Graphics g, Rectangle rect, double eyeShift, ObservationValueDefinition def, double min, double max, bool logarithmic, int axis, Brush brush, Font valueFont)
        {
            if (double.IsNaN(min) || double.IsNaN(max) || double.IsInfinity(min) || double.IsInfinity(max))
            {
                return;
            }
            // Non-finite ranges were returned above, so the span is a real number here.
            double span = max - min;
            if (Math.Abs(span) < 0.000000000001)
            {
                DrawAxisTickValue(g, rect, eyeShift, def, min, min, max, logarithmic, axis, brush, valueFont);
                return;
            }
            double target = rect.Width < 220 || rect.Height < 150 ? 3 : 5;
            double step = NiceStep(Math.Abs(span) / target);
            if (step <= 0 || double.IsNaN(step) || double.IsInfinity(step))
            {
                return;
            }
            // The first multiple of step at or above min, e.g. min −7 with step 5 gives −5.
            double first = Math.Ceiling(min / step) * step;
            int count = 0;
            for (double value = first; value <= max + step * 0.2 && count < 9; value += step, count++)
            {
                if (value < min - step * 0.2)
                {
                    continue;
                }
                DrawAxisTickValue(g, rect, eyeShift, def, value, min, max, logarithmic, axis, brush, valueFont);
            }
        }

        /// <summary>
        /// Places the label on its own axis line, with the other two coordinates at 0, so each
        /// value lands where that axis passes the matching normalized position.
        /// </summary>
        private void DrawAxisTickValue(Graphics g, Rectangle rect, double eyeShift, ObservationValueDefinition def, double value, double min, double max, bool logarithmic, int axis, Brush brush, Font valueFont)
        {
            double normalized = ValueToNormalized3D(value, min, max);
            string label = FormatAxisValue3D(def, value, max - min, logarithmic);
            if (axis == 0)
            {
                DrawProjectedValueLabel(g, rect, normalized, 0, 0, eyeShift, label, brush, valueFont);
            }
            else if (axis == 1)
            {
                DrawProjectedValueLabel(g, rect, 0, normalized, 0, eyeShift, label, brush, valueFont);
            }
            else
            {
                DrawProjectedValueLabel(g, rect, 0, 0, normalized, eyeShift, label, brush, valueFont);
            }
        }

        /// <summary>
        /// Same −1..1 mapping as NormalizeValue, but clamped. Ticks up to 0.2 steps outside the
        /// range are pinned to the axis ends instead of drifting past them.
        /// </summary>
        private static double ValueToNormalized3D(double value, double min, double max)
        {
            double span = max - min;
            if (Math.Abs(span) < 0.000000000001)
            {
                return 0;
            }
            return Math.Max(-1.0, Math.Min(1.0, -1.0 + 2.0 * ((value - min) / span)));
        }

        /// <summary>
        /// With a log axis the tick value is treated as a base-10 exponent, so a tick at 2 is shown
        /// as 100.
        /// </summary>
        private string FormatAxisValue3D(ObservationValueDefinition def, double value, double span, bool logarithmic)
        {
            return FormatValue(def, logarithmic ? Math.Pow(10, value) : value, Math.Abs(span));
        }

        /// <summary>
        /// Labels whose point falls more than 20 pixels outside the panel are not drawn.
        /// </summary>
        private void DrawProjectedValueLabel(Graphics g, Rectangle rect, double x, double y, double z, double eyeShift, string text, Brush brush, Font valueFont)
        {
            GenericProjectedPoint p = Project(x, y, z, rect, eyeShift);
            if (!p.Visible)
            {
                return;
            }
            DrawSpaceLabel(g, text, valueFont, brush, p.X, p.Y, rect);
        }

        /// <summary>
        /// Rotates about the vertical axis by yaw plus the eye shift, then tilts by pitch, then
        /// applies a simple perspective divide. Example: a 300×400 panel at zoom 1 and depth 0
        /// gives scale 300 × 0.34 / 1.9 ≈ 53.7, so x = 1 lands 53.7 pixels right of centre. At
        /// depth 1 the scale drops to 47.4.
        /// </summary>
        private GenericProjectedPoint Project(double x, double y, double z, Rectangle rect, double eyeShift)
        {
            double cy = Math.Cos(yaw + eyeShift);
            double sy = Math.Sin(yaw + eyeShift);
            double cp = Math.Cos(pitch);
            double sp = Math.Sin(pitch);

            double xr = x * cy - y * sy;
            double yr = x * sy + y * cy;
            // yy is the screen-up coordinate after tilting, and zz is the depth used for both
            // perspective and paint order.
            double yy = z * cp - yr * sp;
            double zz = z * sp + yr * cp;

            // With pitch limited to ±1.35 rad and coordinates near ±1.1, the denominator 1.9 + zz
            // × 0.25 stays positive.
            double scale = Math.Min(rect.Width, rect.Height) * 0.34 * zoom / (1.9 + zz * 0.25);
            float px = (float)(rect.Left + rect.Width / 2.0 + xr * scale);
            float py = (float)(rect.Top + rect.Height / 2.0 - yy * scale);
            return new GenericProjectedPoint
            {
                X = px,
                Y = py,
                Depth = zz,
                Visible = px >= rect.Left - 20 && px <= rect.Right + 20 && py >= rect.Top - 20 && py <= rect.Bottom + 20
            };
        }

        /// <summary>
        /// Pushes the label 8 pixels outward from the panel centre along the line to its anchor,
        /// then clamps it 3 pixels inside the panel. A semi-transparent white box (alpha 215) keeps
        /// it readable over grid lines and points.
        /// </summary>
        private static void DrawSpaceLabel(Graphics g, string label, Font font, Brush brush, float x, float y, Rectangle rect)
        {
            string text = label ?? "";
            SizeF size = g.MeasureString(text, font);
            float centerX = rect.Left + rect.Width / 2f;
            float centerY = rect.Top + rect.Height / 2f;
            float dx = x - centerX;
            float dy = y - centerY;
            // The length is at least 1, so an anchor at the exact centre does not divide by zero;
            // the label then stays at the anchor.
            double length = Math.Max(1, Math.Sqrt(dx * dx + dy * dy));
            float labelX = x + (float)(dx / length * 8.0);
            float labelY = y + (float)(dy / length * 8.0);
            labelX = Math.Max(rect.Left + 3, Math.Min(rect.Right - size.Width - 3, labelX));
            labelY = Math.Max(rect.Top + 3, Math.Min(rect.Bottom - size.Height - 3, labelY));
            using (SolidBrush bg = new SolidBrush(Color.FromArgb(215, 255, 255, 255)))
            {
                g.FillRectangle(bg, labelX - 2, labelY - 1, size.Width + 4, size.Height + 2);
            }
            g.DrawString(text, font, brush, labelX, labelY);
        }

        /// <summary>
        /// Drawing surface. It is double buffered, so a full repaint for each mouse move does not
        /// flicker.
        /// </summary>
        private sealed class PlotControl : Control
        {
            private readonly GenericThreeDControl owner;

            public PlotControl(GenericThreeDControl owner)
            {
                this.owner = owner;
                DoubleBuffered = true;
            }

            /// <summary>
            /// A left-button press starts a drag and stores the start position for the deltas.
            /// </summary>
            protected override void OnMouseDown(MouseEventArgs e)
            {
                base.OnMouseDown(e);
                if (e.Button == MouseButtons.Left)
                {
                    owner.dragging = true;
                    owner.lastMouseX = e.X;
                    owner.lastMouseY = e.Y;
                    Cursor = Cursors.SizeAll;
                }
            }

            protected override void OnMouseMove(MouseEventArgs e)
            {
                base.OnMouseMove(e);
                if (!owner.dragging)
                {
                    return;
                }
                // Each pixel of movement turns the view by 0.01 rad. Pitch is clamped to ±1.35
                // rad, so the view cannot flip over the top.
                owner.yaw += (e.X - owner.lastMouseX) * 0.01;
                owner.pitch += (e.Y - owner.lastMouseY) * 0.01;
                owner.pitch = Math.Max(-1.35, Math.Min(1.35, owner.pitch));
                owner.lastMouseX = e.X;
                owner.lastMouseY = e.Y;
                Invalidate();
            }

            /// <summary>
            /// Any button release ends the drag and repaints, which restores the higher point limit
            /// used at rest.
            /// </summary>
            protected override void OnMouseUp(MouseEventArgs e)
            {
                base.OnMouseUp(e);
                owner.dragging = false;
                Cursor = Cursors.Default;
                Invalidate();
            }

            protected override void OnMouseWheel(MouseEventArgs e)
            {
                base.OnMouseWheel(e);
                // The down factor is 1/1.12, so one notch in and one notch out return to the same
                // zoom, within 0.35..5.
                owner.zoom *= e.Delta > 0 ? 1.12 : 0.8928571428571428;
                owner.zoom = Math.Max(0.35, Math.Min(5.0, owner.zoom));
                Invalidate();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                owner.Draw3D(e.Graphics, ClientRectangle);
            }
        }

        /// <summary>
        /// One data point: raw axis values, their −1..1 forms set by Normalize, and the source
        /// record used for colouring.
        /// </summary>
        private sealed class GenericPoint3D
        {
            public double X;
            public double Y;
            public double Z;
            public double NX;
            public double NY;
            public double NZ;
            public ObservationRecord Record;
        }

        /// <summary>
        /// A projected point: panel pixel position, depth for paint order, whether it lies within
        /// 20 pixels of the panel, and its dot radius.
        /// </summary>
        private sealed class GenericProjectedPoint
        {
            public float X;
            public float Y;
            public double Depth;
            public bool Visible;
            public float Radius;
            public ObservationRecord Record;
        }
    }
}
