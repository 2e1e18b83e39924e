/*
 * Builds a modal dialog that lets the user choose which charts to render as a movie, and how to
 * output it. The constructor turns the saved settings, the visible window keys and the available
 * selections into pre-checked boxes. Each box that stands for a chart is paired with its selection
 * in a shared list. Histogram boxes with fewer than two distinct values are disabled, and the WAMO
 * boxes are disabled when no WAMO data exists. On "Weiter", SaveOptions reads that same list,
 * checks that at least one chart and one output are chosen, stores Options and closes the dialog
 * with OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace MpcObsFilmStudio
{
    /// <summary>
    /// Callers read Options after the dialog returns OK. When the dialog is cancelled, Options
    /// keeps whatever value it had before, which is null for a fresh instance.
    /// </summary>
    internal sealed class MovieWizardForm : Form
    {
        /// <summary>
        /// Set only by SaveOptions, and only after both of its checks pass, right before
        /// DialogResult becomes OK.
        /// </summary>
        public MovieCreationOptions Options { get; private set; }

        private readonly CheckBox magnitudeBox, skyBox, elongationBox, altAzBox, oppositionBox, moonOffsetBox, decAltitudeBox, objectClassesBox, discoveryBox, note1Box, note2Box, magBandBox, wamoDeltaScatterBox, wamoDeltaHistogramBox;
        private readonly CheckBox createMp4Box, keepPngBox, keepConfiguredFpsBox, quickTestBox;
        private readonly ToolTip tips;
        /// <summary>
        /// Opens the settings editor owned by the caller. The wizard reloads its settings only when
        /// this returns true.
        /// </summary>
        private readonly Func<IWin32Window, bool> editSettingsAction;
        private readonly Func<AnalysisSettings> settingsProvider;
        private readonly string fileName;
        /// <summary>
        /// Starts as the passed settings, or as defaults when null. It is replaced when the
        /// settings dialog is confirmed, so the info text and the output checkboxes follow the new
        /// values.
        /// </summary>
        private AnalysisSettings wizardSettings;
        private Label infoLabel;

        public MovieWizardForm(string fileName, AnalysisSettings settings, List<ObservationRecord> records, bool hasWamoData, List<MovieChartSelection> availableSelections, List<MovieUnavailableWindow> unavailableWindows, HashSet<string> visibleWindowKeys, Func<IWin32Window, bool> editSettingsAction, Func<AnalysisSettings> settingsProvider)
        {
            // A null record list becomes empty, so every histogram check below counts zero
            // distinct values and disables its box.
            records = records ?? new List<ObservationRecord>();
            int recordCount = records.Count;
            this.fileName = fileName ?? "";
            this.editSettingsAction = editSettingsAction;
            this.settingsProvider = settingsProvider;
            wizardSettings = settings == null ? new AnalysisSettings() : settings;

            // Both sets come from the same saved string. The kind set falls back to SkyMap when
            // nothing parses, so with no visible windows the sky map starts checked.
            var selectedKinds = ParseMovieChartKinds(wizardSettings.MovieChartKinds);
            var selectedTokens = ParseMovieSelectionTokens(wizardSettings.MovieChartKinds);
            // Without any offered selections, only a built-in sky map with the key "chart_sky" is
            // available. Lookups for the other kinds then fall back to blank built-ins in
            // FindSelection.
            availableSelections = availableSelections == null || availableSelections.Count == 0 ? new List<MovieChartSelection> { MovieChartSelection.BuiltIn(MovieChartKind.SkyMap, "chart_sky") } : availableSelections;
            // An empty set makes DefaultMovieChecked ignore window visibility and use the saved
            // chart kinds instead.
            visibleWindowKeys = visibleWindowKeys ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            Text = "Film erstellen";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(650, 748);
            Font = new Font("Segoe UI", 9F);
            BackColor = SystemColors.Control;

            tips = new ToolTip { AutoPopDelay = 15000, InitialDelay = 350, ReshowDelay = 100, ShowAlways = true };

            var header = new Label { Left = 16, Top = 14, Width = 390, Height = 34, Text = "Welche Grafiken sollen als Film erzeugt werden?", Font = new Font(Font, FontStyle.Bold) };
            Controls.Add(header);

            infoLabel = new Label { Left = 16, Top = 46, Width = 610, Height = 38, Text = MovieInfoText(recordCount) };
            Controls.Add(infoLabel);

            // Standardmässig gelten alle aktuell im Programm angezeigten Grafiken als Auswahl.
            // Falls keine geöffnete Grafik erkannt wird, bleibt mindestens die Sternkarte ausgewählt.
            skyBox = RegisterSelection(MakeCheck("RA/DEC-Sternkarte", 16, 92, DefaultMovieChecked(FindSelection(availableSelections, MovieChartKind.SkyMap), visibleWindowKeys, selectedKinds, selectedTokens)), FindSelection(availableSelections, MovieChartKind.SkyMap));
            // Each fixed box is created checked or unchecked by DefaultMovieChecked and registered
            // with the same looked-up selection. That pairing lets SaveOptions map checked boxes
            // back to selections.
            magnitudeBox = RegisterSelection(MakeCheck("Magnitude/Zeit", 16, 120, DefaultMovieChecked(FindSelection(availableSelections, MovieChartKind.MagnitudeOverTime), visibleWindowKeys, selectedKinds, selectedTokens)), FindSelection(availableSelections, MovieChartKind.MagnitudeOverTime));
            elongationBox = RegisterSelection(MakeCheck("Elongation", 16, 148, DefaultMovieChecked(FindSelection(availableSelections, MovieChartKind.Elongation), visibleWindowKeys, selectedKinds, selectedTokens)), FindSelection(availableSelections, MovieChartKind.Elongation));
            altAzBox = RegisterSelection(MakeCheck("Azimut/Höhe", 16, 176, DefaultMovieChecked(FindSelection(availableSelections, MovieChartKind.AltAz), visibleWindowKeys, selectedKinds, selectedTokens)), FindSelection(availableSelections, MovieChartKind.AltAz));
            oppositionBox = RegisterSelection(MakeCheck("Oppositionspunkt", 16, 204, DefaultMovieChecked(FindSelection(availableSelections, MovieChartKind.OppositionOffset), visibleWindowKeys, selectedKinds, selectedTokens)), FindSelection(availableSelections, MovieChartKind.OppositionOffset));
            moonOffsetBox = RegisterSelection(MakeCheck("Mondposition", 16, 232, DefaultMovieChecked(FindSelection(availableSelections, MovieChartKind.MoonOffset), visibleWindowKeys, selectedKinds, selectedTokens)), FindSelection(availableSelections, MovieChartKind.MoonOffset));
            decAltitudeBox = RegisterSelection(MakeCheck("Höhe/DEC", 250, 232, DefaultMovieChecked(FindSelection(availableSelections, MovieChartKind.DecAltitude), visibleWindowKeys, selectedKinds, selectedTokens)), FindSelection(availableSelections, MovieChartKind.DecAltitude));
            objectClassesBox = RegisterSelection(MakeCheck("Objektklassen", 250, 260, DefaultMovieChecked(FindSelection(availableSelections, MovieChartKind.ObjectClassesHistogram), visibleWindowKeys, selectedKinds, selectedTokens)), FindSelection(availableSelections, MovieChartKind.ObjectClassesHistogram));
            magBandBox = RegisterSelection(MakeCheck("MagBand", 16, 260, DefaultMovieChecked(FindSelection(availableSelections, MovieChartKind.MagBandHistogram), visibleWindowKeys, selectedKinds, selectedTokens)), FindSelection(availableSelections, MovieChartKind.MagBandHistogram));
            wamoDeltaScatterBox = RegisterSelection(MakeCheck("WAMO Delta/Zeit", 16, 288, DefaultMovieChecked(FindSelection(availableSelections, MovieChartKind.WamoDeltaScatter), visibleWindowKeys, selectedKinds, selectedTokens)), FindSelection(availableSelections, MovieChartKind.WamoDeltaScatter));
            wamoDeltaHistogramBox = RegisterSelection(MakeCheck("WAMO Delta-Histogramm", 250, 288, DefaultMovieChecked(FindSelection(availableSelections, MovieChartKind.WamoDeltaHistogram), visibleWindowKeys, selectedKinds, selectedTokens)), FindSelection(availableSelections, MovieChartKind.WamoDeltaHistogram));
            discoveryBox = RegisterSelection(MakeCheck("Entdeckungsstern", 16, 512, DefaultMovieChecked(FindSelection(availableSelections, MovieChartKind.DiscoveryHistogram), visibleWindowKeys, selectedKinds, selectedTokens)), FindSelection(availableSelections, MovieChartKind.DiscoveryHistogram));
            note1Box = RegisterSelection(MakeCheck("Note1", 16, 540, DefaultMovieChecked(FindSelection(availableSelections, MovieChartKind.Note1Histogram), visibleWindowKeys, selectedKinds, selectedTokens)), FindSelection(availableSelections, MovieChartKind.Note1Histogram));
            note2Box = RegisterSelection(MakeCheck("Note2", 250, 540, DefaultMovieChecked(FindSelection(availableSelections, MovieChartKind.Note2Histogram), visibleWindowKeys, selectedKinds, selectedTokens)), FindSelection(availableSelections, MovieChartKind.Note2Histogram));

            // Disabled WAMO boxes may still start checked. EnsureAtLeastOneChartChecked clears
            // them later, so they cannot count toward the initial selection.
            wamoDeltaScatterBox.Enabled = hasWamoData;
            wamoDeltaHistogramBox.Enabled = hasWamoData;

            // This must run after the boxes exist and before EnsureAtLeastOneChartChecked, because
            // it unchecks and disables boxes that fallback check depends on.
            DisableSingleHistogram(discoveryBox, records, Obs80HistogramKind.DiscoveryMark);
            DisableSingleHistogram(note1Box, records, Obs80HistogramKind.Note1);
            DisableSingleHistogram(note2Box, records, Obs80HistogramKind.Note2);
            DisableSingleHistogram(magBandBox, records, Obs80HistogramKind.MagBand);

            Controls.Add(skyBox); Controls.Add(magnitudeBox); Controls.Add(elongationBox); Controls.Add(altAzBox); Controls.Add(oppositionBox); Controls.Add(moonOffsetBox); Controls.Add(decAltitudeBox); Controls.Add(objectClassesBox); Controls.Add(discoveryBox); Controls.Add(note1Box); Controls.Add(note2Box); Controls.Add(magBandBox); Controls.Add(wamoDeltaScatterBox); Controls.Add(wamoDeltaHistogramBox);

            var galleryLabel = new Label { Left = 16, Top = 322, Width = 600, Height = 18, Text = "Freie gespeicherte 1D/2D/3D/4D-Grafiken und nicht filmfähige Fenster" };
            Controls.Add(galleryLabel);
            var galleryPanel = new Panel { Left = 16, Top = 342, Width = 610, Height = 154, BorderStyle = BorderStyle.FixedSingle, AutoScroll = true };
            Controls.Add(galleryPanel);
            // gy is the running top offset inside the scrolling panel. Each row adds 24 pixels, so
            // if it is still 4 after both loops, nothing was added.
            int gy = 4;
            // Only generic selections go in the gallery; the fixed boxes above already cover the
            // built-in kinds. DefaultMovieChecked returns false for generic selections, so they
            // always start unchecked.
            foreach (var selection in availableSelections.Where(x => x != null && x.IsGeneric))
            {
                var cb = MakeCheck(selection.Label(), 4, gy, DefaultMovieChecked(selection, visibleWindowKeys, selectedKinds, selectedTokens));
                cb.Width = 570;
                RegisterSelection(cb, selection);
                galleryPanel.Controls.Add(cb);
                tips.SetToolTip(cb, "Diese gespeicherte freie " + selection.GenericPreset.Kind + "-Grafik in den Film aufnehmen.");
                gy += 24;
            }
            unavailableWindows = unavailableWindows ?? new List<MovieUnavailableWindow>();
            if (unavailableWindows.Count > 0)
            {
                // A 6-pixel gap separates the heading from any gallery rows above it. With no rows
                // it starts at the top.
                if (gy > 4) gy += 6;
                var heading = new Label { Left = 4, Top = gy, Width = 570, Height = 20, Text = "Nicht filmfähig", ForeColor = Color.DimGray };
                galleryPanel.Controls.Add(heading);
                tips.SetToolTip(heading, "Diese Fenster werden angezeigt, damit klar ist, warum sie nicht im Film auswählbar sind.");
                gy += 22;
                foreach (var unavailable in unavailableWindows)
                {
                    // These rows are display-only. AutoCheck is off and they are never registered,
                    // so they cannot reach Options. Example: two unavailable windows after one
                    // gallery row give tops 4, then 34 for the heading, then 56 and 80.
                    var cb = MakeCheck(unavailable.Title, 4, gy, false);
                    cb.Width = 570;
                    cb.AutoCheck = false;
                    cb.TabStop = false;
                    cb.ForeColor = Color.Gray;
                    galleryPanel.Controls.Add(cb);
                    tips.SetToolTip(cb, string.IsNullOrWhiteSpace(unavailable.Reason) ? "Dieses Fenster ist derzeit nicht filmfähig." : unavailable.Reason);
                    gy += 24;
                }
            }
            // True only when there are no generic selections and no unavailable windows.
            if (gy == 4)
            {
                var empty = new Label { Left = 8, Top = 8, Width = 560, Height = 22, Text = "Keine gespeicherten 1D/2D/3D/4D-Auswahlen vorhanden." };
                galleryPanel.Controls.Add(empty);
            }
            // Runs after all registrations, including gallery boxes, so a checked generic
            // selection would also satisfy the rule.
            EnsureAtLeastOneChartChecked();

            // If both outputs are off in the settings, MP4 is forced on. That way the dialog never
            // opens in a state SaveOptions would reject.
            bool mp4 = wizardSettings == null || wizardSettings.MovieCreateMp4;
            bool keep = wizardSettings != null && wizardSettings.MovieKeepPngFrames;
            if (!mp4 && !keep) { mp4 = true; }
            createMp4Box = MakeCheck("MP4-Film erzeugen", 250, 92, mp4);
            keepPngBox = MakeCheck("PNG-Frames behalten", 250, 120, keep);
            // The box reads as the inverse of the setting: allowed fps increase means unchecked.
            keepConfiguredFpsBox = MakeCheck("fps nicht erhöhen", 250, 148, !wizardSettings.MovieAllowFpsIncrease);
            quickTestBox = MakeCheck("Schnelltest", 250, 176, false);
            var settingsButton = new Button { Text = "Einstellungen...", Left = 250, Top = 204, Width = 130, Height = 25, FlatStyle = FlatStyle.System };
            // If no settings provider exists, the current settings stay in use. The info line and
            // the three output boxes are refreshed, while chart checkboxes keep their current
            // state. Quick test is not touched.
            settingsButton.Click += delegate {
                if (this.editSettingsAction != null && this.editSettingsAction(this))
                {
                    // A null result from the provider is replaced with defaults on the next line,
                    // so later reads of wizardSettings never see null.
                    wizardSettings = this.settingsProvider == null ? wizardSettings : this.settingsProvider();
                    if (wizardSettings == null) wizardSettings = new AnalysisSettings();
                    infoLabel.Text = MovieInfoText(recordCount);
                    createMp4Box.Checked = wizardSettings.MovieCreateMp4;
                    keepPngBox.Checked = wizardSettings.MovieKeepPngFrames;
                    keepConfiguredFpsBox.Checked = !wizardSettings.MovieAllowFpsIncrease;
                }
            };

            Controls.Add(createMp4Box); Controls.Add(keepPngBox); Controls.Add(keepConfiguredFpsBox); Controls.Add(quickTestBox); Controls.Add(settingsButton);

            var diskHint = new Label { Left = 16, Top = 584, Width = 610, Height = 54, Text = "Danach fragt das Programm nach Ziel-Datei bzw. Ziel-Ordner und prüft vor dem Export den freien Speicherplatz." };
            Controls.Add(diskHint);

            var ok = new Button { Text = "Weiter", Left = 466, Top = 704, Width = 80, Height = 27, FlatStyle = FlatStyle.System };
            // Cancel closes the dialog directly through its DialogResult. Options stays unset.
            var cancel = new Button { Text = "Abbrechen", Left = 554, Top = 704, Width = 86, Height = 27, DialogResult = DialogResult.Cancel, FlatStyle = FlatStyle.System };
            // The button carries no DialogResult: under Mono that would close the form before the
            // Click handler runs. SaveOptions closes it with OK once the choice is valid.
            ok.Click += delegate { SaveOptions(); };
            Controls.Add(ok); Controls.Add(cancel);
            AcceptButton = ok; CancelButton = cancel;

            tips.SetToolTip(skyBox, "Erzeugt einen Film der RA/DEC-Sternkarte. Die RA-Achse läuft astronomisch von rechts nach links.");
            tips.SetToolTip(magnitudeBox, "Erzeugt einen Film der gemessenen Magnitude über der Beobachtungszeit.");
            tips.SetToolTip(elongationBox, "Erzeugt einen Film der Elongation zur Sonne gegen die Elongation zum Mond.");
            tips.SetToolTip(altAzBox, "Erzeugt einen Film von Azimut gegen Höhe über dem Horizont.");
            tips.SetToolTip(oppositionBox, "Erzeugt einen Film der dRA/dDEC-Abstände zum Oppositionspunkt. Der Oppositionspunkt liegt in der Mitte.");
            tips.SetToolTip(moonOffsetBox, "Erzeugt einen Film der dRA/dDEC-Abstände zur jeweils aktuellen Mondposition.");
            tips.SetToolTip(decAltitudeBox, "Erzeugt einen Film von Höhe über dem Horizont gegen Deklination.");
            tips.SetToolTip(objectClassesBox, "Erzeugt einen Film des Objektklassen-Histogramms.");
            // Tooltips for these histogram boxes are set only when they are enabled, so the "only
            // one entry" tooltip from DisableSingleHistogram is not overwritten.
            if (discoveryBox.Enabled) tips.SetToolTip(discoveryBox, "Erzeugt einen Film des Histogramms für das Entdeckungssternchen in OBS80-Spalte 13.");
            if (note1Box.Enabled) tips.SetToolTip(note1Box, "Erzeugt einen Film des Histogramms für Note1 in OBS80-Spalte 14.");
            if (note2Box.Enabled) tips.SetToolTip(note2Box, "Erzeugt einen Film des Histogramms für Note2 in OBS80-Spalte 15.");
            if (magBandBox.Enabled) tips.SetToolTip(magBandBox, "Erzeugt einen Film des Histogramms für das Magnitudenband in OBS80-Spalte 71.");
            tips.SetToolTip(wamoDeltaScatterBox, hasWamoData ? "Erzeugt einen Film der vorhandenen WAMO-Delta/Zeit-Grafik." : "Erst WAMO ausführen; danach kann diese Grafik in den Film aufgenommen werden.");
            tips.SetToolTip(wamoDeltaHistogramBox, hasWamoData ? "Erzeugt einen Film des vorhandenen WAMO-Delta-Histogramms." : "Erst WAMO ausführen; danach kann dieses Histogramm in den Film aufgenommen werden.");
            tips.SetToolTip(createMp4Box, "Wenn aktiv, werden die PNG-Frames nach FFmpeg zu einem MP4-Film kodiert.");
            tips.SetToolTip(keepPngBox, "Wenn aktiv, fragt das Programm nach einem Ordner und bewahrt die erzeugten PNG-Zwischenbilder auf.");
            tips.SetToolTip(keepConfiguredFpsBox, "Wenn aktiv, bleibt die eingestellte fps-Rate fest. Falls zu viele Nächte vorhanden sind, wird der Film länger statt schneller.");
            tips.SetToolTip(quickTestBox, "Schneller Probelauf: 320x200 und kurze Dauer. Musik bleibt aktiv, wenn sie in den Einstellungen aktiviert ist.");
            tips.SetToolTip(settingsButton, "öffnet die Programmeinstellungen direkt aus der Filmerstellung. Änderungen werden gespeichert und für diesen Film übernommen.");
            tips.SetToolTip(ok, "Film-Assistent mit diesen Optionen fortsetzen.");
            tips.SetToolTip(cancel, "Film-Assistent abbrechen.");
            tips.SetToolTip(header, "Film erstellen: Grafik auswählen, danach Ziel und Ausgabeformat festlegen.");
            tips.SetToolTip(infoLabel, "Aktuelle Datei und Filmeinstellungen.");
            tips.SetToolTip(diskHint, "Vor dem Schreiben der PNG-Frames wird der freie Speicherplatz geprüft.");
        }

        private static CheckBox MakeCheck(string text, int left, int top, bool isChecked)
        {
            return new CheckBox { Left = left, Top = top, Width = 180, Height = 24, Text = text, Checked = isChecked, FlatStyle = FlatStyle.System };
        }

        /// <summary>
        /// Pairs a checkbox with its own clone of a selection, so what SaveOptions returns is not
        /// shared with the caller's list.
        /// </summary>
        private sealed class MovieSelectionCheck { public CheckBox Box; public MovieChartSelection Selection; }
        private readonly List<MovieSelectionCheck> selectionBoxes = new List<MovieSelectionCheck>();
        /// <summary>
        /// Uses invariant culture, so n0 groups digits with commas. Example: file empty, 12345
        /// records, 30 fps and 60 s give "keine Datei | 12,345 Beobachtungen | 30 fps,
        /// &lt;resolution&gt;, 60 s".
        /// </summary>
        private string MovieInfoText(int recordCount)
        {
            var settings = wizardSettings ?? new AnalysisSettings();
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} | {1:n0} Beobachtungen | {2} fps, {3}, {4:n0} s",
                string.IsNullOrWhiteSpace(fileName) ? "keine Datei" : fileName, recordCount, settings.MovieFps, settings.MovieResolution, settings.MovieLengthSeconds);
        }

        /// <summary>
        /// Null selections are skipped, and their box then never reaches Options. The box is
        /// returned unchanged so the call can wrap MakeCheck inline.
        /// </summary>
        private CheckBox RegisterSelection(CheckBox box, MovieChartSelection selection)
        {
            if (selection != null) selectionBoxes.Add(new MovieSelectionCheck { Box = box, Selection = selection.Clone() });
            return box;
        }

        /// <summary>
        /// Looks only at non-generic entries and takes the first one of the requested kind. When
        /// none matches, it builds a built-in selection with an empty second argument.
        /// </summary>
        private static MovieChartSelection FindSelection(IEnumerable<MovieChartSelection> selections, MovieChartKind kind)
        {
            return (selections ?? new List<MovieChartSelection>()).FirstOrDefault(x => x != null && !x.IsGeneric && x.Kind == kind) ?? MovieChartSelection.BuiltIn(kind, "");
        }

        /// <summary>
        /// Visible windows take priority. When any window keys are known, a box is checked only if
        /// its WindowKey is non-blank and in that set. Otherwise the saved kinds decide. Example:
        /// visible keys {"chart_sky"} check only a selection whose WindowKey is "chart_sky", even
        /// when the saved kinds list Elongation.
        /// </summary>
        private static bool DefaultMovieChecked(MovieChartSelection selection, HashSet<string> visibleWindowKeys, HashSet<MovieChartKind> selectedKinds, HashSet<string> selectedTokens)
        {
            if (selection == null) return false;
            if (selection.IsGeneric) return false;
            if (visibleWindowKeys != null && visibleWindowKeys.Count > 0)
                return !string.IsNullOrWhiteSpace(selection.WindowKey) && visibleWindowKeys.Contains(selection.WindowKey);
            return selectedKinds != null && selectedKinds.Contains(selection.Kind);
        }

        /// <summary>
        /// Splits on comma, semicolon or pipe and parses each part case-insensitively, ignoring
        /// parts that do not parse. Example: "skymap; Elongation|xyz" yields SkyMap and Elongation.
        /// </summary>
        private static HashSet<MovieChartKind> ParseMovieChartKinds(string text)
        {
            var set = new HashSet<MovieChartKind>();
            foreach (var part in (text ?? "").Split(new[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                try { set.Add((MovieChartKind)Enum.Parse(typeof(MovieChartKind), part.Trim(), true)); } catch { }
            }
            if (set.Count == 0) set.Add(MovieChartKind.SkyMap);
            return set;
        }

        /// <summary>
        /// Keeps every non-blank, trimmed part as a token, compared without case, whether or not it
        /// names a chart kind.
        /// </summary>
        private static HashSet<string> ParseMovieSelectionTokens(string text)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var part in (text ?? "").Split(new[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var p = part.Trim();
                if (p.Length > 0) set.Add(p);
            }
            return set;
        }

        /// <summary>
        /// First clears checks on disabled boxes, then falls back to the sky map if no enabled box
        /// is still checked. The sky box is never disabled by this form, so the fallback stays
        /// selectable.
        /// </summary>
        private void EnsureAtLeastOneChartChecked()
        {
            foreach (var x in selectionBoxes)
            {
                if (x.Box != null && !x.Box.Enabled) x.Box.Checked = false;
            }
            if (selectionBoxes.Any(x => x.Box != null && x.Box.Enabled && x.Box.Checked))
                return;
            skyBox.Checked = true;
        }

        private void DisableSingleHistogram(CheckBox box, List<ObservationRecord> records, Obs80HistogramKind kind)
        {
            // Counts distinct display values without case, with blanks merged into one "(leer)"
            // value. Example: Note1 values "K", "k" and " " give "K" and "(leer)", which is 2, so
            // the box stays enabled. All blank gives 1, and no records gives 0; both disable it.
            int count = (records ?? new List<ObservationRecord>()).Select(x => HistogramValue(x, kind)).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            if (count > 1) return;
            box.Checked = false;
            box.Enabled = false;
            tips.SetToolTip(box, "Dieses Histogramm hätte nur einen Eintrag und wird deshalb nicht als Film angeboten.");
        }

        /// <summary>
        /// A null record maps to "", which counts as a value of its own. The discovery mark only
        /// splits blank from non-blank, and any kind not listed falls through to the band field.
        /// </summary>
        private static string HistogramValue(ObservationRecord rec, Obs80HistogramKind kind)
        {
            if (rec == null) return "";
            if (kind == Obs80HistogramKind.DiscoveryMark) return string.IsNullOrWhiteSpace(rec.DiscoveryMark) ? "(leer)" : "*";
            if (kind == Obs80HistogramKind.Note1) return string.IsNullOrWhiteSpace(rec.Note1) ? "(leer)" : rec.Note1;
            if (kind == Obs80HistogramKind.Note2) return string.IsNullOrWhiteSpace(rec.Note2) ? "(leer)" : rec.Note2;
            return string.IsNullOrWhiteSpace(rec.Band) ? "(leer)" : rec.Band;
        }

        /// <summary>
        /// On invalid input it shows a message and returns without setting DialogResult, so the
        /// dialog stays open for correction.
        /// </summary>
        private void SaveOptions()
        {
            // Disabled boxes are excluded even if checked. Selections are cloned again so Options
            // is independent of the registered copies.
            var selected = selectionBoxes
                .Where(x => x.Box != null && x.Box.Enabled && x.Box.Checked && x.Selection != null)
                .Select(x => x.Selection.Clone())
                .ToList();
            if (selected.Count == 0)
            {
                MessageBox.Show(this, "Bitte mindestens eine Grafik auswählen.", "Film erstellen", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (!createMp4Box.Checked && !keepPngBox.Checked)
            {
                MessageBox.Show(this, "Bitte MP4 erzeugen oder PNG-Frames behalten auswählen.", "Film erstellen", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // ChartKinds holds only built-in kinds, while Selections keeps every chosen entry,
            // generic ones included, in registration order.
            Options = new MovieCreationOptions
            {
                ChartKinds = selected.Where(x => !x.IsGeneric).Select(x => x.Kind).ToList(),
                Selections = selected,
                CreateMp4 = createMp4Box.Checked,
                KeepPngFrames = keepPngBox.Checked,
                KeepConfiguredFps = keepConfiguredFpsBox.Checked,
                QuickTest = quickTestBox.Checked
            };
            // Setting DialogResult on the modal form closes it and returns OK to the caller.
            DialogResult = DialogResult.OK;
        }
    }
}
