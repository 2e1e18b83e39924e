/*
 * Builds HTML observation reports, either interactively or on a background thread, and holds the
 * application entry point. The interactive path makes sure data is converted, runs the report
 * wizard, saves its choices to settings, asks for a file, thins the records and renders each
 * selected chart as SVG. Each chart is either taken from its live chart window or rendered
 * offscreen by RenderReportChartSvg, and all of it is handed to HtmlReportExporter.ToHtml. The
 * background path copies the records, reads the chart choice from a settings snapshot through
 * ReportSelectionContains, and writes into a reports folder. UI updates go back to the form
 * through BeginInvoke. Both paths share LimitRecordsForReport and MakeReportFileName, and both set
 * lastBackgroundReportPath.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Globalization;

namespace MpcObsFilmStudio
{
    internal sealed partial class MainForm : Form
    {
        private void SaveHtmlReport()
        {
            // Converts the input first when nothing has been converted yet, so the limit and
            // charts below have records to work on.
            if (converted.Count == 0) ConvertInput();
            ReportCreationOptions options;
            using (var dlg = new ReportWizardForm(appSettings))
            {
                // Cancelling the wizard, or a wizard without options, ends here before any
                // settings or files are touched.
                if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Options == null) return;
                options = dlg.Options;
            }
            // The wizard choice is stored before the save dialog opens, so it stays in the
            // settings even if the file dialog is cancelled. ReportChartKinds is the same setting
            // the background path checks with ReportSelectionContains.
            appSettings.ReportChartKinds = SerializeReportChartKinds(options.ChartKinds);
            appSettings.ReportUseCurrentChartState = options.UseCurrentChartState;
            SaveSettingsIfKnown();

            bool useCurrentCharts = options.UseCurrentChartState;
            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                dlg.Title = "HTML-Bericht speichern";
                dlg.Filter = "HTML-Bericht (*.html)|*.html";
                dlg.FileName = MakeReportFileName(DateTime.Now);
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    string reportNote;
                    // Only the thinned list feeds the report and its charts. The thinning note is
                    // appended to the status text so the report itself states that data was
                    // reduced.
                    var reportRecords = LimitRecordsForReport(converted, appSettings, out reportNote);
                    string obsCodesStatus = ObservatoryCatalog.CacheStatusText();
                    if (!string.IsNullOrWhiteSpace(reportNote)) obsCodesStatus += Environment.NewLine + reportNote;
                    // Each chart argument is an empty string when that kind is not selected.
                    // Otherwise it is the live chart's SVG, used only when current chart state was
                    // requested and that chart window is open, or a fresh offscreen render at a
                    // fixed size. The period text is taken from the full converted list, not the
                    // thinned one. The last argument is a plain flag for the Aladin section.
                    string html = HtmlReportExporter.ToHtml(reportRecords, ObservationPeriodText(converted), obsCodesStatus, appSettings,
                        options.ChartKinds.Contains(ReportChartKind.MagnitudeOverTime)
                            ? (useCurrentCharts && IsWindowOpenOnDesktop("chart_magnitude")
                            ? magnitudeChart.ToSvg()
                            : RenderReportChartSvg(ChartKind.MagnitudeOverTime, reportRecords, appSettings, new Size(1280, 720)))
                            : "",
                        options.ChartKinds.Contains(ReportChartKind.SkyMap)
                            ? (useCurrentCharts && IsWindowOpenOnDesktop("chart_sky")
                            ? skyChart.ToSvg()
                            : RenderReportChartSvg(ChartKind.SkyMap, reportRecords, appSettings, new Size(1280, 820), SkyMapStyle.Photographic))
                            : "",
                        options.ChartKinds.Contains(ReportChartKind.Elongation)
                            ? (useCurrentCharts && IsWindowOpenOnDesktop("chart_elongation")
                            ? elongationChart.ToSvg()
                            : RenderReportChartSvg(ChartKind.Elongation, reportRecords, appSettings, new Size(1000, 720)))
                            : "",
                        options.ChartKinds.Contains(ReportChartKind.AltAz)
                            ? (useCurrentCharts && IsWindowOpenOnDesktop("chart_altaz")
                            ? altitudeChart.ToSvg()
                            : RenderReportChartSvg(ChartKind.AltAz, reportRecords, appSettings, new Size(1000, 720)))
                            : "",
                        options.ChartKinds.Contains(ReportChartKind.OppositionOffset)
                            ? (useCurrentCharts && IsWindowOpenOnDesktop("chart_opposition")
                            ? oppositionChart.ToSvg()
                            : RenderReportChartSvg(ChartKind.OppositionOffset, reportRecords, appSettings, new Size(1000, 720)))
                            : "",
                        options.ChartKinds.Contains(ReportChartKind.MoonOffset)
                            ? (useCurrentCharts && IsWindowOpenOnDesktop("chart_moon_offset")
                            ? moonOffsetChart.ToSvg()
                            : RenderReportChartSvg(ChartKind.MoonOffset, reportRecords, appSettings, new Size(1000, 720)))
                            : "",
                        options.ChartKinds.Contains(ReportChartKind.DecAltitude)
                            ? (useCurrentCharts && IsWindowOpenOnDesktop("chart_dec_altitude")
                            ? decAltitudeChart.ToSvg()
                            : RenderReportChartSvg(ChartKind.DecAltitude, reportRecords, appSettings, new Size(1000, 720)))
                            : "",
                        "",
                        options.ChartKinds.Contains(ReportChartKind.ObjectClasses)
                            ? ObjectClassHistogramControl.ToSvg(reportRecords, new Size(900, 420), appSettings.UseObjectClassColors)
                            : "",
                        options.ChartKinds.Contains(ReportChartKind.Aladin));
                    File.WriteAllText(dlg.FileName, html, Encoding.UTF8);
                    // The saved file counts as the last generated report, so the menu that refers
                    // to generated files is refreshed right after.
                    lastBackgroundReportPath = dlg.FileName;
                    UpdateGeneratedFileMenuState();
                    statusText.Text = "HTML-Bericht gespeichert: " + dlg.FileName;
                    RuntimeLog.Info("HTML-Bericht manuell gespeichert: " + dlg.FileName);
                }
            }
        }

        /// <summary>
        /// Writes a report without blocking the UI. Chart choices, point scaling and limits all
        /// come from settingsSnapshot, never from the live chart controls.
        /// </summary>
        private void StartBackgroundReport(List<ObservationRecord> records, AnalysisSettings settingsSnapshot, string period, bool openWhenReady)
        {
            // The worker gets its own copy of the list, so later changes to the caller's list do
            // not reach it. A null list yields a report with no records.
            var recordsSnapshot = records == null ? new List<ObservationRecord>() : records.ToList();
            // The name is built on the calling thread, so it reflects the input file name and time
            // at the moment of the request.
            string reportFileName = MakeReportFileName(DateTime.Now);
            Thread worker = new Thread(delegate ()
            {
                try
            {
                    // Reports always go to a "reports" folder under ProjectPaths.Root, which is
                    // created if it is missing.
                    string reportsDir = Path.Combine(ProjectPaths.Root, "reports");
                    Directory.CreateDirectory(reportsDir);
                    string reportPath = Path.Combine(reportsDir, reportFileName);
                    RuntimeLog.Info("Hintergrund-Report gestartet: " + reportPath + ", Records=" + recordsSnapshot.Count.ToString(CultureInfo.InvariantCulture));
                    string reportNote;
                    var reportRecords = LimitRecordsForReport(recordsSnapshot, settingsSnapshot, out reportNote);
                    string obsStatus = ObservatoryCatalog.CacheStatusText();
                    if (!string.IsNullOrWhiteSpace(reportNote)) obsStatus += Environment.NewLine + reportNote;
                    // A blank ReportChartKinds selects every chart, because
                    // ReportSelectionContains returns true for an empty selection.
                    string html = HtmlReportExporter.ToHtml(reportRecords, period, obsStatus, settingsSnapshot,
                        ReportSelectionContains(settingsSnapshot.ReportChartKinds, ReportChartKind.MagnitudeOverTime) ? RenderReportChartSvg(ChartKind.MagnitudeOverTime, reportRecords, settingsSnapshot, new Size(1280, 720)) : "",
                        ReportSelectionContains(settingsSnapshot.ReportChartKinds, ReportChartKind.SkyMap) ? RenderReportChartSvg(ChartKind.SkyMap, reportRecords, settingsSnapshot, new Size(1280, 820), SkyMapStyle.Photographic) : "",
                        ReportSelectionContains(settingsSnapshot.ReportChartKinds, ReportChartKind.Elongation) ? RenderReportChartSvg(ChartKind.Elongation, reportRecords, settingsSnapshot, new Size(1000, 720)) : "",
                        ReportSelectionContains(settingsSnapshot.ReportChartKinds, ReportChartKind.AltAz) ? RenderReportChartSvg(ChartKind.AltAz, reportRecords, settingsSnapshot, new Size(1000, 720)) : "",
                        ReportSelectionContains(settingsSnapshot.ReportChartKinds, ReportChartKind.OppositionOffset) ? RenderReportChartSvg(ChartKind.OppositionOffset, reportRecords, settingsSnapshot, new Size(1000, 720)) : "",
                        ReportSelectionContains(settingsSnapshot.ReportChartKinds, ReportChartKind.MoonOffset) ? RenderReportChartSvg(ChartKind.MoonOffset, reportRecords, settingsSnapshot, new Size(1000, 720)) : "",
                        ReportSelectionContains(settingsSnapshot.ReportChartKinds, ReportChartKind.DecAltitude) ? RenderReportChartSvg(ChartKind.DecAltitude, reportRecords, settingsSnapshot, new Size(1000, 720)) : "",
                        "",
                        ReportSelectionContains(settingsSnapshot.ReportChartKinds, ReportChartKind.ObjectClasses) ? ObjectClassHistogramControl.ToSvg(reportRecords, new Size(900, 420), settingsSnapshot.UseObjectClassColors) : "",
                        ReportSelectionContains(settingsSnapshot.ReportChartKinds, ReportChartKind.Aladin));
                    File.WriteAllText(reportPath, html, Encoding.UTF8);
                    lastBackgroundReportPath = reportPath;
                    // A closed form gets no menu update; the report on disk is still done.
                    if (!IsDisposed) BeginInvoke((MethodInvoker)(() =>
                    {
                        UpdateGeneratedFileMenuState();
                    }));
                    RuntimeLog.Info("Hintergrund-Report fertig: " + reportPath);
                    // The status text and the optional shell open run on the UI thread. A failure
                    // to open the file is only logged, since the report itself was already
                    // written.
                    if (!IsDisposed)
                    {
                        BeginInvoke((MethodInvoker)(() =>
                        {
                            statusText.Text = "HTML-Report im Hintergrund erstellt: " + reportPath;
                            if (openWhenReady)
                            {
                                try { NativeMethods.OpenWithShell(reportPath); }
                                catch (Exception openEx) { RuntimeLog.Error("HTML-Report konnte nicht geöffnet werden", openEx); }
                            }
                        }));
                    }
                }
                catch (Exception ex)
                {
                    // Any failure while building or writing is logged. The user sees only a short
                    // status line, and only if the form still exists.
                    RuntimeLog.Error("Hintergrund-Report fehlgeschlagen", ex);
                    if (!IsDisposed)
                    {
                        BeginInvoke((MethodInvoker)(() => statusText.Text = "HTML-Report im Hintergrund fehlgeschlagen. Details im Log."));
                    }
                }
            });
            // As a background thread it does not keep the process alive, so a report still running
            // when the app exits is never written.
            worker.IsBackground = true;
            // RenderReportChartSvg creates WinForms chart controls on this thread, so it runs in a
            // single-threaded apartment like the UI thread.
            worker.SetApartmentState(ApartmentState.STA);
            worker.Start();
        }

        /// <summary>
        /// Charts rendered without an explicit style use the photographic sky map style.
        /// </summary>
        private static string RenderReportChartSvg(ChartKind kind, List<ObservationRecord> records, AnalysisSettings settings, Size size)
        {
            return RenderReportChartSvg(kind, records, settings, size, SkyMapStyle.Photographic);
        }

        /// <summary>
        /// Parses a list of ReportChartKind names separated by ',', ';' or '|', ignoring case and
        /// surrounding spaces. For example, "SkyMap; aladin" contains Aladin but not MoonOffset.
        /// Tokens that do not parse are skipped, so a non-blank selection made only of unknown
        /// names matches nothing.
        /// </summary>
        private static bool ReportSelectionContains(string selection, ReportChartKind kind)
        {
            foreach (string token in (selection ?? "").Split(new[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                ReportChartKind parsed;
                if (Enum.TryParse(token.Trim(), true, out parsed) && parsed == kind) return true;
            }
            // Only a null or blank selection counts as everything selected.
            return string.IsNullOrWhiteSpace(selection);
        }

        private string MakeReportFileName(DateTime timestamp)
        {
            // Produces "report_<base>_yyyyMMdd_HHmmss.html". The invariant culture keeps the
            // digits and separators the same on every system locale.
            return "report_" + ReportBaseName() + "_" + timestamp.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".html";
        }

        private string ReportBaseName()
        {
            // A missing input name, or one that is blank after removing the extension, falls back
            // to "observations".
            string raw = string.IsNullOrWhiteSpace(currentInputFileName) ? "observations" : Path.GetFileNameWithoutExtension(currentInputFileName);
            if (string.IsNullOrWhiteSpace(raw)) raw = "observations";
            // The name is cut at the earliest '_', '-' or space that is not its first character.
            // For example, "C51-obs_all" becomes "C51", while "_abc" is not cut.
            int cut = raw.Length;
            foreach (char sep in new[] { '_', '-', ' ' })
            {
                int idx = raw.IndexOf(sep);
                if (idx > 0 && idx < cut) cut = idx;
            }
            raw = raw.Substring(0, cut);
            char[] invalid = Path.GetInvalidFileNameChars();
            StringBuilder sb = new StringBuilder();
            foreach (char ch in raw)
            {
                // Only letters and digits are kept, so "_abc" ends up as "abc". A name with none
                // left falls back to "observations".
                if (Array.IndexOf(invalid, ch) < 0 && (char.IsLetterOrDigit(ch))) sb.Append(ch);
            }
            return sb.Length == 0 ? "observations" : sb.ToString();
        }

        /// <summary>
        /// Thins large record lists evenly and keeps their order. The note is set only when records
        /// were dropped.
        /// </summary>
        private static List<ObservationRecord> LimitRecordsForReport(List<ObservationRecord> records, AnalysisSettings settings, out string note)
        {
            note = "";
            List<ObservationRecord> source = records == null ? new List<ObservationRecord>() : records;
            // Without settings the limit is 200000. The clamp below turns that into 50000.
            int limit = settings == null ? 200000 : settings.LargeFileObservationLimit;
            // The report limit is clamped to 1000–50000. A setting of 200000 gives 50000, and a
            // setting of 500 gives 1000.
            int reportLimit = Math.Max(1000, Math.Min(50000, limit));
            // Even when no thinning is needed a new list is returned, so callers never share the
            // input list.
            if (source.Count <= reportLimit) return source.ToList();
            List<ObservationRecord> result = new List<ObservationRecord>(reportLimit);
            if (reportLimit == 1)
            {
                result.Add(source[0]);
            }
            else
            {
                // Spreads the picks from the first to the last record. For 100000 records and a
                // limit of 50000, step = 99999/49999 ≈ 2.00002. Index i=0 picks 0, and i=49999
                // rounds to 99999, so both ends are kept.
                double step = (double)(source.Count - 1) / (reportLimit - 1);
                for (int i = 0; i < reportLimit; i++)
                {
                    int idx = (int)Math.Round(i * step);
                    // These clamps keep a rounded index inside the list.
                    if (idx < 0) idx = 0;
                    if (idx >= source.Count) idx = source.Count - 1;
                    result.Add(source[idx]);
                }
            }
            // With the invariant culture, {0:n0} groups thousands with commas, for example
            // "50,000" out of "100,000".
            note = string.Format(CultureInfo.InvariantCulture, "HTML-Report wurde aus Performancegründen gleichmäßig auf {0:n0} von {1:n0} Beobachtungen begrenzt. Die vollständigen Daten bleiben in der Auswertung/OBS80-Datei erhalten.", result.Count, source.Count);
            RuntimeLog.Info(note);
            return result;
        }

        /// <summary>
        /// Renders one chart offscreen with the same point scaling and class colours as the
        /// settings. settings is dereferenced, so it must not be null.
        /// </summary>
        private static string RenderReportChartSvg(ChartKind kind, List<ObservationRecord> records, AnalysisSettings settings, Size size, SkyMapStyle skyStyle)
        {
            // The control exists only long enough to produce its SVG and is disposed afterwards.
            using (ScatterChartControl chart = new ScatterChartControl(kind))
            {
                chart.Size = size;
                chart.SetPointMagnitudeScale(settings.PointMagnitudeMin, settings.PointMagnitudeMax);
                chart.SetPointPixelScale(settings.PointPixelMin, settings.PointPixelMax, settings.PointSizeLogarithmic, settings.PointsEqualSize);
                chart.SetObjectClassColors(settings.UseObjectClassColors);
                // The sky style applies only to the sky map, and the minimum altitude only to the
                // alt-az chart.
                if (kind == ChartKind.SkyMap) chart.SetSkyMapStyle(skyStyle);
                if (kind == ChartKind.AltAz) chart.SetAltAzMinimumAltitude(settings.AltAzMinimumAltitudeDeg);
                chart.SetRecords(records);
                return chart.ToSvg();
            }
        }

        private void ShowObsCodesStatus()
        {
            MessageBox.Show(this, ObservatoryCatalog.CacheStatusText(), "MPC ObsCodes-Status", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void ReloadObsCodes()
        {
            try
            {
                // ForceRefreshDefault returns the status text that is shown to the user. If it
                // throws, the status bar is left unchanged and only a warning box appears.
                string status = ObservatoryCatalog.ForceRefreshDefault();
                statusText.Text = "MPC ObsCodes neu geladen.";
                MessageBox.Show(this, status, "MPC ObsCodes neu geladen", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "MPC ObsCodes konnten nicht geladen werden", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Pairs a display label with a survey id. ToString returns the label, so list controls
        /// show the label while the id travels with the item.
        /// </summary>
        private sealed class AladinSurveyOption
        {
            public readonly string Label;
            public readonly string SurveyId;

            public AladinSurveyOption(string label, string surveyId)
            {
                Label = label;
                SurveyId = surveyId;
            }

            public override string ToString()
            {
                return Label;
            }
        }

        private sealed class DailyObs80Line
        {
            public string Line;
            public DateTime? TimeUtc;
            public int OriginalIndex;
        }

        private enum LargeFileAction
        {
            ReduceToDailyMidpoints = 0,
            Abort = 1,
            FullAndOpenReport = 2,
        }
    }

    internal static class Program
    {
        /// <summary>
        /// WinForms needs the UI thread to run in a single-threaded apartment.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The message loop runs until MainForm closes.
            Application.Run(new MainForm());
        }
    }
}
