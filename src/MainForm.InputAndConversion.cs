/*
 * Drives the path from an input file to analysed records. OpenInputFile and the recent-files menu
 * call LoadInputFile, which detects ADES or OBS80, records the file in shared fields and starts
 * ConvertInput. ConvertInput runs ConvertInputToObs80, may offer the night-midpoint reduction for
 * large inputs, and then calls AnalyzeObs80Lines, which fills converted and the views. The
 * isLoading flag keeps these steps from overlapping. lastObs80Lines holds the current OBS80 lines,
 * and currentObs80IsReducedForAnalysis together with the marker texts in inputBox decides whether
 * a later conversion reuses them, rereads the file or parses the box.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace MpcObsFilmStudio
{
    internal sealed partial class MainForm : Form
    {
        private void OpenInputFile()
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "Beobachtungen öffnen";
                dialog.Filter = "OBS80 oder ADES (*.txt;*.obs;*.obs80;*.psv)|*.txt;*.obs;*.obs80;*.psv|Alle Dateien (*.*)|*.*";
                // The dialog opens in the last file's folder only when that folder still exists;
                // otherwise it keeps its default folder.
                string last = appSettings == null ? "" : appSettings.LastInputFile;
                if (!string.IsNullOrWhiteSpace(last) && Directory.Exists(Path.GetDirectoryName(last))) dialog.InitialDirectory = Path.GetDirectoryName(last);
                // Cancelling leaves the current input untouched.
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                LoadInputFile(dialog.FileName, true);
            }
        }

        /// <summary>
        /// Loads a file as the new input. An OBS80 file is not put into the input box: the box shows
        /// Obs80FileMarker and the conversion reads the file itself. ADES text goes into the box.
        /// With analyze set, conversion and analysis follow at once.
        /// </summary>
        private void LoadInputFile(string path, bool analyze)
        {
            // The call is ignored while another load, conversion or reduction is running.
            if (isLoading) return;
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                MessageBox.Show(this, "Die Datei ist nicht vorhanden:\r\n" + path, "Beobachtungen öffnen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            isLoading = true;
            try
            {
                string fullPath = Path.GetFullPath(path);
                currentInputFileName = Path.GetFileName(fullPath);
                ClearWindowsForNewInput();
                // Only the head of the file decides the format, so a large OBS80 file is not read here.
                bool ades = ObservationConverter.LooksLikeAdesText(string.Join("\n", File.ReadLines(fullPath).Take(20).ToArray()));
                loadedInputFilePath = fullPath;
                loadedInputIsObs80File = !ades;
                // ADES text goes into the box in full. OBS80 gets the marker, which
                // ConvertInputToObs80 later compares by exact text to decide whether to read the
                // file itself.
                inputBox.Text = ades ? File.ReadAllText(fullPath) : Obs80FileMarker;
                SetInputWindowKindTitle(ades ? "ADES" : "OBS80");
                appSettings.LastInputFile = fullPath;
                SaveSettingsIfKnown();
                // Stored in the recent list under the cache folder, which UpdateRecentFilesMenu
                // reads back.
                WindowConfigurationStore.RememberRecent(RecentInputFilesPath(), fullPath);
                UpdateWindowTitles();
                statusText.Text = (ades ? "ADES-Datei geladen: " : "OBS80-Datei geladen: ") + fullPath;
                RuntimeLog.Info("Eingabedatei geladen: " + fullPath + ", Format=" + (ades ? "ADES" : "OBS80"));
            }
            catch (Exception ex)
            {
                RuntimeLog.Error("Eingabedatei konnte nicht geladen werden: " + path, ex);
                MessageBox.Show(this, "Die Datei konnte nicht geladen werden:\r\n" + ex.Message, "Beobachtungen öffnen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            finally
            {
                isLoading = false;
            }
            // isLoading is cleared in finally before this call, because ConvertInput returns at
            // once while the flag is set; a failed load has already returned from catch, so no
            // analysis follows it.
            if (analyze) ConvertInput();
        }

        private static string RecentInputFilesPath()
        {
            return Path.Combine(ProjectPaths.Root, "cache", "recent_input_files.txt");
        }

        private void UpdateRecentFilesMenu()
        {
            // Nothing is filled when the menu item was never created.
            if (recentFilesMenuItem == null) return;
            recentFilesMenuItem.DropDownItems.Clear();
            List<string> recent = WindowConfigurationStore.Recent(RecentInputFilesPath());
            recentFilesMenuItem.Enabled = recent.Count > 0;
            if (recent.Count == 0)
            {
                // An empty list shows one disabled placeholder entry, and the parent item is
                // disabled as well.
                recentFilesMenuItem.DropDownItems.Add("(keine)", null, delegate { }).Enabled = false;
                return;
            }
            // At most ten entries are shown, each named by its file name with the full path as
            // tooltip; each handler captures its own path and loads and analyses that file.
            foreach (string path in recent.Take(10))
            {
                var item = new ToolStripMenuItem(Path.GetFileName(path), null, delegate { LoadInputFile(path, true); });
                item.ToolTipText = path;
                recentFilesMenuItem.DropDownItems.Add(item);
            }
        }

        /// <summary>
        /// Converts the input to OBS80 and analyses it. From the large-file limit on, the user
        /// chooses between the night-midpoint reduction, aborting, and the full analysis with a
        /// background HTML report.
        /// </summary>
        private void ConvertInput()
        {
            // Same re-entry guard as LoadInputFile.
            if (isLoading) return;
            isLoading = true;
            try
            {
                var report = new List<ReportItem>();
                List<string> lines = ConvertInputToObs80(report);
                // ConvertInputToObs80 has already told the user about an empty result, so nothing
                // more happens here.
                if (lines.Count == 0) return;
                bool openReport = false;
                // Reduced data is never asked about again. The limit is raised to at least 1, so a
                // setting of 0 treats every non-empty input as large; with a limit of 5000,
                // exactly 5000 lines already prompt.
                if (!currentObs80IsReducedForAnalysis && lines.Count >= Math.Max(1, appSettings.LargeFileObservationLimit))
                {
                    LargeFileAction action = AskLargeFileAction(lines.Count);
                    if (action == LargeFileAction.Abort)
                    {
                        statusText.Text = "Auswertung abgebrochen: " + lines.Count.ToString("n0", CultureInfo.InvariantCulture) + " OBS80-Zeilen wurden nicht analysiert.";
                        RuntimeLog.Info("Große Datei: Auswertung vom Anwender abgebrochen. Zeilen=" + lines.Count.ToString(CultureInfo.InvariantCulture));
                        return;
                    }
                    // After the reduction, lines holds the reduced set, and the shared state
                    // switches to reduced data.
                    if (action == LargeFileAction.ReduceToDailyMidpoints) lines = ApplyNightMidpointReduction(lines, report);
                    openReport = action == LargeFileAction.FullAndOpenReport;
                }
                // The background report starts only when the analysis was not cancelled and the
                // user chose the full analysis; it receives a clone of the settings and the
                // records just stored in converted.
                if (AnalyzeObs80Lines(lines, report) && openReport)
                    StartBackgroundReport(converted, appSettings.Clone(), ObservationPeriodText(converted), true);
            }
            catch (Exception ex)
            {
                RuntimeLog.Error("Umwandlung oder Auswertung fehlgeschlagen", ex);
                statusText.Text = "Umwandlung oder Auswertung fehlgeschlagen. Details im Log.";
                MessageBox.Show(this, ex.Message, "Umwandeln und auswerten", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                isLoading = false;
            }
        }

        private LargeFileAction AskLargeFileAction(int count)
        {
            string question = string.Format(CultureInfo.InvariantCulture,
                "Die Eingabe enthält {0:n0} optische OBS80-Beobachtungen (Grenze für große Dateien: {1:n0}).\r\n\r\n" +
                "Ja: vor der Astroanalyse auf die mittlere Beobachtung je Objekt und lokaler Beobachtungsnacht reduzieren. Die reduzierten Zeilen werden nur im Speicher gehalten und nicht an WAMO eingereicht.\r\n" +
                "Nein: alle Beobachtungen auswerten und danach einen HTML-Bericht im Hintergrund erstellen und öffnen.\r\n" +
                "Abbrechen: nichts auswerten.",
                count, appSettings.LargeFileObservationLimit);
            // Any answer other than Yes or No, including closing the box, counts as abort.
            DialogResult result = MessageBox.Show(this, question, "Große Datei", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (result == DialogResult.Yes) return LargeFileAction.ReduceToDailyMidpoints;
            if (result == DialogResult.No) return LargeFileAction.FullAndOpenReport;
            return LargeFileAction.Abort;
        }

        /// <summary>
        /// Conversion step: fills lastObs80Lines, the OBS80 preview and the check list, and reports
        /// an empty outcome itself. Reduced data still marked in the input box is taken from memory.
        /// </summary>
        private List<string> ConvertInputToObs80(List<ReportItem> report)
        {
            // Reuse needs all three conditions: the reduced flag, the marker still at the start of
            // the box, and lines in memory. Editing the box away from the marker forces a fresh
            // conversion.
            if (currentObs80IsReducedForAnalysis && inputBox.Text.StartsWith(ReducedObs80MemoryMarker, StringComparison.Ordinal) && lastObs80Lines.Count > 0)
            {
                report.Add(new ReportItem { Kind = "Reduktion", ObjectId = "", DateText = "", ObservatoryCode = "", Message = string.Format(CultureInfo.InvariantCulture, "{0:n0} auf Nachtmitten reduzierte OBS80-Zeilen aus dem Speicher ausgewertet.", lastObs80Lines.Count) });
                return lastObs80Lines;
            }
            // Every other path leaves reduced mode, so the large-file check in ConvertInput
            // applies again.
            currentObs80IsReducedForAnalysis = false;
            // The file is read directly only when the last load was OBS80 and the box still holds
            // exactly the marker; after any edit, the box text becomes the input.
            bool fromFile = loadedInputIsObs80File && !string.IsNullOrWhiteSpace(loadedInputFilePath) && string.Equals(inputBox.Text, Obs80FileMarker, StringComparison.Ordinal);
            if (!fromFile) SetInputWindowKindTitle(ObservationConverter.LooksLikeAdesText(inputBox.Text) ? "ADES" : "OBS80");
            ConversionResult conversion;
            using (var progress = new LoadProgressDialog())
            {
                progress.Show(this);
                conversion = fromFile
                    ? ObservationConverter.ConvertObs80File(loadedInputFilePath, appSettings, progress)
                    : ObservationConverter.Convert(inputBox.Text, appSettings, progress);
                // Finish runs only after a normal return. An exception from the converter leaves
                // through the using, which disposes the dialog, and reaches the caller's catch.
                progress.Finish();
            }
            // The full list is kept even though the preview may show only part of it, so saving
            // and analysis see all lines.
            lastObs80Lines = conversion.Obs80Lines;
            report.AddRange(conversion.Report);
            ShowObs80Preview(lastObs80Lines);
            ShowReportRows(report);
            // An empty result clears the calculated views and informs the user, and the empty list
            // still goes back so the callers stop.
            if (lastObs80Lines.Count == 0)
            {
                ClearCalculatedDataViews();
                statusText.Text = "Keine optischen OBS80-Zeilen gefunden.";
                MessageBox.Show(this, "Die Eingabe enthält keine auswertbaren optischen OBS80- oder ADES-Beobachtungen. Details stehen im Fenster Prüfung.", "Umwandeln und auswerten", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            return lastObs80Lines;
        }

        /// <summary>
        /// Analysis step with a cancellable progress dialog. Returns false after a cancel, when
        /// every calculated value has been removed again.
        /// </summary>
        private bool AnalyzeObs80Lines(List<string> lines, List<ReportItem> report)
        {
            AnalysisResult analysis;
            using (var progress = new LoadProgressDialog())
            {
                progress.Show(this);
                // Cancelling surfaces as OperationCanceledException from Analyze, which is caught
                // below.
                progress.EnableCancellation(AnalysisCancellationWarningText());
                try
                {
                    analysis = Obs80AnalysisEngine.Analyze(lines, appSettings, progress);
                }
                catch (OperationCanceledException)
                {
                    // The dialog is closed by hand before the data is cleared; the using still
                    // disposes it on return.
                    if (!progress.IsDisposed) progress.Close();
                    ClearCalculatedDataAfterCancelledAnalysis();
                    RuntimeLog.Info("Werteberechnung vom Anwender abgebrochen.");
                    return false;
                }
                progress.Finish();
            }
            // This method assigns converted only after Analyze has returned, so a cancel never
            // stores partial results here.
            converted = analysis.Records;
            // Analysis messages are appended to the conversion messages, and the list is shown
            // again with both.
            report.AddRange(analysis.Report);
            ShowReportRows(report);
            PopulateTableAndChartsWithProgress(converted);
            UpdateWindowTitles();
            statusText.Text = string.Format(CultureInfo.InvariantCulture, "{0:n0} Beobachtungen ausgewertet, {1:n0} verworfen. Zeitraum: {2}", converted.Count, analysis.RejectedCount, ObservationPeriodText(converted));
            RuntimeLog.Info("Auswertung fertig. Records=" + converted.Count.ToString(CultureInfo.InvariantCulture) + ", Verworfen=" + analysis.RejectedCount.ToString(CultureInfo.InvariantCulture));
            return true;
        }

        private void ShowObs80Preview(List<string> lines)
        {
            // Only TextPreviewLineLimit lines go into the box, plus a note with both counts when
            // lines were left out.
            string text = string.Join("\r\n", lines.Take(TextPreviewLineLimit).ToArray());
            if (lines.Count > TextPreviewLineLimit)
                text += string.Format(CultureInfo.InvariantCulture, "\r\n[Vorschau: {0:n0} von {1:n0} OBS80-Zeilen. Gespeichert werden alle Zeilen.]", TextPreviewLineLimit, lines.Count);
            obs80Box.Text = text;
        }

        private void ShowReportRows(List<ReportItem> items)
        {
            // BeginUpdate, with EndUpdate in finally, keeps the list from redrawing for each row,
            // even when adding a row fails.
            reportList.BeginUpdate();
            try
            {
                reportList.Items.Clear();
                // With a limit of 1000 and 1500 messages, for example, 1000 rows are shown
                // followed by one note about the other 500.
                foreach (ReportItem item in items.Take(ReportListDisplayLimit)) AddReportRow(item);
                if (items.Count > ReportListDisplayLimit)
                    AddReportRow(new ReportItem { Kind = "Hinweis", ObjectId = "", DateText = "", ObservatoryCode = "", Message = string.Format(CultureInfo.InvariantCulture, "{0:n0} weitere Meldungen werden nicht angezeigt.", items.Count - ReportListDisplayLimit) });
            }
            finally
            {
                reportList.EndUpdate();
            }
        }

        private void AddReportRow(ReportItem item)
        {
            // Null items are skipped, and null fields become empty cells.
            if (item == null) return;
            reportList.Items.Add(new ListViewItem(new[] { item.Kind ?? "", item.ObjectId ?? "", item.DateText ?? "", item.ObservatoryCode ?? "", item.Message ?? "" }));
        }

        private void ReduceCurrentObs80ByMenu()
        {
            if (isLoading) return;
            isLoading = true;
            try
            {
                var report = new List<ReportItem>();
                List<string> lines = ConvertInputToObs80(report);
                // Same empty-result rule as in ConvertInput.
                if (lines.Count == 0) return;
                if (MessageBox.Show(this,
                    string.Format(CultureInfo.InvariantCulture, "{0:n0} OBS80-Zeilen auf die mittlere Beobachtung je Objekt und lokaler Beobachtungsnacht reduzieren und neu auswerten?\r\n\r\nDie reduzierten Zeilen werden nur im Speicher gehalten und nicht an WAMO eingereicht.", lines.Count),
                    "OBS80 reduzieren", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                // Input that is already reduced is reduced again, since ConvertInputToObs80
                // returned the lines from memory.
                AnalyzeObs80Lines(ApplyNightMidpointReduction(lines, report), report);
            }
            catch (Exception ex)
            {
                RuntimeLog.Error("OBS80-Reduktion fehlgeschlagen", ex);
                statusText.Text = "OBS80-Reduktion fehlgeschlagen. Details im Log.";
                MessageBox.Show(this, ex.Message, "OBS80 reduzieren", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                isLoading = false;
            }
        }

        private List<string> ApplyNightMidpointReduction(List<string> lines, List<ReportItem> report)
        {
            List<string> reduced = ReduceObs80ToNightMidpoints(lines, appSettings);
            report.Add(new ReportItem { Kind = "Reduktion", ObjectId = "", DateText = "", ObservatoryCode = "", Message = string.Format(CultureInfo.InvariantCulture, "{0:n0} OBS80-Zeilen auf {1:n0} Nachtmitten je Objekt und lokaler Beobachtungsnacht reduziert.", lines.Count, reduced.Count) });
            RuntimeLog.Info("OBS80 auf Nachtmitten reduziert. Zeilen=" + lines.Count.ToString(CultureInfo.InvariantCulture) + ", Reduziert=" + reduced.Count.ToString(CultureInfo.InvariantCulture));
            // From here on the reduced lines are the current data: the flag and the marker make
            // the next ConvertInputToObs80 return them instead of converting the earlier input,
            // whose text is no longer in the box.
            lastObs80Lines = reduced;
            currentObs80IsReducedForAnalysis = true;
            inputBox.Text = ReducedObs80MemoryMarker;
            ShowObs80Preview(reduced);
            return reduced;
        }

        /// <summary>
        /// Keeps the middle observation in time of each object and local observing night; the night
        /// follows from the station's longitude (the settings' longitude for unknown stations).
        /// Lines without a readable time are dropped. The kept lines stay in input order.
        /// </summary>
        private static List<string> ReduceObs80ToNightMidpoints(IEnumerable<string> lines, AnalysisSettings settings)
        {
            // Station longitudes come from the catalog only when the settings enable it; otherwise
            // every line uses the observer longitude from the settings.
            ObservatoryCatalog catalog = settings.UseMpcStationCatalog ? ObservatoryCatalog.LoadDefault() : null;
            var groups = new Dictionary<string, List<DailyObs80Line>>(StringComparer.Ordinal);
            int index = 0;
            foreach (string line in lines)
            {
                ObservationRecord rec = ObservationConverter.ParseObs80(line);
                // The index is counted before the time check, so it matches the input position
                // even when lines are dropped.
                int originalIndex = index++;
                if (!rec.TimeUtc.HasValue) continue;
                ObservatorySite site = catalog == null ? null : catalog.Find(rec.ObservatoryCode);
                DateTime night = ObservationNightDate(rec.TimeUtc.Value, site == null ? settings.ObserverLongitudeDeg : site.LongitudeEastDeg);
                // Lines are grouped per object ID and night date, so the same object on two nights
                // forms two groups; a null ID joins the empty-ID group of its night.
                string key = (rec.ObjectId ?? "") + "|" + night.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                List<DailyObs80Line> group;
                if (!groups.TryGetValue(key, out group)) groups[key] = group = new List<DailyObs80Line>();
                group.Add(new DailyObs80Line { Line = line, TimeUtc = rec.TimeUtc, OriginalIndex = originalIndex });
            }
            // Each group is sorted by time, with ties broken by input position, and element (n -
            // 1) / 2 is kept: 3 lines keep the second, and 4 lines also keep the second, the
            // earlier of the two middle ones. Sorting by OriginalIndex afterwards restores input
            // order, which dictionary enumeration does not promise.
            return groups.Values
                .Select(g => g.OrderBy(x => x.TimeUtc.Value).ThenBy(x => x.OriginalIndex).ElementAt((g.Count - 1) / 2))
                .OrderBy(x => x.OriginalIndex)
                .Select(x => x.Line)
                .ToList();
        }

        /// <summary>
        /// Writes all OBS80 lines held in memory, not the capped preview.
        /// </summary>
        private void SaveObs80()
        {
            // Same re-entry guard as the other entry points.
            if (isLoading) return;
            // Without converted lines, a full ConvertInput runs first, with its dialogs and
            // analysis; if that still yields nothing, saving stops.
            if (lastObs80Lines.Count == 0) ConvertInput();
            if (lastObs80Lines.Count == 0) return;
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = "OBS80 speichern";
                dialog.Filter = "OBS80 (*.txt;*.obs)|*.txt;*.obs|Alle Dateien (*.*)|*.*";
                // Input run.psv gives run_obs80.txt, or run_nachtmitten_obs80.txt for reduced
                // data; with no input name the base is observations.
                string name = string.IsNullOrWhiteSpace(currentInputFileName) ? "observations" : Path.GetFileNameWithoutExtension(currentInputFileName);
                dialog.FileName = name + (currentObs80IsReducedForAnalysis ? "_nachtmitten" : "") + "_obs80.txt";
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // Written as UTF-8 without a byte order mark.
                    File.WriteAllLines(dialog.FileName, lastObs80Lines.ToArray(), new UTF8Encoding(false));
                    statusText.Text = lastObs80Lines.Count.ToString("n0", CultureInfo.InvariantCulture) + " OBS80-Zeilen gespeichert: " + dialog.FileName;
                    RuntimeLog.Info("OBS80 gespeichert: " + dialog.FileName + ", Zeilen=" + lastObs80Lines.Count.ToString(CultureInfo.InvariantCulture));
                }
                catch (Exception ex)
                {
                    RuntimeLog.Error("OBS80 konnte nicht gespeichert werden", ex);
                    MessageBox.Show(this, "OBS80 konnte nicht gespeichert werden:\r\n" + ex.Message, "OBS80 speichern", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// Column names are the keys of GridValue and GridSortValue; header clicks sort gridRecords
        /// directly, so the columns sort programmatically.
        /// </summary>
        private void ConfigureAnalysisGrid()
        {
            // Each entry holds the grid key, the header text and the fill weight; the key must be
            // one that GridValue and GridSortValue know.
            string[][] columns = new[]
            {
                new[] { "ObjectId", "Objekt", "110" }, new[] { "ObjectClass", "Klasse", "90" }, new[] { "Utc", "UTC", "140" },
                new[] { "RaText", "RA h m s", "100" }, new[] { "DecText", "DEC ° ' \"", "100" }, new[] { "RaHours", "RA h", "80" },
                new[] { "RaDeg", "RA °", "80" }, new[] { "DecDeg", "DEC °", "80" }, new[] { "Mag", "Mag", "60" },
                new[] { "Obs", "Obs", "50" }, new[] { "Station", "Station", "150" }, new[] { "SunRa", "Sonne RA h", "80" },
                new[] { "SunDec", "Sonne DEC °", "80" }, new[] { "MoonRa", "Mond RA h", "80" }, new[] { "MoonDec", "Mond DEC °", "80" },
                new[] { "SunElong", "Elong. Sonne °", "80" }, new[] { "OppElong", "Abst. Opposition °", "80" }, new[] { "MoonElong", "Elong. Mond °", "80" },
                new[] { "MoonIllum", "Mondlicht %", "70" }, new[] { "SunAz", "Sonne Az °", "70" }, new[] { "SunAlt", "Sonne Höhe °", "70" },
                new[] { "MoonAz", "Mond Az °", "70" }, new[] { "MoonAlt", "Mond Höhe °", "70" }, new[] { "ObjAz", "Objekt Az °", "70" },
                new[] { "ObjAlt", "Objekt Höhe °", "70" }, new[] { "Note", "Hinweis", "220" }
            };
            // Clearing first keeps a repeated call from duplicating columns.
            analysisGrid.Columns.Clear();
            foreach (string[] column in columns)
            {
                analysisGrid.Columns.Add(new DataGridViewTextBoxColumn
                {
                    Name = column[0],
                    HeaderText = column[1],
                    FillWeight = float.Parse(column[2], CultureInfo.InvariantCulture),
                    MinimumWidth = 40,
                    SortMode = DataGridViewColumnSortMode.Programmatic
                });
            }
        }

        /// <summary>
        /// Sign, degrees, arcminutes and arcseconds with one decimal, e.g. -12.5 gives
        /// "-12 30 00.0"; the twin of FormatRaHms.
        /// </summary>
        private static string FormatDecDms(double? decDeg)
        {
            // Null, NaN and infinite values give empty cell text.
            if (!decDeg.HasValue || double.IsNaN(decDeg.Value) || double.IsInfinity(decDeg.Value))
            {
                return "";
            }
            // Zero and positive values get a plus sign.
            string sign = decDeg.Value < 0d ? "-" : "+";
            double totalDegrees = Math.Abs(decDeg.Value);
            int degrees = (int)Math.Floor(totalDegrees);
            double totalMinutes = (totalDegrees - degrees) * 60d;
            int minutes = (int)Math.Floor(totalMinutes);
            double seconds = (totalMinutes - minutes) * 60d;
            // Seconds that would print as "60.0" are carried into the minute and the degree.
            if (seconds >= 59.95)
            {
                // For example, 10.99999 gives 10 degrees, 59 minutes and 59.964 seconds, which
                // carries over to +11 00 00.0.
                seconds = 0d;
                minutes++;
                if (minutes >= 60)
                {
                    minutes = 0;
                    degrees++;
                }
            }
            // Degrees and minutes are padded to two digits and seconds to 00.0, so 0 gives +00 00
            // 00.0.
            return string.Format(CultureInfo.InvariantCulture, "{0}{1:00} {2:00} {3:00.0}", sign, degrees, minutes, seconds);
        }

        private static string ObservationPeriodText(List<ObservationRecord> records)
        {
            // Null records and records without a time are ignored; the range runs from the
            // earliest to the latest time, whatever the list order.
            List<DateTime> times = (records ?? new List<ObservationRecord>()).Where(x => x != null && x.TimeUtc.HasValue).Select(x => x.TimeUtc.Value).ToList();
            if (times.Count == 0) return "kein Beobachtungszeitraum erkennbar";
            return times.Min().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " bis " + times.Max().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " UTC";
        }

        /// <summary>
        /// Comma-separated enum names, the form ReportSelectionContains and the report wizard read
        /// back; an empty list gives "", which both read as every chart.
        /// </summary>
        private static string SerializeReportChartKinds(List<ReportChartKind> kinds)
        {
            // Repeated kinds are written once, in first-seen order; null gives the empty string.
            return kinds == null ? "" : string.Join(",", kinds.Distinct().Select(x => x.ToString()).ToArray());
        }

        private void OpenLastHtmlReport()
        {
            // The path can be empty before any background report has run; OpenExistingFile reports
            // that case.
            OpenExistingFile(lastBackgroundReportPath, "Der HTML-Bericht ist nicht mehr vorhanden.", "HTML-Bericht ansehen");
        }

        /// <summary>
        /// Opens the file with its associated program; a missing file shows the message and
        /// disables the menu entries that point at it.
        /// </summary>
        private void OpenExistingFile(string path, string missingMessage, string caption)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                UpdateGeneratedFileMenuState();
                MessageBox.Show(this, missingMessage, caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                // Opens the file through the shell; a failure is logged and shown, not thrown.
                NativeMethods.OpenWithShell(path);
            }
            catch (Exception ex)
            {
                RuntimeLog.Error("Datei konnte nicht geöffnet werden: " + path, ex);
                MessageBox.Show(this, "Die Datei konnte nicht geöffnet werden:\r\n" + path + "\r\n\r\n" + ex.Message, caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Copies submission time and delay onto the analysed records whose OBS80 line has the same
        /// cache key; records without a WAMO result keep their values.
        /// </summary>
        private void AttachWamoDeltaToConvertedRecords(List<WamoDeltaRecord> records)
        {
            // Nothing happens before any analysis or when no delay results are given.
            if (converted == null || records == null) return;
            var byKey = new Dictionary<string, WamoDeltaRecord>(StringComparer.Ordinal);
            foreach (WamoDeltaRecord record in records)
            {
                if (record == null) continue;
                string key = WamoDeltaCache.Key(record.RawObs80Line);
                // Lines without a key are skipped, and when two results share a key the later one
                // wins.
                if (key.Length > 0) byKey[key] = record;
            }
            foreach (ObservationRecord rec in converted)
            {
                WamoDeltaRecord hit;
                // A converted record whose key is empty never matches, because empty keys were
                // never stored.
                if (!byKey.TryGetValue(WamoDeltaCache.Key(rec.Obs80Line), out hit)) continue;
                rec.WamoSubmissionUtc = hit.SubmissionUtc;
                rec.WamoDeltaHours = hit.DeltaHours;
            }
        }

        /// <summary>
        /// Hands the records to the 1D-4D charts again so they read the WAMO values; hidden ones are
        /// marked pending as in UpdateCharts.
        /// </summary>
        private void RefreshGenericChartsFromConverted()
        {
            bool hasRecords = converted != null && converted.Count > 0;
            string title = CurrentChartFileName(converted == null ? 0 : converted.Count);
            // These are the window keys of the four generic chart windows.
            foreach (string key in new[] { "generic_1d", "generic_2d", "generic_3d", "generic_4d" })
            {
                // When UpdateDataWindow takes the data, any pending mark is dropped, and the
                // status shows current, or stays empty when there are no records.
                if (UpdateDataWindow(key, converted, title, null, false))
                {
                    pendingWindowRefresh.Remove(key);
                    SetWindowDataStatus(key, hasRecords ? WindowStatusCurrent : "");
                }
                else if (hasRecords)
                {
                    pendingWindowRefresh.Add(key);
                    SetWindowDataStatus(key, WindowStatusPending);
                }
            }
        }
    }
}
