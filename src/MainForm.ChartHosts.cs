/*
 * Builds the layout that surrounds a scatter chart. It is a 3×3 grid with a class-filter row on
 * top, optional axis range sliders on the left and bottom, the chart in the center, and a column
 * of tool controls on the right. Each host loads saved UI state under a key, clamps it into the
 * slider ranges and pushes it into the chart. Every control then feeds one shared handler, which
 * re-applies all settings to the chart and saves the state again. Trim changes made on the chart
 * side flow back into the range sliders behind a guard flag, so they do not bounce back into the
 * chart.
 */
using System;
using System.Windows.Forms;

namespace MpcObsFilmStudio {
    internal sealed partial class MainForm : Form {
        /// <summary>
        /// Makes a multiline editor that fills its parent and uses a fixed-width font with both
        /// scroll bars and no wrapping. Enter and Tab are typed into the text instead of moving
        /// focus or clicking a default button.
        /// </summary>
        static TextBox MakeTextBox() {
            return new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Both, WordWrap = false, AcceptsReturn = true, AcceptsTab = true, Font = new System.Drawing.Font("Consolas", 9.5f) };
        }

        /// <summary>
        /// Builds the host for a general scatter chart. Per-kind state is loaded here, and the tool
        /// panel, range sliders and chart are all wired to the same applyControlState closure. The
        /// caller gets a TableLayoutPanel that owns the chart from then on.
        /// </summary>
        Control MakeChartHost(ScatterChartControl chart) {
            // The key includes the chart kind, so each kind keeps its own saved sliders. Two hosts
            // of the same kind read and overwrite one shared entry.
            string chartStateKey = "scatter_" + chart.Kind;
            ChartUiState chartState = ChartUiStateStore.Load(chartStateKey);
            TableLayoutPanel host = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(0), ColumnCount = 3, RowCount = 3 };
            // Without appSettings the axis sliders stay hidden, and so does every other
            // settings-dependent option below, which falls back to its default.
            bool showAxisSliders = appSettings != null && appSettings.ShowAxisSliders;
            // With sliders off, column 0 shrinks to a 4 px strip and row 2 to 0 px. The cells
            // still exist, so the placement code below does not have to change.
            host.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, showAxisSliders ? 34 : 4));
            host.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Fixed 74 px column for the tool panel. The top row is 26 px for the class-filter
            // row.
            host.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 74));
            host.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
            host.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            host.RowStyles.Add(new RowStyle(SizeType.Absolute, showAxisSliders ? 44 : 0));
            chart.Dock = DockStyle.Fill;
            // The slider works in abstract units from 0 to 1000 that the chart turns into a trim
            // range. Its side margins follow the chart's plot margins minus 14 px, clamped at 0.
            // For example, a PlotLeftMargin of 60 gives a left margin of 46, and a margin of 10
            // gives 0. For SkyMap and RaAzimuth the slider runs in the opposite direction.
            RangeSliderControl xRangeSlider = new RangeSliderControl {
                Dock = DockStyle.Fill,
                Margin = new Padding(Math.Max(0, chart.PlotLeftMargin - 14), 0, Math.Max(0, chart.PlotRightMargin - 14), 0),
                Orientation = Orientation.Horizontal,
                Minimum = 0,
                Maximum = 1000,
                LowerValue = 0,
                UpperValue = 1000,
                Reverse = chart.Kind == ChartKind.SkyMap || chart.Kind == ChartKind.RaAzimuth,
                ThumbToolTipText = ""
            };
            toolTip.SetToolTip(xRangeSlider, "X-Wertebereich der Grafik eingrenzen.");
            // The bool tells the chart which axis to format: true for X here, false for the Y
            // slider below.
            xRangeSlider.ValueToolTipFormatter = value => chart.FormatRangeSliderValue(true, value);
            xRangeSlider.ValueLabelFormatter = value => chart.FormatRangeSliderLabel(true, value);
            Panel tools = new Panel { Dock = DockStyle.Fill, Padding = new Padding(2, 2, 2, 2), Font = new System.Drawing.Font(Font.FontFamily, 8f) };
            Button resetView = new Button { Text = "Reset", Dock = DockStyle.Top, Height = 24, FlatStyle = FlatStyle.System };
            toolTip.SetToolTip(resetView, "Skalen und Punktgröße dieser Grafik zurücksetzen.");
            Button apply = new Button { Text = "Aktual.", Dock = DockStyle.Top, Height = 24, FlatStyle = FlatStyle.System };
            toolTip.SetToolTip(apply, "Diese Grafik mit den aktuellen Einstellungen neu zeichnen.");
            Button remember = new Button { Text = "Merken", Dock = DockStyle.Top, Height = 24, FlatStyle = FlatStyle.System };
            toolTip.SetToolTip(remember, "Aktuelle Skalen dieser Grafik merken. Mit Rechtsklick in der Grafik kann die gemerkte Ansicht wieder geladen werden.");
            // When one axis already shows UTC, the time-build button and its duration slider are
            // created disabled. The Click handler also checks UsesUtcAxis again.
            CheckBox timeButton = new CheckBox { Text = "Time", Appearance = Appearance.Button, Dock = DockStyle.Top, Height = 24, Enabled = !chart.UsesUtcAxis, TextAlign = System.Drawing.ContentAlignment.MiddleCenter, FlatStyle = FlatStyle.System };
            toolTip.SetToolTip(timeButton, chart.UsesUtcAxis ? "Zeitaufbau ist deaktiviert, weil UTC bereits auf einer Achse liegt." : "Zeigt, wie sich diese Grafik zeitlich aufbaut. Erneut klicken stoppt die Animation.");
            Label timeDurationLabel = new Label { Text = "Zeit 5s", Dock = DockStyle.Top, Height = 15, TextAlign = System.Drawing.ContentAlignment.MiddleCenter };
            // A saved duration of zero or less means unset and becomes 5 s. Any other value is
            // clamped to 3..60, so a saved 90 loads as 60 and a saved 2 as 3.
            TrackBar timeDurationSlider = new TrackBar { Dock = DockStyle.Top, Height = 26, Minimum = 3, Maximum = 60, TickFrequency = 10, TickStyle = TickStyle.None, Value = Math.Max(3, Math.Min(60, chartState.TimeBuildDurationSeconds <= 0 ? 5 : chartState.TimeBuildDurationSeconds)), SmallChange = 1, LargeChange = 5, Enabled = !chart.UsesUtcAxis };
            // Invariant culture keeps the number free of locale-specific formatting. The same text
            // is rebuilt in applyControlState.
            timeDurationLabel.Text = "Zeit " + timeDurationSlider.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) + "s";
            toolTip.SetToolTip(timeDurationLabel, "Dauer des Zeitaufbaus dieser Grafik.");
            toolTip.SetToolTip(timeDurationSlider, "Dauer des Zeitaufbaus zwischen 3 und 60 Sekunden.");
            Label sliderLabel = new Label { Text = "Punkte", Dock = DockStyle.Top, Height = 15, TextAlign = System.Drawing.ContentAlignment.MiddleCenter };
            // The point size is clamped to 100..700 percent, so an unset saved value of 0 loads as
            // 100.
            TrackBar pointSlider = new TrackBar { Dock = DockStyle.Top, Height = 28, Minimum = 100, Maximum = 700, TickFrequency = 100, TickStyle = TickStyle.None, Value = Math.Max(100, Math.Min(700, chartState.PointSizePercent)), SmallChange = 20, LargeChange = 100 };
            Label fontLabel = new Label { Text = "Schrift", Dock = DockStyle.Top, Height = 15, TextAlign = System.Drawing.ContentAlignment.MiddleCenter };
            // A saved font value of zero or less falls back to the app-wide ChartFontPermille, or
            // 20 without settings, and the result is clamped to 8..80. For example, a saved 0 with
            // a setting of 120 gives 80.
            TrackBar fontSlider = new TrackBar { Dock = DockStyle.Top, Height = 28, Minimum = 8, Maximum = 80, TickFrequency = 12, TickStyle = TickStyle.None, Value = Math.Max(8, Math.Min(80, chartState.FontPermille <= 0 ? (appSettings == null ? 20 : appSettings.ChartFontPermille) : chartState.FontPermille)), SmallChange = 1, LargeChange = 5 };
            toolTip.SetToolTip(sliderLabel, "Schieberegler für die Punktgröße in dieser Grafik.");
            toolTip.SetToolTip(pointSlider, "Punktgröße der Scattergrafik.");
            toolTip.SetToolTip(fontLabel, "Schriftgröße dieser Grafik.");
            toolTip.SetToolTip(fontSlider, "Schriftgröße dieser Grafik in Promille der Zeichenfläche. Die Stellung wird für dieses Fenster gespeichert.");
            CheckBox monoButton = new CheckBox { Text = "mono", Appearance = Appearance.Button, Dock = DockStyle.Top, Height = 24, Checked = chartState.Mono, TextAlign = System.Drawing.ContentAlignment.MiddleCenter, FlatStyle = FlatStyle.System };
            toolTip.SetToolTip(monoButton, "Wenn gedrückt, werden alle Objektklassen in dieser Grafik einfarbig gezeichnet. Wenn aus, gelten die Klassenfarben aus den Einstellungen.");
            // These stay null for every chart that is not a sky map. The later null checks on
            // skyBackgroundSlider depend on that, both for wiring and for which opacity is
            // applied.
            TrackBar skyBackgroundSlider = null;
            Label skyBackgroundLabel = null;
            if (chart.Kind == ChartKind.SkyMap) {
                skyBackgroundLabel = new Label { Text = "Karte", Dock = DockStyle.Top, Height = 16, TextAlign = System.Drawing.ContentAlignment.MiddleCenter };
                // Opacity is clamped to 0..100 with no unset fallback, so a saved 0 really starts
                // with the background map hidden.
                skyBackgroundSlider = new TrackBar { Dock = DockStyle.Top, Height = 34, Minimum = 0, Maximum = 100, TickFrequency = 25, Value = Math.Max(0, Math.Min(100, chartState.SkyBackgroundPercent)), SmallChange = 5, LargeChange = 20 };
                toolTip.SetToolTip(skyBackgroundLabel, "Deckkraft der RA/DEC-Hintergrundsternkarte.");
                toolTip.SetToolTip(skyBackgroundSlider, "Hintergrundsternkarte ausblenden oder einblenden. 0 ist aus, 100 ist vollständig sichtbar.");
            }
            // Vertical twin of the X slider. Its top and bottom margins follow PlotTopMargin and
            // PlotBottomReserve minus 8 px, clamped at 0, so the track lines up with the plot's
            // height.
            RangeSliderControl yRangeSlider = new RangeSliderControl {
                Dock = DockStyle.Fill,
                Margin = new Padding(2, Math.Max(0, chart.PlotTopMargin - 8), 2, Math.Max(0, chart.PlotBottomReserve - 8)),
                Orientation = Orientation.Vertical,
                Minimum = 0,
                Maximum = 1000,
                LowerValue = 0,
                UpperValue = 1000,
                ThumbToolTipText = ""
            };
            toolTip.SetToolTip(yRangeSlider, "Y-Wertebereich der Grafik eingrenzen.");
            yRangeSlider.ValueToolTipFormatter = value => chart.FormatRangeSliderValue(false, value);
            yRangeSlider.ValueLabelFormatter = value => chart.FormatRangeSliderLabel(false, value);
            // A captured local shared by applyControlState and the RangeTrimChanged handler. It is
            // true only while slider values are copied from the chart.
            bool syncingSliders = false;
            // Pushes the complete control state into the chart on every change, whichever control
            // fired, and then saves it. The saved record holds point size, font, mono, sky opacity
            // and time duration. It does not hold the range trims.
            EventHandler applyControlState = (handlerSender, args) => {
                if (syncingSliders) {
                    return;
                }
                chart.SetRangeTrim(xRangeSlider.LowerValue, xRangeSlider.UpperValue, yRangeSlider.LowerValue, yRangeSlider.UpperValue);
                chart.SetPointSizePercent(pointSlider.Value);
                chart.SetGuiScale(fontSlider.Value, appSettings == null ? 1 : appSettings.MovieBasePointPermille);
                // Class colors are used only when the settings allow them (or no settings exist)
                // and mono is not pressed.
                chart.SetObjectClassColors((appSettings == null || appSettings.UseObjectClassColors) && !monoButton.Checked);
                chart.SetPointDensityMode(appSettings != null && appSettings.UsePointDensityMode, appSettings == null ? 10000 : appSettings.PointDensityThreshold);
                // Charts without the opacity slider are given 100 here.
                int skyBackgroundPercent = skyBackgroundSlider == null ? 100 : skyBackgroundSlider.Value;
                chart.SetSkyBackgroundAlphaPercent(skyBackgroundPercent);
                chart.SetTimeBuildDurationSeconds(timeDurationSlider.Value);
                timeDurationLabel.Text = "Zeit " + timeDurationSlider.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) + "s";
                // A fresh ChartUiState is written each time. Any field not set here is stored with
                // the type's default value.
                ChartUiStateStore.Save(chartStateKey, new ChartUiState { PointSizePercent = pointSlider.Value, FontPermille = fontSlider.Value, Mono = monoButton.Checked, SkyBackgroundPercent = skyBackgroundPercent, TimeBuildDurationSeconds = timeDurationSlider.Value });
            };
            // Applies chart-side trim changes to the sliders while the guard flag is set, so
            // applyControlState returns early for these updates.
            chart.RangeTrimChanged += (handlerSender, args) => {
                // SetValues raises ValueChanged on the sliders. The flag makes applyControlState
                // return at once, so the trim just read from the chart is not written straight
                // back into it.
                syncingSliders = true;
                xRangeSlider.SetValues(chart.XLowerTrim, chart.XUpperTrim);
                yRangeSlider.SetValues(chart.YLowerTrim, chart.YUpperTrim);
                syncingSliders = false;
            };
            // Every tuning control shares the one handler. The star toggle and the buttons are the
            // only controls with handlers of their own.
            xRangeSlider.ValueChanged += applyControlState;
            yRangeSlider.ValueChanged += applyControlState;
            pointSlider.ValueChanged += applyControlState;
            fontSlider.ValueChanged += applyControlState;
            timeDurationSlider.ValueChanged += applyControlState;
            monoButton.CheckedChanged += applyControlState;
            if (skyBackgroundSlider != null) {
                skyBackgroundSlider.ValueChanged += applyControlState;
            }
            // The button mirrors the chart's actual time-build state: checked and light blue while
            // active, system color otherwise.
            chart.TimeBuildStateChanged += (handlerSender, args) => {
                timeButton.Checked = chart.TimeBuildActive;
                timeButton.BackColor = chart.TimeBuildActive ? System.Drawing.Color.FromArgb(205, 228, 255) : System.Drawing.SystemColors.Control;
            };
            // A button-style CheckBox toggles its own Checked on click. TimeBuildStateChanged,
            // whenever the chart raises it, overwrites that with the chart's real state.
            timeButton.Click += (handlerSender, args) => { if (!chart.UsesUtcAxis) { chart.ToggleTimeBuild(); } };
            // Each assignment below raises ValueChanged, so applyControlState runs several times and
            // saves state several times. The last run stores the defaults. ResetView runs
            // afterwards so the chart's own view reset wins.
            resetView.Click += (handlerSender, args) => {
                xRangeSlider.SetValues(0, 1000);
                yRangeSlider.SetValues(0, 1000);
                pointSlider.Value = 100;
                fontSlider.Value = appSettings == null ? 20 : Math.Max(8, Math.Min(80, appSettings.ChartFontPermille));
                timeDurationSlider.Value = 5;
                monoButton.Checked = false;
                if (skyBackgroundSlider != null) {
                    skyBackgroundSlider.Value = 100;
                }
                chart.ResetView();
            };
            // Stores the chart's current scales. Per the tooltip, it is recalled from the chart's
            // right-click menu.
            remember.Click += (handlerSender, args) => { chart.RememberView(); };
            // Invalidate(true) repaints the chart and its child controls without changing any
            // setting.
            apply.Click += (handlerSender, args) => { chart.Invalidate(true); };
            // With Dock = Top, a control added later docks above the ones added earlier. So the
            // panel reads top to bottom as Reset, Aktual., Merken, Schrift/slider, Punkte/slider,
            // Time, Zeit/slider, mono, then Karte/slider on the sky map, with each label above its
            // slider.
            if (skyBackgroundSlider != null) {
                tools.Controls.Add(skyBackgroundSlider);
                tools.Controls.Add(skyBackgroundLabel);
            }
            tools.Controls.Add(monoButton);
            tools.Controls.Add(timeDurationSlider);
            tools.Controls.Add(timeDurationLabel);
            tools.Controls.Add(timeButton);
            tools.Controls.Add(pointSlider);
            tools.Controls.Add(sliderLabel);
            tools.Controls.Add(fontSlider);
            tools.Controls.Add(fontLabel);
            tools.Controls.Add(remember);
            tools.Controls.Add(apply);
            tools.Controls.Add(resetView);
            // Initial push of the loaded state. It bypasses applyControlState, so nothing is saved
            // and no range trim is set until a control changes.
            chart.SetPointSizePercent(pointSlider.Value);
            chart.SetGuiScale(fontSlider.Value, appSettings == null ? 1 : appSettings.MovieBasePointPermille);
            chart.SetObjectClassColors((appSettings == null || appSettings.UseObjectClassColors) && !monoButton.Checked);
            chart.SetPointDensityMode(appSettings != null && appSettings.UsePointDensityMode, appSettings == null ? 10000 : appSettings.PointDensityThreshold);
            chart.SetTimeBuildDurationSeconds(timeDurationSlider.Value);
            // Only the sky map gets an explicit opacity at startup. Other charts keep whatever the
            // chart uses by default until a control change calls applyControlState.
            if (skyBackgroundSlider != null) {
                chart.SetSkyBackgroundAlphaPercent(skyBackgroundSlider.Value);
            }
            // Empty filler cell for the top-left corner, above the Y slider.
            host.Controls.Add(new Panel { Dock = DockStyle.Fill }, 0, 0);
            // Class-filter row across the top of the chart column. It is built by
            // MakeClassFilterRow for this chart.
            host.Controls.Add(MakeClassFilterRow(chart), 1, 0);
            // The sliders are added even when hidden, so their handlers and the chart-to-slider
            // sync stay in place.
            yRangeSlider.Visible = showAxisSliders;
            xRangeSlider.Visible = showAxisSliders;
            host.Controls.Add(yRangeSlider, 0, 1);
            host.Controls.Add(chart, 1, 1);
            // The tool panel spans rows 0 and 1, beside both the filter row and the chart.
            host.Controls.Add(tools, 2, 0);
            host.SetRowSpan(tools, 2);
            host.Controls.Add(xRangeSlider, 1, 2);
            // The sky map puts a star toggle in the bottom-left corner. It starts checked, is set
            // before its handler is attached, and is neither saved nor pushed to the chart at
            // startup.
            if (chart.Kind == ChartKind.SkyMap) {
                CheckBox starButton = new CheckBox { Appearance = Appearance.Button, Checked = true, Dock = DockStyle.Fill, Text = "Sterne", TextAlign = System.Drawing.ContentAlignment.MiddleCenter, FlatStyle = FlatStyle.System, Margin = new Padding(2, 2, 2, 2) };
                toolTip.SetToolTip(starButton, "Sterne im RA/DEC-Hintergrund ein- oder ausblenden.");
                starButton.CheckedChanged += (handlerSender, args) => { chart.SetSkyStarsVisible(starButton.Checked); };
                host.Controls.Add(starButton, 0, 2);
            } else {
                host.Controls.Add(new Panel { Dock = DockStyle.Fill }, 0, 2);
            }
            // Empty filler cell for the bottom-right corner, under the tool panel.
            host.Controls.Add(new Panel { Dock = DockStyle.Fill }, 2, 2);
            return host;
        }

        /// <summary>
        /// Builds the host for the WAMO delta chart with the same grid, state flow and slider sync
        /// as MakeChartHost. The differences are a fixed state key, fixed slider margins and a Log
        /// toggle for the Y axis. There are no time-build or sky-map controls.
        /// </summary>
        Control MakeWamoDeltaHost(WamoDeltaScatterControl chart) {
            // A fixed key, so every WAMO delta host reads and overwrites the same saved entry.
            string chartStateKey = "wamo_delta_scatter";
            ChartUiState chartState = ChartUiStateStore.Load(chartStateKey);
            TableLayoutPanel host = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(0), ColumnCount = 3, RowCount = 3 };
            bool showAxisSliders = appSettings != null && appSettings.ShowAxisSliders;
            host.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, showAxisSliders ? 34 : 4));
            host.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            host.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 74));
            host.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
            host.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            host.RowStyles.Add(new RowStyle(SizeType.Absolute, showAxisSliders ? 44 : 0));
            chart.Dock = DockStyle.Fill;
            // The margins here are fixed pixel values rather than read from the chart's plot
            // margins.
            RangeSliderControl xRangeSlider = new RangeSliderControl {
                Dock = DockStyle.Fill,
                Margin = new Padding(46, 0, 20, 0),
                Orientation = Orientation.Horizontal,
                Minimum = 0,
                Maximum = 1000,
                LowerValue = 0,
                UpperValue = 1000,
                ThumbToolTipText = ""
            };
            // Fixed 28 px top and 62 px bottom margins line the vertical track up with this
            // chart's plot area.
            RangeSliderControl yRangeSlider = new RangeSliderControl {
                Dock = DockStyle.Fill,
                Margin = new Padding(2, 28, 2, 62),
                Orientation = Orientation.Vertical,
                Minimum = 0,
                Maximum = 1000,
                LowerValue = 0,
                UpperValue = 1000,
                ThumbToolTipText = ""
            };
            xRangeSlider.ValueToolTipFormatter = value => chart.FormatRangeSliderValue(true, value);
            xRangeSlider.ValueLabelFormatter = value => chart.FormatRangeSliderLabel(true, value);
            yRangeSlider.ValueToolTipFormatter = value => chart.FormatRangeSliderValue(false, value);
            yRangeSlider.ValueLabelFormatter = value => chart.FormatRangeSliderLabel(false, value);
            toolTip.SetToolTip(xRangeSlider, "X-Wertebereich der WAMO-Delta-Grafik eingrenzen.");
            toolTip.SetToolTip(yRangeSlider, "Y-Wertebereich der WAMO-Delta-Grafik eingrenzen.");
            Panel tools = new Panel { Dock = DockStyle.Fill, Padding = new Padding(2), Font = new System.Drawing.Font(Font.FontFamily, 8f) };
            Button resetView = new Button { Text = "Reset", Dock = DockStyle.Top, Height = 24, FlatStyle = FlatStyle.System };
            Button apply = new Button { Text = "Aktual.", Dock = DockStyle.Top, Height = 24, FlatStyle = FlatStyle.System };
            Button remember = new Button { Text = "Merken", Dock = DockStyle.Top, Height = 24, FlatStyle = FlatStyle.System };
            // The Log state comes from the saved record and is saved again on every change.
            CheckBox logButton = new CheckBox { Text = "Log", Appearance = Appearance.Button, Dock = DockStyle.Top, Height = 24, Checked = chartState.LogarithmicY, TextAlign = System.Drawing.ContentAlignment.MiddleCenter, FlatStyle = FlatStyle.System };
            Label sliderLabel = new Label { Text = "Punkte", Dock = DockStyle.Top, Height = 15, TextAlign = System.Drawing.ContentAlignment.MiddleCenter };
            TrackBar pointSlider = new TrackBar { Dock = DockStyle.Top, Height = 28, Minimum = 100, Maximum = 700, TickFrequency = 100, TickStyle = TickStyle.None, Value = Math.Max(100, Math.Min(700, chartState.PointSizePercent)), SmallChange = 20, LargeChange = 100 };
            Label fontLabel = new Label { Text = "Schrift", Dock = DockStyle.Top, Height = 15, TextAlign = System.Drawing.ContentAlignment.MiddleCenter };
            // Same font fallback and clamping as in MakeChartHost: a saved value of zero or less
            // takes the settings value or 20, then is clamped to 8..80.
            TrackBar fontSlider = new TrackBar { Dock = DockStyle.Top, Height = 28, Minimum = 8, Maximum = 80, TickFrequency = 12, TickStyle = TickStyle.None, Value = Math.Max(8, Math.Min(80, chartState.FontPermille <= 0 ? (appSettings == null ? 20 : appSettings.ChartFontPermille) : chartState.FontPermille)), SmallChange = 1, LargeChange = 5 };
            CheckBox monoButton = new CheckBox { Text = "mono", Appearance = Appearance.Button, Dock = DockStyle.Top, Height = 24, Checked = chartState.Mono, TextAlign = System.Drawing.ContentAlignment.MiddleCenter, FlatStyle = FlatStyle.System };
            toolTip.SetToolTip(resetView, "Skalen und Punktgröße dieser WAMO-Grafik zurücksetzen.");
            toolTip.SetToolTip(apply, "Diese WAMO-Grafik mit den aktuellen Einstellungen neu zeichnen.");
            toolTip.SetToolTip(remember, "Aktuelle Skalen dieser WAMO-Grafik merken.");
            toolTip.SetToolTip(logButton, "Y-Achse der WAMO-Delta/Zeit-Grafik logarithmisch darstellen.");
            toolTip.SetToolTip(pointSlider, "Punktgröße der WAMO-Delta/Zeit-Grafik.");
            toolTip.SetToolTip(fontSlider, "Schriftgröße dieser WAMO-Grafik in Promille der Zeichenfläche. Die Stellung wird für dieses Fenster gespeichert.");
            toolTip.SetToolTip(monoButton, "Wenn gedrückt, werden alle Objektklassen in dieser WAMO-Grafik einfarbig gezeichnet.");
            bool syncingSliders = false;
            // Same apply-then-save pattern as MakeChartHost. The saved record holds point size,
            // font, mono and LogarithmicY, and leaves the sky and time fields at their defaults.
            EventHandler applyControlState = (handlerSender, args) => {
                if (syncingSliders) {
                    return;
                }
                chart.SetRangeTrim(xRangeSlider.LowerValue, xRangeSlider.UpperValue, yRangeSlider.LowerValue, yRangeSlider.UpperValue);
                chart.SetPointSizePercent(pointSlider.Value);
                chart.SetGuiScale(fontSlider.Value, appSettings == null ? 1 : appSettings.MovieBasePointPermille);
                chart.SetObjectClassColors((appSettings == null || appSettings.UseObjectClassColors) && !monoButton.Checked);
                chart.SetLogarithmicY(logButton.Checked);
                chart.SetPointDensityMode(appSettings != null && appSettings.UsePointDensityMode, appSettings == null ? 10000 : appSettings.PointDensityThreshold);
                ChartUiStateStore.Save(chartStateKey, new ChartUiState { PointSizePercent = pointSlider.Value, FontPermille = fontSlider.Value, Mono = monoButton.Checked, LogarithmicY = logButton.Checked });
            };
            // Guarded copy of the chart's trims into the sliders, so the chart-initiated update is
            // not applied back.
            chart.RangeTrimChanged += (handlerSender, args) => {
                syncingSliders = true;
                xRangeSlider.SetValues(chart.XLowerTrim, chart.XUpperTrim);
                yRangeSlider.SetValues(chart.YLowerTrim, chart.YUpperTrim);
                syncingSliders = false;
            };
            xRangeSlider.ValueChanged += applyControlState;
            yRangeSlider.ValueChanged += applyControlState;
            pointSlider.ValueChanged += applyControlState;
            fontSlider.ValueChanged += applyControlState;
            monoButton.CheckedChanged += applyControlState;
            logButton.CheckedChanged += applyControlState;
            // Reset returns the controls to defaults, but a reset turns Log on, unlike mono, which
            // is turned off. chart.ResetView runs last, after the handler runs triggered by these
            // assignments.
            resetView.Click += (handlerSender, args) => {
                xRangeSlider.SetValues(0, 1000);
                yRangeSlider.SetValues(0, 1000);
                pointSlider.Value = 100;
                fontSlider.Value = appSettings == null ? 20 : Math.Max(8, Math.Min(80, appSettings.ChartFontPermille));
                monoButton.Checked = false;
                logButton.Checked = true;
                chart.ResetView();
            };
            remember.Click += (handlerSender, args) => { chart.RememberView(); };
            apply.Click += (handlerSender, args) => { chart.Invalidate(true); };
            // Added bottom-up because of Dock = Top, so the panel reads Reset, Aktual., Merken,
            // Log, Schrift/slider, Punkte/slider, mono.
            tools.Controls.Add(monoButton);
            tools.Controls.Add(pointSlider);
            tools.Controls.Add(sliderLabel);
            tools.Controls.Add(fontSlider);
            tools.Controls.Add(fontLabel);
            tools.Controls.Add(logButton);
            tools.Controls.Add(remember);
            tools.Controls.Add(apply);
            tools.Controls.Add(resetView);
            // Initial push without saving, including the loaded log setting. No range trim is
            // applied until a slider moves.
            chart.SetPointSizePercent(pointSlider.Value);
            chart.SetGuiScale(fontSlider.Value, appSettings == null ? 1 : appSettings.MovieBasePointPermille);
            chart.SetObjectClassColors((appSettings == null || appSettings.UseObjectClassColors) && !monoButton.Checked);
            chart.SetLogarithmicY(logButton.Checked);
            chart.SetPointDensityMode(appSettings != null && appSettings.UsePointDensityMode, appSettings == null ? 10000 : appSettings.PointDensityThreshold);
            host.Controls.Add(new Panel { Dock = DockStyle.Fill }, 0, 0);
            // The filter row comes from MakeWamoClassFilterRow instead of MakeClassFilterRow.
            host.Controls.Add(MakeWamoClassFilterRow(chart), 1, 0);
            yRangeSlider.Visible = showAxisSliders;
            xRangeSlider.Visible = showAxisSliders;
            host.Controls.Add(yRangeSlider, 0, 1);
            host.Controls.Add(chart, 1, 1);
            host.Controls.Add(tools, 2, 0);
            host.SetRowSpan(tools, 2);
            host.Controls.Add(xRangeSlider, 1, 2);
            // Both bottom corners are empty fillers here, since this chart has no star toggle.
            host.Controls.Add(new Panel { Dock = DockStyle.Fill }, 0, 2);
            host.Controls.Add(new Panel { Dock = DockStyle.Fill }, 2, 2);
            return host;
        }
    }
}
