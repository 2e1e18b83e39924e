/*
 * Shows a configurable 2D scatter chart that pairs two numeric observation values per record, with
 * log-axis, single-colour, point-size, font and class-filter options. User changes pass through
 * Changed, which persists the state as the last-used 2D chart and invalidates the inner
 * PlotControl. PlotControl paints from a cached bitmap, rebuilt through DrawScatter only when
 * ViewportCacheKey changes. DrawScatter gets its points from BuildPoints, which keeps its own
 * keyed cache, then lays out margins, grid, points and axis titles. The loading flag is shared
 * state that silences change handling while presets, resets or the constructor set controls
 * programmatically.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace MpcObsFilmStudio
{
    /// <summary>
    /// Points are the records that have both a selected x value and a selected y value. Presets
    /// round-trip through CurrentPreset and ApplyPreset.
    /// </summary>
    internal sealed class GenericTwoDControl : GenericChartControlBase
    {
        private readonly ComboBox xBox;
        private readonly ComboBox yBox;
        private readonly CheckBox logXButton;
        private readonly CheckBox logYButton;
        private readonly CheckBox monoButton;
        private readonly TrackBar pointSlider;
        private readonly TrackBar fontSlider;
        private readonly Button resetButton;
        private readonly Button refreshButton;
        private readonly Button rememberButton;
        private readonly Button saveButton;
        private readonly PlotControl plot;
        /// <summary>
        /// True while the code sets controls itself, so that their change events neither save the
        /// state nor repaint, and the font slider does not write back into FontPermille.
        /// </summary>
        private bool loading;
        /// <summary>
        /// Key of the inputs that cachedPoints was built from. The empty start value never matches
        /// a real key, and cachedPoints is null until the first build anyway.
        /// </summary>
        private string cachedPointKey = "";
        private List<GenericPoint2D> cachedPoints;

        public GenericTwoDControl()
        {
            // Toolbar row on top. It wraps its contents, so narrow widths stack the controls
            // instead of scrolling them.
            FlowLayoutPanel optionsPanel = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 64, Padding = new Padding(4, 4, 4, 0), WrapContents = true, AutoScroll = false };

            xBox = new ComboBox { Width = 125, DropDownStyle = ComboBoxStyle.DropDownList, DataSource = ObservationValueCatalog.NumericDefinitions() };
            // The y list is its own List copy of the definitions, while the x box binds the
            // sequence returned by its call directly.
            yBox = new ComboBox { Width = 125, DropDownStyle = ComboBoxStyle.DropDownList, DataSource = ObservationValueCatalog.NumericDefinitions().ToList() };
            // A combo fills its list only in a binding context; an own one lets the selections and
            // presets below take effect before the control sits in a form (the film draws it so).
            foreach (ComboBox box in new[] { xBox, yBox }) box.BindingContext = new BindingContext();
            logXButton = MakeToggleButton("Log X", "x-Achse logarithmisch darstellen. Werte <= 0 werden ausgelassen.");
            logYButton = MakeToggleButton("Log Y", "y-Achse logarithmisch darstellen. Werte <= 0 werden ausgelassen.");
            monoButton = MakeToggleButton("mono", "Punkte einfarbig darstellen, unabhängig von Objektklassen.");
            // Point size ranges from 50 to 500 and starts at 180. At 180, DrawScatter's radius
            // formula gives its base radius of 2.4 px.
            pointSlider = MakeToolbarSlider(50, 500, 180, "Punktgröße für diese freie 2D-Grafik einstellen.");
            // Font size is in permille of the drawing area, limited to 8–80. It starts at the
            // inherited FontPermille, and ApplySettings later clamps it the same way.
            fontSlider = MakeToolbarSlider(8, 80, FontPermille, "Schriftgröße dieser 2D-Grafik einstellen. Die Stellung wird gespeichert.");
            resetButton = MakeCommandButton("Reset", "2D-Achsen, Log-Schalter, Punktgröße, Schrift und Farbe auf Standard zurücksetzen.");
            refreshButton = MakeCommandButton("Aktual.", "Diese 2D-Grafik mit den aktuellen Daten neu zeichnen.");
            rememberButton = MakeCommandButton("Merken", "Aktuelle 2D-Einstellung als zuletzt genutzte 2D-Grafik merken.");
            saveButton = MakeCommandButton("Save", "Aktuelle 2D-Auswahl unter Grafiken > 2D speichern.");

            // The class toggle buttons call Changed directly, so they also save and repaint.
            AddGenericClassButtons(optionsPanel, Changed);
            optionsPanel.Controls.Add(MakeToolbarLabel("X:", "Wert für die x-Achse."));
            optionsPanel.Controls.Add(xBox);
            optionsPanel.Controls.Add(MakeToolbarLabel("Y:", "Wert für die y-Achse."));
            optionsPanel.Controls.Add(yBox);
            optionsPanel.Controls.Add(logXButton);
            optionsPanel.Controls.Add(logYButton);
            optionsPanel.Controls.Add(saveButton);

            plot = new PlotControl(this) { Dock = DockStyle.Fill };
            Panel rightPanel = MakeGenericRightPanel(new Control[] { resetButton, refreshButton, rememberButton, MakeSideLabel("Schrift", "Schriftgröße in Promille der Zeichenfläche."), fontSlider, MakeSideLabel("Punkte", "Punktgröße in dieser 2D-Grafik."), pointSlider, monoButton });
            Controls.Add(MakeGenericChartShell(optionsPanel, plot, rightPanel));
            // Runs after the shell is built, so it sees the options panel in its final place.
            AttachCompactToolbar(optionsPanel);
            Tips.SetToolTip(xBox, "Wert für die x-Achse auswählen.");
            Tips.SetToolTip(yBox, "Wert für die y-Achse auswählen.");

            xBox.SelectedIndexChanged += delegate { Changed(); };
            yBox.SelectedIndexChanged += delegate { Changed(); };
            // The toggles recolour themselves before Changed so the tint follows the state even
            // while loading suppresses the repaint.
            logXButton.CheckedChanged += delegate { UpdateButtonBackColors(); Changed(); };
            logYButton.CheckedChanged += delegate { UpdateButtonBackColors(); Changed(); };
            monoButton.CheckedChanged += delegate { UpdateButtonBackColors(); Changed(); };
            pointSlider.ValueChanged += delegate { Changed(); };
            // Only user moves update FontPermille and the scaled font. Programmatic sets during
            // loading are skipped because the caller has already set FontPermille.
            fontSlider.ValueChanged += delegate
            {
                if (!loading)
                {
                    FontPermille = fontSlider.Value;
                    UpdateScaledFont();
                    Changed();
                }
            };
            resetButton.Click += delegate { ResetToDefault(); };
            // Requests a repaint. PlotControl still reuses its bitmap unless something in
            // ViewportCacheKey differs.
            refreshButton.Click += delegate { plot.Invalidate(true); };
            rememberButton.Click += delegate { SaveLast("2D"); };
            saveButton.Click += delegate { RaiseSaveRequested(); };

            // Default axes are selected with loading set, so building the control does not save a
            // last-used chart.
            loading = true;
            SelectValue(xBox, "moon_alt");
            SelectValue(yBox, "sun_alt");
            loading = false;
            UpdateButtonBackColors();
        }

        /// <summary>
        /// Takes the base settings and then moves the font slider to the resulting FontPermille,
        /// clamped to the slider range. The null check covers a call made before the constructor
        /// has created the slider. The loading flag stops the slider handler from running on this
        /// sync.
        /// </summary>
        public override void ApplySettings(AnalysisSettings settings)
        {
            base.ApplySettings(settings);
            if (fontSlider != null)
            {
                loading = true;
                fontSlider.Value = Math.Max(fontSlider.Minimum, Math.Min(fontSlider.Maximum, FontPermille));
                loading = false;
            }

        }

        /// <summary>
        /// When a combo has no selection, the preset falls back to the same default ids that
        /// BuildPoints and ViewportCacheKey use. The name is built from the labels, for example "2D
        /// Moon / Sun", or "X"/"Y" when unselected.
        /// </summary>
        public override GenericChartPreset CurrentPreset()
        {
            ObservationValueDefinition x = xBox.SelectedItem as ObservationValueDefinition;
            ObservationValueDefinition y = yBox.SelectedItem as ObservationValueDefinition;
            return new GenericChartPreset
            {
                Name = "2D " + (x == null ? "X" : x.Label) + " / " + (y == null ? "Y" : y.Label),
                Kind = "2D",
                XId = x == null ? "moon_alt" : x.Id,
                YId = y == null ? "sun_alt" : y.Id,
                LogX = logXButton.Checked,
                LogY = logYButton.Checked,
                Mono = monoButton.Checked,
                ClassMask = GenericClassMask,
                PointSizePercent = pointSlider.Value,
                FontPermille = FontPermille
            };
        }

        /// <summary>
        /// A null preset is ignored. All controls are set under loading, so none of the events
        /// saves or repaints midway. The font, colours and last-used state are then refreshed once,
        /// followed by a single invalidate.
        /// </summary>
        public override void ApplyPreset(GenericChartPreset preset)
        {
            if (preset == null)
            {
                return;
            }

            loading = true;
            SelectValue(xBox, preset.XId);
            SelectValue(yBox, preset.YId);
            logXButton.Checked = preset.LogX;
            logYButton.Checked = preset.LogY;
            monoButton.Checked = preset.Mono;
            SetGenericClassMask(preset.ClassMask);
            // Clamped because assigning an out-of-range value to a TrackBar throws, and stored
            // presets may hold any number.
            pointSlider.Value = Math.Max(pointSlider.Minimum, Math.Min(pointSlider.Maximum, preset.PointSizePercent));
            // A preset font of 0 or less keeps the current FontPermille. Otherwise the value is
            // clamped to 8–80: 120 becomes 80, 5 becomes 8.
            FontPermille = Math.Max(8, Math.Min(80, preset.FontPermille <= 0 ? FontPermille : preset.FontPermille));
            fontSlider.Value = Math.Max(fontSlider.Minimum, Math.Min(fontSlider.Maximum, FontPermille));
            loading = false;
            UpdateScaledFont();
            UpdateButtonBackColors();
            // Saves directly because Changed was suppressed during loading. Unlike Changed, it
            // only invalidates without the loading check.
            SaveLast("2D");
            plot.Invalidate();
        }

        /// <summary>
        /// Restores the constructor defaults, with every class shown. The font comes from the
        /// settings' ChartFontPermille, or 20 without settings, clamped to 8–80, which is exactly
        /// the slider range. Changed runs once at the end, after loading is cleared.
        /// </summary>
        private void ResetToDefault()
        {
            loading = true;
            SelectValue(xBox, "moon_alt");
            SelectValue(yBox, "sun_alt");
            logXButton.Checked = false;
            logYButton.Checked = false;
            monoButton.Checked = false;
            SetGenericClassMask(ObservationObjectClassMask.All);
            pointSlider.Value = 180;
            FontPermille = Math.Max(8, Math.Min(80, Settings == null ? 20 : Settings.ChartFontPermille));
            fontSlider.Value = FontPermille;
            loading = false;
            UpdateScaledFont();
            UpdateButtonBackColors();
            Changed();
        }

        /// <summary>
        /// Finds the first item whose Id matches ignoring case. An unknown or null id leaves the
        /// current selection unchanged.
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
        /// Common sink for user edits. Each one persists the current state as the last 2D chart and
        /// schedules a repaint. Nothing happens while loading is set.
        /// </summary>
        private void Changed()
        {
            if (loading)
            {
                return;
            }
            SaveLast("2D");
            plot.Invalidate();
        }

        private void UpdateButtonBackColors()
        {
            // Checked toggles get a light blue tint, unchecked ones the system control colour.
            logXButton.BackColor = logXButton.Checked ? Color.FromArgb(205, 228, 255) : SystemColors.Control;
            logYButton.BackColor = logYButton.Checked ? Color.FromArgb(205, 228, 255) : SystemColors.Control;
            monoButton.BackColor = monoButton.Checked ? Color.FromArgb(205, 228, 255) : SystemColors.Control;
        }

        /// <summary>
        /// Returns the x/y pairs for the selected values, with the definitions as out parameters.
        /// Missing selections fall back to the default definitions.
        /// </summary>
        private List<GenericPoint2D> BuildPoints(out ObservationValueDefinition xDef, out ObservationValueDefinition yDef)
        {
            xDef = xBox.SelectedItem as ObservationValueDefinition;
            yDef = yBox.SelectedItem as ObservationValueDefinition;
            if (xDef == null)
            {
                xDef = ObservationValueCatalog.Find("moon_alt");
            }
            if (yDef == null)
            {
                yDef = ObservationValueCatalog.Find("sun_alt");
            }

            // The key includes only what changes the point list: data version, record count, both
            // ids, both log flags and the class mask. Mono, point size and font only affect
            // drawing, so changing them reuses the list.
            string key = RecordsVersion.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + Records.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + xDef.Id + "|" + yDef.Id + "|" + logXButton.Checked.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + logYButton.Checked.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + GenericClassMask;
            if (cachedPoints != null && cachedPointKey == key)
            {
                return cachedPoints;
            }

            // In log mode DrawGrid labels tick t as 10^t, so these map values are treated as
            // base-10 logarithms. The class mask filters records here, not while drawing.
            Dictionary<ObservationRecord, double> xMap = CachedNumericValueMap(xDef, logXButton.Checked, GenericClassMask);
            Dictionary<ObservationRecord, double> yMap = CachedNumericValueMap(yDef, logYButton.Checked, GenericClassMask);
            List<GenericPoint2D> result = new List<GenericPoint2D>();
            double yValue;
            // Inner join by record: a record missing from the y map, for example one dropped by
            // log mode for a value at or below zero, yields no point.
            foreach (KeyValuePair<ObservationRecord, double> pair in xMap)
            {
                if (yMap.TryGetValue(pair.Key, out yValue))
                {
                    result.Add(new GenericPoint2D { X = pair.Value, Y = yValue, Record = pair.Key });
                }
            }

            cachedPoints = result;
            cachedPointKey = key;
            return cachedPoints;
        }

        /// <summary>
        /// Builds a string of every input that changes the rendered bitmap, so PlotControl can tell
        /// when to redraw. It covers size, file name, axes, toggles, point size, both font
        /// measures, the class mask and the class-colour setting. Booleans and numbers use the
        /// invariant culture, so the key does not depend on locale.
        /// </summary>
        private string ViewportCacheKey(Rectangle bounds)
        {
            ObservationValueDefinition x = xBox.SelectedItem as ObservationValueDefinition ?? ObservationValueCatalog.Find("moon_alt");
            ObservationValueDefinition y = yBox.SelectedItem as ObservationValueDefinition ?? ObservationValueCatalog.Find("sun_alt");
            return string.Join("|", new string[]
            {
                "2d",
                RecordsVersion.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Records.Count.ToString(System.Globalization.CultureInfo.InvariantCulture),
                bounds.Width.ToString(System.Globalization.CultureInfo.InvariantCulture),
                bounds.Height.ToString(System.Globalization.CultureInfo.InvariantCulture),
                CurrentFileName ?? "",
                x.Id,
                y.Id,
                logXButton.Checked.ToString(System.Globalization.CultureInfo.InvariantCulture),
                logYButton.Checked.ToString(System.Globalization.CultureInfo.InvariantCulture),
                monoButton.Checked.ToString(System.Globalization.CultureInfo.InvariantCulture),
                pointSlider.Value.ToString(System.Globalization.CultureInfo.InvariantCulture),
                FontPermille.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Font == null ? "" : Font.Size.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                GenericClassMask.ToString(),
                Settings == null ? "" : Settings.UseObjectClassColors.ToString(System.Globalization.CultureInfo.InvariantCulture)
            });
        }

        /// <summary>
        /// Renders the whole chart into bounds: white fill, header, frame, grid, decimated points,
        /// axis titles and a fixed footer text. With no points it shows the frame and a centred
        /// message, then stops.
        /// </summary>
        private void DrawScatter(Graphics g, Rectangle bounds)
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (SolidBrush back = new SolidBrush(Color.White))
            {
                g.FillRectangle(back, bounds);
            }

            ObservationValueDefinition xDef;
            ObservationValueDefinition yDef;
            List<GenericPoint2D> points = BuildPoints(out xDef, out yDef);
            using (SolidBrush black = new SolidBrush(Color.Black))
            using (Font titleFont = new Font(Font, FontStyle.Bold))
            using (Pen axis = new Pen(Color.FromArgb(90, 90, 90)))
            using (Pen grid = new Pen(Color.FromArgb(225, 225, 225)))
            {
                int headerBottom;
                DrawChartHeader(g, bounds, "2D - " + xDef.Label + " / " + yDef.Label, CurrentFileName, titleFont, black, out headerBottom);
                // Small views switch to tighter margins. For example, 420×300 is compact because
                // its width is under 430.
                bool compact = bounds.Width < 430 || bounds.Height < 270;
                int bottom = compact ? Math.Max(42, Font.Height * 3 + 6) : 100;
                int right = compact ? 12 : 30;
                // Placeholder 0..1 ranges are used only for the frame and the left margin when
                // there are no points.
                double xMin = 0;
                double xMax = 1;
                double yMin = 0;
                double yMax = 1;
                if (points.Count > 0)
                {
                    xMin = points.Min(delegate(GenericPoint2D p) { return p.X; });
                    xMax = points.Max(delegate(GenericPoint2D p) { return p.X; });
                    yMin = points.Min(delegate(GenericPoint2D p) { return p.Y; });
                    yMax = points.Max(delegate(GenericPoint2D p) { return p.Y; });
                    // Padding keeps edge points off the frame. A single value or constant column
                    // gets a unit-wide range instead.
                    ExpandRange(ref xMin, ref xMax);
                    ExpandRange(ref yMin, ref yMax);
                }

                int leftMargin = DynamicLeftMargin(g, yDef, yMin, yMax, logYButton.Checked, compact);
                // Frame size is floored at 20 px each way, so tiny views still get a frame.
                Rectangle rect = new Rectangle(bounds.Left + leftMargin, headerBottom + (compact ? 4 : 8), Math.Max(20, bounds.Width - leftMargin - right), Math.Max(20, bounds.Bottom - headerBottom - bottom));
                g.DrawRectangle(axis, rect);
                if (points.Count == 0)
                {
                    using (SolidBrush dim = new SolidBrush(Color.DimGray))
                    {
                        DrawCentered(g, "Keine auswertbaren Punkte", Font, dim, bounds.Width / 2f, bounds.Height / 2f);
                    }
                    return;
                }

                DrawGrid(g, rect, xDef, yDef, xMin, xMax, yMin, yMax, logXButton.Checked, logYButton.Checked, grid, black);
                // Limits drawing to about 65,000 points. With 130,001 points, step = ceil(2.00002)
                // = 3, so every third point is drawn: 43,334 in all.
                int step = Math.Max(1, (int)Math.Ceiling(points.Count / 65000.0));
                // Radius scales with the slider: 180 gives 2.4 px, 500 gives about 6.67 px, and 50
                // would give 0.67 px, which is raised to 1 px.
                float radius = Math.Max(1f, 2.4f * pointSlider.Value / 180f);
                for (int i = 0; i < points.Count; i += step)
                {
                    GenericPoint2D p = points[i];
                    // Class colours are used only when mono is off and either no settings exist or
                    // UseObjectClassColors is set. Otherwise ClassColor gets false.
                    Color color = GenericChartControlBase.ClassColor(p.Record, !monoButton.Checked && (Settings == null || Settings.UseObjectClassColors));
                    using (SolidBrush brush = new SolidBrush(color))
                    {
                        float x = MapX(p.X, rect, xMin, xMax);
                        float y = MapY(p.Y, rect, yMin, yMax);
                        g.FillEllipse(brush, x - radius, y - radius, radius * 2, radius * 2);
                    }
                }

                // The x-axis title sits 26 px below the frame, under the tick labels. A unit is
                // appended in parentheses only when it is not blank.
                DrawCentered(g, xDef.Label + (string.IsNullOrWhiteSpace(xDef.Unit) ? "" : " (" + xDef.Unit + ")"), Font, black, rect.Left + rect.Width / 2f, rect.Bottom + 26);
                DrawRotatedYAxisTitle(g, rect, yDef.Label + (string.IsNullOrWhiteSpace(yDef.Unit) ? "" : " (" + yDef.Unit + ")"), Font, black, MaxYTickLabelWidth(g, yDef, yMin, yMax, logYButton.Checked));
                using (SolidBrush copyright = new SolidBrush(Color.DimGray))
                {
                    g.DrawString("© Sample Maker | info@sample-maker.example | www.sample-maker.example/app", Font, copyright, rect.Left + 4, rect.Bottom - 18);
                }
            }
        }

        /// <summary>
        /// Pads a range by 5% on each side, so 0..100 becomes -5..105. A span under 1e-7 is widened
        /// by 0.5 each way, so 3..3 becomes 2.5..3.5.
        /// </summary>
        private static void ExpandRange(ref double min, ref double max)
        {
            if (Math.Abs(max - min) < 0.0000001)
            {
                min -= 0.5;
                max += 0.5;
            }
            else
            {
                double pad = (max - min) * 0.05;
                min -= pad;
                max += pad;
            }
        }

        /// <summary>
        /// The left margin must hold the widest y tick label plus the rotated title, and never
        /// drops below a floor. For example, with Font.Height 15, not compact, and labels 40 px
        /// wide: titleReserve is 58, the floor is max(64, 69) = 69, and the result is max(69, 110)
        /// = 110.
        /// </summary>
        private int DynamicLeftMargin(Graphics g, ObservationValueDefinition yDef, double yMin, double yMax, bool logY, bool compact)
        {
            float maxLabel = MaxYTickLabelWidth(g, yDef, yMin, yMax, logY);
            int titleReserve = Font.Height * 2 + (compact ? 18 : 28);
            int minimum = compact ? Math.Max(42, Font.Height * 2 + 10) : Math.Max(64, Font.Height * 3 + 24);
            return Math.Max(minimum, (int)Math.Ceiling(maxLabel + titleReserve + 12));
        }

        /// <summary>
        /// Repeats DrawGrid's y tick loop, so the measured labels are exactly the ones that will be
        /// drawn. A zero, NaN or infinite step is replaced by 1 so the loop always ends.
        /// </summary>
        private float MaxYTickLabelWidth(Graphics g, ObservationValueDefinition yDef, double yMin, double yMax, bool logY)
        {
            float widest = 0;
            double stepY = NiceStep((yMax - yMin) / 6.0);
            if (stepY <= 0 || double.IsNaN(stepY) || double.IsInfinity(stepY))
            {
                stepY = 1;
            }
            // Ticks start at the first multiple of the step at or above yMin. The 0.1-step
            // tolerance keeps the last tick when floating-point sums land slightly above yMax.
            for (double t = Math.Ceiling(yMin / stepY) * stepY; t <= yMax + stepY * 0.1; t += stepY)
            {
                string label = FormatValue(yDef, logY ? Math.Pow(10.0, t) : t, yMax - yMin);
                widest = Math.Max(widest, g.MeasureString(label, Font).Width);
            }
            return widest;
        }

        /// <summary>
        /// The title is placed left of the tick labels, centred on the frame height. It is rotated
        /// -90°, so it reads bottom to top.
        /// </summary>
        private static void DrawRotatedYAxisTitle(Graphics g, Rectangle plotRect, string label, Font font, Brush brush, float tickWidth)
        {
            if (string.IsNullOrWhiteSpace(label))
            {
                return;
            }

            System.Drawing.Drawing2D.Matrix saved = g.Transform;
            try
            {
                float x = plotRect.Left - tickWidth - font.Height - 18;
                // Keeps the title at least half a line plus 6 px from the left edge when the
                // labels are very wide.
                x = Math.Max(font.Height / 2f + 6, x);
                float y = plotRect.Top + plotRect.Height / 2f;
                g.TranslateTransform(x, y);
                g.RotateTransform(-90);
                DrawCentered(g, label, font, brush, 0, -font.Height / 2f);
            }
            finally
            {
                // Restored in finally, so later drawing on the same Graphics is never left
                // rotated, even if drawing throws.
                g.Transform = saved;
            }
        }

        /// <summary>
        /// X gets about seven intervals and y about six, each rounded by NiceStep. Every tick gets
        /// a grid line and a label, and in log mode the label shows 10^t. For example, with step 20
        /// and xMin -5, the first tick is ceil(-0.25)·20 = 0.
        /// </summary>
        private void DrawGrid(Graphics g, Rectangle plotRect, ObservationValueDefinition xDef, ObservationValueDefinition yDef, double xMin, double xMax, double yMin, double yMax, bool logX, bool logY, Pen grid, Brush brush)
        {
            double stepX = NiceStep((xMax - xMin) / 7.0);
            for (double t = Math.Ceiling(xMin / stepX) * stepX; t <= xMax + stepX * 0.1; t += stepX)
            {
                float x = MapX(t, plotRect, xMin, xMax);
                g.DrawLine(grid, x, plotRect.Top, x, plotRect.Bottom);
                DrawCentered(g, FormatValue(xDef, logX ? Math.Pow(10.0, t) : t, xMax - xMin), Font, brush, x, plotRect.Bottom + 4);
            }
            double stepY = NiceStep((yMax - yMin) / 6.0);
            for (double t = Math.Ceiling(yMin / stepY) * stepY; t <= yMax + stepY * 0.1; t += stepY)
            {
                float y = MapY(t, plotRect, yMin, yMax);
                g.DrawLine(grid, plotRect.Left, y, plotRect.Right, y);
                // Y labels are right-aligned 5 px left of the frame. The 7 px upward shift roughly
                // centres them on the grid line.
                DrawRight(g, FormatValue(yDef, logY ? Math.Pow(10.0, t) : t, yMax - yMin), Font, brush, plotRect.Left - 5, y - 7);
            }
        }

        /// <summary>
        /// Paints the owner's chart through a bitmap cache. The bitmap is redrawn only when the
        /// viewport key or the client size changes. Otherwise each paint just copies it.
        /// </summary>
        private sealed class PlotControl : Control
        {
            private readonly GenericTwoDControl owner;
            private Bitmap cachedBitmap;
            private string cachedKey = "";
            public PlotControl(GenericTwoDControl owner)
            {
                this.owner = owner;
                DoubleBuffered = true;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                // A minimised or collapsed control has no area, and a zero-sized Bitmap cannot be
                // created.
                if (ClientSize.Width <= 0 || ClientSize.Height <= 0)
                {
                    return;
                }

                string key = owner.ViewportCacheKey(ClientRectangle);
                if (cachedBitmap == null || cachedKey != key || cachedBitmap.Width != ClientRectangle.Width || cachedBitmap.Height != ClientRectangle.Height)
                {
                    Bitmap newBitmap = new Bitmap(Math.Max(1, ClientRectangle.Width), Math.Max(1, ClientRectangle.Height));
                    using (Graphics bg = Graphics.FromImage(newBitmap))
                    {
                        owner.DrawScatter(bg, new Rectangle(0, 0, newBitmap.Width, newBitmap.Height));
                    }

                    // The new bitmap is swapped in before the old one is disposed, so cachedBitmap
                    // never points to a disposed image.
                    Bitmap old = cachedBitmap;
                    cachedBitmap = newBitmap;
                    cachedKey = key;
                    if (old != null)
                    {
                        old.Dispose();
                    }
                }

                e.Graphics.DrawImageUnscaled(cachedBitmap, ClientRectangle.Left, ClientRectangle.Top);
            }

            /// <summary>
            /// Releases the cached bitmap's GDI memory along with the control.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                if (disposing && cachedBitmap != null)
                {
                    cachedBitmap.Dispose();
                    cachedBitmap = null;
                }
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// One plotted point. Record is kept so the point can be coloured by its object class.
        /// </summary>
        private sealed class GenericPoint2D
        {
            public double X;
            public double Y;
            public ObservationRecord Record;
        }
    }
}
