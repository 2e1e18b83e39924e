/*
 * Defines the option and selection objects passed into movie and HTML-report creation, plus a
 * modal dialog that picks the report charts. MovieChartSelection pairs either a built-in chart
 * kind or a cloned generic preset with a window key. MovieCreationOptions turns its explicit
 * selections, or else its bare chart kinds, into a fresh list of selections. ReportWizardForm
 * preselects its checkboxes from a delimited settings string, and on confirmation fills Options
 * and closes with OK only when at least one chart is checked.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Linq;
namespace MpcObsFilmStudio {
    /// <summary>
    /// A selection counts as generic exactly when GenericPreset is non-null; Kind is not consulted
    /// for that test.
    /// </summary>
    internal sealed class MovieChartSelection {
        public MovieChartKind Kind;
        public string WindowKey = "";
        public GenericChartPreset GenericPreset;
        public bool IsGeneric { get { return GenericPreset != null; } }
        /// <summary>
        /// The preset is copied through its own Clone, so the copy and the original do not share
        /// one mutable preset object; a null WindowKey becomes an empty string.
        /// </summary>
        public MovieChartSelection Clone() { return new MovieChartSelection { Kind = Kind, GenericPreset = GenericPreset == null ? null : GenericPreset.Clone(), WindowKey = WindowKey ?? "" }; }
        /// <summary>
        /// For a generic preset the label is the preset's kind, a colon, then its name, or its
        /// Description() when the name is blank or whitespace; built-in kinds get their text from
        /// MainForm.MovieChartLabel.
        /// </summary>
        public string Label() { if (GenericPreset != null) { string coreLabel = string.IsNullOrWhiteSpace(GenericPreset.Name) ? GenericPreset.Description() : GenericPreset.Name; return GenericPreset.Kind + ": " + coreLabel; } return MainForm.MovieChartLabel(Kind); }
        /// <summary>
        /// A built-in selection yields the bare enum name, for example "SkyMap"; a generic one
        /// yields "Generic:" followed by the token from GenericChartPresetStore.
        /// </summary>
        public string Token() { if (GenericPreset == null) return Kind.ToString(); return "Generic:" + GenericChartPresetStore.ToMovieToken(GenericPreset); }
        public static MovieChartSelection BuiltIn(MovieChartKind kind, string windowKey) { return new MovieChartSelection { Kind = kind, WindowKey = windowKey ?? "" }; }
        /// <summary>
        /// Kind is set to GenericPreset even when preset is null, and in that case IsGeneric is
        /// still false. A non-null preset is stored as a clone, so later edits to the caller's
        /// preset do not reach this selection.
        /// </summary>
        public static MovieChartSelection Generic(GenericChartPreset preset, string windowKey) { return new MovieChartSelection { Kind = MovieChartKind.GenericPreset, GenericPreset = preset == null ? null : preset.Clone(), WindowKey = windowKey ?? "" }; }
    }
    internal sealed class MovieUnavailableWindow {
        public string WindowKey = "";
        public string Title = "";
        public string Reason = "";
    }
    internal sealed class MovieCreationOptions {
        public List<MovieChartKind> ChartKinds = new List<MovieChartKind>();
        /// <summary>
        /// When non-empty, Selections takes precedence over ChartKinds in EffectiveSelections.
        /// </summary>
        public List<MovieChartSelection> Selections = new List<MovieChartSelection>();
        public bool CreateMp4 = true;
        public bool KeepPngFrames = false;
        public bool KeepConfiguredFps = false;
        public bool QuickTest = false;
        public bool UseCurrentChartState = false;
        public List<MovieChartSelection> EffectiveSelections() {
            // Explicit selections are returned as clones, so callers can modify the result without
            // changing these options.
            if (Selections != null && Selections.Count > 0) return Selections.Select(x => x.Clone()).ToList();
            // With both lists empty or null, the fallback is a single SkyMap. For example,
            // ChartKinds = {AltAz, SkyMap} with no selections gives two built-in selections, each
            // with an empty window key.
            List<MovieChartKind> source = ChartKinds == null || ChartKinds.Count == 0 ? new List<MovieChartKind>{MovieChartKind.SkyMap} : ChartKinds.ToList();
            return source.Select(x => MovieChartSelection.BuiltIn(x, "")).ToList();
        }
    }
    internal sealed class ReportCreationOptions {
        public List<ReportChartKind> ChartKinds = new List<ReportChartKind>();
        public bool UseCurrentChartState = true;
    }
    internal sealed class MovieChartViewState {
        /// <summary>
        /// Trim values default to the full 0 to 1000 span on both axes.
        /// </summary>
        public int XLowerTrim = 0; public int XUpperTrim = 1000;
        public int YLowerTrim = 0; public int YUpperTrim = 1000;
        public bool LogarithmicY = false;
        public int PointSizePercent = 100;
        public bool UseObjectClassColors = true;
        public ObservationObjectClassMask ClassMask = ObservationObjectClassMask.All;
        public int SkyBackgroundAlphaPercent = 100;
        public bool SkyStarsVisible = true;
    }
    internal sealed class ReportWizardForm : Form {
        public ReportCreationOptions Options { get; private set; }
        /// <summary>
        /// Holds one checkbox for each of the nine report kinds; SaveOptions reads the user's
        /// choice from these boxes.
        /// </summary>
        private readonly Dictionary<ReportChartKind, CheckBox> boxes = new Dictionary<ReportChartKind, CheckBox>();
        private readonly CheckBox currentStateBox;
        private readonly ToolTip tips;
        public ReportWizardForm(AnalysisSettings settings) {
            Text = "HTML-Bericht"; StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false; ClientSize = new Size(612, 330);
            Font = new Font("Segoe UI", 9F);
            tips = new ToolTip { AutoPopDelay = 15000, InitialDelay = 350, ReshowDelay = 100, ShowAlways = true };
            var title = new System.Windows.Forms.Label { Left = 16, Top = 14, Width = 560, Height = 28, Text = "Welche Grafiken sollen in den HTML-Bericht?", Font = new Font(Font, FontStyle.Bold) };
            Controls.Add(title);
            // Null settings are parsed as an empty string, which ParseReportChartKinds turns into
            // all nine kinds.
            var selected = ParseReportChartKinds(settings == null ? "" : settings.ReportChartKinds);
            var positions = new Dictionary<ReportChartKind, Point> {
                { ReportChartKind.MagnitudeOverTime, new Point(18, 50) }, { ReportChartKind.SkyMap, new Point(18, 78) }, { ReportChartKind.Aladin, new Point(18, 106) },
                { ReportChartKind.Elongation, new Point(220, 50) }, { ReportChartKind.AltAz, new Point(220, 78) }, { ReportChartKind.OppositionOffset, new Point(220, 106) },
                { ReportChartKind.DecAltitude, new Point(410, 50) }, { ReportChartKind.MoonOffset, new Point(410, 78) }, { ReportChartKind.ObjectClasses, new Point(410, 106) }
            };
            // This array fixes the creation order of the checkboxes. Every kind listed must also
            // be a key in positions, or the indexer below throws KeyNotFoundException.
            foreach (ReportChartKind kind in new ReportChartKind[] { ReportChartKind.MagnitudeOverTime, ReportChartKind.SkyMap, ReportChartKind.Aladin, ReportChartKind.Elongation, ReportChartKind.AltAz, ReportChartKind.OppositionOffset, ReportChartKind.DecAltitude, ReportChartKind.MoonOffset, ReportChartKind.ObjectClasses }) {
                Point p = positions[kind]; var box = new CheckBox { Left = p.X, Top = p.Y, Width = 190, Height = 24, Text = MainForm.ReportChartLabel(kind), Checked = selected.Contains(kind), FlatStyle = FlatStyle.System };
                boxes[kind] = box; Controls.Add(box); tips.SetToolTip(box, "Diese Grafik in den HTML-Bericht aufnehmen oder weglassen.");
            }
            // Without settings, the current-state option starts checked.
            currentStateBox = new CheckBox { Left = 18, Top = 164, Width = 540, Height = 24, Text = "aktuellen GUI-Zustand der Grafiken verwenden", Checked = settings == null || settings.ReportUseCurrentChartState, FlatStyle = FlatStyle.System };
            Controls.Add(currentStateBox);
            tips.SetToolTip(currentStateBox, "Wenn aktiv, übernimmt der Bericht Zoom, Slider, Filter und aktuell sichtbare Grafikzustände. Wenn aus, wird der Basiszustand benutzt.");
            var hint = new System.Windows.Forms.Label { Left = 18, Top = 198, Width = 560, Height = 48, Text = "Die Auswahl wird in der Einstellungsdatei gemerkt und beim nächsten HTML-Bericht wieder vorgeschlagen." };
            Controls.Add(hint);
            var ok = new Button { Text = "Weiter", Left = 430, Top = 288, Width = 78, Height = 27, FlatStyle = FlatStyle.System };
            var cancel = new Button { Text = "Abbrechen", Left = 516, Top = 288, Width = 84, Height = 27, DialogResult = DialogResult.Cancel, FlatStyle = FlatStyle.System };
            ok.Click += delegate { SaveOptions(); };
            // Through AcceptButton, Enter runs the same Click handler and its empty-selection
            // check. Escape closes the dialog with Cancel and leaves Options null.
            Controls.Add(ok); Controls.Add(cancel); AcceptButton = ok; CancelButton = cancel; tips.SetToolTip(ok, "Bericht mit dieser Grafikauswahl fortsetzen."); tips.SetToolTip(cancel, "Berichterstellung abbrechen.");
        }
        private static HashSet<ReportChartKind> ParseReportChartKinds(string text) {
            var result = new HashSet<ReportChartKind>();
            // Tokens may be separated by comma, semicolon or pipe; each is trimmed and matched
            // case-insensitively, and unknown names are skipped. For example, "skymap; AltAz|foo"
            // gives SkyMap and AltAz.
            foreach (string token in (text ?? "").Split(new char[]{',',';','|'}, StringSplitOptions.RemoveEmptyEntries)) { ReportChartKind kind; if (Enum.TryParse(token.Trim(), true, out kind)) result.Add(kind); }
            // If no token parsed, every kind is selected, so an empty or entirely invalid setting
            // preselects all nine checkboxes.
            if (result.Count == 0) { result.Add(ReportChartKind.MagnitudeOverTime); result.Add(ReportChartKind.SkyMap); result.Add(ReportChartKind.Aladin); result.Add(ReportChartKind.Elongation); result.Add(ReportChartKind.AltAz); result.Add(ReportChartKind.OppositionOffset); result.Add(ReportChartKind.DecAltitude); result.Add(ReportChartKind.MoonOffset); result.Add(ReportChartKind.ObjectClasses); }
            return result;
        }
        /// <summary>
        /// Runs from the OK button's Click handler. The button carries no DialogResult of its own
        /// (under Mono that closes the dialog before this handler runs); the dialog closes with OK
        /// only here, so on an empty selection it stays open and Options stays null until at least
        /// one chart is checked.
        /// </summary>
        private void SaveOptions() {
            var selected = boxes.Where(x => x.Value.Checked).Select(x => x.Key).ToList();
            if (selected.Count == 0) { MessageBox.Show(this, "Bitte mindestens eine Grafik auswählen.", "HTML-Bericht", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // Options is only assigned after the non-empty check has passed, so it is never set
            // with an empty chart list.
            Options = new ReportCreationOptions { ChartKinds = selected, UseCurrentChartState = currentStateBox.Checked };
            DialogResult = DialogResult.OK;
        }
    }
}
