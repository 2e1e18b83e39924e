/*
 * Sends OBS80 lines to the WAMO command-line tool and drives the virtual analysis grid.
 * ContinueWamoSubmissionAfterCache drops lines that already have cached delta records, asks the
 * user for confirmation and splits the remaining lines with SplitWamoBlocks. It then runs each
 * block through WamoApiRunner on a background thread and marshals the combined records back to the
 * UI thread for the charts. The grid side reads cells from gridRecords through GridValue, and
 * header clicks re-sort that same list through GridSortValue and CompareGridValues. The header
 * sort state lives in gridSortColumn/gridSortOrder, and the blink colours for notes come from
 * blinkState.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace MpcObsFilmStudio
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Runs on the UI thread once the cache-only pre-check has finished, with its records or
        /// its exception. If the cache covers every line, it shows the cached records and returns.
        /// Otherwise it asks the user, starts a worker thread and returns at once; the charts are
        /// updated later through BeginInvoke.
        /// </summary>
        private void ContinueWamoSubmissionAfterCache(List<string> lines, string snapshotFile, List<WamoDeltaRecord> cachedRecordsForDisplay, Exception cacheException)
        {
            // Null inputs are treated as empty lists, so the counts, LINQ calls and Concat below
            // never see null.
            lines = lines ?? new List<string>();
            cachedRecordsForDisplay = cachedRecordsForDisplay ?? new List<WamoDeltaRecord>();
            // Stays as the full input when the pre-check failed or the cache is disabled, so every
            // line then goes to the CLI.
            List<string> linesToSubmit = lines;
            int cachedCount = 0;

            // A failed pre-check is logged but does not stop the run. cachedCount stays 0 and
            // nothing is filtered out.
            if (cacheException != null)
            {
                RuntimeLog.Error("WAMO Cache-only Vorprüfung fehlgeschlagen; WAMO-CLI wird normal gestartet", cacheException);
            }
            else if (appSettings.WamoCacheEnabled)
            {
                // Builds keys from the records, not from the lines, so a line with several cached
                // records counts once. For example, 3 records for 2 distinct lines give
                // CacheHits=2 and Records=3.
                HashSet<string> cachedKeys = new HashSet<string>(
                    cachedRecordsForDisplay.Select(x => WamoDeltaCache.Key(x.RawObs80Line)).Distinct(StringComparer.Ordinal),
                    StringComparer.Ordinal);
                cachedCount = cachedKeys.Count;
                // Keeps the input order and drops every line whose key is cached, including
                // repeated copies of the same line.
                linesToSubmit = lines.Where(x => !cachedKeys.Contains(WamoDeltaCache.Key(x))).ToList();
                RuntimeLog.Info("WAMO Cache-only Vorprüfung fertig. Lines=" + lines.Count.ToString(CultureInfo.InvariantCulture)
                    + ", CacheHits=" + cachedCount.ToString(CultureInfo.InvariantCulture)
                    + ", Records=" + cachedRecordsForDisplay.Count.ToString(CultureInfo.InvariantCulture));

                // Nothing new to submit: the cached records are shown directly, with no question,
                // no progress dialog and no thread.
                if (linesToSubmit.Count == 0)
                {
                    AttachWamoDeltaToConvertedRecords(cachedRecordsForDisplay);
                    RefreshGenericChartsFromConverted();
                    wamoDeltaScatter.SetCurrentFileName(CurrentChartFileName(cachedRecordsForDisplay.Count));
                    wamoDeltaHistogram.SetCurrentFileName(CurrentChartFileName(cachedRecordsForDisplay.Count));
                    wamoDeltaScatter.SetRecords(cachedRecordsForDisplay);
                    wamoDeltaHistogram.SetRecords(cachedRecordsForDisplay);
                    statusText.Text = string.Format(CultureInfo.InvariantCulture, "WAMO vollständig aus lokalem Cache: {0:n0} OBS80-Zeilen bekannt, {1:n0} Delta-Werte, keine neue Einreichung.", lines.Count, cachedRecordsForDisplay.Count);
                    RuntimeLog.Info("WAMO vollständig aus lokalem Cache. Lines=" + lines.Count.ToString(CultureInfo.InvariantCulture)
                        + ", Records=" + cachedRecordsForDisplay.Count.ToString(CultureInfo.InvariantCulture));
                    return;
                }
            }

            List<List<string>> wamoBlocks = SplitWamoBlocks(linesToSubmit);
            // Only used in the confirmation text; an empty block list reports 0 instead of calling
            // Max on an empty sequence.
            int largestBlock = wamoBlocks.Count == 0 ? 0 : wamoBlocks.Max(x => x.Count);

            string question = string.Format(CultureInfo.InvariantCulture,
                "{0:n0} OBS80-Zeilen mit der WAMO-CLI prüfen?\r\n\r\nGesamt in Datei: {1:n0}. Im lokalen aktiven Cache sofort gefunden: {2:n0}. Cache: {3} ({4}).\r\nCLI-Aufrufe: {5:n0}, größter Aufruf: {6:n0} OBS80-Zeilen.\r\n\r\nDie WAMO-CLI verwendet zuerst den lokalen aktiven Cache und fragt nur fehlende Daten online nach. Das kann lange dauern; Treffer werden durch die CLI sofort gecacht.",
                linesToSubmit.Count, lines.Count, cachedCount, appSettings.WamoCacheEnabled ? "an" : "aus", WamoDeltaCache.SharedCachePath, wamoBlocks.Count, largestBlock);
            // Any answer other than Yes ends the method. Nothing is submitted, and in this path
            // the cached records are not shown either.
            if (MessageBox.Show(this, question, "WAMO Einreichung", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }

            // The dialog is shared with the worker thread. The worker reads CancelRequested,
            // reports block numbers and passes the dialog on to WamoApiRunner.
            WamoProgressDialog progress = new WamoProgressDialog(linesToSubmit.Count, wamoBlocks.Count);
            progress.Show(this);
            statusText.Text = "WAMO läuft: " + linesToSubmit.Count.ToString("n0", CultureInfo.InvariantCulture) + " neue OBS80-Zeilen werden eingereicht...";
            RuntimeLog.Info("WAMO gestartet. Neu=" + linesToSubmit.Count.ToString(CultureInfo.InvariantCulture) + ", CacheHits=" + cachedCount.ToString(CultureInfo.InvariantCulture));

            // All CLI work happens here, off the UI thread. Every access to controls goes back
            // through BeginInvoke.
            Thread worker = new Thread(() =>
            {
                try
                {
                    List<WamoDeltaRecord> freshRecords = new List<WamoDeltaRecord>();
                    for (int blockIndex = 0; blockIndex < wamoBlocks.Count; blockIndex++)
                    {
                        // Cancellation is checked only between blocks, so a block already running
                        // completes first. The exception routes the cancel into the catch below,
                        // which shows its message.
                        if (progress.CancelRequested)
                        {
                            throw new OperationCanceledException("WAMO wurde vom Anwender abgebrochen.");
                        }
                        List<string> block = wamoBlocks[blockIndex];
                        progress.SetBlock(blockIndex + 1, wamoBlocks.Count, block.Count);
                        // Blocks run strictly one after another, and freshRecords grows in block
                        // order.
                        List<WamoDeltaRecord> blockRecords = WamoApiRunner.Run(block, snapshotFile, progress, appSettings.WamoCacheEnabled);
                        freshRecords.AddRange(blockRecords);
                        // Each block is cached as soon as it returns, so finished blocks stay
                        // cached even if a later block fails or the user cancels.
                        if (appSettings.WamoCacheEnabled)
                        {
                            WamoDeltaCache.StoreBlockResult(block, blockRecords);
                            RuntimeLog.Info("WAMO Block sofort gecacht. Block=" + (blockIndex + 1).ToString(CultureInfo.InvariantCulture)
                                + "/" + wamoBlocks.Count.ToString(CultureInfo.InvariantCulture)
                                + ", Zeilen=" + block.Count.ToString(CultureInfo.InvariantCulture)
                                + ", Records=" + blockRecords.Count.ToString(CultureInfo.InvariantCulture));
                        }
                    }

                    // Cached records come first, then fresh records in block order. This is the
                    // set handed to both charts and to the converted records.
                    List<WamoDeltaRecord> records = cachedRecordsForDisplay.Concat(freshRecords).ToList();
                    // Skips the UI update when the main form has already been disposed, since
                    // BeginInvoke needs a live window handle.
                    if (!IsDisposed)
                    {
                        BeginInvoke(new MethodInvoker(() =>
                        {
                            // The user may already have closed the progress dialog, so it is only
                            // closed here if it still exists.
                            if (!progress.IsDisposed)
                            {
                                progress.Close();
                            }
                            AttachWamoDeltaToConvertedRecords(records);
                            RefreshGenericChartsFromConverted();
                            wamoDeltaScatter.SetCurrentFileName(CurrentChartFileName(records.Count));
                            wamoDeltaHistogram.SetCurrentFileName(CurrentChartFileName(records.Count));
                            wamoDeltaScatter.SetRecords(records);
                            wamoDeltaHistogram.SetRecords(records);
                            statusText.Text = string.Format(CultureInfo.InvariantCulture, "WAMO fertig: {0:n0} Delta-Werte, {1:n0} neue Zeilen, {2:n0} Cache-Hits.", records.Count, linesToSubmit.Count, cachedCount);
                            RuntimeLog.Info("WAMO fertig. DeltaRecords=" + records.Count.ToString(CultureInfo.InvariantCulture) + ", Fresh=" + freshRecords.Count.ToString(CultureInfo.InvariantCulture));
                        }));
                    }
                }
                catch (Exception ex)
                {
                    RuntimeLog.Error("WAMO fehlgeschlagen", ex);
                    if (!IsDisposed)
                    {
                        BeginInvoke(new MethodInvoker(() =>
                        {
                            if (!progress.IsDisposed)
                            {
                                progress.Close();
                            }
                            statusText.Text = "WAMO fehlgeschlagen. Details im Log.";
                            MessageBox.Show(this, ex.Message, "WAMO fehlgeschlagen", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        }));
                    }
                }
            });
            // As a background thread it does not keep the process alive when the application
            // exits. It is also set to a single-threaded apartment before starting.
            worker.IsBackground = true;
            worker.SetApartmentState(ApartmentState.STA);
            worker.Start();
        }

        /// <summary>
        /// Splits lines into consecutive blocks, by default ReportListDisplayLimit lines each. If
        /// that would give more than 10 blocks, the size becomes ceil(total/10), capped at 30000.
        /// For example, 250000 lines give 25000 per block and 10 blocks, while 400000 lines hit the
        /// cap and give 14 blocks, the last one with 10000 lines.
        /// </summary>
        private static List<List<string>> SplitWamoBlocks(List<string> lines)
        {
            List<string> source = lines ?? new List<string>();
            int total = source.Count;
            // Empty or null input gives an empty block list, which the caller reports as 0 CLI
            // calls.
            if (total == 0)
            {
                return new List<List<string>>();
            }
            int blockSize = ReportListDisplayLimit;
            if ((int)Math.Ceiling((double)total / blockSize) > 10)
            {
                blockSize = Math.Min(30000, (int)Math.Ceiling(total / 10d));
            }
            List<List<string>> blocks = new List<List<string>>();
            for (int start = 0; start < total; start += blockSize)
            {
                // The last block takes the remainder, so blocks together hold every line exactly
                // once and in order.
                blocks.Add(source.GetRange(start, Math.Min(blockSize, total - start)));
            }
            return blocks;
        }

        /// <summary>
        /// Repaints only the Note column, so that CellFormatting runs again with the current
        /// blinkState.
        /// </summary>
        private void ApplyBlinkStyle()
        {
            if (analysisGrid == null || analysisGrid.Columns.Count == 0)
            {
                return;
            }
            analysisGrid.InvalidateColumn(analysisGrid.Columns["Note"].Index);
        }

        /// <summary>
        /// Takes over comparison only when both cell values parse as invariant-culture numbers.
        /// Otherwise Handled stays false and the grid uses its own comparison.
        /// </summary>
        private void AnalysisGridSortCompare(object sender, DataGridViewSortCompareEventArgs e)
        {
            double left, right;
            if (double.TryParse(Convert.ToString(e.CellValue1), NumberStyles.Float, CultureInfo.InvariantCulture, out left)
                && double.TryParse(Convert.ToString(e.CellValue2), NumberStyles.Float, CultureInfo.InvariantCulture, out right))
            {
                e.SortResult = left.CompareTo(right);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Supplies cell values on demand from gridRecords by column name. Indices outside the
        /// record list or the column collection leave the value unset.
        /// </summary>
        private void AnalysisGridCellValueNeeded(object sender, DataGridViewCellValueEventArgs e)
        {
            if (e.RowIndex < 0 || e.RowIndex >= gridRecords.Count || e.ColumnIndex < 0 || e.ColumnIndex >= analysisGrid.Columns.Count)
            {
                return;
            }
            e.Value = GridValue(gridRecords[e.RowIndex], analysisGrid.Columns[e.ColumnIndex].Name);
        }

        /// <summary>
        /// Styles whole rows from the record. A blinking note alternates between red on yellow and
        /// white on red, following blinkState on each repaint.
        /// </summary>
        private void AnalysisGridCellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            if (e.RowIndex < 0 || e.RowIndex >= gridRecords.Count)
            {
                return;
            }
            ObservationRecord rec = gridRecords[e.RowIndex];
            e.CellStyle.BackColor = rec.RowBackColor;
            if (rec.StrikeObservation && strikeGridFont != null)
            {
                e.CellStyle.Font = strikeGridFont;
            }
            if (analysisGrid.Columns[e.ColumnIndex].Name == "Note" && rec.BlinkNote)
            {
                e.CellStyle.ForeColor = blinkState ? Color.Red : Color.White;
                e.CellStyle.BackColor = blinkState ? Color.Yellow : Color.Red;
            }
        }

        /// <summary>
        /// Left clicks sort gridRecords itself rather than grid rows.
        /// </summary>
        private void AnalysisGridColumnHeaderMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            // Mono raises CellMouseDown for data cells only, so a header's right click opens the column menu here.
            if (e.Button == MouseButtons.Right) AnalysisGridCellMouseDown(sender, e);
            if (e.Button != MouseButtons.Left)
            {
                return;
            }
            if (e.ColumnIndex < 0 || e.ColumnIndex >= analysisGrid.Columns.Count || gridRecords.Count == 0)
            {
                return;
            }
            SortOrder order = SortOrder.Ascending;
            // A second click on the column currently sorted ascending flips it to descending.
            // Every other click starts ascending.
            if (gridSortColumn == e.ColumnIndex && gridSortOrder == SortOrder.Ascending)
            {
                order = SortOrder.Descending;
            }
            string columnName = analysisGrid.Columns[e.ColumnIndex].Name;
            // List.Sort is not stable, so records with equal keys may change their relative order
            // between sorts.
            gridRecords.Sort((a, b) =>
            {
                int result = CompareGridValues(GridSortValue(a, columnName), GridSortValue(b, columnName));
                return order == SortOrder.Descending ? -result : result;
            });
            // Clears every glyph first, so only the sorted column shows an arrow.
            foreach (DataGridViewColumn column in analysisGrid.Columns)
            {
                column.HeaderCell.SortGlyphDirection = SortOrder.None;
            }
            analysisGrid.Columns[e.ColumnIndex].HeaderCell.SortGlyphDirection = order;
            gridSortColumn = e.ColumnIndex;
            gridSortOrder = order;
            // The list was reordered in place, so the grid is repainted to fetch values for the
            // new row order.
            analysisGrid.Invalidate();
        }

        /// <summary>
        /// Only right clicks on the header row (RowIndex -1) of a valid column open the column
        /// menu. The menu is placed at the cursor in grid coordinates.
        /// </summary>
        private void AnalysisGridCellMouseDown(object sender, DataGridViewCellMouseEventArgs e)
        {
            if (e.Button != MouseButtons.Right || e.RowIndex != -1 || e.ColumnIndex < 0 || e.ColumnIndex >= analysisGrid.Columns.Count)
            {
                return;
            }
            ShowAnalysisGridColumnMenu(e.ColumnIndex, analysisGrid.PointToClient(Cursor.Position));
        }

        /// <summary>
        /// The context menu is built on first use and reused afterwards. It is rebuilt only if it
        /// has been disposed, so its handlers are attached once.
        /// </summary>
        private void ShowAnalysisGridColumnMenu(int columnIndex, Point location)
        {
            if (analysisGridColumnMenu == null || analysisGridColumnMenu.IsDisposed)
            {
                analysisGridColumnMenu = new ContextMenuStrip();

                ToolStripMenuItem chooseItem = new ToolStripMenuItem("Spalten auswählen...");
                chooseItem.ToolTipText = "Öffnet eine Liste aller Tabellenspalten. Haken zeigen sichtbare Spalten.";
                chooseItem.Click += (sender, args) =>
                {
                    // The menu is closed first and the chooser is posted with BeginInvoke, so the
                    // modal dialog opens after the click handling has finished.
                    analysisGridColumnMenu.Close(ToolStripDropDownCloseReason.ItemClicked);
                    BeginInvoke(new MethodInvoker(ShowAnalysisGridColumnChooser));
                };
                analysisGridColumnMenu.Items.Add(chooseItem);

                ToolStripMenuItem showAllItem = new ToolStripMenuItem("Alle Spalten einblenden");
                showAllItem.ToolTipText = "Zeigt alle zuvor ausgeblendeten Tabellenspalten wieder an.";
                showAllItem.Click += (sender, args) =>
                {
                    foreach (DataGridViewColumn column in analysisGrid.Columns)
                    {
                        column.Visible = true;
                    }
                    analysisGrid.ClearSelection();
                    analysisGrid.CurrentCell = null;
                };
                analysisGridColumnMenu.Items.Add(showAllItem);
            }
            analysisGridColumnMenu.Show(analysisGrid, location);
        }

        /// <summary>
        /// A modal dialog for choosing columns. It changes only the Visible flag of each column, so
        /// the record data is left as it is.
        /// </summary>
        private void ShowAnalysisGridColumnChooser()
        {
            using (Form dialog = new Form())
            {
                dialog.Text = "Tabellenspalten";
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.FormBorderStyle = FormBorderStyle.SizableToolWindow;
                dialog.MinimizeBox = false;
                dialog.MaximizeBox = false;
                dialog.ShowInTaskbar = false;
                dialog.ClientSize = new Size(360, 430);
                dialog.Font = new Font("Segoe UI", 9f);

                Label hint = new Label
                {
                    Dock = DockStyle.Top,
                    Height = 42,
                    Padding = new Padding(8, 7, 8, 4),
                    Text = "Haken setzen für sichtbare Spalten. Die Daten bleiben intern erhalten."
                };
                CheckedListBox list = new CheckedListBox
                {
                    Dock = DockStyle.Fill,
                    CheckOnClick = true,
                    IntegralHeight = false,
                    HorizontalScrollbar = true
                };
                // Orders the columns by DisplayIndex so the list matches the on-screen order. List
                // item i always corresponds to columns[i], which the loop at the end relies on.
                List<DataGridViewColumn> columns = analysisGrid.Columns.Cast<DataGridViewColumn>().OrderBy(x => x.DisplayIndex).ToList();
                foreach (DataGridViewColumn column in columns)
                {
                    list.Items.Add(column.HeaderText, column.Visible);
                }

                FlowLayoutPanel buttonPanel = new FlowLayoutPanel
                {
                    Dock = DockStyle.Bottom,
                    Height = 38,
                    FlowDirection = FlowDirection.RightToLeft,
                    Padding = new Padding(6)
                };
                Button okButton = new Button { Text = "OK", Width = 82, DialogResult = DialogResult.OK, FlatStyle = FlatStyle.System };
                Button cancelButton = new Button { Text = "Abbrechen", Width = 92, DialogResult = DialogResult.Cancel, FlatStyle = FlatStyle.System };
                Button allButton = new Button { Text = "Alle", Width = 82, FlatStyle = FlatStyle.System };
                allButton.Click += (sender, args) =>
                {
                    for (int i = 0; i < list.Items.Count; i++)
                    {
                        list.SetItemChecked(i, true);
                    }
                };
                buttonPanel.Controls.Add(okButton);
                buttonPanel.Controls.Add(cancelButton);
                buttonPanel.Controls.Add(allButton);

                // The fill list is added first, so the bottom panel and top hint added after it
                // are laid out first and the list takes the remaining space.
                dialog.Controls.Add(list);
                dialog.Controls.Add(buttonPanel);
                dialog.Controls.Add(hint);
                dialog.AcceptButton = okButton;
                dialog.CancelButton = cancelButton;

                // Cancel or closing the window leaves every column unchanged. The using block
                // disposes the dialog on every path.
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                // An all-unchecked list is rejected with a message, so at least one column always
                // stays visible.
                if (list.CheckedItems.Count == 0)
                {
                    MessageBox.Show(this, "Mindestens eine Spalte muss sichtbar bleiben.", "Tabellenspalten", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return;
                }
                for (int i = 0; i < columns.Count; i++)
                {
                    columns[i].Visible = list.GetItemChecked(i);
                }
                analysisGrid.ClearSelection();
                analysisGrid.CurrentCell = null;
            }
        }

        /// <summary>
        /// Null sorts after any value when ascending. Because the header sort negates the result,
        /// null sorts first when descending.
        /// </summary>
        private static int CompareGridValues(IComparable a, IComparable b)
        {
            if (a == null && b == null)
            {
                return 0;
            }
            if (a == null)
            {
                return 1;
            }
            if (b == null)
            {
                return -1;
            }
            return a.CompareTo(b);
        }

        /// <summary>
        /// Boxes a present value as double and turns a missing value into null, which
        /// CompareGridValues places at the end.
        /// </summary>
        private static IComparable SortNumber(double? value)
        {
            return value.HasValue ? (IComparable)value.Value : null;
        }

        /// <summary>
        /// Divides degrees by 15 to get hours, for example 180° becomes 12 h.
        /// </summary>
        private static IComparable SortHours(double? degrees)
        {
            return degrees.HasValue ? (IComparable)(degrees.Value / 15d) : null;
        }

        /// <summary>
        /// Returns typed sort keys, so numeric columns sort by value and Utc sorts by DateTime, not
        /// by displayed text. RaText and DecText sort by their degree values. Text columns map null
        /// to "", so empty text sorts first in ascending order, unlike missing numbers. Unknown
        /// columns all return "" and compare as equal.
        /// </summary>
        private static IComparable GridSortValue(ObservationRecord rec, string columnName)
        {
            switch (columnName)
            {
                case "Utc":
                    return rec.TimeUtc.HasValue ? (IComparable)rec.TimeUtc.Value : null;
                case "ObjectClass":
                    return ObjectClassInfo.Label(rec.ObjectClass);
                case "RaText":
                    return SortNumber(rec.RaDeg);
                case "DecText":
                    return SortNumber(rec.DecDeg);
                case "RaHours":
                    return SortHours(rec.RaDeg);
                case "RaDeg":
                    return SortNumber(rec.RaDeg);
                case "DecDeg":
                    return SortNumber(rec.DecDeg);
                case "Mag":
                    return SortNumber(rec.Magnitude);
                case "SunRa":
                    return SortHours(rec.SunRaDeg);
                case "SunDec":
                    return SortNumber(rec.SunDecDeg);
                case "MoonRa":
                    return SortHours(rec.MoonRaDeg);
                case "MoonDec":
                    return SortNumber(rec.MoonDecDeg);
                case "SunElong":
                    return SortNumber(rec.SunElongationDeg);
                case "OppElong":
                    return SortNumber(rec.OppositionElongationDeg);
                case "MoonElong":
                    return SortNumber(rec.MoonElongationDeg);
                case "MoonIllum":
                    return SortNumber(rec.MoonIlluminationPercent);
                case "SunAz":
                    return SortNumber(rec.SunAzDeg);
                case "SunAlt":
                    return SortNumber(rec.SunAltDeg);
                case "MoonAz":
                    return SortNumber(rec.MoonAzDeg);
                case "MoonAlt":
                    return SortNumber(rec.MoonAltDeg);
                case "ObjAz":
                    return SortNumber(rec.ObjectAzDeg);
                case "ObjAlt":
                    return SortNumber(rec.ObjectAltDeg);
                case "ObjectId":
                    return rec.ObjectId ?? "";
                case "Obs":
                    return rec.ObservatoryCode ?? "";
                case "Station":
                    return rec.ObservatoryName ?? "";
                case "Note":
                    return rec.Note ?? "";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Like SortHours, but it keeps a nullable double for FormatNumber.
        /// </summary>
        private static double? ToHours(double? degrees)
        {
            return degrees.HasValue ? degrees.Value / 15d : (double?)null;
        }

        /// <summary>
        /// Produces the display text for each column name, and uses the same names as
        /// GridSortValue. Missing numbers become "", while ObjectId, Obs, Station and Note can be
        /// returned as null.
        /// </summary>
        internal static string GridValue(ObservationRecord rec, string columnName)
        {
            switch (columnName)
            {
                case "ObjectId":
                    return rec.ObjectId;
                case "ObjectClass":
                    return ObjectClassInfo.Label(rec.ObjectClass);
                case "Utc":
                    return rec.TimeUtc.HasValue ? rec.TimeUtc.Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : "";
                case "RaText":
                    return FormatRaHms(rec.RaDeg);
                case "DecText":
                    return FormatDecDms(rec.DecDeg);
                case "RaHours":
                    return FormatNumber(ToHours(rec.RaDeg), 5);
                case "RaDeg":
                    return FormatNumber(rec.RaDeg, 4);
                case "DecDeg":
                    return FormatNumber(rec.DecDeg, 4);
                case "Mag":
                    return FormatNumber(rec.Magnitude, 2);
                case "Obs":
                    return rec.ObservatoryCode;
                case "Station":
                    return rec.ObservatoryName;
                case "SunRa":
                    return FormatNumber(ToHours(rec.SunRaDeg), 5);
                case "SunDec":
                    return FormatNumber(rec.SunDecDeg, 3);
                case "MoonRa":
                    return FormatNumber(ToHours(rec.MoonRaDeg), 5);
                case "MoonDec":
                    return FormatNumber(rec.MoonDecDeg, 3);
                case "SunElong":
                    return FormatNumber(rec.SunElongationDeg, 2);
                case "OppElong":
                    return FormatNumber(rec.OppositionElongationDeg, 2);
                case "MoonElong":
                    return FormatNumber(rec.MoonElongationDeg, 2);
                case "MoonIllum":
                    return FormatNumber(rec.MoonIlluminationPercent, 1);
                case "SunAz":
                    return FormatNumber(rec.SunAzDeg, 2);
                case "SunAlt":
                    return FormatNumber(rec.SunAltDeg, 2);
                case "MoonAz":
                    return FormatNumber(rec.MoonAzDeg, 2);
                case "MoonAlt":
                    return FormatNumber(rec.MoonAltDeg, 2);
                case "ObjAz":
                    return FormatNumber(rec.ObjectAzDeg, 2);
                case "ObjAlt":
                    return FormatNumber(rec.ObjectAltDeg, 2);
                case "Note":
                    return rec.Note;
                default:
                    return "";
            }
        }

        /// <summary>
        /// Returns a fixed number of decimals with a dot separator. For example, 12.3456 with 2
        /// gives "12.35". Null, NaN and infinity all become "".
        /// </summary>
        private static string FormatNumber(double? value, int decimals)
        {
            if (!value.HasValue || double.IsNaN(value.Value) || double.IsInfinity(value.Value))
            {
                return "";
            }
            return value.Value.ToString("0." + new string('0', decimals), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Formats right ascension as "HH MM SS.SS". For example, 83.633° gives 5.57553 h, which
        /// becomes "05 34 31.92".
        /// </summary>
        private static string FormatRaHms(double? raDeg)
        {
            if (!raDeg.HasValue || double.IsNaN(raDeg.Value) || double.IsInfinity(raDeg.Value))
            {
                return "";
            }
            // Brings the angle into [0, 360). For example, -15° gives -15 from the remainder and
            // then 345 after the correction, which is 23 h.
            double degrees = raDeg.Value % 360d;
            if (degrees < 0d)
            {
                degrees += 360d;
            }
            double totalHours = degrees / 15d;
            int hours = (int)Math.Floor(totalHours);
            double totalMinutes = (totalHours - hours) * 60d;
            int minutes = (int)Math.Floor(totalMinutes);
            double seconds = (totalMinutes - minutes) * 60d;
            // Seconds at or above 59.995 would print as "60.00", so they are carried into minutes
            // and then hours, with hours wrapping at 24. For example, 359.99999° gives 23 h 59 m
            // 59.9976 s, which prints as "00 00 00.00".
            if (seconds >= 59.995)
            {
                seconds = 0d;
                minutes++;
                if (minutes >= 60)
                {
                    minutes = 0;
                    hours = (hours + 1) % 24;
                }
            }
            return string.Format(CultureInfo.InvariantCulture, "{0:00} {1:00} {2:00.00}", hours, minutes, seconds);
        }
    }
}
