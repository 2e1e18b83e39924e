/*
 * A modal settings dialog that edits an AnalysisSettings object taken from current.Clone(). The
 * constructor builds every control at fixed pixel positions, fills each one from Settings and
 * clamps the value into the control's range, then sets up the tooltips and the OK/Cancel buttons.
 * Only the OK button's Click handler, SaveSettings, writes the controls back into Settings, so
 * after Cancel the Settings property still holds the cloned starting values.
 * UpdatePointSizeControls keeps the pixel-size and logarithmic controls matched to the equal-size
 * checkbox, once during construction and again on every toggle. A few fields are built and given
 * tooltips but never added to Controls; their starting values still pass through SaveSettings.
 */
using System;
using System.Windows.Forms;

namespace MpcObsFilmStudio
{
    /// <summary>
    /// Every input is a field so that SaveSettings can read it after the constructor has finished.
    /// SaveSettings dereferences each field without a null check, so the constructor must assign
    /// all of them before OK can be clicked.
    /// </summary>
    internal sealed class SettingsForm : Form
    {
        /// <summary>
        /// Created but never added to Controls, so it is never shown. SaveSettings ignores its text
        /// and overwrites DefaultObservatoryCode with an empty string instead.
        /// </summary>
        private readonly TextBox observatoryBox;
        private readonly CheckBox useStationCatalogBox;
        /// <summary>
        /// This box and the next two are built by MakeCoordinateBox but never added to Controls.
        /// They only carry the current observer values, after range clamping, back into Settings
        /// when the user saves.
        /// </summary>
        private readonly NumericUpDown latitudeBox;
        private readonly NumericUpDown longitudeBox;
        private readonly NumericUpDown elevationBox;
        /// <summary>
        /// Index 0 means Fast and index 1 means PreciseApproximation. The constructor and
        /// SaveSettings both rely on this order of the two items.
        /// </summary>
        private readonly ComboBox accuracyModeBox;
        private readonly NumericUpDown movieFpsBox;
        private readonly ComboBox movieResolutionBox;
        private readonly NumericUpDown movieCompressionBox;
        private readonly NumericUpDown movieLengthBox;
        private readonly CheckBox movieAllowFpsIncreaseBox;
        private readonly CheckBox movieIntroBox;
        private readonly NumericUpDown movieIntroSecondsBox;
        private readonly CheckBox movieOutroBox;
        private readonly NumericUpDown movieOutroSecondsBox;
        private readonly NumericUpDown movieEndPauseSecondsBox;
        private readonly NumericUpDown movieSegmentIntroSecondsBox;
        private readonly NumericUpDown movieSegmentHoldSecondsBox;
        private readonly NumericUpDown movieFontPermilleBox;
        private readonly NumericUpDown movieBasePointPermilleBox;
        private readonly NumericUpDown chartFontPermilleBox;
        private readonly CheckBox showAxisSlidersBox;
        private readonly CheckBox showMinimizedWindowButtonsBox;
        private readonly NumericUpDown windowOverlapPercentBox;
        private readonly NumericUpDown generic1DMaxBinsBox;
        private readonly NumericUpDown generic4DSpeedSecondsBox;
        /// <summary>
        /// Holds three fixed items whose indices 0, 1 and 2 map to the stored strings "time",
        /// "single" and "pingpong", both when loading and when saving.
        /// </summary>
        private readonly ComboBox movieFourDPhaseModeBox;
        private readonly CheckBox pointDensityModeBox;
        private readonly NumericUpDown pointDensityThresholdBox;
        private readonly CheckBox movieMusicBox;
        private readonly CheckBox wamoCacheBox;
        private readonly CheckBox sortByTimeBox;
        private readonly CheckBox rejectNoCoordsBox;
        /// <summary>
        /// When unchecked, MaxMagnitude is saved as null; when checked, it is saved from
        /// maxMagnitudeBox. The checkbox also enables or disables that box.
        /// </summary>
        private readonly CheckBox useMagnitudeLimitBox;
        private readonly NumericUpDown maxMagnitudeBox;
        private readonly NumericUpDown pointMagnitudeMinBox;
        private readonly NumericUpDown pointMagnitudeMaxBox;
        /// <summary>
        /// Kept as a field, unlike the other labels, because UpdatePointSizeControls changes its
        /// text when equal-size mode is toggled.
        /// </summary>
        private readonly Label pointPixelSizeLabel;
        private readonly NumericUpDown pointPixelMinBox;
        private readonly NumericUpDown pointPixelMaxBox;
        private readonly CheckBox pointsEqualSizeBox;
        private readonly CheckBox pointSizeLogarithmicBox;
        private readonly CheckBox objectClassColorsBox;
        private readonly NumericUpDown altAzMinimumAltitudeBox;
        private readonly NumericUpDown oppositionSkyFadeBox;
        private readonly NumericUpDown largeFileObservationLimitBox;
        private readonly NumericUpDown objectClassListLimitBox;
        /// <summary>
        /// One ToolTip serves all controls. It is created before any control so that
        /// ConfigureToolTips can attach texts at the end of the constructor.
        /// </summary>
        private readonly ToolTip settingsToolTip;

        /// <summary>
        /// Starts as current.Clone() and is changed only by SaveSettings, which runs from the OK
        /// button. The private setter keeps callers from replacing it.
        /// </summary>
        public AnalysisSettings Settings { get; private set; }

        public SettingsForm(AnalysisSettings current)
        {
            // The form edits the clone, not the object it was given. The values passed in reach
            // the caller again only through this property.
            Settings = current.Clone();
            Text = "Einstellungen";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            // The fixed dialog size must hold every row. The rows below advance y from 18 up to
            // 794, where the buttons sit, which fits inside the 1010-pixel client height.
            ClientSize = new System.Drawing.Size(790, 1010);
            Font = new System.Drawing.Font("Segoe UI", 9F);
            BackColor = System.Drawing.SystemColors.Control;

            // Delays are in milliseconds: tips stay up 15 s, appear after 0.35 s, and reshow after
            // 0.1 s when moving between controls. ShowAlways lets tips appear even when the form
            // is not the active window.
            settingsToolTip = new ToolTip
            {
                AutoPopDelay = 15000,
                InitialDelay = 350,
                ReshowDelay = 100,
                ShowAlways = true
            };

            // Labels sit at x=16 with width 205, and inputs start at x=300. Secondary inputs on
            // the same row are placed at fixed offsets from 'right'.
            int left = 16;
            int right = 300;
            int y = 18;

            // Only exists so it can take a tooltip; it is never placed on the form.
            observatoryBox = new TextBox { Text = "" };

            // All three coordinate boxes share the same position. That causes no overlap on screen
            // because none of them is added to Controls.
            latitudeBox = MakeCoordinateBox(right, y, -90M, 90M, Settings.ObserverLatitudeDeg);
            longitudeBox = MakeCoordinateBox(right, y, -180M, 180M, Settings.ObserverLongitudeDeg);
            elevationBox = MakeCoordinateBox(right, y, -500M, 9000M, Settings.ObserverElevationMeters);
            Controls.Add(MakeLabel("Stationskatalog:", left, y + 3));
            // Stands on the first visible row, which has the same y as the hidden coordinate
            // boxes.
            useStationCatalogBox = new CheckBox { Left = right, Top = y, Width = 250, Text = "MPC ObsCodes.html benutzen", Checked = Settings.UseMpcStationCatalog, FlatStyle = FlatStyle.System };
            Controls.Add(useStationCatalogBox);
            // Each visible row advances y, mostly by 28 to 32 pixels. A row whose controls are
            // offset or that spans two lines advances more.
            y += 30;

            Controls.Add(MakeLabel("Genauigkeitsmodus:", left, y + 3));
            accuracyModeBox = new ComboBox { Left = right, Top = y, Width = 175, DropDownStyle = ComboBoxStyle.DropDownList };
            accuracyModeBox.Items.Add("Schnell");
            accuracyModeBox.Items.Add("Präzise Näherung");
            // Any AccuracyMode other than Fast selects index 1, so SaveSettings would store such a
            // value back as PreciseApproximation.
            accuracyModeBox.SelectedIndex = Settings.AccuracyMode == AstronomyAccuracyMode.Fast ? 0 : 1;
            Controls.Add(accuracyModeBox);
            y += 30;

            Controls.Add(MakeLabel("Film fps:", left, y + 3));
            // Minimum and Maximum come before Value in the initializer because NumericUpDown
            // checks Value against the limits already set. The defaults are 0 to 100, so setting
            // Value 240 first would throw. The stored value is clamped as well; for example, a
            // stored 500 fps shows as 240.
            movieFpsBox = new NumericUpDown
            {
                Left = right,
                Top = y,
                Width = 76,
                DecimalPlaces = 0,
                Minimum = 1M,
                Maximum = 240M,
                Value = Math.Max(1M, Math.Min(240M, Settings.MovieFps))
            };
            Controls.Add(movieFpsBox);
            y += 30;

            Controls.Add(MakeLabel("Film-Auflösung:", left, y + 3));
            movieResolutionBox = new ComboBox { Left = right, Top = y, Width = 130, DropDownStyle = ComboBoxStyle.DropDownList };
            movieResolutionBox.Items.Add("320x200");
            movieResolutionBox.Items.Add("640x350");
            movieResolutionBox.Items.Add("640x480");
            movieResolutionBox.Items.Add("800x600");
            movieResolutionBox.Items.Add("1024x768");
            movieResolutionBox.Items.Add("1280x720");
            movieResolutionBox.Items.Add("1920x1080");
            movieResolutionBox.Items.Add("2560x1440");
            movieResolutionBox.Items.Add("3840x2160");
            // IndexOf compares the stored string with the item strings. Any resolution not in the
            // list, such as "1000x1000", gives -1 and falls back to index 6, "1920x1080", the same
            // default SaveSettings uses when nothing is selected.
            int movieResolutionIndex = movieResolutionBox.Items.IndexOf(Settings.MovieResolution);
            movieResolutionBox.SelectedIndex = movieResolutionIndex >= 0 ? movieResolutionIndex : 6;
            Controls.Add(movieResolutionBox);
            y += 30;

            Controls.Add(MakeLabel("Film-Kompression CRF:", left, y + 3));
            // The CRF range is 12 to 35 in whole steps. A stored value outside it is shown, and
            // later saved, as the nearest bound.
            movieCompressionBox = new NumericUpDown
            {
                Left = right,
                Top = y,
                Width = 76,
                DecimalPlaces = 0,
                Minimum = 12M,
                Maximum = 35M,
                Value = Math.Max(12M, Math.Min(35M, Settings.MovieCompressionCrf))
            };
            Controls.Add(movieCompressionBox);
            y += 30;

            Controls.Add(MakeLabel("Filmlänge Sekunden:", left, y + 3));
            // Movie length runs from 5 to 3600 seconds. The fps checkbox on the same row decides
            // whether a fixed length may raise the frame rate.
            movieLengthBox = new NumericUpDown
            {
                Left = right,
                Top = y,
                Width = 76,
                DecimalPlaces = 0,
                Minimum = 5M,
                Maximum = 3600M,
                Value = Math.Max(5M, Math.Min(3600M, Settings.MovieLengthSeconds))
            };
            Controls.Add(movieLengthBox);

            // Shares the row with the length box, shifted 92 pixels to the right. That row
            // advances y by 28 rather than 30.
            movieAllowFpsIncreaseBox = new CheckBox
            {
                Left = right + 92,
                Top = y,
                Width = 210,
                Text = "Framerate anpassen",
                Checked = Settings.MovieAllowFpsIncrease,
                FlatStyle = FlatStyle.System
            };
            Controls.Add(movieAllowFpsIncreaseBox);
            // The row spacing drops to 28 here, as on several following rows, to fit the remaining
            // controls in the fixed height.
            y += 28;

            Controls.Add(MakeLabel("Vor-/Nachspann s:", left, y + 3));
            // The intro and outro each pair a checkbox with a seconds box. The seconds are kept
            // and saved even when the checkbox is off.
            movieIntroBox = new CheckBox
            {
                Left = right,
                Top = y,
                Width = 80,
                Text = "Vorspann",
                Checked = Settings.MovieIntro,
                FlatStyle = FlatStyle.System
            };
            Controls.Add(movieIntroBox);
            // Minimum 5 seconds, matching the minimum named in its tooltip. A stored 0 loads and
            // saves as 5.
            movieIntroSecondsBox = new NumericUpDown
            {
                Left = right + 82,
                Top = y,
                Width = 54,
                DecimalPlaces = 0,
                Minimum = 5M,
                Maximum = 300M,
                Value = Math.Max(5M, Math.Min(300M, Settings.MovieIntroSeconds))
            };
            Controls.Add(movieIntroSecondsBox);

            movieOutroBox = new CheckBox
            {
                Left = right + 146,
                Top = y,
                Width = 90,
                Text = "Nachspann",
                Checked = Settings.MovieOutro,
                FlatStyle = FlatStyle.System
            };
            Controls.Add(movieOutroBox);
            movieOutroSecondsBox = new NumericUpDown
            {
                Left = right + 238,
                Top = y,
                Width = 54,
                DecimalPlaces = 0,
                Minimum = 5M,
                Maximum = 300M,
                Value = Math.Max(5M, Math.Min(300M, Settings.MovieOutroSeconds))
            };
            Controls.Add(movieOutroSecondsBox);

            // This label is narrowed to 82 pixels because it sits at right+304, inside the input
            // column, rather than at the label column.
            Label movieEndPauseLabel = MakeLabel("Endpause s:", right + 304, y + 3);
            movieEndPauseLabel.Width = 82;
            Controls.Add(movieEndPauseLabel);
            // Minimum 3 seconds, so a stored 0 or 1 is raised to 3 on load and saved as 3.
            movieEndPauseSecondsBox = new NumericUpDown
            {
                Left = right + 390,
                Top = y,
                Width = 54,
                DecimalPlaces = 0,
                Minimum = 3M,
                Maximum = 300M,
                Value = Math.Max(3M, Math.Min(300M, Settings.MovieEndPauseSeconds))
            };
            Controls.Add(movieEndPauseSecondsBox);
            y += 28;

            Controls.Add(MakeLabel("Zwischenvorspann s:", left, y + 3));
            // The segment intro allows 3 to 120 seconds and the hold box next to it allows 2 to
            // 120 seconds. Both are clamped in the same way as the other whole-number boxes.
            movieSegmentIntroSecondsBox = new NumericUpDown
            {
                Left = right,
                Top = y,
                Width = 54,
                DecimalPlaces = 0,
                Minimum = 3M,
                Maximum = 120M,
                Value = Math.Max(3M, Math.Min(120M, Settings.MovieSegmentIntroSeconds))
            };
            Controls.Add(movieSegmentIntroSecondsBox);

            Label movieSegmentHoldLabel = MakeLabel("Teilvideo-Halt s:", right + 62, y + 3);
            movieSegmentHoldLabel.Width = 100;
            Controls.Add(movieSegmentHoldLabel);
            // Placed after its own narrowed label at right+62. The music checkbox follows on the
            // same row at right+232.
            movieSegmentHoldSecondsBox = new NumericUpDown
            {
                Left = right + 166,
                Top = y,
                Width = 54,
                DecimalPlaces = 0,
                Minimum = 2M,
                Maximum = 120M,
                Value = Math.Max(2M, Math.Min(120M, Settings.MovieSegmentHoldSeconds))
            };
            Controls.Add(movieSegmentHoldSecondsBox);
            // This checkbox has no separate label; its own Text serves as the caption.
            movieMusicBox = new CheckBox
            {
                Left = right + 232,
                Top = y,
                Width = 132,
                Text = "Musik im MP4-Film",
                Checked = Settings.MovieMusic,
                FlatStyle = FlatStyle.System
            };
            Controls.Add(movieMusicBox);

            // Placed one row below the current y at y+28. The following y += 60 therefore skips
            // both the segment row and this row.
            wamoCacheBox = new CheckBox
            {
                Left = right,
                Top = y + 28,
                Width = 190,
                Text = "WAMO-Cache",
                Checked = Settings.WamoCacheEnabled,
                FlatStyle = FlatStyle.System
            };
            Controls.Add(wamoCacheBox);
            // The extra 60 covers two rows: the segment row and the cache row placed at y+28.
            y += 60;

            sortByTimeBox = new CheckBox { Left = right, Top = y, Width = 210, Text = "nach OBS80-Zeit sortieren", Checked = Settings.SortByTime, FlatStyle = FlatStyle.System };
            Controls.Add(sortByTimeBox);
            y += 28;

            rejectNoCoordsBox = new CheckBox { Left = right, Top = y, Width = 230, Text = "Zeilen ohne Koordinaten verwerfen", Checked = Settings.RejectRowsWithoutCoordinates, FlatStyle = FlatStyle.System };
            Controls.Add(rejectNoCoordsBox);
            y += 30;

            // Sits in the label column, at left, and acts as the label for maxMagnitudeBox. Its
            // checked state comes from whether MaxMagnitude has a value.
            useMagnitudeLimitBox = new CheckBox { Left = left, Top = y + 2, Width = 165, Text = "Grenzhelligkeit nutzen", Checked = Settings.MaxMagnitude.HasValue, FlatStyle = FlatStyle.System };
            // The handler reads maxMagnitudeBox, which is assigned on the next statement. That is
            // fine because the delegate runs only on later toggles, not during construction.
            useMagnitudeLimitBox.CheckedChanged += delegate { maxMagnitudeBox.Enabled = useMagnitudeLimitBox.Checked; };
            Controls.Add(useMagnitudeLimitBox);
            // A null MaxMagnitude shows 25.0 in a disabled box. That number is saved only if the
            // user checks the limit box. Any stored value must already be within -10 to 40,
            // because it is not clamped here.
            maxMagnitudeBox = new NumericUpDown
            {
                Left = right,
                Top = y,
                Width = 90,
                DecimalPlaces = 1,
                Minimum = -10M,
                Maximum = 40M,
                Value = (decimal)(Settings.MaxMagnitude ?? 25.0)
            };
            // Needed because Checked was set in the initializer before the CheckedChanged handler
            // was attached, so the handler never ran for the starting state.
            maxMagnitudeBox.Enabled = Settings.MaxMagnitude.HasValue;
            Controls.Add(maxMagnitudeBox);
            y += 32;

            Controls.Add(MakeLabel("Punktgröße Mag min/max:", left, y + 3));
            // The bright and faint magnitude bounds are loaded without clamping, so stored values
            // must lie within -10 to 40. SaveSettings later sorts the pair, so their order on
            // screen does not matter.
            pointMagnitudeMinBox = new NumericUpDown
            {
                Left = right,
                Top = y,
                Width = 78,
                DecimalPlaces = 1,
                Minimum = -10M,
                Maximum = 40M,
                Value = (decimal)Settings.PointMagnitudeMin
            };
            Controls.Add(pointMagnitudeMinBox);
            pointMagnitudeMaxBox = new NumericUpDown
            {
                Left = right + 88,
                Top = y,
                Width = 78,
                DecimalPlaces = 1,
                Minimum = -10M,
                Maximum = 40M,
                Value = (decimal)Settings.PointMagnitudeMax
            };
            Controls.Add(pointMagnitudeMaxBox);
            y += 30;

            pointPixelSizeLabel = MakeLabel("Punktgröße Pixel min/max:", left, y + 3);
            Controls.Add(pointPixelSizeLabel);
            // Pixel sizes range from 0.1 to 50 in steps of 0.1. Like the magnitude boxes, they are
            // not clamped, so stored values must already fit.
            pointPixelMinBox = new NumericUpDown
            {
                Left = right,
                Top = y,
                Width = 78,
                DecimalPlaces = 1,
                Minimum = 0.1M,
                Maximum = 50M,
                Increment = 0.1M,
                Value = (decimal)Settings.PointPixelMin
            };
            Controls.Add(pointPixelMinBox);
            pointPixelMaxBox = new NumericUpDown
            {
                Left = right + 88,
                Top = y,
                Width = 78,
                DecimalPlaces = 1,
                Minimum = 0.1M,
                Maximum = 50M,
                Increment = 0.1M,
                Value = (decimal)Settings.PointPixelMax
            };
            Controls.Add(pointPixelMaxBox);
            y += 30;

            Controls.Add(MakeLabel("Video Schrift/Punkt Promille:", left, y + 3));
            // The movie font is a whole number of permille from 6 to 60. The base point size next
            // to it allows two decimals, from 0.10 to 20.
            movieFontPermilleBox = new NumericUpDown
            {
                Left = right,
                Top = y,
                Width = 78,
                DecimalPlaces = 0,
                Minimum = 6M,
                Maximum = 60M,
                Value = Math.Max(6M, Math.Min(60M, Settings.MovieFontPermille))
            };
            Controls.Add(movieFontPermilleBox);
            // Clamped in double arithmetic before the decimal cast. A stored 0.05 permille
            // therefore shows as 0.1 and a stored 25 as 20.
            movieBasePointPermilleBox = new NumericUpDown
            {
                Left = right + 88,
                Top = y,
                Width = 78,
                DecimalPlaces = 2,
                Minimum = 0.10M,
                Maximum = 20M,
                Increment = 0.10M,
                Value = (decimal)Math.Max(0.1, Math.Min(20.0, Settings.MovieBasePointPermille))
            };
            Controls.Add(movieBasePointPermilleBox);
            y += 28;

            Controls.Add(MakeLabel("GUI-Schrift Promille:", left, y + 3));
            // The GUI chart font allows 8 to 80 permille, a wider range than the movie font's 6 to
            // 60.
            chartFontPermilleBox = new NumericUpDown
            {
                Left = right,
                Top = y,
                Width = 78,
                DecimalPlaces = 0,
                Minimum = 8M,
                Maximum = 80M,
                Value = Math.Max(8M, Math.Min(80M, Settings.ChartFontPermille))
            };
            Controls.Add(chartFontPermilleBox);
            showAxisSlidersBox = new CheckBox
            {
                Left = right + 92,
                Top = y,
                Width = 190,
                Text = "Achsen-Slider zeigen",
                Checked = Settings.ShowAxisSliders,
                FlatStyle = FlatStyle.System
            };
            Controls.Add(showAxisSlidersBox);
            y += 28;

            showMinimizedWindowButtonsBox = new CheckBox
            {
                Left = right,
                Top = y,
                Width = 230,
                Text = "Minimierte Fenster unten zeigen",
                Checked = Settings.ShowMinimizedWindowButtons,
                FlatStyle = FlatStyle.System
            };
            Controls.Add(showMinimizedWindowButtonsBox);
            // The overlap label sits right of the minimized-windows checkbox and is narrowed to 95
            // pixels to fit between it and the input.
            Label overlapLabel = MakeLabel("überlappung %:", right + 238, y + 3);
            overlapLabel.Width = 95;
            Controls.Add(overlapLabel);
            // The overlap percentage runs from 0 to 50, and any stored value outside that is
            // pulled to the nearest bound.
            windowOverlapPercentBox = new NumericUpDown
            {
                Left = right + 338,
                Top = y,
                Width = 60,
                DecimalPlaces = 0,
                Minimum = 0M,
                Maximum = 50M,
                Value = Math.Max(0M, Math.Min(50M, Settings.WindowOverlapPercent))
            };
            Controls.Add(windowOverlapPercentBox);
            y += 28;

            Controls.Add(MakeLabel("1D Säulen max.:", left, y + 3));
            // The bin count is limited to 1 to 30, so a stored 0 becomes 1 and a stored 100
            // becomes 30.
            generic1DMaxBinsBox = new NumericUpDown
            {
                Left = right,
                Top = y,
                Width = 78,
                DecimalPlaces = 0,
                Minimum = 1M,
                Maximum = 30M,
                Value = Math.Max(1M, Math.Min(30M, Settings.Generic1DMaxBins))
            };
            Controls.Add(generic1DMaxBinsBox);
            y += 28;

            Controls.Add(MakeLabel("4D U-Laufzeit s:", left, y + 3));
            // One decimal place is shown but the spinner steps by whole seconds. The double
            // setting is cast to decimal before clamping to 1 to 3600.
            generic4DSpeedSecondsBox = new NumericUpDown
            {
                Left = right,
                Top = y,
                Width = 78,
                DecimalPlaces = 1,
                Minimum = 1M,
                Maximum = 3600M,
                Increment = 1M,
                Value = Math.Max(1M, Math.Min(3600M, (decimal)Settings.Generic4DSpeedSeconds))
            };
            Controls.Add(generic4DSpeedSecondsBox);
            movieFourDPhaseModeBox = new ComboBox { Left = right + 92, Top = y, Width = 190, DropDownStyle = ComboBoxStyle.DropDownList };
            movieFourDPhaseModeBox.Items.AddRange(new object[] { "U folgt Zeit", "U einmal durchlaufen", "U hin und zurück" });
            // The stored mode is normalized first: null becomes "time", then surrounding spaces
            // are trimmed and the text is lower-cased. For example, " PingPong " becomes
            // "pingpong".
            string phaseMode = (Settings.MovieFourDUPhaseMode ?? "time").Trim().ToLowerInvariant();
            // Only "single" and "pingpong" are recognized. Every other string, including an empty
            // one, selects index 0, which SaveSettings writes back as "time".
            movieFourDPhaseModeBox.SelectedIndex = phaseMode == "single" ? 1 : (phaseMode == "pingpong" ? 2 : 0);
            Controls.Add(movieFourDPhaseModeBox);
            y += 28;

            // The density checkbox is indented to right+92 and has no label in the left column.
            // Its threshold box follows on the same row.
            pointDensityModeBox = new CheckBox { Left = right + 92, Top = y, Width = 205, Text = "Punkt-Dichte bei großen Daten", Checked = Settings.UsePointDensityMode, FlatStyle = FlatStyle.System };
            Controls.Add(pointDensityModeBox);
            // The threshold runs from 100 to 10,000,000 points in steps of 1000. This upper bound
            // fits in the int cast used by SaveSettings.
            pointDensityThresholdBox = new NumericUpDown
            {
                Left = right + 306,
                Top = y,
                Width = 96,
                DecimalPlaces = 0,
                Minimum = 100M,
                Maximum = 10000000M,
                Increment = 1000M,
                Value = Math.Max(100M, Math.Min(10000000M, Settings.PointDensityThreshold))
            };
            Controls.Add(pointDensityThresholdBox);
            y += 30;

            pointsEqualSizeBox = new CheckBox { Left = right, Top = y, Width = 170, Text = "Punkte alle gleich groß", Checked = Settings.PointsEqualSize, FlatStyle = FlatStyle.System };
            // Toggling equal size hides the max-pixel box and disables the logarithmic option at
            // once, through UpdatePointSizeControls.
            pointsEqualSizeBox.CheckedChanged += delegate { UpdatePointSizeControls(); };
            Controls.Add(pointsEqualSizeBox);
            pointSizeLogarithmicBox = new CheckBox { Left = right + 176, Top = y, Width = 170, Text = "logarithmisch", Checked = Settings.PointSizeLogarithmic, FlatStyle = FlatStyle.System };
            Controls.Add(pointSizeLogarithmicBox);
            y += 28;

            objectClassColorsBox = new CheckBox { Left = right, Top = y, Width = 230, Text = "Objektklassen farbig", Checked = Settings.UseObjectClassColors, FlatStyle = FlatStyle.System };
            Controls.Add(objectClassColorsBox);
            // Called once the pixel boxes, their label and the logarithmic checkbox all exist.
            // This sets their starting state, because the checkbox's initial Checked was set
            // before its handler was attached.
            UpdatePointSizeControls();
            y += 30;

            Controls.Add(MakeLabel("Oppositionskarte Hintergrund %:", left, y + 3));
            // Percent opacity from 0 to 100; 0 hides the background star map and 100 draws it
            // fully.
            oppositionSkyFadeBox = new NumericUpDown
            {
                Left = right,
                Top = y,
                Width = 90,
                DecimalPlaces = 0,
                Minimum = 0M,
                Maximum = 100M,
                Value = Math.Max(0M, Math.Min(100M, Settings.OppositionSkyFadePercent))
            };
            Controls.Add(oppositionSkyFadeBox);
            y += 30;

            Controls.Add(MakeLabel("Alt/Az Mindesthöhe:", left, y + 3));
            // The minimum altitude is a value in degrees from -90 to 90 and is not clamped here,
            // so the stored degrees must already be in range.
            altAzMinimumAltitudeBox = new NumericUpDown
            {
                Left = right,
                Top = y,
                Width = 90,
                DecimalPlaces = 1,
                Minimum = -90M,
                Maximum = 90M,
                Value = (decimal)Settings.AltAzMinimumAltitudeDeg
            };
            Controls.Add(altAzMinimumAltitudeBox);
            y += 30;

            Controls.Add(MakeLabel("Rückfrage ab Beobachtungen:", left, y + 3));
            // The large-file limit runs from 1000 to 10,000,000 observations in steps of 10,000.
            largeFileObservationLimitBox = new NumericUpDown
            {
                Left = right,
                Top = y,
                Width = 110,
                DecimalPlaces = 0,
                Minimum = 1000M,
                Maximum = 10000000M,
                Increment = 10000M,
                Value = Math.Max(1000M, Math.Min(10000000M, Settings.LargeFileObservationLimit))
            };
            Controls.Add(largeFileObservationLimitBox);
            y += 30;

            Controls.Add(MakeLabel("Objektlisten max.:", left, y + 3));
            objectClassListLimitBox = new NumericUpDown
            {
                Left = right,
                Top = y,
                Width = 110,
                DecimalPlaces = 0,
                Minimum = 100M,
                Maximum = 1000000M,
                Increment = 1000M,
                Value = Math.Max(100M, Math.Min(1000000M, Settings.ObjectClassListLimit))
            };
            Controls.Add(objectClassListLimitBox);
            // The larger 42-pixel gap separates the button row from the last setting. It leaves
            // the buttons at y=794.
            y += 42;

            // DialogResult.OK makes a click close the modal dialog with OK. The Click handler
            // attached below still runs first, so Settings is filled before ShowDialog returns.
            Button ok = new Button
            {
                Text = "OK",
                Left = 568,
                Top = y,
                Width = 80,
                Height = 27,
                DialogResult = DialogResult.OK,
                FlatStyle = FlatStyle.System
            };
            // The Cancel button runs no handler. Closing with it leaves Settings exactly as cloned
            // in the constructor.
            Button cancel = new Button
            {
                Text = "Abbrechen",
                Left = 656,
                Top = y,
                Width = 88,
                Height = 27,
                DialogResult = DialogResult.Cancel,
                FlatStyle = FlatStyle.System
            };
            // SaveSettings is tied to the OK click, so it also runs when Enter triggers
            // AcceptButton, since that performs a click.
            ok.Click += delegate { SaveSettings(); };

            Controls.Add(ok);
            Controls.Add(cancel);
            // Must run after every control and label has been added, because ConfigureToolTips
            // also walks Controls to give each label a generic tip.
            ConfigureToolTips(ok, cancel);
            // Enter triggers OK and Escape triggers Cancel, through the form's AcceptButton and
            // CancelButton.
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>
        /// Sets a specific German help text on every input, including the hidden ones, and on both
        /// buttons. It then gives each visible label a tip built from its own text.
        /// </summary>
        private void ConfigureToolTips(Button okButton, Button cancelButton)
        {
            // These first tips go to controls that were never added to the form. They are still
            // set because SetToolTip accepts any control.
            settingsToolTip.SetToolTip(observatoryBox, "Nicht sichtbar: Standard-Observatorium wird nicht mehr verwendet. Jede OBS80-Zeile muss einen gültigen Stationscode tragen.");
            settingsToolTip.SetToolTip(useStationCatalogBox, "Wenn aktiv, werden Standortkoordinaten aus der lokal gespeicherten MPC ObsCodes.html verwendet. Ohne gültigen Stationscode wird die Zeile verworfen.");
            settingsToolTip.SetToolTip(latitudeBox, "Nicht sichtbar: Fallback-Koordinaten werden nicht mehr für die Auswertung verwendet.");
            settingsToolTip.SetToolTip(longitudeBox, "Nicht sichtbar: Fallback-Koordinaten werden nicht mehr für die Auswertung verwendet.");
            settingsToolTip.SetToolTip(elevationBox, "Nicht sichtbar: Fallback-Höhe wird nicht mehr für die Auswertung verwendet.");
            settingsToolTip.SetToolTip(accuracyModeBox, "Schnell ist für sehr große Dateien gedacht; präzise Näherung rechnet Sonne und Mond etwas aufwendiger.");
            settingsToolTip.SetToolTip(movieFpsBox, "Bilder pro Sekunde für den Film. Bei vielen Nächten wird jede Nacht mindestens ein Frame.");
            settingsToolTip.SetToolTip(movieResolutionBox, "Ausgabegröße des MP4-Films und der PNG-Filmframes.");
            settingsToolTip.SetToolTip(movieCompressionBox, "FFmpeg-CRF-Wert für MP4: kleinere Werte ergeben bessere Qualität und größere Dateien.");
            settingsToolTip.SetToolTip(movieLengthBox, "Gewünschte Gesamtlänge des Films in Sekunden inklusive optionalem Vor- und Nachspann.");
            settingsToolTip.SetToolTip(movieAllowFpsIncreaseBox, "Wenn aktiv, darf die Framerate erhöht werden, um die eingestellte Filmlänge einzuhalten. Wenn aus, wird der Film bei vielen Nächten länger.");
            settingsToolTip.SetToolTip(movieIntroBox, "Wenn aktiv, beginnt der MP4-Film mit einem Vorspann zur Webseite und Software.");
            settingsToolTip.SetToolTip(movieIntroSecondsBox, "Dauer des Vorspanns in Sekunden. Mindestwert: 5 Sekunden.");
            settingsToolTip.SetToolTip(movieOutroBox, "Wenn aktiv, endet der MP4-Film mit technischen Details und Musikhinweisen.");
            settingsToolTip.SetToolTip(movieOutroSecondsBox, "Dauer des Nachspanns in Sekunden. Mindestwert: 5 Sekunden.");
            settingsToolTip.SetToolTip(movieEndPauseSecondsBox, "Standzeit am fertigen Filmende nach der Abspann-Animation. Mindestwert: 3 Sekunden.");
            settingsToolTip.SetToolTip(movieSegmentIntroSecondsBox, "Dauer des kurzen Zwischenvorspanns vor jeder gewählten Grafik, wenn mehrere Grafiken in einem Film kombiniert werden. Mindestwert: 3 Sekunden.");
            settingsToolTip.SetToolTip(movieSegmentHoldSecondsBox, "Haltepause am Ende jedes Teilvideos in Sekunden. Dabei bleibt der letzte Datenstand sichtbar. Mindestwert: 2 Sekunden.");
            settingsToolTip.SetToolTip(movieFontPermilleBox, "Normale Videoschriftgröße in Promille der Zeichenfläche. Dadurch bleibt Text bei kleinen und großen Auflösungen ähnlich lesbar.");
            settingsToolTip.SetToolTip(movieBasePointPermilleBox, "Basispunktgröße für den Video-Wert 1 in Promille der Zeichenfläche. Punktgrößen aus den Einstellungen werden damit auf die Videoauflösung skaliert.");
            settingsToolTip.SetToolTip(chartFontPermilleBox, "Normale Schriftgröße in den GUI-Grafikfenstern in Promille der Zeichenfläche. Startwert: 20.");
            settingsToolTip.SetToolTip(showAxisSlidersBox, "Blendet die alten äußeren Achsen-Slider ein. Wenn ausgeschaltet, nutzt die Grafik den frei werdenden Platz und wird per Mausrad und Ziehen bedient.");
            settingsToolTip.SetToolTip(showMinimizedWindowButtonsBox, "Wenn aktiv, erscheinen minimierte MDI-Fenster als Buttons unten im Hauptfenster. Wenn aus, werden sie nur über die Menüs wiederhergestellt.");
            settingsToolTip.SetToolTip(windowOverlapPercentBox, "Überlappung in Prozent für den Menüpunkt 'Sichtbare Fenster mit leichter Überlappung verteilen'. Standard: 10%.");
            settingsToolTip.SetToolTip(generic1DMaxBinsBox, "Maximale Anzahl von Säulen oder Tortenstücken für freie 1D-Auswertungen. Wertebereich 1 bis 30.");
            settingsToolTip.SetToolTip(generic4DSpeedSecondsBox, "Zeit in Sekunden für eine U-Bewegung von links nach rechts in freien 4D-Grafiken und 4D-Filmen.");
            settingsToolTip.SetToolTip(movieFourDPhaseModeBox, "Legt fest, wie die U-Dimension im 4D-Film animiert wird: nach Beobachtungszeit, einmal über alle Frames oder hin und zurück.");
            settingsToolTip.SetToolTip(pointDensityModeBox, "Wenn aktiv, werden sehr große Scattergrafiken als Dichtebild gezeichnet. Das beschleunigt große Datenmengen und macht überlagerungen sichtbar, ohne Schatteneffekte zu erzeugen.");
            settingsToolTip.SetToolTip(pointDensityThresholdBox, "Ab dieser Anzahl von Punkten schaltet eine Scattergrafik bei aktivierter Punkt-Dichte auf kleine kräftige Dichtequadrate um. Standard: 10000.");
            settingsToolTip.SetToolTip(movieMusicBox, "Wenn aktiv, wird Musik aus der Free Music Library gesucht; falls keine gefunden wird, fragt das Programm nach einer Audiodatei.");
            settingsToolTip.SetToolTip(wamoCacheBox, "Wenn aktiv, werden WAMO-Delta-Ergebnisse lokal gecacht. Bei späteren Einreichungen werden nur neue, noch nicht gecachte echte OBS80-Zeilen an WAMO gesendet.");
            settingsToolTip.SetToolTip(sortByTimeBox, "Sortiert die ausgewerteten Beobachtungen nach UTC-Zeit statt nach Eingabereihenfolge.");
            settingsToolTip.SetToolTip(rejectNoCoordsBox, "Verwirft Zeilen ohne auswertbare RA/DEC-Koordinaten.");
            settingsToolTip.SetToolTip(useMagnitudeLimitBox, "Aktiviert eine optionale Grenzhelligkeit für die Auswertung.");
            settingsToolTip.SetToolTip(maxMagnitudeBox, "Maximal erlaubte Magnitude; schwächere Beobachtungen werden verworfen, wenn die Grenzhelligkeit aktiv ist.");
            settingsToolTip.SetToolTip(pointMagnitudeMinBox, "Helle Grenze der Punktgrößen-Skalierung. Objekte mit dieser oder kleinerer Magnitude werden maximal groß gezeichnet. Standard: 18 mag.");
            settingsToolTip.SetToolTip(pointMagnitudeMaxBox, "Schwache Grenze der Punktgrößen-Skalierung. Objekte mit dieser oder größerer Magnitude werden minimal klein gezeichnet. Standard: 23 mag.");
            settingsToolTip.SetToolTip(pointPixelMinBox, "Kleinste Punktgröße in Pixeln für schwache Objekte. Der Punkte-Schieber in der Grafik kann diese Basisgröße zusätzlich skalieren.");
            settingsToolTip.SetToolTip(pointPixelMaxBox, "Größte Punktgröße in Pixeln für helle Objekte. Der Punkte-Schieber in der Grafik kann diese Basisgröße zusätzlich skalieren.");
            settingsToolTip.SetToolTip(pointsEqualSizeBox, "Wenn aktiv, werden alle Punkte mit der unteren Pixelgröße gezeichnet; Magnitude verändert die Punktgröße dann nicht.");
            settingsToolTip.SetToolTip(pointSizeLogarithmicBox, "Wenn aktiv, wird die Punktgröße zwischen klein und groß logarithmisch statt linear verteilt.");
            settingsToolTip.SetToolTip(objectClassColorsBox, "Wenn aktiv, erhalten nummerierte Objekte, unnummerierte Objekte, ITF, Planetensatelliten, Kometen und sonstige Objekte unterschiedliche Farben. Ausgeschaltet werden alle Punkte gleichfarbig gezeichnet.");
            settingsToolTip.SetToolTip(oppositionSkyFadeBox, "Deckkraft der Hintergrundsternkarte in der Oppositionspunkt-Filmprojektion. 0 blendet den Hintergrund aus, 100 zeichnet ihn voll.");
            settingsToolTip.SetToolTip(altAzMinimumAltitudeBox, "Untere Y-Grenze der Azimut/Höhe-Grafik in Grad. Standard: 0 Grad Horizont.");
            settingsToolTip.SetToolTip(largeFileObservationLimitBox, "Ab dieser Zahl optischer OBS80-Beobachtungen fragt das Programm, ob es vor der Astroanalyse auf die mittlere Beobachtung je Objekt und lokaler Beobachtungsnacht reduzieren soll. Standard: 200000.");
            settingsToolTip.SetToolTip(objectClassListLimitBox, "Maximal angezeigte unterschiedliche Bezeichnungen je Objektklasse. Standard: 20000.");
            settingsToolTip.SetToolTip(okButton, "Einstellungen übernehmen und Grafiken neu zeichnen.");
            settingsToolTip.SetToolTip(cancelButton, "Dialog schließen, ohne Änderungen zu übernehmen.");

            // Walks only controls that are direct children of the form. Here that includes every
            // label, since all are added straight to Controls.
            foreach (Control control in Controls)
            {
                // Each label with text gets "Einstellung: " plus its text without surrounding
                // spaces or trailing colons. For example, "Film fps:" becomes "Einstellung: Film
                // fps".
                Label label = control as Label;
                if (label != null && !string.IsNullOrWhiteSpace(label.Text))
                    settingsToolTip.SetToolTip(label, "Einstellung: " + label.Text.Trim().TrimEnd(':'));
            }
        }

        /// <summary>
        /// All labels share a 205 by 20 pixel size so they fit the gap between x=16 and the input
        /// column at x=300. Callers that place a label inside the input column shrink its width
        /// afterwards.
        /// </summary>
        private static Label MakeLabel(string text, int left, int top)
        {
            return new Label { Text = text, Left = left, Top = top, Width = 205, Height = 20 };
        }

        /// <summary>
        /// Builds a six-decimal coordinate spinner. Unlike the constructor's inline boxes, it
        /// clamps the value after Minimum and Maximum are set, so an out-of-range latitude such as
        /// 95 is stored as 90.
        /// </summary>
        private static NumericUpDown MakeCoordinateBox(int left, int top, decimal min, decimal max, double value)
        {
            NumericUpDown box = new NumericUpDown
            {
                Left = left,
                Top = top,
                Width = 110,
                DecimalPlaces = 6,
                Minimum = min,
                Maximum = max,
                Increment = 0.0001M
            };
            // The double-to-decimal cast throws OverflowException for NaN, infinity or magnitudes
            // beyond the range of decimal, before the clamp is reached.
            decimal decimalValue = (decimal)value;
            if (decimalValue < min) decimalValue = min;
            if (decimalValue > max) decimalValue = max;
            box.Value = decimalValue;
            return box;
        }

        /// <summary>
        /// Keeps the point-size controls matched to the equal-size checkbox. Each control is
        /// checked for null so that the method never touches a control that does not exist yet.
        /// </summary>
        private void UpdatePointSizeControls()
        {
            // Treats a missing checkbox as unchecked, so the controls show their normal min/max
            // layout.
            bool equalSize = pointsEqualSizeBox != null && pointsEqualSizeBox.Checked;
            if (pointPixelMaxBox != null)
            {
                // In equal-size mode only the min box stays. It is both hidden and disabled so it
                // cannot take focus, and SaveSettings ignores its value in that mode.
                pointPixelMaxBox.Visible = !equalSize;
                pointPixelMaxBox.Enabled = !equalSize;
            }
            if (pointPixelSizeLabel != null)
                pointPixelSizeLabel.Text = equalSize ? "Punktgröße Pixel:" : "Punktgröße Pixel min/max:";
            if (pointSizeLogarithmicBox != null)
                pointSizeLogarithmicBox.Enabled = !equalSize;
        }

        /// <summary>
        /// Copies every control back into Settings and derives a few values. It runs only from the
        /// OK button's Click handler and relies on all control fields having been assigned by the
        /// constructor.
        /// </summary>
        private void SaveSettings()
        {
            // Always cleared, whatever observatoryBox holds, because that box is never shown.
            Settings.DefaultObservatoryCode = "";
            Settings.UseMpcStationCatalog = useStationCatalogBox.Checked;
            Settings.ObserverLatitudeDeg = (double)latitudeBox.Value;
            Settings.ObserverLongitudeDeg = (double)longitudeBox.Value;
            Settings.ObserverElevationMeters = (double)elevationBox.Value;
            // This uses the same two-item index mapping the constructor used to select the
            // accuracy mode.
            Settings.AccuracyMode = accuracyModeBox.SelectedIndex == 0 ? AstronomyAccuracyMode.Fast : AstronomyAccuracyMode.PreciseApproximation;
            Settings.MovieFps = (int)movieFpsBox.Value;
            // Falls back to "1920x1080" if nothing is selected. The InvariantCulture conversion
            // keeps the stored text exactly as listed.
            Settings.MovieResolution = Convert.ToString(movieResolutionBox.SelectedItem ?? "1920x1080", System.Globalization.CultureInfo.InvariantCulture);
            Settings.MovieCompressionCrf = (int)movieCompressionBox.Value;
            Settings.MovieLengthSeconds = (int)movieLengthBox.Value;
            Settings.MovieAllowFpsIncrease = movieAllowFpsIncreaseBox.Checked;
            Settings.MovieIntro = movieIntroBox.Checked;
            Settings.MovieIntroSeconds = (int)movieIntroSecondsBox.Value;
            Settings.MovieOutro = movieOutroBox.Checked;
            Settings.MovieOutroSeconds = (int)movieOutroSecondsBox.Value;
            Settings.MovieEndPauseSeconds = (int)movieEndPauseSecondsBox.Value;
            Settings.MovieSegmentIntroSeconds = (int)movieSegmentIntroSecondsBox.Value;
            Settings.MovieSegmentHoldSeconds = (int)movieSegmentHoldSecondsBox.Value;
            Settings.MovieFontPermille = (int)movieFontPermilleBox.Value;
            Settings.MovieBasePointPermille = (double)movieBasePointPermilleBox.Value;
            Settings.ChartFontPermille = (int)chartFontPermilleBox.Value;
            Settings.ShowAxisSliders = showAxisSlidersBox.Checked;
            Settings.ShowMinimizedWindowButtons = showMinimizedWindowButtonsBox.Checked;
            Settings.WindowOverlapPercent = (int)windowOverlapPercentBox.Value;
            Settings.Generic1DMaxBins = (int)generic1DMaxBinsBox.Value;
            Settings.Generic4DSpeedSeconds = (double)generic4DSpeedSecondsBox.Value;
            // The inverse of the constructor's mapping: index 1 is saved as "single", index 2 as
            // "pingpong", and any other index as "time".
            Settings.MovieFourDUPhaseMode = movieFourDPhaseModeBox.SelectedIndex == 1 ? "single" : (movieFourDPhaseModeBox.SelectedIndex == 2 ? "pingpong" : "time");
            Settings.UsePointDensityMode = pointDensityModeBox.Checked;
            Settings.PointDensityThreshold = (int)pointDensityThresholdBox.Value;
            Settings.MovieMusic = movieMusicBox.Checked;
            Settings.WamoCacheEnabled = wamoCacheBox.Checked;
            // The frame step is derived from fps; for example, 25 fps gives 0.04 s per frame.
            // Max(1, …) guards against dividing by zero, although the fps box cannot go below 1.
            Settings.FrameStepSeconds = 1.0 / Math.Max(1, Settings.MovieFps);
            Settings.SortByTime = sortByTimeBox.Checked;
            Settings.RejectRowsWithoutCoordinates = rejectNoCoordsBox.Checked;
            // The magnitude limit is null unless the checkbox is ticked. The one-decimal box value
            // is converted to double, so 21.5 becomes 21.5.
            Settings.MaxMagnitude = useMagnitudeLimitBox.Checked ? (double?)maxMagnitudeBox.Value : null;
            // The two magnitude bounds are sorted, so entering min 23 and max 18 stores min 18 and
            // max 23.
            Settings.PointMagnitudeMin = Math.Min((double)pointMagnitudeMinBox.Value, (double)pointMagnitudeMaxBox.Value);
            Settings.PointMagnitudeMax = Math.Max((double)pointMagnitudeMinBox.Value, (double)pointMagnitudeMaxBox.Value);
            Settings.PointsEqualSize = pointsEqualSizeBox.Checked;
            // In equal-size mode both pixel bounds take the min box value, and logarithmic scaling
            // is forced off. For example, min 2.0 with a hidden max of 6.0 stores 2.0 for both.
            if (Settings.PointsEqualSize)
            {
                Settings.PointPixelMin = (double)pointPixelMinBox.Value;
                Settings.PointPixelMax = Settings.PointPixelMin;
                Settings.PointSizeLogarithmic = false;
            }
            else
            {
                // Otherwise the pixel bounds are sorted like the magnitudes, so min 8 and max 3
                // store min 3 and max 8.
                Settings.PointPixelMin = Math.Min((double)pointPixelMinBox.Value, (double)pointPixelMaxBox.Value);
                Settings.PointPixelMax = Math.Max((double)pointPixelMinBox.Value, (double)pointPixelMaxBox.Value);
                Settings.PointSizeLogarithmic = pointSizeLogarithmicBox.Checked;
            }
            Settings.UseObjectClassColors = objectClassColorsBox.Checked;
            Settings.OppositionSkyFadePercent = (int)oppositionSkyFadeBox.Value;
            Settings.AltAzMinimumAltitudeDeg = (double)altAzMinimumAltitudeBox.Value;
            Settings.LargeFileObservationLimit = (int)largeFileObservationLimitBox.Value;
            Settings.ObjectClassListLimit = (int)objectClassListLimitBox.Value;
        }
    }
}
