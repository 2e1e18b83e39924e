/*
 * Pushes the current settings and observation records into the analysis grid and the data windows,
 * and starts WAMO submission of the current OBS80 lines. PopulateTableAndChartsWithProgress fills
 * the grid and then calls UpdateCharts. UpdateCharts walks the fixed key list from DataWindowKeys
 * and lets UpdateDataWindow refresh only visible windows. Hidden windows are kept in
 * pendingWindowRefresh until RefreshWindowDataIfNeeded updates them with the visibility check
 * bypassed. WAMO submission first applies its guards, and with the cache enabled it checks
 * 2500-line blocks on a background thread before continuing on the UI thread through
 * ContinueWamoSubmissionAfterCache.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace MpcObsFilmStudio
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Uses invariant culture so decimals always print with a point in any locale. The point
        /// text depends on PointsEqualSize: with equal sizes and min 3 it reads "3.0px gleich";
        /// otherwise, with min 2, max 6 and logarithmic scaling, it reads "2.0-6.0px log".
        /// </summary>
        private void UpdateSettingsStatus()
        {
            statusText.Text = string.Format(CultureInfo.InvariantCulture,
                "Bereit. Auswertung aus OBS80-Spalten. Film: {0} fps, {1}, {2}s, CRF {3}, Endpause {4}s; Sortierung: {5}, Genauigkeit: {6}, Punkt-Mag {7:0.0}-{8:0.0}, Punkt {9}, Klassenfarben {10}, WAMO-Cache {11}, Alt/Az min {12:0.0}°, Großdatei ab {13:n0}, GUI-Schrift {14}‰, Slider {15}.",
                appSettings.MovieFps,
                appSettings.MovieResolution,
                appSettings.MovieLengthSeconds,
                appSettings.MovieCompressionCrf,
                appSettings.MovieEndPauseSeconds,
                appSettings.SortByTime ? "Zeit" : "Eingabereihenfolge",
                appSettings.AccuracyMode == AstronomyAccuracyMode.Fast ? "schnell" : "präzise Näherung",
                appSettings.PointMagnitudeMin,
                appSettings.PointMagnitudeMax,
                appSettings.PointsEqualSize  ? appSettings.PointPixelMin.ToString("0.0", CultureInfo.InvariantCulture) + "px gleich" : appSettings.PointPixelMin.ToString("0.0", CultureInfo.InvariantCulture) + "-" + appSettings.PointPixelMax.ToString("0.0", CultureInfo.InvariantCulture) + "px " + (appSettings.PointSizeLogarithmic ? "log" : "linear"),
                appSettings.UseObjectClassColors ? "an" : "aus",
                appSettings.WamoCacheEnabled ? "an" : "aus",
                appSettings.AltAzMinimumAltitudeDeg,
                appSettings.LargeFileObservationLimit,
                appSettings.ChartFontPermille,
                appSettings.ShowAxisSliders ? "an" : "aus");
        }

        private void ApplyChartSettings()
        {
            // Charts that have not been created yet are null in this array and are skipped by the
            // loop below.
            ScatterChartControl[] scatterCharts = new ScatterChartControl[] {
                magnitudeChart, skyChart, elongationChart, altitudeChart,
                oppositionChart, moonOffsetChart, decAltitudeChart
            };
            foreach (ScatterChartControl chart in scatterCharts)
            {
                if (chart == null) continue;
                chart.SetPointMagnitudeScale(appSettings.PointMagnitudeMin, appSettings.PointMagnitudeMax);
                chart.SetPointPixelScale(appSettings.PointPixelMin, appSettings.PointPixelMax, appSettings.PointSizeLogarithmic, appSettings.PointsEqualSize);
                chart.SetGuiScale(appSettings.ChartFontPermille, appSettings.MovieBasePointPermille);
                // Each chart has its own stored state, keyed by "scatter_" plus its Kind. The Mono
                // flag in that state turns class colors off for that chart even when the global
                // setting is on.
                ChartUiState chartState = ChartUiStateStore.Load("scatter_" + chart.Kind);
                chart.SetPointSizePercent(chartState.PointSizePercent);
                chart.SetObjectClassColors(appSettings.UseObjectClassColors && !chartState.Mono);
                chart.SetPointDensityMode(appSettings.UsePointDensityMode, appSettings.PointDensityThreshold);
                // Only the sky map has a background whose alpha can be set from the stored
                // percentage.
                if (chart.Kind == ChartKind.SkyMap)
                    chart.SetSkyBackgroundAlphaPercent(chartState.SkyBackgroundPercent);
            }
            // The minimum-altitude limit goes only to the two charts that show altitude; the other
            // scatter charts never receive it.
            if (altitudeChart != null) altitudeChart.SetAltAzMinimumAltitude(appSettings.AltAzMinimumAltitudeDeg);
            if (decAltitudeChart != null) decAltitudeChart.SetAltAzMinimumAltitude(appSettings.AltAzMinimumAltitudeDeg);
            // The WAMO delta scatter is not in the array above. It gets class colors and density
            // mode from the global settings only, with no per-chart mono state or point scaling.
            if (wamoDeltaScatter != null)
            {
                wamoDeltaScatter.SetObjectClassColors(appSettings.UseObjectClassColors);
                wamoDeltaScatter.SetPointDensityMode(appSettings.UsePointDensityMode, appSettings.PointDensityThreshold);
            }
            // The generic charts read whatever they need from the whole settings object.
            if (genericOneDChart != null) genericOneDChart.ApplySettings(appSettings);
            if (genericTwoDChart != null) genericTwoDChart.ApplySettings(appSettings);
            if (genericThreeDChart != null) genericThreeDChart.ApplySettings(appSettings);
            if (genericFourDChart != null) genericFourDChart.ApplySettings(appSettings);
        }

        /// <summary>
        /// Static because it reads no instance state; the CRLF pairs give blank lines between
        /// paragraphs in a Windows dialog.
        /// </summary>
        private static string AnalysisCancellationWarningText()
        {
            return "Wenn Sie die Werteberechnung abbrechen, sind die Daten inkonsistent.\r\n\r\n" +
                "Alle bisherigen Berechnungen werden entfernt. Fenster und Grafiken, die auf diesen Daten beruhen, werden nicht benutzt oder angezeigt.\r\n\r\n" +
                "Werteberechnung wirklich abbrechen?";
        }

        /// <summary>
        /// Uses two separate dialogs, so each phase total matches its own work: the row count for
        /// the grid, and the visible-window count for the charts. Null records give the grid phase
        /// a total of 0.
        /// </summary>
        private void PopulateTableAndChartsWithProgress(List<ObservationRecord> records)
        {
            using (LoadProgressDialog progress = new LoadProgressDialog())
            {
                progress.Show(this);
                progress.BeginPhase("Tabellen füllen", records == null ? 0 : records.Count, "Tabellenzeilen");
                PopulateAnalysisGrid(records, progress);
                progress.Finish();
            }

            using (LoadProgressDialog progress = new LoadProgressDialog())
            {
                progress.Show(this);
                progress.BeginPhase("Sichtbare Grafikfenster aktualisieren", ChartUpdateStepCount(), "Fenster");
                UpdateCharts(records, progress);
                progress.Finish();
            }
        }

        /// <summary>
        /// Writes no cell values; it only sets RowCount and replaces gridRecords, the list whose
        /// index lines up with each grid row. Layout is suspended while the rows change.
        /// </summary>
        private void PopulateAnalysisGrid(IEnumerable<ObservationRecord> records, LoadProgressDialog progress = null)
        {
            analysisGrid.SuspendLayout();
            try
            {
                // Clearing the rows before gridRecords is replaced keeps the old rows from being
                // paired with the new list.
                analysisGrid.RowCount = 0;
                // Always builds a new list, so the grid keeps its own copy. An ICollection is
                // copied directly, any other sequence is first materialized with ToList, and null
                // becomes an empty list.
                gridRecords = records == null ? new List<ObservationRecord>() : new List<ObservationRecord>(records as ICollection<ObservationRecord> ?? records.ToList());
                // The whole phase is advanced in one step, because filling the table is a single
                // RowCount assignment.
                if (progress != null) progress.Advance(gridRecords.Count);
                // New data arrives in input order, so any previous sort column and the header
                // glyphs are reset to match.
                gridSortColumn = -1;
                gridSortOrder = SortOrder.None;
                foreach (DataGridViewColumn column in analysisGrid.Columns)
                    column.HeaderCell.SortGlyphDirection = SortOrder.None;
                analysisGrid.RowCount = gridRecords.Count;
                // Without this, the grid could start with a selected row or cell from the earlier
                // data.
                analysisGrid.ClearSelection();
                analysisGrid.CurrentCell = null;
            }
            finally
            {
                // Placed in finally so layout resumes even if setting RowCount throws.
                analysisGrid.ResumeLayout();
            }
            analysisGrid.Invalidate();
        }

        /// <summary>
        /// Counts the windows that UpdateCharts will step for. The minimum of 1 matches the single
        /// step UpdateCharts makes when no window is updated, so the phase total is never zero.
        /// </summary>
        private int ChartUpdateStepCount()
        {
            return Math.Max(1, DataWindowKeys().Count(IsWindowVisibleForDataUpdate));
        }

        private static void StepProgress(LoadProgressDialog progress)
        {
            if (progress != null) progress.Step();
        }

        /// <summary>
        /// Eighteen keys, yielded in the order UpdateCharts visits them. Every key must also have a
        /// case in UpdateDataWindow, or that window is never updated.
        /// </summary>
        private IEnumerable<string> DataWindowKeys()
        {
            yield return "chart_magnitude"; yield return "chart_sky"; yield return "chart_elongation";
            yield return "chart_altaz"; yield return "chart_opposition"; yield return "chart_moon_offset";
            yield return "chart_dec_altitude"; yield return "chart_classes"; yield return "chart_discovery";
            yield return "chart_note1"; yield return "chart_note2"; yield return "chart_magband";
            yield return "orbit_elements"; yield return "generic_1d"; yield return "generic_2d";
            yield return "generic_3d"; yield return "generic_4d"; yield return "aladin";
        }

        private bool IsDataWindowKey(string key)
        {
            // Blank keys are rejected before the lookup, and the comparison ignores case.
            return !string.IsNullOrWhiteSpace(key) && DataWindowKeys().Any(x => string.Equals(x, key, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A window counts only if it is registered in mdiWindows, not disposed, visible and not
        /// minimized. A minimized window is therefore treated as hidden, and its update is
        /// deferred.
        /// </summary>
        private bool IsWindowVisibleForDataUpdate(string key)
        {
            Form window;
            return !string.IsNullOrWhiteSpace(key)
                && mdiWindows.TryGetValue(key, out window)
                && window != null && !window.IsDisposed && window.Visible && window.WindowState != FormWindowState.Minimized;
        }

        /// <summary>
        /// With no converted data, the window's status is cleared and it is no longer pending.
        /// Otherwise a forced update ignores visibility. If that update returns false because the
        /// control is null or the key is unknown, the key stays pending.
        /// </summary>
        private void RefreshWindowDataIfNeeded(string key)
        {
            if (converted == null || converted.Count == 0)
            {
                SetWindowDataStatus(key, "");
                pendingWindowRefresh.Remove(key);
                return;
            }

            if (UpdateDataWindow(key, converted, CurrentChartFileName(converted.Count), null, true))
            {
                pendingWindowRefresh.Remove(key);
                SetWindowDataStatus(key, WindowStatusCurrent);
            }
        }
        /// <summary>
        /// For each key there are three outcomes: updated (marked current), not updated with data
        /// present (marked pending), and not updated with no data (status cleared). For example, 3
        /// visible windows and a non-empty list give updated=3 and 15 pending keys.
        /// </summary>
        private void UpdateCharts(List<ObservationRecord> records, LoadProgressDialog progress = null)
        {
            string title = CurrentChartFileName(records == null ? 0 : records.Count);
            bool hasRecords = records != null && records.Count > 0;
            int updated = 0;
            foreach (string key in DataWindowKeys())
            {
                if (UpdateDataWindow(key, records, title, progress, false))
                {
                    pendingWindowRefresh.Remove(key);
                    // An updated window with an empty list gets an empty status rather than
                    // "current".
                    SetWindowDataStatus(key, hasRecords ? WindowStatusCurrent : "");
                    updated++;
                }
                else if (hasRecords)
                {
                    pendingWindowRefresh.Add(key);
                    SetWindowDataStatus(key, WindowStatusPending);
                }
                else
                {
                    pendingWindowRefresh.Remove(key);
                    SetWindowDataStatus(key, "");
                }
            }
            // Uses up the minimum total of 1 from ChartUpdateStepCount when no window consumed a
            // step.
            if (updated == 0) StepProgress(progress);
            RuntimeLog.Info("Grafikfenster aktualisiert: sichtbar=" + updated.ToString(CultureInfo.InvariantCulture) + ", gesamt=" + DataWindowKeys().Count().ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// With force set, the visibility check is skipped. Returns false for a null control or an
        /// unknown key, and true after the data is set and progress has advanced exactly once.
        /// </summary>
        private bool UpdateDataWindow(string key, List<ObservationRecord> records, string chartTitle, LoadProgressDialog progress, bool force)
        {
            if (!force && !IsWindowVisibleForDataUpdate(key)) return false;
            switch (key)
            {
                case "chart_magnitude": if (magnitudeChart == null) return false; magnitudeChart.SetRecords(records); magnitudeChart.SetCurrentFileName(chartTitle); break;
                case "chart_sky": if (skyChart == null) return false; skyChart.SetRecords(records); skyChart.SetCurrentFileName(chartTitle); break;
                case "chart_elongation": if (elongationChart == null) return false; elongationChart.SetRecords(records); elongationChart.SetCurrentFileName(chartTitle); break;
                case "chart_altaz":
                    if (altitudeChart == null) return false;
                    altitudeChart.SetCurrentFileName(chartTitle);
                    // Counts distinct stations after trimming, ignoring case and blank codes. So
                    // "568" and " 568 " count as one, while "568" and "F51" count as two.
                    int altObservatoryCount = records == null ? 0 : records.Select(x => (x.ObservatoryCode ?? "").Trim()).Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Count();
                    // With several stations the chart is cleared and shows the disabled message.
                    // The warning box appears only once per input file name, which is remembered
                    // in multiStationAltAzWarningFile.
                    if (altObservatoryCount > 1)
                    {
                        altitudeChart.SetDisabledMessage("Azimut/Höhe entfällt: mehrere Stationen in den Eingabedaten.");
                        altitudeChart.SetRecords(new List<ObservationRecord>());
                        if (!string.Equals(multiStationAltAzWarningFile, currentInputFileName ?? "", StringComparison.OrdinalIgnoreCase))
                        {
                            multiStationAltAzWarningFile = currentInputFileName ?? "";
                            MessageBox.Show(this, "Die Datei enthält Beobachtungen mehrerer Stationen. Die Grafik Azimut/Höhe wird deshalb nicht gemischt angezeigt.", "Mehrere Stationen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                    }
                    else
                    {
                        // Removes any earlier disabled message, so a single-station file shows its
                        // data again.
                        altitudeChart.SetDisabledMessage("");
                        altitudeChart.SetRecords(records);
                    }
                    break;
                case "chart_opposition": if (oppositionChart == null) return false; oppositionChart.SetRecords(records); oppositionChart.SetCurrentFileName(chartTitle); break;
                case "chart_moon_offset": if (moonOffsetChart == null) return false; moonOffsetChart.SetRecords(records); moonOffsetChart.SetCurrentFileName(chartTitle); break;
                case "chart_dec_altitude": if (decAltitudeChart == null) return false; decAltitudeChart.SetRecords(records); decAltitudeChart.SetCurrentFileName(chartTitle); break;
                // Class colors are set before the records are passed in.
                case "chart_classes": if (classHistogram == null) return false; classHistogram.SetObjectClassColors(appSettings.UseObjectClassColors); classHistogram.SetRecords(records); break;
                case "chart_discovery": if (discoveryHistogram == null) return false; discoveryHistogram.SetRecords(records); break;
                case "chart_note1": if (note1Histogram == null) return false; note1Histogram.SetRecords(records); break;
                case "chart_note2": if (note2Histogram == null) return false; note2Histogram.SetRecords(records); break;
                case "chart_magband": if (magBandHistogram == null) return false; magBandHistogram.SetRecords(records); break;
                // The row limit falls back to TextPreviewLineLimit when appSettings is null.
                case "orbit_elements": if (orbitElementsGrid == null) return false; orbitElementsGrid.SetCurrentFileName(chartTitle); orbitElementsGrid.SetRecords(records, appSettings == null ? TextPreviewLineLimit : appSettings.ObjectClassListLimit); break;
                case "generic_1d": if (genericOneDChart == null) return false; genericOneDChart.SetCurrentFileName(chartTitle); genericOneDChart.SetRecords(records); break;
                case "generic_2d": if (genericTwoDChart == null) return false; genericTwoDChart.SetCurrentFileName(chartTitle); genericTwoDChart.SetRecords(records); break;
                case "generic_3d": if (genericThreeDChart == null) return false; genericThreeDChart.SetCurrentFileName(chartTitle); genericThreeDChart.SetRecords(records); break;
                case "generic_4d": if (genericFourDChart == null) return false; genericFourDChart.SetCurrentFileName(chartTitle); genericFourDChart.SetRecords(records); break;
                // This key feeds the records to celestialServer and then reloads both sky views.
                case "aladin": if (celestialServer == null) return false; celestialServer.SetRecords(records); ReloadD3Celestial(); ReloadAladin(); break;
                default: return false;
            }
            // One step for each updated window, matching the count from ChartUpdateStepCount.
            StepProgress(progress);
            return true;
        }
        /// <summary>
        /// Empties both WAMO charts and sets their title as for zero records.
        /// </summary>
        private void ClearWamoCharts()
        {
            if (wamoDeltaScatter != null)
            {
                wamoDeltaScatter.SetRecords(new List<WamoDeltaRecord>());
                wamoDeltaScatter.SetCurrentFileName(CurrentChartFileName(0));
            }
            if (wamoDeltaHistogram != null)
            {
                wamoDeltaHistogram.SetRecords(new List<WamoDeltaRecord>());
                wamoDeltaHistogram.SetCurrentFileName(CurrentChartFileName(0));
            }
        }

        /// <summary>
        /// Refuses to run during loading and for reduced night-mean data. Reduced data is detected
        /// by a flag or by the marker at the start of the input, compared ordinally.
        /// </summary>
        private void SubmitCurrentObs80ToWamo()
        {
            if (isLoading)
            {
                MessageBox.Show(this, "Während Einlesen, Umwandlung oder Analyse läuft, kann WAMO nicht gestartet werden.", "WAMO", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (currentObs80IsReducedForAnalysis || inputBox.Text.StartsWith(ReducedObs80MemoryMarker, StringComparison.Ordinal))
            {
                MessageBox.Show(this,
                    "Diese OBS80-Daten sind gemittelte Nachtmitten je Objekt/Nacht und keine realen Beobachtungen.\r\n\r\n" +
                    "Sie werden deshalb nicht an WAMO eingereicht. WAMO würde solche künstlichen Zeilen voraussichtlich als \"nicht gefunden\" melden. Bitte die ursprüngliche OBS80-Datei laden oder erneut ohne manuelle Reduktion arbeiten.",
                    "WAMO nicht möglich", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // With no OBS80 lines, the input is converted first. If that still yields nothing, it
            // returns without a message.
            if (lastObs80Lines.Count == 0)
            {
                ConvertInput();
                if (lastObs80Lines.Count == 0) return;
            }
            // Blank lines are dropped before submission, and the count is checked again after
            // that.
            List<string> lines = lastObs80Lines.Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
            if (lines.Count == 0)
            {
                MessageBox.Show(this, "Es sind keine OBS80-Zeilen für WAMO vorhanden.", "WAMO", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The precheck continues the submission asynchronously on its own, so returning here
            // keeps ContinueWamoSubmissionAfterCache from running twice.
            if (appSettings.WamoCacheEnabled)
            {
                RunWamoCachePrecheck(lines, currentInputFileName);
                return;
            }

            // Without the cache, the submission continues at once with no cached hits and no
            // exception.
            ContinueWamoSubmissionAfterCache(lines, currentInputFileName, new List<WamoDeltaRecord>(), null);
        }

        /// <summary>
        /// The dialog is shown modeless on the UI thread while a worker thread checks the blocks.
        /// The results, or the exception, are passed back through BeginInvoke, which closes the
        /// dialog and continues the submission. A cancellation arrives as an
        /// OperationCanceledException in cacheException.
        /// </summary>
        private void RunWamoCachePrecheck(List<string> lines, string snapshotFile)
        {
            List<List<string>> cacheBlocks = SplitWamoCacheBlocks(lines);
            WamoProgressDialog progress = new WamoProgressDialog(lines == null ? 0 : lines.Count, cacheBlocks.Count);
            progress.SetCacheOnlyMode();
            progress.Show(this);
            // Shows block 1 with the size of the first block before the worker starts, so the
            // dialog is not blank at first.
            progress.SetBlock(1, cacheBlocks.Count, cacheBlocks.Count == 0 ? 0 : cacheBlocks[0].Count);
            progress.Pulse();
            statusText.Text = "WAMO Cache wird im Hintergrund geprüft...";
            RuntimeLog.Info("WAMO Cache-only Vorprüfung gestartet. Lines=" + (lines == null ? 0 : lines.Count).ToString(CultureInfo.InvariantCulture) + ", Blocks=" + cacheBlocks.Count.ToString(CultureInfo.InvariantCulture) + ", Cache=" + WamoDeltaCache.SharedCachePath);
            Thread worker = new Thread(delegate()
            {
                List<WamoDeltaRecord> cachedRecords = null;
                Exception cacheException = null;
                try
                {
                    cachedRecords = RunWamoCacheOnlyBlocks(cacheBlocks, snapshotFile, progress);
                }
                catch (Exception ex)
                {
                    cacheException = ex;
                }
                // Skips marshalling once the form is disposed. The empty catch covers the form
                // closing between this check and BeginInvoke.
                if (IsDisposed) return;
                try
                {
                    BeginInvoke(new MethodInvoker(delegate()
                    {
                        if (!progress.IsDisposed) progress.Close();
                        // A failed run leaves cachedRecords null, so an empty list is passed
                        // instead, together with the exception.
                        ContinueWamoSubmissionAfterCache(lines, snapshotFile, cachedRecords ?? new List<WamoDeltaRecord>(), cacheException);
                    }));
                }
                catch { }
            });
            // As a background thread, it does not keep the process alive after the form closes.
            // The STA apartment is set before Start, as it must be.
            worker.IsBackground = true;
            worker.SetApartmentState(ApartmentState.STA);
            worker.Start();
        }

        /// <summary>
        /// Splits the non-blank lines into blocks of at most 2500. For example, 6000 lines give
        /// blocks of 2500, 2500 and 1000. Empty or null input gives one empty block, so callers
        /// always have at least one.
        /// </summary>
        private static List<List<string>> SplitWamoCacheBlocks(List<string> lines)
        {
            List<List<string>> blocks = new List<List<string>>();
            List<string> clean = lines == null ? new List<string>() : lines.Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
            for (int offset = 0; offset < clean.Count; offset += 2500)
                blocks.Add(clean.Skip(offset).Take(Math.Min(2500, clean.Count - offset)).ToList());
            if (blocks.Count == 0) blocks.Add(new List<string>());
            return blocks;
        }

        /// <summary>
        /// Runs the blocks one after another and joins their hits in block order. A null block is
        /// treated as empty, and a null result as no hits.
        /// </summary>
        private static List<WamoDeltaRecord> RunWamoCacheOnlyBlocks(List<List<string>> blocks, string snapshotFile, WamoProgressDialog progress)
        {
            if (blocks == null || blocks.Count == 0) blocks = new List<List<string>>() { new List<string>() };
            List<WamoDeltaRecord> all = new List<WamoDeltaRecord>();
            for (int b = 0; b < blocks.Count; b++)
            {
                // Cancellation is checked only between blocks, so a block that has started always
                // finishes. The exception reaches the worker's catch in RunWamoCachePrecheck.
                if (progress != null && progress.CancelRequested) throw new OperationCanceledException("WAMO Cache-Prüfung wurde vom Anwender abgebrochen.");
                List<string> block = blocks[b] ?? new List<string>();
                if (progress != null) progress.SetBlock(b + 1, blocks.Count, block.Count);
                RuntimeLog.Info("WAMO Cache-only Block gestartet. Block=" + (b + 1).ToString(CultureInfo.InvariantCulture) + "/" + blocks.Count.ToString(CultureInfo.InvariantCulture) + ", Zeilen=" + block.Count.ToString(CultureInfo.InvariantCulture));
                List<WamoDeltaRecord> records = WamoApiRunner.RunCacheOnly(block, snapshotFile, progress) ?? new List<WamoDeltaRecord>();
                all.AddRange(records);
                RuntimeLog.Info("WAMO Cache-only Block fertig. Block=" + (b + 1).ToString(CultureInfo.InvariantCulture) + "/" + blocks.Count.ToString(CultureInfo.InvariantCulture) + ", Treffer=" + records.Count.ToString(CultureInfo.InvariantCulture));
            }
            return all;
        }
    }
}
