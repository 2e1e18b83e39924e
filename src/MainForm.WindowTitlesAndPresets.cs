/*
 * Keeps the window titles of the main form and its child windows in step with the loaded input
 * file and each window's data status, and resets views and calculation-based windows when new
 * input is loaded or a calculation is cancelled. The same per-window key indexes several
 * dictionaries (base titles, MDI forms, title labels, menu items, minimized-bar buttons, data
 * status), so one key change updates every place a window's name appears. It also builds the
 * window and graphics menus and the 1D/2D/3D/4D preset menus, and routes preset saving, defaults,
 * import and export through GenericChartPresetStore. Its other jobs are the generated-file menu
 * state and the language switch.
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
        /// <summary>
        /// Only keys registered in windowBaseTitles are refreshed; others return at once. The MDI
        /// form gets the plain title, while the title label, both menu entries and the
        /// minimized-bar button get the variant with the data status appended.
        /// </summary>
        private void RefreshWindowTitle(string key)
        {
            string baseTitle;
            // A null key is looked up as an empty string here, so an unregistered or null key ends
            // the refresh before any control is touched.
            if (!windowBaseTitles.TryGetValue(key ?? "", out baseTitle)) return;
            string title = WindowTitle(baseTitle);
            string labelTitle = WindowTitleWithDataStatus(key, title);

            Form window;
            if (mdiWindows.TryGetValue(key, out window) && window != null && !window.IsDisposed)
            {
                window.Text = title;
            }

            Label titleLabel;
            if (windowTitleLabels.TryGetValue(key, out titleLabel) && titleLabel != null && !titleLabel.IsDisposed)
            {
                titleLabel.Text = labelTitle;
            }

            ToolStripMenuItem item;
            if (windowMenuItems.TryGetValue(key, out item) && item != null)
            {
                item.Text = labelTitle;
            }

            ToolStripMenuItem graphicItem;
            if (graphicsWindowMenuItems.TryGetValue(key, out graphicItem) && graphicItem != null)
            {
                graphicItem.Text = labelTitle;
            }

            Button minButton;
            if (minimizedWindowButtons.TryGetValue(key, out minButton) && minButton != null && !minButton.IsDisposed)
            {
                minButton.Text = labelTitle;
                // The button is resized to fit the new text, so a longer status widens the entry
                // in the minimized-window bar.
                minButton.Width = MinimizedButtonWidth(labelTitle);
            }
        }

        /// <summary>
        /// Ignored for blank keys and for keys IsDataWindowKey rejects. A blank status removes the
        /// entry, so the window falls back to its title without status; either way the titles are
        /// refreshed at once.
        /// </summary>
        private void SetWindowDataStatus(string key, string status)
        {
            if (string.IsNullOrWhiteSpace(key) || !IsDataWindowKey(key)) return;
            if (string.IsNullOrWhiteSpace(status)) windowDataStatus.Remove(key);
            else windowDataStatus[key] = status;
            RefreshWindowTitle(key);
        }

        /// <summary>
        /// Returns an empty string when no input file is loaded. The observation count is appended
        /// only when positive and formatted with invariant grouping: "a.txt" with 1234 records
        /// gives "a.txt (1,234 Obs)", with 0 or null records just "a.txt".
        /// </summary>
        private string CurrentDisplayFileName()
        {
            if (string.IsNullOrWhiteSpace(currentInputFileName)) return "";
            int count = converted == null ? 0 : converted.Count;
            return currentInputFileName + (count > 0 ? " (" + count.ToString("n0", CultureInfo.InvariantCulture) + " Obs)" : "");
        }

        /// <summary>
        /// Unlike CurrentDisplayFileName, the count suffix is always appended and negative counts
        /// are clamped, so count -5 gives "a.txt (0 Obs)".
        /// </summary>
        private string CurrentChartFileName(int count)
        {
            // Graph titles always show the loaded reduction-input file, never completed/selected diagram data.
            if (string.IsNullOrWhiteSpace(currentInputFileName)) return "";
            return currentInputFileName + " (" + Math.Max(0, count).ToString("n0", CultureInfo.InvariantCulture) + " Obs)";
        }

        private void UpdateWindowTitles()
        {
            // With no input file the main form shows only the product name; otherwise the name
            // plus the file and observation count.
            this.Text = string.IsNullOrWhiteSpace(currentInputFileName) ? "MPC Obs Film Studio" : "MPC Obs Film Studio - " + CurrentDisplayFileName();
            // Every registered window is refreshed, so a new file name or count reaches all child
            // titles and menus in one pass.
            foreach (KeyValuePair<string, string> pair in windowBaseTitles) RefreshWindowTitle(pair.Key);
        }

        private void SetInputWindowKindTitle(string kind)
        {
            // Only "ADES" (any case) selects the ADES title; any other value, including null,
            // yields the OBS80 title.
            string title = string.Equals(kind, "ADES", StringComparison.OrdinalIgnoreCase) ? "Eingabe: ADES" : "Eingabe: OBS80";
            windowBaseTitles["input"] = title;
            RefreshWindowTitle("input");
        }

        /// <summary>
        /// Resets all per-file state before a new input file is loaded: record lists, remembered
        /// output paths and the multi-station warning marker, then every text box, list and browser
        /// view.
        /// </summary>
        private void ClearWindowsForNewInput()
        {
            converted = new List<ObservationRecord>();
            gridRecords = new List<ObservationRecord>();
            lastObs80Lines = new List<string>();
            lastBackgroundReportPath = "";
            lastMoviePath = "";
            multiStationAltAzWarningFile = "";
            // Runs after the movie and report paths are cleared, so the open-movie and open-report
            // menu items become disabled.
            UpdateGeneratedFileMenuState();
            currentObs80IsReducedForAnalysis = false;

            if (inputBox != null) inputBox.Clear();
            if (obs80Box != null) obs80Box.Clear();
            if (reportList != null) reportList.Items.Clear();
            ClearCalculatedDataViews();
            // The celestial view is replaced with a placeholder page instead of keeping the
            // previous file's sky plot.
            if (celestialBrowser != null) celestialBrowser.DocumentText = D3CelestialServer.ErrorHtml("Noch keine Beobachtungen für die neue Datei geladen.");
            if (aladinFallbackBrowser != null) aladinFallbackBrowser.DocumentText = D3CelestialServer.AladinInfoHtml(celestialServer == null ? "" : celestialServer.AladinUrl, 0);
            // The web view is only navigated once its CoreWebView2 exists; before initialization
            // this step is skipped.
            if (aladinWebView != null && aladinWebView.CoreWebView2 != null)
            {
                aladinWebView.CoreWebView2.NavigateToString("<!doctype html><html><body style=\"font-family:Segoe UI,Arial;background:#fff;color:#222\">Neue Datei wird geladen...</body></html>");
            }
            // Shows whatever currentInputFileName holds at call time, so that field should already
            // name the file being loaded.
            if (statusText != null) statusText.Text = "Alte Inhalte gelöscht. Lade: " + currentInputFileName;
        }

        /// <summary>
        /// Replaces the record lists with fresh empty ones and clears data status and pending
        /// refreshes, then pushes the empty list to the grid, charts and celestial server so no
        /// view still shows old results.
        /// </summary>
        private void ClearCalculatedDataViews()
        {
            converted = new List<ObservationRecord>();
            gridRecords = new List<ObservationRecord>();
            windowDataStatus.Clear();
            pendingWindowRefresh.Clear();
            multiStationAltAzWarningFile = "";
            if (analysisGrid != null)
            {
                // Grid sort state is reset along with the rows: column -1 and SortOrder.None mean
                // unsorted, and every header glyph is cleared to match.
                analysisGrid.RowCount = 0;
                gridSortColumn = -1;
                gridSortOrder = SortOrder.None;
                foreach (DataGridViewColumn column in analysisGrid.Columns) column.HeaderCell.SortGlyphDirection = SortOrder.None;
                analysisGrid.Invalidate();
            }
            // Charts are redrawn from the new empty list, so they empty out rather than keep stale
            // series.
            UpdateCharts(converted, null);
            ClearWamoCharts();
            if (celestialServer != null) celestialServer.SetRecords(converted);
        }

        /// <summary>
        /// Data is cleared first, then the calculation-based windows are hidden, and the report
        /// list is reduced to a single row explaining the cancellation.
        /// </summary>
        private void ClearCalculatedDataAfterCancelledAnalysis()
        {
            ClearCalculatedDataViews();
            HideCalculationBasedWindows();
            if (reportList != null)
            {
                reportList.Items.Clear();
                AddReportRow(new ReportItem { Kind = "Abbruch", ObjectId = "", DateText = "", ObservatoryCode = "", Message = "Werteberechnung abgebrochen. Alle bisherigen Berechnungen wurden entfernt; berechnungsabhängige Fenster werden nicht benutzt oder angezeigt." });
            }
            if (statusText != null) statusText.Text = "Werteberechnung abgebrochen. Berechnungen entfernt; berechnungsabhängige Fenster ausgeblendet.";
        }

        /// <summary>
        /// The key list is fixed: the table, chart, WAMO, orbit-element and generic windows. Input,
        /// report and other windows not listed stay as they are.
        /// </summary>
        private void HideCalculationBasedWindows()
        {
            string[] keys = new[] { "table", "chart_magnitude", "chart_sky", "chart_elongation", "chart_altaz", "chart_opposition", "chart_moon_offset", "chart_dec_altitude", "chart_classes", "chart_discovery", "chart_note1", "chart_note2", "chart_magband", "wamo_delta_scatter", "wamo_delta_histogram", "orbit_elements", "generic_1d", "generic_2d", "generic_3d", "generic_4d" };
            foreach (string key in keys)
            {
                Form window;
                if (mdiWindows.TryGetValue(key, out window) && window != null && !window.IsDisposed)
                {
                    // Layout is saved only while the window is visible and not minimized, so a
                    // hidden or minimized window's geometry is not stored as its layout.
                    if (window.Visible && window.WindowState != FormWindowState.Minimized) SaveMdiWindowLayout(key, window);
                    // Restoring to Normal before hiding means the window reappears in normal state
                    // rather than minimized the next time it is shown.
                    window.WindowState = FormWindowState.Normal;
                    window.Hide();
                }
                Button minimized;
                if (minimizedWindowButtons.TryGetValue(key, out minimized))
                {
                    // The key is removed from the dictionary even when the button is null or
                    // disposed; the control is only detached and disposed when it is still alive
                    // and the bar exists.
                    minimizedWindowButtons.Remove(key);
                    if (minimized != null && !minimized.IsDisposed && minimizedWindowBar != null)
                    {
                        minimizedWindowBar.Controls.Remove(minimized);
                        minimized.Dispose();
                    }
                }
            }
            // The bar is hidden once no minimized buttons remain and repositioned to fit the
            // remaining ones.
            if (minimizedWindowBar != null) { minimizedWindowBar.Visible = minimizedWindowButtons.Count > 0; UpdateMinimizedWindowBarPosition(); }
        }
        
        /// <summary>
        /// DoubleBuffered is a protected property of Control, so it is set through reflection with
        /// NonPublic binding to enable double buffering on controls that do not expose it.
        /// </summary>
        private static void EnableDoubleBuffering(Control control)
        {
            control.GetType().GetProperty("DoubleBuffered", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(control, true, null);
        }

        /// <summary>
        /// Adding the same key twice does nothing, because each menu is checked before an entry is
        /// created. Graphic keys get a second entry in the graphics menu; both entries activate the
        /// same window through the captured key.
        /// </summary>
        private void AddWindowMenuItem(string key, string title)
        {
            if (string.IsNullOrWhiteSpace(key)) return;
            if (!windowMenuItems.ContainsKey(key))
            {
                ToolStripMenuItem item = new ToolStripMenuItem(WindowTitle(title), null, delegate { ActivateWindow(key); });
                windowMenuItems[key] = item;
                windowMenu.DropDownItems.Add(item);
            }
            if (IsGraphicWindowKey(key) && graphicsMenu != null && !graphicsWindowMenuItems.ContainsKey(key))
            {
                ToolStripMenuItem graphicItem = new ToolStripMenuItem(WindowTitle(title), null, delegate { ActivateWindow(key); });
                graphicsWindowMenuItems[key] = graphicItem;
                graphicsMenu.DropDownItems.Add(graphicItem);
            }
        }

        /// <summary>
        /// A menu entry is checked only when its window is visible and not minimized, as decided by
        /// IsWindowOpenOnDesktop.
        /// </summary>
        private void UpdateWindowMenuChecks()
        {
            foreach (KeyValuePair<string, ToolStripMenuItem> pair in windowMenuItems)
            {
                pair.Value.Checked = IsWindowOpenOnDesktop(pair.Key);
            }
            foreach (KeyValuePair<string, ToolStripMenuItem> pair in graphicsWindowMenuItems)
            {
                pair.Value.Checked = IsWindowOpenOnDesktop(pair.Key);
            }
        }

        private bool IsWindowOpenOnDesktop(string key)
        {
            Form window;
            return !string.IsNullOrWhiteSpace(key) && mdiWindows.TryGetValue(key, out window) && window != null && !window.IsDisposed && window.Visible && window.WindowState != FormWindowState.Minimized;
        }

        /// <summary>
        /// A key counts as graphic by prefix, case-insensitively: "chart_sky" or "generic_3d"
        /// match, "table" does not, and "aladin" matches only as the whole key.
        /// </summary>
        private static bool IsGraphicWindowKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return false;
            return key.StartsWith("chart_", StringComparison.OrdinalIgnoreCase)
                || key.StartsWith("wamo_delta_", StringComparison.OrdinalIgnoreCase)
                || key.StartsWith("generic_", StringComparison.OrdinalIgnoreCase)
                || string.Equals(key, "aladin", StringComparison.OrdinalIgnoreCase);
        }

        private void RestoreGraphicWindows()
        {
            // The graphic keys are copied to a list first, so the loop does not enumerate the
            // dictionary's live key collection while windows are restored.
            List<string> keys = windowBaseTitles.Keys.Where(IsGraphicWindowKey).ToList();
            foreach (string key in keys)
            {
                RestoreMinimizedWindow(key);
            }
            if (statusText != null) statusText.Text = "Grafikfenster angezeigt.";
        }

        /// <summary>
        /// Cancelling the name dialog leaves the preset unchanged and stores nothing. The entered
        /// name is written into the passed preset before it is saved, and the preset menus are
        /// rebuilt so the new entry appears.
        /// </summary>
        private void SaveGenericPreset(string kind, GenericChartPreset preset)
        {
            if (preset == null) return;
            using (InputNameDialog dialog = new InputNameDialog(kind + " Auswahl speichern", "Name:", preset.Name))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // A blank name falls back to the kind plus "Auswahl", e.g. "2D Auswahl"; any other
                // name is trimmed.
                preset.Name = string.IsNullOrWhiteSpace(dialog.Value) ? (kind + " Auswahl") : dialog.Value.Trim();
                GenericChartPresetStore.Save(kind, preset);
                UpdateGenericPresetMenus();
                if (statusText != null) statusText.Text = kind + " Auswahl gespeichert: " + preset.Name;
            }
        }

        /// <summary>
        /// Passes one default list per chart kind to the store: one preset for 1D and 2D, three
        /// each for 3D and 4D.
        /// </summary>
        private void EnsureDefaultGenericPresets()
        {
            GenericChartPresetStore.EnsureDefaults("1D", new[]
            {
                new GenericChartPreset { Name = "Standard MagBand", Kind = "1D", ValueId = "band", Bins = 12 }
            });
            GenericChartPresetStore.EnsureDefaults("2D", new[]
            {
                new GenericChartPreset { Name = "Standard Mondhöhe/Sonnenhöhe", Kind = "2D", XId = "moon_alt", YId = "sun_alt" }
            });
            GenericChartPresetStore.EnsureDefaults("3D", new[]
            {
                new GenericChartPreset { Name = "Standard RA/DEC/Höhe", Kind = "3D", XId = "ra_h", YId = "dec_deg", ZId = "obj_alt" },
                new GenericChartPreset { Name = "Opposition dRA/dDEC/Höhe", Kind = "3D", XId = "opp_dra", YId = "opp_ddec", ZId = "obj_alt" },
                new GenericChartPreset { Name = "Elongation Sonne/Mond/Höhe", Kind = "3D", XId = "sun_elon", YId = "moon_elon", ZId = "obj_alt" }
            });
            // The 4D animation speed comes from the settings, or 10 seconds when no settings
            // object exists.
            GenericChartPresetStore.EnsureDefaults("4D", new[]
            {
                new GenericChartPreset { Name = "Standard RA/DEC/Sonnenelongation/Zeit", Kind = "4D", XId = "ra_h", YId = "dec_deg", ZId = "sun_elon", UId = "utc", Mono = true, USpeedSeconds = appSettings == null ? 10.0 : appSettings.Generic4DSpeedSeconds },
                new GenericChartPreset { Name = "Zeit RA/DEC/Höhe", Kind = "4D", XId = "ra_h", YId = "dec_deg", ZId = "obj_alt", UId = "utc", USpeedSeconds = appSettings == null ? 10.0 : appSettings.Generic4DSpeedSeconds },
                new GenericChartPreset { Name = "Mondlicht RA/DEC/Höhe", Kind = "4D", XId = "ra_h", YId = "dec_deg", ZId = "obj_alt", UId = "moon_illum", USpeedSeconds = appSettings == null ? 10.0 : appSettings.Generic4DSpeedSeconds }
            });
        }

        /// <summary>
        /// Runs at most once per installation: the presence of the flag file in the cache folder
        /// skips it. The defaults are applied directly to the four charts, not saved through the
        /// store.
        /// </summary>
        private void ForceGenericStartupDefaultsOnce()
        {
            string flag = Path.Combine(ProjectPaths.Root, "cache", "generic_start_defaults_20260705_023.flag");
            if (File.Exists(flag)) return;
            try
            {
                // Font size falls back to 20 per mille without settings; the 2D, 3D and 4D presets
                // also set the point size to 180 percent.
                GenericChartPreset g1 = new GenericChartPreset { Name = "Standard MagBand", Kind = "1D", ValueId = "band", Bins = 12, FontPermille = appSettings == null ? 20 : appSettings.ChartFontPermille };
                GenericChartPreset g2 = new GenericChartPreset { Name = "Standard Mondhöhe/Sonnenhöhe", Kind = "2D", XId = "moon_alt", YId = "sun_alt", PointSizePercent = 180, FontPermille = appSettings == null ? 20 : appSettings.ChartFontPermille };
                GenericChartPreset g3 = new GenericChartPreset { Name = "Standard RA/DEC/Höhe", Kind = "3D", XId = "ra_h", YId = "dec_deg", ZId = "obj_alt", PointSizePercent = 180, FontPermille = appSettings == null ? 20 : appSettings.ChartFontPermille };
                GenericChartPreset g4 = new GenericChartPreset { Name = "Standard RA/DEC/Sonnenelongation/Zeit", Kind = "4D", XId = "ra_h", YId = "dec_deg", ZId = "sun_elon", UId = "utc", USpeedSeconds = appSettings == null ? 10.0 : appSettings.Generic4DSpeedSeconds, PointSizePercent = 180, FontPermille = appSettings == null ? 20 : appSettings.ChartFontPermille };
                if (genericOneDChart != null) genericOneDChart.ApplyPreset(g1);
                if (genericTwoDChart != null) genericTwoDChart.ApplyPreset(g2);
                if (genericThreeDChart != null) genericThreeDChart.ApplyPreset(g3);
                if (genericFourDChart != null) genericFourDChart.ApplyPreset(g4);
                // The flag is written only after all presets were applied, so an exception before
                // this point leaves no flag and the defaults are tried again on the next start.
                Directory.CreateDirectory(Path.GetDirectoryName(flag));
                File.WriteAllText(flag, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), Encoding.UTF8);
                RuntimeLog.Info("1D/2D/3D/4D Startdefaults einmalig auf aktuelle Vorgabe gesetzt.");
            }
            catch (Exception ex) { RuntimeLog.Error("1D/2D/3D/4D Startdefaults konnten nicht gesetzt werden", ex); }
        }

        /// <summary>
        /// Each chart kind gets the last selection the store returns for it; a missing chart or a
        /// missing stored selection leaves that chart as it is.
        /// </summary>
        private void LoadLastGenericChartSelections()
        {
            ApplyLastGenericChartSelection("1D", genericOneDChart);
            ApplyLastGenericChartSelection("2D", genericTwoDChart);
            ApplyLastGenericChartSelection("3D", genericThreeDChart);
            ApplyLastGenericChartSelection("4D", genericFourDChart);
        }

        private static void ApplyLastGenericChartSelection(string kind, GenericChartControlBase chart)
        {
            if (chart == null) return;
            GenericChartPreset preset = GenericChartPresetStore.LoadLast(kind);
            if (preset == null) return;
            chart.ApplyPreset(preset);
        }

        /// <summary>
        /// Each menu action applies the chosen preset to its chart when that chart exists and then
        /// activates the matching generic window either way.
        /// </summary>
        private void UpdateGenericPresetMenus()
        {
            UpdateGenericPresetMenu("1D", oneDMenuItem, delegate(GenericChartPreset preset) { if (genericOneDChart != null) genericOneDChart.ApplyPreset(preset); ActivateWindow("generic_1d"); });
            UpdateGenericPresetMenu("2D", twoDMenuItem, delegate(GenericChartPreset preset) { if (genericTwoDChart != null) genericTwoDChart.ApplyPreset(preset); ActivateWindow("generic_2d"); });
            UpdateGenericPresetMenu("3D", threeDMenuItem, delegate(GenericChartPreset preset) { if (genericThreeDChart != null) genericThreeDChart.ApplyPreset(preset); ActivateWindow("generic_3d"); });
            UpdateGenericPresetMenu("4D", fourDMenuItem, delegate(GenericChartPreset preset) { if (genericFourDChart != null) genericFourDChart.ApplyPreset(preset); ActivateWindow("generic_4d"); });
        }

        /// <summary>
        /// Cancelling the dialog exports nothing. Export failures are logged and shown as a warning
        /// instead of propagating.
        /// </summary>
        private void ExportGenericPresets()
        {
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = "1D/2D/3D/4D-Auswahlen exportieren";
                dialog.Filter = "MPC Obs Film Studio Presets (*.mpc-presets)|*.mpc-presets|Textdateien (*.txt)|*.txt|Alle Dateien (*.*)|*.*";
                dialog.FileName = "my_astrometry_chart_presets.mpc-presets";
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    GenericChartPresetStore.ExportAll(dialog.FileName);
                    if (statusText != null) statusText.Text = "1D/2D/3D/4D-Auswahlen exportiert: " + dialog.FileName;
                }
                catch (Exception ex)
                {
                    RuntimeLog.Error("Generische Diagramm-Auswahlen konnten nicht exportiert werden", ex);
                    MessageBox.Show(this, "Die Auswahlen konnten nicht exportiert werden:\r\n" + ex.Message, "Export", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// The store's returned count feeds both the status line and the message box; after a
        /// successful import the preset menus are rebuilt so imported entries appear.
        /// </summary>
        private void ImportGenericPresets()
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "1D/2D/3D/4D-Auswahlen importieren";
                dialog.Filter = "MPC Obs Film Studio Presets (*.mpc-presets;*.txt)|*.mpc-presets;*.txt|Alle Dateien (*.*)|*.*";
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    int count = GenericChartPresetStore.ImportAll(dialog.FileName);
                    UpdateGenericPresetMenus();
                    if (statusText != null) statusText.Text = count.ToString(CultureInfo.InvariantCulture) + " 1D/2D/3D/4D-Auswahlen importiert.";
                    MessageBox.Show(this, count.ToString(CultureInfo.InvariantCulture) + " Auswahlen wurden importiert.", "Import", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    RuntimeLog.Error("Generische Diagramm-Auswahlen konnten nicht importiert werden", ex);
                    MessageBox.Show(this, "Die Auswahlen konnten nicht importiert werden:\r\n" + ex.Message, "Import", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// Rebuilds the submenu from scratch on each call: a show-window entry, a separator, then
        /// one entry per stored preset or a disabled placeholder when the store returns none.
        /// </summary>
        private void UpdateGenericPresetMenu(string kind, ToolStripMenuItem menu, Action<GenericChartPreset> action)
        {
            if (menu == null) return;
            menu.DropDownItems.Clear();
            // The window key is derived from the kind, e.g. "3D" becomes "generic_3d".
            menu.DropDownItems.Add(new ToolStripMenuItem(kind + " Fenster anzeigen", null, delegate { ActivateWindow("generic_" + kind.ToLowerInvariant()); }));
            menu.DropDownItems.Add(new ToolStripSeparator());
            List<GenericChartPreset> presets = GenericChartPresetStore.LoadAll(kind);
            if (presets.Count == 0)
            {
                ToolStripItem empty = menu.DropDownItems.Add("(keine gespeicherten Auswahlen)");
                empty.Enabled = false;
                return;
            }
            foreach (GenericChartPreset preset in presets)
            {
                // Each menu item captures its own clone made at menu-build time and hands that
                // clone to the action.
                GenericChartPreset captured = preset.Clone();
                ToolStripMenuItem item = new ToolStripMenuItem(preset.Name, null, delegate { action(captured); });
                // The tooltip is the preset's Description text.
                item.ToolTipText = preset.Description();
                menu.DropDownItems.Add(item);
            }
        }

        /// <summary>
        /// The menu items are enabled only when a path is set and the file exists at the moment of
        /// the call; a file deleted later is not noticed until this runs again.
        /// </summary>
        private void UpdateGeneratedFileMenuState()
        {
            if (openMovieMenuItem != null) openMovieMenuItem.Enabled = !string.IsNullOrWhiteSpace(lastMoviePath) && File.Exists(lastMoviePath);
            if (openReportMenuItem != null) openReportMenuItem.Enabled = !string.IsNullOrWhiteSpace(lastBackgroundReportPath) && File.Exists(lastBackgroundReportPath);
        }

        /// <summary>
        /// Any value other than "en" (any case) selects German. The setting is saved immediately;
        /// the status message notes that already open windows keep their current text.
        /// </summary>
        private void SetLanguage(string language)
        {
            appSettings.Language = string.Equals(language, "en", StringComparison.OrdinalIgnoreCase) ? "en" : "de";
            UpdateLanguageMenuChecks();
            SaveSettingsIfKnown();
            statusText.Text = appSettings.Language == "en" ? "Language set to English. Existing open windows keep their current text until refreshed." : "Sprache auf Deutsch gestellt. Bereits offene Fenster behalten ihren Text bis zur nächsten Aktualisierung.";
        }

        private void UpdateLanguageMenuChecks()
        {
            // Without settings, English counts as off, so the German entry is shown checked.
            bool en = appSettings != null && string.Equals(appSettings.Language, "en", StringComparison.OrdinalIgnoreCase);
            if (germanLanguageMenuItem != null) germanLanguageMenuItem.Checked = !en;
            if (englishLanguageMenuItem != null) englishLanguageMenuItem.Checked = en;
        }
    }
}
