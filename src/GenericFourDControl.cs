/*
 * Draws four chosen numeric observation values as a rotatable 3D point cloud, with the fourth
 * value (U) setting each point's colour and a moving highlight band that sweeps back and forth
 * over the U range. Toolbar edits go through Changed, which drops the point cache, saves the setup
 * and repaints; speed and phase edits skip the cache drop. Painting runs from PlotControl.OnPaint
 * into Draw4D, which gets points through CachedPoints, BuildPoints and Normalize and then draws
 * three stereo panels via Project plus a U scale. Normalize writes the cached value ranges that
 * the axis labels and the U scale read later in the same paint. The loading flag mutes every
 * change handler while many controls are set at once.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace MpcObsFilmStudio {
    internal sealed class GenericFourDControl : GenericChartControlBase {
        private readonly ComboBox xBox, yBox, zBox, uBox;
        private readonly CheckBox logXButton, logYButton, logZButton, logUButton, monoButton;
        private readonly TrackBar pointSlider, fontSlider;
        private readonly NumericUpDown speedBox;
        private readonly Button speedMinusButton, speedPlusButton;
        private readonly TrackBar uPhaseSlider;
        private readonly Button resetButton, refreshButton, rememberButton, startButton, pauseButton, stopButton, saveButton;
        private readonly PlotControl plot;
        private readonly Timer animationTimer;
        /// <summary>
        /// While true, the change handlers return early, so bulk updates neither rebuild points,
        /// save the setup nor repaint once per control.
        /// </summary>
        private bool loading;
        /// <summary>
        /// View state shared with PlotControl: yaw and pitch are rotation angles in radians and
        /// zoom is a scale factor, all changed by mouse input.
        /// </summary>
        private double yaw = 0, pitch = 0, zoom = 1;
        private bool dragging;
        /// <summary>
        /// Set only while SyncUPhaseSlider moves the slider, so its ValueChanged handler can tell
        /// program moves from user moves.
        /// </summary>
        private bool syncingUPhaseSlider;
        private int lastMouseX, lastMouseY;
        private bool animationRunning;
        /// <summary>
        /// U phase in 0..1 shown while the animation is not running, and the point from which Start
        /// resumes.
        /// </summary>
        private double pausedPhase = 0;
        private DateTime animationStartUtc = DateTime.UtcNow;
        /// <summary>
        /// NaN means the phase comes from this control's own clock or pause state; any other value
        /// is an externally set phase that overrides both.
        /// </summary>
        private double moviePhase = double.NaN;
        /// <summary>
        /// Point list and the key it was built for; an empty key or a null list forces a rebuild on
        /// the next paint.
        /// </summary>
        private List<GenericPoint4D> cachedPoints;
        private string cachedPointKey = "";
        private ObservationValueDefinition cachedXDef, cachedYDef, cachedZDef, cachedUDef;
        /// <summary>
        /// Raw value ranges from the last Normalize; they stay 0..1 when no point survives.
        /// </summary>
        private double cachedXMin = 0, cachedXMax = 1, cachedYMin = 0, cachedYMax = 1, cachedZMin = 0, cachedZMax = 1, cachedUMin = 0, cachedUMax = 1;

        public GenericFourDControl() {
            Dock = DockStyle.Fill;

            // Toolbar that wraps onto extra rows when it is too narrow for all controls.
            var controlPanel = new FlowLayoutPanel {
                Dock = DockStyle.Top,
                Height = 64,
                Padding = new Padding(4, 4, 4, 0),
                WrapContents = true,
                AutoScroll = false
            };

            xBox = new ComboBox { Width = 106, DropDownStyle = ComboBoxStyle.DropDownList, DataSource = ObservationValueCatalog.NumericDefinitions().ToList() };
            yBox = new ComboBox { Width = 106, DropDownStyle = ComboBoxStyle.DropDownList, DataSource = ObservationValueCatalog.NumericDefinitions().ToList() };
            zBox = new ComboBox { Width = 106, DropDownStyle = ComboBoxStyle.DropDownList, DataSource = ObservationValueCatalog.NumericDefinitions().ToList() };
            uBox = new ComboBox { Width = 106, DropDownStyle = ComboBoxStyle.DropDownList, DataSource = ObservationValueCatalog.NumericDefinitions().ToList() };
            // A combo fills its list only in a binding context; an own one lets the selections and
            // presets below take effect before the control sits in a form (the film draws it so).
            foreach (ComboBox box in new[] { xBox, yBox, zBox, uBox }) box.BindingContext = new BindingContext();
            logXButton = MakeToggleButton("Log X", "x-Achse logarithmisch darstellen. Werte <= 0 werden ausgelassen.");
            logYButton = MakeToggleButton("Log Y", "y-Achse logarithmisch darstellen. Werte <= 0 werden ausgelassen.");
            logZButton = MakeToggleButton("Log Z", "z-Achse logarithmisch darstellen. Werte <= 0 werden ausgelassen.");
            logUButton = MakeToggleButton("Log U", "u-Dimension logarithmisch auswerten. Werte <= 0 werden ausgelassen.");
            monoButton = MakeToggleButton("mono", "Punkte grau zeichnen; der aktive U-Bereich wird grünlich hervorgehoben.");
            // Mono colouring is on by default and is switched on again by ApplyPreset and
            // ResetToDefault.
            monoButton.Checked = true;
            pointSlider = MakeToolbarSlider(50, 500, 180, "Punktgröße für diese freie 4D-Grafik einstellen.");
            fontSlider = MakeToolbarSlider(8, 80, FontPermille, "Schriftgröße dieser 4D-Grafik einstellen. Die Stellung wird gespeichert.");
            // Seconds for one sweep of U in one direction; a full back-and-forth cycle takes twice
            // this.
            speedBox = new NumericUpDown { Width = 66, DecimalPlaces = 1, Minimum = 1, Maximum = 3600, Increment = 1, Value = 10 };
            speedMinusButton = MakeCommandButton("-", "U-Bewegung langsamer machen: Sekunden pro Richtung erhöhen.");
            speedMinusButton.Width = 28;
            speedPlusButton = MakeCommandButton("+", "U-Bewegung schneller machen: Sekunden pro Richtung verringern.");
            speedPlusButton.Width = 28;
            // Slider positions 0..1000 stand for U phase 0..1, so position 250 is phase 0.25.
            uPhaseSlider = MakeToolbarSlider(0, 1000, 0, "U-Position manuell setzen. Start läuft von dieser Position los.");
            resetButton = MakeCommandButton("Reset", "4D-Achsen, Ansicht, U-Animation, Punktgröße, Schrift und Farbe auf Standard zurücksetzen.");
            refreshButton = MakeCommandButton("Aktual.", "Diese 4D-Grafik mit den aktuellen Daten neu zeichnen.");
            rememberButton = MakeCommandButton("Merken", "Aktuelle 4D-Einstellung als zuletzt genutzte 4D-Grafik merken.");
            startButton = MakeCommandButton("Start", "U-Animation starten oder fortsetzen.");
            pauseButton = MakeCommandButton("Pause", "U-Animation anhalten und aktuelle U-Position behalten.");
            stopButton = MakeCommandButton("Stop", "U-Animation stoppen und auf Anfang setzen.");
            saveButton = MakeCommandButton("Save", "Aktuelle 4D-Auswahl unter Grafiken > 4D speichern.");

            // Changed is passed as the callback for the class filter buttons, since the class mask
            // is part of the point cache key.
            AddGenericClassButtons(controlPanel, Changed);
            controlPanel.Controls.Add(MakeToolbarLabel("X:", "Wert für die 4D-x-Achse."));
            controlPanel.Controls.Add(xBox);
            controlPanel.Controls.Add(MakeToolbarLabel("Y:", "Wert für die 4D-y-Achse."));
            controlPanel.Controls.Add(yBox);
            controlPanel.Controls.Add(MakeToolbarLabel("Z:", "Wert für die 4D-z-Achse."));
            controlPanel.Controls.Add(zBox);
            controlPanel.Controls.Add(MakeToolbarLabel("U:", "Wert für die 4D-u-Dimension."));
            controlPanel.Controls.Add(uBox);
            controlPanel.Controls.Add(logXButton);
            controlPanel.Controls.Add(logYButton);
            controlPanel.Controls.Add(logZButton);
            controlPanel.Controls.Add(logUButton);
            controlPanel.Controls.Add(MakeToolbarLabel("U s:", "Sekunden für eine U-Bewegung von links nach rechts."));
            controlPanel.Controls.Add(speedMinusButton);
            controlPanel.Controls.Add(speedBox);
            controlPanel.Controls.Add(speedPlusButton);
            controlPanel.Controls.Add(MakeToolbarLabel("U Pos:", "Aktuelle U-Position manuell setzen."));
            controlPanel.Controls.Add(uPhaseSlider);
            controlPanel.Controls.Add(startButton);
            controlPanel.Controls.Add(pauseButton);
            controlPanel.Controls.Add(stopButton);
            controlPanel.Controls.Add(saveButton);

            plot = new PlotControl(this) { Dock = DockStyle.Fill };
            var rightPanel = MakeGenericRightPanel(resetButton, refreshButton, rememberButton,
                MakeSideLabel("Schrift", "Schriftgröße in Promille der Zeichenfläche."), fontSlider,
                MakeSideLabel("Punkte", "Punktgröße in dieser 4D-Grafik."), pointSlider,
                monoButton);
            Controls.Add(MakeGenericChartShell(controlPanel, plot, rightPanel));
            AttachCompactToolbar(controlPanel);

            Tips.SetToolTip(xBox, "Wert für die 4D-x-Achse auswählen.");
            Tips.SetToolTip(yBox, "Wert für die 4D-y-Achse auswählen.");
            Tips.SetToolTip(zBox, "Wert für die 4D-z-Achse auswählen.");
            Tips.SetToolTip(uBox, "Wert für die 4D-u-Dimension auswählen. U bestimmt Farbe und den laufenden Marker unten.");
            Tips.SetToolTip(speedBox, "Sekunden für eine U-Bewegung von links nach rechts. Danach läuft der Marker wieder zurück.");
            Tips.SetToolTip(speedMinusButton, "U-Animation verlangsamen: mehr Sekunden pro Richtung.");
            Tips.SetToolTip(speedPlusButton, "U-Animation beschleunigen: weniger Sekunden pro Richtung.");

            // Axis, log and mono changes alter which values are plotted or how they are coloured,
            // so they go through the full Changed path.
            xBox.SelectedIndexChanged += (s, e) => Changed();
            yBox.SelectedIndexChanged += (s, e) => Changed();
            zBox.SelectedIndexChanged += (s, e) => Changed();
            uBox.SelectedIndexChanged += (s, e) => Changed();
            logXButton.CheckedChanged += (s, e) => { UpdateButtonBackColors(); Changed(); };
            logYButton.CheckedChanged += (s, e) => { UpdateButtonBackColors(); Changed(); };
            logZButton.CheckedChanged += (s, e) => { UpdateButtonBackColors(); Changed(); };
            logUButton.CheckedChanged += (s, e) => { UpdateButtonBackColors(); Changed(); };
            // Speed only changes timing, so the cached points stay valid.
            speedBox.ValueChanged += (s, e) => ChangedNoPointRebuild();
            // A user move of the slider freezes the animation at that position: it drops any
            // external phase, stores the slider phase as the paused phase and stops the timer, so
            // Start later resumes from here.
            uPhaseSlider.ValueChanged += (s, e) => {
                if (syncingUPhaseSlider || loading) return;
                moviePhase = double.NaN;
                pausedPhase = Math.Max(0, Math.Min(1, uPhaseSlider.Value / 1000.0));
                animationRunning = false;
                animationTimer.Stop();
                UpdateButtonBackColors();
                ChangedNoPointRebuild();
            };
            monoButton.CheckedChanged += (s, e) => { UpdateButtonBackColors(); Changed(); };
            pointSlider.ValueChanged += (s, e) => Changed();
            fontSlider.ValueChanged += (s, e) => { if (!loading) { FontPermille = fontSlider.Value; UpdateScaledFont(); Changed(); } };
            speedMinusButton.Click += (s, e) => AdjustUSpeed(1.25m);
            speedPlusButton.Click += (s, e) => AdjustUSpeed(0.8m);
            resetButton.Click += (s, e) => ResetToDefault();
            // Refresh drops the cache so values are read again, but unlike Changed it does not
            // save the setup.
            refreshButton.Click += (s, e) => { cachedPointKey = ""; cachedPoints = null; plot.Invalidate(true); };
            rememberButton.Click += (s, e) => SaveLast("4D");
            startButton.Click += (s, e) => StartAnimation();
            pauseButton.Click += (s, e) => PauseAnimation();
            stopButton.Click += (s, e) => StopAnimation();
            saveButton.Click += (s, e) => RaiseSaveRequested();
            // The default axes are selected under the loading flag so their SelectedIndexChanged
            // events do not save a setup while the control is still being built.
            loading = true;
            SelectValue(xBox, "ra_h");
            SelectValue(yBox, "dec_deg");
            SelectValue(zBox, "sun_elon");
            SelectValue(uBox, "utc");
            loading = false;
            // The timer is created only after the default selections; at 80 ms it repaints about
            // twelve times a second.
            animationTimer = new Timer { Interval = 80 };
            animationTimer.Tick += (s, e) => {
                // Ticks act only while the control runs its own animation; with an external phase
                // the caller drives repaints through SetMoviePhase.
                if (animationRunning && double.IsNaN(moviePhase)) {
                    SyncUPhaseSlider(CurrentUPhase());
                    plot.Invalidate();
                }
            };
            UpdateButtonBackColors();
        }

        protected override void Dispose(bool disposing) {
            // The timer is disposed here together with the control.
            if (disposing && animationTimer != null) animationTimer.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Takes the speed from settings, using 10 seconds when settings are null, and reapplies
        /// the stored phase and font size to their controls. The previous loading value is restored
        /// instead of cleared, so a call from inside another bulk update keeps that update muted.
        /// </summary>
        public override void ApplySettings(AnalysisSettings settings) {
            base.ApplySettings(settings);
            double value = settings == null ? 10 : settings.Generic4DSpeedSeconds;
            bool was = loading;
            loading = true;
            // Clamps the speed into 1..3600 seconds; a stored 0 or a negative value becomes 1.
            speedBox.Value = Math.Max(speedBox.Minimum, Math.Min(speedBox.Maximum, (decimal)Math.Max(1, value)));
            SyncUPhaseSlider(pausedPhase);
            fontSlider.Value = Math.Max(fontSlider.Minimum, Math.Min(fontSlider.Maximum, FontPermille));
            loading = was;
        }

        /// <summary>
        /// Captures the current selections as a preset; a missing axis definition falls back to the
        /// same default ids the constructor selects, and the name uses single letters in place of
        /// missing labels.
        /// </summary>
        public override GenericChartPreset CurrentPreset() {
            var x = xBox.SelectedItem as ObservationValueDefinition;
            var y = yBox.SelectedItem as ObservationValueDefinition;
            var z = zBox.SelectedItem as ObservationValueDefinition;
            var u = uBox.SelectedItem as ObservationValueDefinition;
            return new GenericChartPreset {
                Name = "4D " + (x == null ? "X" : x.Label) + " / " + (y == null ? "Y" : y.Label) + " / " + (z == null ? "Z" : z.Label) + " / " + (u == null ? "U" : u.Label),
                Kind = "4D",
                XId = x == null ? "ra_h" : x.Id,
                YId = y == null ? "dec_deg" : y.Id,
                ZId = z == null ? "sun_elon" : z.Id,
                UId = u == null ? "utc" : u.Id,
                LogX = logXButton.Checked,
                LogY = logYButton.Checked,
                LogZ = logZButton.Checked,
                LogU = logUButton.Checked,
                Mono = monoButton.Checked,
                ClassMask = GenericClassMask,
                USpeedSeconds = (double)speedBox.Value,
                PointSizePercent = pointSlider.Value,
                FontPermille = FontPermille
            };
        }

        /// <summary>
        /// Loads a preset under the loading flag, so none of the control changes below triggers
        /// Changed, then clears the point cache, saves and repaints once at the end.
        /// </summary>
        public override void ApplyPreset(GenericChartPreset preset) {
            if (preset == null) return;
            loading = true;
            SelectValue(xBox, string.IsNullOrWhiteSpace(preset.XId) ? "ra_h" : preset.XId);
            SelectValue(yBox, string.IsNullOrWhiteSpace(preset.YId) ? "dec_deg" : preset.YId);
            SelectValue(zBox, string.IsNullOrWhiteSpace(preset.ZId) ? "sun_elon" : preset.ZId);
            SelectValue(uBox, string.IsNullOrWhiteSpace(preset.UId) ? "utc" : preset.UId);
            logXButton.Checked = preset.LogX;
            logYButton.Checked = preset.LogY;
            logZButton.Checked = preset.LogZ;
            logUButton.Checked = preset.LogU;
            // Mono is switched on whatever the preset holds.
            monoButton.Checked = true;
            SetGenericClassMask(preset.ClassMask);
            // A preset speed of 0 or less falls back to the settings speed, or to 10 seconds
            // without settings.
            double speed = preset.USpeedSeconds <= 0 ? (Settings == null ? 10 : Settings.Generic4DSpeedSeconds) : preset.USpeedSeconds;
            speedBox.Value = Math.Max(speedBox.Minimum, Math.Min(speedBox.Maximum, (decimal)Math.Max(1, speed)));
            pointSlider.Value = Math.Max(pointSlider.Minimum, Math.Min(pointSlider.Maximum, preset.PointSizePercent));
            // A font value of 0 or less keeps the current size; the result is clamped to 8..80 per
            // mille.
            FontPermille = Math.Max(8, Math.Min(80, preset.FontPermille <= 0 ? FontPermille : preset.FontPermille));
            fontSlider.Value = Math.Max(fontSlider.Minimum, Math.Min(fontSlider.Maximum, FontPermille));
            // The cache is cleared by hand because Changed returns early while loading is set.
            cachedPointKey = "";
            cachedPoints = null;
            loading = false;
            UpdateScaledFont();
            UpdateButtonBackColors();
            // Saving happens after loading is cleared so the loaded preset becomes the remembered
            // setup.
            SaveLast("4D");
            plot.Invalidate();
        }

        /// <summary>
        /// Restores default axes, flags, class mask, speed, point size, font, view angles and zoom,
        /// and stops the animation. The final Changed runs after loading is cleared, so it rebuilds
        /// points, saves and repaints once.
        /// </summary>
        private void ResetToDefault() {
            loading = true;
            SelectValue(xBox, "ra_h");
            SelectValue(yBox, "dec_deg");
            SelectValue(zBox, "sun_elon");
            SelectValue(uBox, "utc");
            logXButton.Checked = false;
            logYButton.Checked = false;
            logZButton.Checked = false;
            logUButton.Checked = false;
            monoButton.Checked = true;
            SetGenericClassMask(ObservationObjectClassMask.All);
            speedBox.Value = Math.Max(speedBox.Minimum, Math.Min(speedBox.Maximum, (decimal)(Settings == null ? 10 : Settings.Generic4DSpeedSeconds)));
            pointSlider.Value = 180;
            FontPermille = Math.Max(8, Math.Min(80, Settings == null ? 20 : Settings.ChartFontPermille));
            fontSlider.Value = FontPermille;
            yaw = 0;
            pitch = 0;
            zoom = 1;
            // StopAnimation resets the phase to 0 and moves the slider under the syncing flag, so
            // the slider handler does not act even though loading is set.
            StopAnimation();
            moviePhase = double.NaN;
            cachedPointKey = "";
            cachedPoints = null;
            loading = false;
            UpdateScaledFont();
            UpdateButtonBackColors();
            Changed();
        }

        /// <summary>
        /// Sets an external U phase, clamped to 0..1, which CurrentUPhase prefers over the timer
        /// and the paused phase. It stays in force until Start, a slider move by the user or a
        /// reset sets it back to NaN.
        /// </summary>
        public void SetMoviePhase(double phase) {
            moviePhase = Math.Max(0, Math.Min(1, phase));
            plot.Invalidate();
        }

        /// <summary>
        /// Matches the definition id without regard to case; if no item matches, the current
        /// selection is left unchanged.
        /// </summary>
        private static void SelectValue(ComboBox combo, string id) {
            foreach (object item in combo.Items) {
                var def = item as ObservationValueDefinition;
                if (def != null && string.Equals(def.Id, id, StringComparison.OrdinalIgnoreCase)) {
                    combo.SelectedItem = item;
                    return;
                }
            }
        }

        /// <summary>
        /// Used for changes that alter which points exist or their values.
        /// </summary>
        private void Changed() {
            if (loading) return;
            cachedPointKey = "";
            cachedPoints = null;
            SaveLast("4D");
            plot.Invalidate();
        }

        /// <summary>
        /// Used for changes of timing or phase only, which leave the cached points valid.
        /// </summary>
        private void ChangedNoPointRebuild() {
            if (loading) return;
            SaveLast("4D");
            plot.Invalidate();
        }

        /// <summary>
        /// Scales the sweep time by the factor, clamps it into the box range and rounds to one
        /// decimal. With 10 seconds, the minus button gives 12.5 and the plus button gives 8.0.
        /// Setting the box value fires ValueChanged, which saves and repaints.
        /// </summary>
        private void AdjustUSpeed(decimal factor) {
            decimal value = speedBox.Value * factor;
            if (value < speedBox.Minimum) value = speedBox.Minimum;
            if (value > speedBox.Maximum) value = speedBox.Maximum;
            speedBox.Value = Math.Round(value, 1);
        }

        private void UpdateButtonBackColors() {
            Color active = Color.FromArgb(205, 228, 255);
            logXButton.BackColor = logXButton.Checked ? active : SystemColors.Control;
            logYButton.BackColor = logYButton.Checked ? active : SystemColors.Control;
            logZButton.BackColor = logZButton.Checked ? active : SystemColors.Control;
            logUButton.BackColor = logUButton.Checked ? active : SystemColors.Control;
            monoButton.BackColor = monoButton.Checked ? active : SystemColors.Control;
            startButton.BackColor = animationRunning ? active : SystemColors.Control;
            // Pause is highlighted only when the animation is halted at a phase above 0; after
            // Stop the phase is 0, so it is not highlighted.
            pauseButton.BackColor = (!animationRunning && pausedPhase > 0 ? active : SystemColors.Control);
        }

        /// <summary>
        /// Picks the phase in priority order: external phase, then paused phase, then the clock.
        /// The clock gives a triangle wave with period twice the sweep time. With a 10 s sweep and
        /// 23 s elapsed, p is 3 and the phase is 0.3 on the rising leg. With 14 s elapsed, p is 14,
        /// past the sweep time, so the phase is 1 − 4/10 = 0.6 on the falling leg.
        /// </summary>
        private double CurrentUPhase() {
            if (!double.IsNaN(moviePhase)) return moviePhase;
            if (!animationRunning) return pausedPhase;
            double span = Math.Max(1, (double)speedBox.Value);
            double seconds = (DateTime.UtcNow - animationStartUtc).TotalSeconds;
            double period = span * 2.0;
            double p = seconds - Math.Floor(seconds / period) * period;
            return p <= span ? p / span : 1.0 - (p - span) / span;
        }

        /// <summary>
        /// Back-dates the start time by pausedPhase times the sweep time, so the clock resumes at
        /// the paused phase. For example, phase 0.4 and a 10 s sweep put the start 4 s in the past,
        /// and CurrentUPhase then returns 0.4. The animation always resumes on the rising leg.
        /// </summary>
        private void StartAnimation() {
            moviePhase = double.NaN;
            double span = Math.Max(1, (double)speedBox.Value);
            animationStartUtc = DateTime.UtcNow - TimeSpan.FromSeconds(Math.Max(0, Math.Min(1, pausedPhase)) * span);
            animationRunning = true;
            animationTimer.Start();
            UpdateButtonBackColors();
            plot.Invalidate();
        }

        /// <summary>
        /// The phase is read before the running flag is cleared; in the other order CurrentUPhase
        /// would return the old paused phase, not the live one.
        /// </summary>
        private void PauseAnimation() {
            pausedPhase = CurrentUPhase();
            animationRunning = false;
            animationTimer.Stop();
            UpdateButtonBackColors();
            plot.Invalidate();
        }

        /// <summary>
        /// With pausedPhase at 0 and the animation halted, CurrentUPhase returns 0, unless an
        /// external phase is set, and the slider is moved to match.
        /// </summary>
        private void StopAnimation() {
            pausedPhase = 0;
            animationRunning = false;
            animationTimer.Stop();
            UpdateButtonBackColors();
            SyncUPhaseSlider(CurrentUPhase());
            plot.Invalidate();
        }

        /// <summary>
        /// Converts a phase to a slider position, for example 0.3456 to 346. The syncing flag keeps
        /// the slider handler from treating this as a user move, which would stop a running
        /// animation.
        /// </summary>
        private void SyncUPhaseSlider(double phase) {
            // Returns while the slider field is still unset.
            if (uPhaseSlider == null) return;
            int v = (int)Math.Max(0, Math.Min(1000, Math.Round(Math.Max(0, Math.Min(1, phase)) * 1000.0)));
            if (uPhaseSlider.Value == v) return;
            syncingUPhaseSlider = true;
            uPhaseSlider.Value = v;
            syncingUPhaseSlider = false;
        }

        /// <summary>
        /// Returns the point list for the current selections, reusing the cached list when the key
        /// matches. On a hit, the out definitions are replaced by the ones the list was built with.
        /// Point size, mono and speed are not in the key because they do not change the point
        /// values.
        /// </summary>
        private List<GenericPoint4D> CachedPoints(out ObservationValueDefinition xDef, out ObservationValueDefinition yDef, out ObservationValueDefinition zDef, out ObservationValueDefinition uDef) {
            xDef = xBox.SelectedItem as ObservationValueDefinition ?? ObservationValueCatalog.Find("ra_h");
            yDef = yBox.SelectedItem as ObservationValueDefinition ?? ObservationValueCatalog.Find("dec_deg");
            zDef = zBox.SelectedItem as ObservationValueDefinition ?? ObservationValueCatalog.Find("obj_alt");
            uDef = uBox.SelectedItem as ObservationValueDefinition ?? ObservationValueCatalog.Find("utc");
            // The key combines the identity and count of the Records object with the four
            // definition ids, the four log flags and the class mask; any change in one of these
            // forces a rebuild.
            string key = string.Join("|", new[] {
                RuntimeHelpers.GetHashCode(Records).ToString(CultureInfo.InvariantCulture), Records.Count.ToString(CultureInfo.InvariantCulture),
                xDef.Id ?? "", yDef.Id ?? "", zDef.Id ?? "", uDef.Id ?? "", logXButton.Checked ? "1" : "0", logYButton.Checked ? "1" : "0", logZButton.Checked ? "1" : "0", logUButton.Checked ? "1" : "0", GenericClassMask.ToString()
            });
            if (cachedPoints != null && string.Equals(cachedPointKey, key, StringComparison.Ordinal)) {
                xDef = cachedXDef ?? xDef; yDef = cachedYDef ?? yDef; zDef = cachedZDef ?? zDef; uDef = cachedUDef ?? uDef;
                return cachedPoints;
            }
            cachedPoints = BuildPoints(xDef, yDef, zDef, uDef);
            cachedPointKey = key; cachedXDef = xDef; cachedYDef = yDef; cachedZDef = zDef; cachedUDef = uDef;
            return cachedPoints;
        }

        /// <summary>
        /// Looks up a value map for each axis and keeps only records that have all four values,
        /// matched by record key, so a record missing any one value is dropped.
        /// </summary>
        private List<GenericPoint4D> BuildPoints(ObservationValueDefinition xDef, ObservationValueDefinition yDef, ObservationValueDefinition zDef, ObservationValueDefinition uDef) {
            var xs = CachedNumericValueMap(xDef, logXButton.Checked, GenericClassMask);
            var ys = CachedNumericValueMap(yDef, logYButton.Checked, GenericClassMask);
            var zs = CachedNumericValueMap(zDef, logZButton.Checked, GenericClassMask);
            var us = CachedNumericValueMap(uDef, logUButton.Checked, GenericClassMask);
            var list = new List<GenericPoint4D>();
            foreach (var entry in xs) {
                double y, z, uVal;
                if (!ys.TryGetValue(entry.Key, out y) || !zs.TryGetValue(entry.Key, out z) || !us.TryGetValue(entry.Key, out uVal)) continue;
                list.Add(new GenericPoint4D { X = entry.Value, Y = y, Z = z, U = uVal, Record = entry.Key });
            }
            Normalize(list);
            return list;
        }

        /// <summary>
        /// Writes the raw ranges into the cached fields and fills the normalized coordinates of
        /// each point. For example, X values from 2 to 6 give 5 the NX value 3/4·2 − 1 = 0.5. An
        /// empty list leaves the ranges at 0..1 so later labels still have finite bounds.
        /// </summary>
        private void Normalize(List<GenericPoint4D> points) {
            cachedUMin = 0; cachedUMax = 1; cachedXMin = 0; cachedXMax = 1; cachedYMin = 0; cachedYMax = 1; cachedZMin = 0; cachedZMax = 1;
            if (points.Count == 0) return;
            cachedXMin = points.Min(p => p.X); cachedXMax = points.Max(p => p.X);
            cachedYMin = points.Min(p => p.Y); cachedYMax = points.Max(p => p.Y);
            cachedZMin = points.Min(p => p.Z); cachedZMax = points.Max(p => p.Z);
            cachedUMin = points.Min(p => p.U); cachedUMax = points.Max(p => p.U);
            foreach (var p in points) {
                p.NX = NormalizeSigned(p.X, cachedXMin, cachedXMax);
                p.NY = NormalizeSigned(p.Y, cachedYMin, cachedYMax);
                p.NZ = NormalizeSigned(p.Z, cachedZMin, cachedZMax);
                p.NU = NormalizeUnit(p.U, cachedUMin, cachedUMax);
            }
        }

        /// <summary>
        /// Maps the range onto −1..1, the cube the panels draw. A range narrower than 1e-7 puts
        /// every point at the centre, 0.
        /// </summary>
        private static double NormalizeSigned(double value, double min, double max) {
            if (Math.Abs(max - min) < 1e-7) return 0;
            return ((value - min) / (max - min) * 2.0) - 1.0;
        }

        /// <summary>
        /// Maps the range onto 0..1 for colouring, clamped. A range narrower than 1e-7 gives every
        /// point the middle value 0.5.
        /// </summary>
        private static double NormalizeUnit(double value, double min, double max) {
            if (Math.Abs(max - min) < 1e-7) return 0.5;
            return Math.Max(0, Math.Min(1, (value - min) / (max - min)));
        }

        /// <summary>
        /// Paint entry point. CachedPoints must run before the panels and the U scale, because it
        /// refreshes the cached ranges they read.
        /// </summary>
        private void Draw4D(Graphics g, Rectangle bounds) {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var bg = new SolidBrush(Color.White)) g.FillRectangle(bg, bounds);
            ObservationValueDefinition xDef, yDef, zDef, uDef;
            var points = CachedPoints(out xDef, out yDef, out zDef, out uDef);
            double phase = CurrentUPhase();
            using (var brush = new SolidBrush(Color.Black))
            using (var titleFont = new Font(Font, FontStyle.Bold)) {
                int titleBottom;
                DrawChartHeader(g, bounds, "4D - " + xDef.Label + " / " + yDef.Label + " / " + zDef.Label + " / U=" + uDef.Label, CurrentFileName, titleFont, brush, out titleBottom);
                // Small surfaces switch to tighter margins, gaps and a lower U bar.
                bool compact = bounds.Width < 560 || bounds.Height < 320;
                int top = titleBottom + (compact ? 3 : 8);
                int uBarHeight = compact ? Math.Max(22, (int)(Font.Height * 1.8)) : Math.Max(34, (int)(Font.Height * 2.5));
                int panelHeight = Math.Max(40, bounds.Bottom - top - uBarHeight - (compact ? 14 : 30));
                int gap = compact ? 4 : 8;
                // Three equal panels share the width. For example, a 900 px wide surface outside
                // compact mode gives (900 − 16 − 16) / 3 = 289 px per panel.
                int panelWidth = Math.Max(30, (bounds.Width - gap * 2 - (compact ? 8 : 16)) / 3);
                var rects = new[] {
                    new Rectangle((compact ? 4 : 8), top, panelWidth, panelHeight),
                    new Rectangle((compact ? 4 : 8) + panelWidth + gap, top, panelWidth, panelHeight),
                    new Rectangle((compact ? 4 : 8) + (panelWidth + gap) * 2, top, panelWidth, panelHeight)
                };
                // The outer panels rotate by −0.055 rad and the middle one by +0.055, so panels
                // one and two form a parallel-view stereo pair and panels two and three a
                // cross-view pair.
                DrawPanel(g, rects[0], points, -0.055, "parallel L", xDef, yDef, zDef, phase);
                DrawPanel(g, rects[1], points, 0.055, "parallel R / kreuz L", xDef, yDef, zDef, phase);
                DrawPanel(g, rects[2], points, -0.055, "kreuz R", xDef, yDef, zDef, phase);
                DrawUScale(g, new Rectangle(18, bounds.Bottom - uBarHeight - 22, bounds.Width - 36, uBarHeight), uDef, phase);
                using (var footer = new SolidBrush(Color.DimGray))
                    g.DrawString("© Sample Maker | contact@sample-maker.example | www.sample-maker.example/astrometry", Font, footer, 8f, bounds.Bottom - Font.Height - 3);
            }
        }

        /// <summary>
        /// Draws one stereo view: background, quarter grid, the three axes with value labels and
        /// the points. Above 45000 points, or 16000 while dragging, only every stride-th point is
        /// drawn. For example, 100000 points give stride 3 at rest and stride 7 while dragging.
        /// </summary>
        private void DrawPanel(Graphics g, Rectangle rect, List<GenericPoint4D> points, double eyeShift, string title, ObservationValueDefinition xDef, ObservationValueDefinition yDef, ObservationValueDefinition zDef, double phase) {
            using (var bg = new SolidBrush(Color.FromArgb(248, 248, 248)))
            using (var axis = new Pen(Color.FromArgb(120, 120, 120)))
            using (var grid = new Pen(Color.FromArgb(220, 220, 220)))
            using (var xPen = new Pen(Color.FromArgb(44, 105, 176), 1.4f))
            using (var yPen = new Pen(Color.FromArgb(46, 145, 92), 1.4f))
            using (var zPen = new Pen(Color.FromArgb(206, 66, 66), 1.4f))
            using (var text = new SolidBrush(Color.FromArgb(60, 60, 60))) {
                g.FillRectangle(bg, rect);
                g.DrawRectangle(axis, rect);
                for (int i = 1; i < 4; i++) {
                    int x = rect.Left + rect.Width * i / 4;
                    int y = rect.Top + rect.Height * i / 4;
                    g.DrawLine(grid, x, rect.Top, x, rect.Bottom);
                    g.DrawLine(grid, rect.Left, y, rect.Right, y);
                }
                DrawAxis(g, rect, -1.1, 0, 0, 1.1, 0, 0, eyeShift, xPen, xDef.Label);
                DrawAxis(g, rect, 0, -1.1, 0, 0, 1.1, 0, eyeShift, yPen, yDef.Label);
                DrawAxis(g, rect, 0, 0, -1.1, 0, 0, 1.1, eyeShift, zPen, zDef.Label);
                DrawAxisValues(g, rect, eyeShift, xDef, yDef, zDef);
                g.DrawString(title, Font, text, rect.Left + 4, rect.Top + 4);
                if (points.Count == 0) {
                    DrawCentered(g, "Keine 4D-Punkte", Font, text, rect.Left + rect.Width / 2f, rect.Top + rect.Height / 2f);
                    return;
                }
                double limit = dragging ? 16000.0 : 45000.0;
                int stride = Math.Max(1, (int)Math.Ceiling(points.Count / limit));
                var projected = new List<GenericProjectedPoint4D>();
                for (int index = 0; index < points.Count; index += stride) {
                    var p = points[index];
                    var point = Project(p.NX, p.NY, p.NZ, rect, eyeShift);
                    if (!point.Visible) continue;
                    point.U = p.NU;
                    // The radius grows with normalized depth value NZ. At point slider 180, NZ −1
                    // gives radius 1 and NZ +1 gives radius 3; the radius is never below 1.
                    point.Radius = Math.Max(1, (float)((2.0 + p.NZ) * pointSlider.Value / 180.0));
                    projected.Add(point);
                }
                // Points are painted in descending depth order: greater depth is farther away
                // (smaller scale), so nearer points are drawn last and end up on top.
                foreach (var p in projected.OrderByDescending(p => p.Depth)) {
                    using (var brush = new SolidBrush(monoButton.Checked ? MonoColorForU(p.U, phase) : ColorForU(p.U, phase)))
                        g.FillEllipse(brush, p.X - p.Radius, p.Y - p.Radius, p.Radius * 2, p.Radius * 2);
                }
            }
        }
        /// <summary>
        /// Draws the U axis with five labels at the quarters of the cached U range, and a ring
        /// marker at the current phase. The marker uses the full-strength hue for that phase, since
        /// a value equal to the phase is not dimmed. Scales too small for labels are skipped.
        /// </summary>
        private void DrawUScale(Graphics g, Rectangle rect, ObservationValueDefinition uDef, double phase) {
            if (rect.Width < 20 || rect.Height < 16) return;
            int y = rect.Top + rect.Height / 2;
            using (var axis = new Pen(Color.FromArgb(120, 120, 120)))
            using (var text = new SolidBrush(Color.FromArgb(50, 50, 50))) {
                g.DrawLine(axis, rect.Left, y, rect.Right, y);
                double span = cachedUMax - cachedUMin;
                for (int i = 0; i <= 4; i++) {
                    float p = i / 4f;
                    float x = rect.Left + rect.Width * p;
                    g.DrawLine(axis, x, y - 4, x, y + 4);
                    double value = cachedUMin + span * p;
                    DrawCentered(g, FormatValue(uDef, value, Math.Abs(span)), Font, text, x, y + 5);
                }
                DrawCentered(g, "U: " + (uDef == null ? "" : uDef.Label), Font, text, rect.Left + rect.Width / 2f, rect.Top);
            }
            float x0 = rect.Left + (float)(rect.Width * Math.Max(0, Math.Min(1, phase)));
            using (var brush = new SolidBrush(ColorForU(phase, phase)))
            using (var pen = new Pen(Color.Black)) {
                g.FillEllipse(brush, x0 - 6, y - 6, 12, 12);
                g.DrawEllipse(pen, x0 - 6, y - 6, 12, 12);
            }
        }

        /// <summary>
        /// Axes run from −1.1 to 1.1, a little past the ±1 data cube, and are labelled at the
        /// positive end.
        /// </summary>
        private void DrawAxis(Graphics g, Rectangle rect, double x1, double y1, double z1, double x2, double y2, double z2, double eyeShift, Pen pen, string label) {
            var a = Project(x1, y1, z1, rect, eyeShift);
            var b = Project(x2, y2, z2, rect, eyeShift);
            g.DrawLine(pen, a.X, a.Y, b.X, b.Y);
            using (var brush = new SolidBrush(pen.Color)) DrawSpaceLabel(g, label, Font, brush, b.X, b.Y, rect);
        }

        /// <summary>
        /// Value labels are left out on panels smaller than 115 by 85 pixels; they use 80 % of the
        /// chart font, but no less than 5 points.
        /// </summary>
        private void DrawAxisValues(Graphics g, Rectangle rect, double eyeShift, ObservationValueDefinition xDef, ObservationValueDefinition yDef, ObservationValueDefinition zDef) {
            if (rect.Width < 115 || rect.Height < 85) return;
            using (var xBrush = new SolidBrush(Color.FromArgb(44, 105, 176)))
            using (var yBrush = new SolidBrush(Color.FromArgb(46, 145, 92)))
            using (var zBrush = new SolidBrush(Color.FromArgb(206, 66, 66)))
            using (var valueFont = new Font(Font.FontFamily, Math.Max(5.0f, Font.Size * 0.80f), Font.Style)) {
                DrawAxisTickValues(g, rect, eyeShift, xDef, cachedXMin, cachedXMax, logXButton.Checked, 0, xBrush, valueFont);
                DrawAxisTickValues(g, rect, eyeShift, yDef, cachedYMin, cachedYMax, logYButton.Checked, 1, yBrush, valueFont);
                DrawAxisTickValues(g, rect, eyeShift, zDef, cachedZMin, cachedZMax, logZButton.Checked, 2, zBrush, valueFont);
            }
        }

        /// <summary>
        /// Places ticks at multiples of a rounded step: the first tick is the smallest multiple of
        /// the step at or above min. For example, step 5 and min 2.3 start at 5. Ticks may pass max
        /// by up to a fifth of a step, and at most 9 are drawn. A flat range gets a single label.
        /// </summary>
        private void DrawAxisTickValues(Graphics g, Rectangle rect, double eyeShift, ObservationValueDefinition def, double min, double max, bool logarithmic, int axis, Brush brush, Font valueFont) {
            if (double.IsNaN(min) || double.IsNaN(max) || double.IsInfinity(min) || double.IsInfinity(max)) return;
            double span = max - min;
            if (Math.Abs(span) < 1e-12) { DrawAxisTickValue(g, rect, eyeShift, def, min, min, max, logarithmic, axis, brush, valueFont); return; }
            // Small panels aim at 3 ticks, larger ones at 5.
            double targetTicks = rect.Width < 220 || rect.Height < 150 ? 3.0 : 5.0;
            double step = NiceStep(Math.Abs(span) / targetTicks);
            if (step <= 0 || double.IsNaN(step) || double.IsInfinity(step)) return;
            double first = Math.Ceiling(min / step) * step;
            int shown = 0;
            for (double value = first; value <= max + step * 0.20 && shown < 9; value += step, shown++) {
                if (value < min - step * 0.20) continue;
                DrawAxisTickValue(g, rect, eyeShift, def, value, min, max, logarithmic, axis, brush, valueFont);
            }
        }

        private void DrawAxisTickValue(Graphics g, Rectangle rect, double eyeShift, ObservationValueDefinition def, double value, double min, double max, bool logarithmic, int axis, Brush brush, Font valueFont) {
            double normalized = ValueToNormalized4D(value, min, max);
            string text = FormatAxisValue4D(def, value, max - min, logarithmic);
            if (axis == 0) DrawProjectedValueLabel(g, rect, normalized, 0, 0, eyeShift, text, brush, valueFont);
            else if (axis == 1) DrawProjectedValueLabel(g, rect, 0, normalized, 0, eyeShift, text, brush, valueFont);
            else DrawProjectedValueLabel(g, rect, 0, 0, normalized, eyeShift, text, brush, valueFont);
        }

        /// <summary>
        /// Same mapping as NormalizeSigned, but clamped to −1..1 and with a 1e-12 flat-range
        /// threshold, so tick labels line up with the plotted points.
        /// </summary>
        private static double ValueToNormalized4D(double value, double min, double max) {
            double span = max - min; if (Math.Abs(span) < 1e-12) return 0; return Math.Max(-1.0, Math.Min(1.0, -1.0 + 2.0 * (value - min) / span));
        }

        /// <summary>
        /// On a log axis the cached range is in log space, so the label shows 10 raised to the tick
        /// value; a tick at 2 is labelled with the value for 100.
        /// </summary>
        private string FormatAxisValue4D(ObservationValueDefinition def, double value, double span, bool logarithmic) { return FormatValue(def, logarithmic ? Math.Pow(10, value) : value, Math.Abs(span)); }

        private void DrawProjectedValueLabel(Graphics g, Rectangle rect, double x, double y, double z, double eyeShift, string text, Brush brush, Font valueFont) {
            var p = Project(x, y, z, rect, eyeShift); if (!p.Visible) return; DrawSpaceLabel(g, text, valueFont, brush, p.X, p.Y, rect);
        }

        /// <summary>
        /// Rotates about the vertical z axis by yaw plus the stereo eye shift, then tilts by pitch,
        /// and applies a simple perspective. Scale = min(width, height) · 0.34 · zoom / (1.9 + 0.25
        /// · depth), so larger depth is drawn smaller. For example, a 300×400 panel at zoom 1 and
        /// depth 0 gives about 53.7 px per unit. Screen y is inverted so positive values point up.
        /// Points more than 20 px outside the panel are marked invisible.
        /// </summary>
        private GenericProjectedPoint4D Project(double x, double y, double z, Rectangle rect, double eyeShift) {
            double ca = Math.Cos(yaw + eyeShift), sa = Math.Sin(yaw + eyeShift);
            double cb = Math.Cos(pitch), sb = Math.Sin(pitch);
            double x1 = x * ca - y * sa;
            double y1 = x * sa + y * ca;
            double y2 = z * cb - y1 * sb;
            double depth = z * sb + y1 * cb;
            double scale = Math.Min(rect.Width, rect.Height) * 0.34 * zoom / (1.9 + depth * 0.25);
            float px = (float)(rect.Left + rect.Width / 2.0 + x1 * scale);
            float py = (float)(rect.Top + rect.Height / 2.0 - y2 * scale);
            return new GenericProjectedPoint4D { X = px, Y = py, Depth = depth, Visible = px >= rect.Left - 20 && px <= rect.Right + 20 && py >= rect.Top - 20 && py <= rect.Bottom + 20 };
        }

        /// <summary>
        /// Returns plain gray 132 for values at least 0.18 away from the phase and blends toward
        /// green nearer to it. At the phase itself the colour is (98, 228, 114).
        /// </summary>
        private static Color MonoColorForU(double value, double phase) {
            value = Math.Max(0, Math.Min(1, value));
            double d = Math.Abs(value - Math.Max(0, Math.Min(1, phase)));
            double a = Math.Max(0.0, 1.0 - d / 0.18);
            int gray = 132;
            return Color.FromArgb((int)(gray - 34 * a), (int)(gray + 96 * a), (int)(gray - 18 * a));
        }

        /// <summary>
        /// Dims the hue toward dark gray 35 as the value moves away from the phase, but never below
        /// 35 % strength. That floor is reached at a distance of about 0.18.
        /// </summary>
        private static Color ColorForU(double value, double phase) {
            value = Math.Max(0, Math.Min(1, value));
            Color hue = HueColor(value);
            double d = Math.Abs(value - Math.Max(0, Math.Min(1, phase)));
            double a = Math.Max(0.35, 1.0 - d / 0.28);
            return Color.FromArgb((int)(35 + (hue.R - 35) * a), (int)(35 + (hue.G - 35) * a), (int)(35 + (hue.B - 35) * a));
        }

        /// <summary>
        /// Maps 0..1 onto hue 240..0 degrees at full saturation, scaled to a maximum of 220 per
        /// channel. Value 0 gives blue (0, 0, 220), 0.5 gives green (0, 220, 0) and 1 gives red
        /// (220, 0, 0).
        /// </summary>
        private static Color HueColor(double value) {
            double h = (1.0 - value) * 240.0;
            double s = 1;
            double c = s * (1 - Math.Abs((h / 60.0) % 2 - 1));
            double r = 0, g = 0, b = 0;
            if (h < 60) { r = s; g = c; }
            else if (h < 120) { r = c; g = s; }
            else if (h < 180) { g = s; b = c; }
            else if (h < 240) { g = c; b = s; }
            else if (h < 300) { r = c; b = s; }
            else { r = s; b = c; }
            return Color.FromArgb((int)(r * 220), (int)(g * 220), (int)(b * 220));
        }

        /// <summary>
        /// Pushes the label 8 px outward from the panel centre along the line to its anchor, keeps
        /// it 3 px inside the panel, and backs it with translucent white so grid lines and points
        /// stay readable behind it.
        /// </summary>
        private static void DrawSpaceLabel(Graphics g, string label, Font font, Brush brush, float x, float y, Rectangle rect) {
            string text = label ?? "";
            var size = g.MeasureString(text, font);
            float centerX = rect.Left + rect.Width / 2f;
            float centerY = rect.Top + rect.Height / 2f;
            float dx = x - centerX;
            float dy = y - centerY;
            double len = Math.Max(1.0, Math.Sqrt(dx * dx + dy * dy));
            float tx = x + (float)(dx / len * 8.0);
            float ty = y + (float)(dy / len * 8.0);
            tx = Math.Max(rect.Left + 3, Math.Min(rect.Right - size.Width - 3, tx));
            ty = Math.Max(rect.Top + 3, Math.Min(rect.Bottom - size.Height - 3, ty));
            using (var back = new SolidBrush(Color.FromArgb(215, 255, 255, 255)))
                g.FillRectangle(back, tx - 2, ty - 1, size.Width + 4, size.Height + 2);
            g.DrawString(text, font, brush, tx, ty);
        }

        /// <summary>
        /// Drawing surface that forwards painting to its owner and turns mouse input into view
        /// changes stored on the owner. Double buffering avoids flicker on the frequent timer and
        /// drag repaints.
        /// </summary>
        private sealed class PlotControl : Control {
            private readonly GenericFourDControl owner;
            public PlotControl(GenericFourDControl owner) { this.owner = owner; DoubleBuffered = true; }
            protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if (e.Button == MouseButtons.Left) { owner.dragging = true; owner.lastMouseX = e.X; owner.lastMouseY = e.Y; Cursor = Cursors.SizeAll; } }
            /// <summary>
            /// Each pixel of drag turns the view by 0.01 rad. Pitch is held within ±1.35 rad so the
            /// view cannot flip over the top.
            /// </summary>
            protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); if (!owner.dragging) return; owner.yaw += (e.X - owner.lastMouseX) * 0.01; owner.pitch += (e.Y - owner.lastMouseY) * 0.01; owner.pitch = Math.Max(-1.35, Math.Min(1.35, owner.pitch)); owner.lastMouseX = e.X; owner.lastMouseY = e.Y; Invalidate(); }
            /// <summary>
            /// The repaint on release draws the cloud again with the larger point limit used at
            /// rest.
            /// </summary>
            protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); owner.dragging = false; Cursor = Cursors.Default; Invalidate(); }
            /// <summary>
            /// Each wheel step scales zoom by 1.12 or its inverse, held within 0.35..5.
            /// </summary>
            protected override void OnMouseWheel(MouseEventArgs e) { base.OnMouseWheel(e); owner.zoom = Math.Max(0.35, Math.Min(5.0, owner.zoom * (e.Delta > 0 ? 1.12 : 1.0 / 1.12))); Invalidate(); }
            protected override void OnPaint(PaintEventArgs e) { base.OnPaint(e); owner.Draw4D(e.Graphics, ClientRectangle); }
        }

        /// <summary>
        /// Raw values, their normalized forms from Normalize, and the record used as the join key.
        /// </summary>
        private sealed class GenericPoint4D { public double X, Y, Z, U, NX, NY, NZ, NU; public ObservationRecord Record; }
        /// <summary>
        /// Screen position, depth used for draw order, visibility, radius and normalized U of one
        /// drawn point.
        /// </summary>
        private sealed class GenericProjectedPoint4D { public float X, Y; public double Depth; public bool Visible; public float Radius; public double U; }
    }
}
