/*
 * Builds a dialog that lists the loaded observations of one object class, and manages the MDI
 * child windows held in mdiWindows. Child windows are hidden rather than minimized, and each
 * hidden window gets a restore button in minimizedWindowBar. Windows can be arranged, and whole
 * layouts can be saved and loaded. The object-class dialog groups records by designation, adds
 * orbit values from MpcOrbitCatalog, and shows the rows in a sortable virtual list. Window code
 * shares the suppressMdiMinimizeHandling flag, which is raised while this code itself changes
 * WindowState or visibility. Per-window bounds go through WindowLayoutStore, and the whole window
 * set goes through WindowConfigurationStore.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Forms;

namespace MpcObsFilmStudio;

internal sealed partial class MainForm : Form
{
    private void ShowObjectClassMembers(ObservationObjectClass cls)
    {
        // With no data loaded the record list is empty, and the dialog still opens with zero rows.
        var records = converted == null ? new List<ObservationRecord>() : converted.Where(x => x.ObjectClass == cls).ToList();
        using var dlg = new Form();
        dlg.Text = "Objektklasse: " + ObjectClassInfo.Label(cls);
        dlg.StartPosition = FormStartPosition.CenterParent;
        dlg.Size = new Size(1180, 560);
        dlg.Font = Font;
        var list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = true };
        list.Columns.Add("Bezeichnung", 170);
        list.Columns.Add("unpacked", 170);
        list.Columns.Add("Anzahl", 90);
        list.Columns.Add("Beispiele Stationen", 180);
        list.Columns.Add("Zeitraum", 150);
        list.Columns.Add("H0", 70).TextAlign = HorizontalAlignment.Right;
        list.Columns.Add("Slope", 70).TextAlign = HorizontalAlignment.Right;
        list.Columns.Add(cls == ObservationObjectClass.Comet ? "q" : "a", 70).TextAlign = HorizontalAlignment.Right;
        list.Columns.Add("e", 70).TextAlign = HorizontalAlignment.Right;
        list.Columns.Add("i", 70).TextAlign = HorizontalAlignment.Right;
        list.Columns.Add("Quelle", 85);
        // The count column is right-aligned here because its Add call above does not set the
        // alignment.
        list.Columns[2].TextAlign = HorizontalAlignment.Right;
        list.Font = new Font("Consolas", Math.Max(8f, Font.Size));
        // The list does not dispose a font it is given, so it goes with the list.
        list.Disposed += (_, __) => list.Font.Dispose();
        // The limit is never below 100. A setting of 20 gives 100, and with no settings
        // TextPreviewLineLimit is used and also floored at 100.
        var limit = Math.Max(100, appSettings?.ObjectClassListLimit ?? TextPreviewLineLimit);
        // Null designations are grouped under "" using the default, case-sensitive string
        // equality. Sorting by observation count before Take keeps the designations with the most
        // observations when the limit cuts the list.
        var allGroups = records.GroupBy(x => x.ObjectId ?? "").OrderByDescending(x => x.Count()).ThenBy(x => x.Key, StringComparer.OrdinalIgnoreCase).Take(limit).ToList();
        var displayRows = new List<string[]>();
        using (var progress = new LoadProgressDialog())
        {
            progress.Show(this);
            // The phase total is at least 1, so an empty class still gets a valid progress phase.
            progress.BeginPhase("Objektklasse " + ObjectClassInfo.Label(cls) + " vorbereiten", Math.Max(1, allGroups.Count), "Bezeichnungen");
            // Lets the progress window paint before the loop keeps the UI thread busy.
            Application.DoEvents();
            foreach (var g in allGroups)
            {
                var times = g.Where(x => x.TimeUtc.HasValue).Select(x => x.TimeUtc!.Value).ToList();
                // The period runs from the earliest to the latest UTC date as yyyy-MM-dd. It is
                // left empty when no record has a time.
                string period = times.Count == 0 ? "" : times.Min().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + " .. " + times.Max().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                // Shows up to six distinct, non-empty station codes in the order they are first
                // met.
                string stations = string.Join(", ", g.Select(x => x.ObservatoryCode ?? "").Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Take(6).ToArray());
                var orbit = MpcOrbitCatalog.Find(g.Key, cls);
                // Each row has eleven strings in column order. CompareObjectClassListValues treats
                // indices 2 and 5 to 9 as numbers. The count uses "n0" with the invariant culture,
                // so 12345 becomes "12,345", and the comparer strips that comma again.
                displayRows.Add(new[] { string.IsNullOrWhiteSpace(g.Key) ? "(leer)" : g.Key, ObjectDesignationDecoder.Unpack(g.Key), g.Count().ToString("n0", CultureInfo.InvariantCulture), stations, period, orbit == null ? "" : orbit.H, orbit == null ? "" : orbit.G, orbit == null ? "" : orbit.SemimajorAxis, orbit == null ? "" : orbit.Eccentricity, orbit == null ? "" : orbit.Inclination, orbit == null ? "" : orbit.Source });
                progress.Step();
            }
            // The progress window is closed before the modal dialog opens.
            if (!progress.IsDisposed) progress.Close();
        }
        // The list starts sorted by count, largest first, which is the same direction a header
        // click on column 2 starts with.
        int sortColumn = 2;
        bool sortAscending = false;
        displayRows.Sort((a,b)=>
        {
            int c = CompareObjectClassListValues(a[sortColumn], b[sortColumn], sortColumn);
            return sortAscending ? c : -c;
        });
        // In virtual mode the list holds no items. Rows are read by index from displayRows, so
        // VirtualListSize must match its count.
        list.VirtualMode = true;
        list.VirtualListSize = displayRows.Count;
        // A new ListViewItem is built from the row strings each time the list asks for one.
        list.RetrieveVirtualItem += (_,e)=>
        {
            var r = displayRows[e.ItemIndex];
            var item = new ListViewItem(r[0]);
            for (int i=1;i<r.Length;i++) item.SubItems.Add(r[i]);
            e.Item = item;
        };
        list.ColumnClick += (_,e)=>
        {
            // Clicking the same header flips the direction. A new column starts ascending, except
            // the count column, which starts descending.
            if (sortColumn == e.Column) sortAscending = !sortAscending;
            else { sortColumn = e.Column; sortAscending = e.Column != 2; }
            displayRows.Sort((a,b)=>
            {
                int c = CompareObjectClassListValues(a[sortColumn], b[sortColumn], sortColumn);
                return sortAscending ? c : -c;
            });
            // The rows are sorted in place, and the list reads them by index, so a repaint is
            // enough to show the new order.
            list.Invalidate();
        };
        // The counts cover every record of the class, not just the rows shown. Distinct
        // designations are counted ignoring case.
        var info = new Label { Dock = DockStyle.Top, Height = 34, Text = string.Format(CultureInfo.InvariantCulture, "{0}: {1:n0} Beobachtungen, {2:n0} unterschiedliche Bezeichnungen. Maximal {3:n0} Bezeichnungen werden angezeigt.", ObjectClassInfo.Label(cls), records.Count, records.Select(x=>x.ObjectId??"").Distinct(StringComparer.OrdinalIgnoreCase).Count(), limit), Padding = new Padding(8,8,8,4) };
        // DialogResult.OK closes the modal dialog, and AcceptButton lets Enter do the same.
        var close = new Button { Text="Schließen", Dock=DockStyle.Bottom, Height=30, DialogResult = DialogResult.OK, FlatStyle=FlatStyle.System };
        toolTip.SetToolTip(list, "Liste der aktuell eingelesenen Objektbezeichnungen. Spaltenkopf anklicken zum Sortieren. Bahnelemente kommen aus dem lokalen MPCORB-/Kometen-Cache, sofern eindeutig gefunden.");
        // The Fill list is added first, and controls added later dock first, so it takes the space
        // left by the top label and the bottom button.
        dlg.Controls.Add(list);
        dlg.Controls.Add(info);
        dlg.Controls.Add(close);
        dlg.AcceptButton = close;
        dlg.ShowDialog(this);
    }

    private static int CompareObjectClassListValues(string left, string right, int column)
    {
        // Numeric columns are the count and columns 5 to 9 (H0, slope, a or q, e, i). Commas are
        // removed before parsing, so "1,234" compares as 1234.
        if (column == 2 || (column >= 5 && column <= 9))
        {
            bool leftOk = double.TryParse((left ?? "").Replace(",", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out double a);
            bool rightOk = double.TryParse((right ?? "").Replace(",", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out double b);
            if (leftOk && rightOk) return a.CompareTo(b);
            // A parsed number sorts before text that does not parse, such as "3.2" before ""
            // giving -1. Because descending order negates the result, blank orbit cells then come
            // first.
            if (leftOk) return -1;
            if (rightOk) return 1;
        }
        // Text columns, and numeric cells that both fail to parse, fall back to ordinal comparison
        // that ignores case.
        return string.Compare(left ?? "", right ?? "", StringComparison.OrdinalIgnoreCase);
    }

    private void ShowObjectClassRules()
    {
        // Shows fixed HTML help text about how designations are assigned to object classes.
        ShowHtmlInfoWindow("Objektklassen-Regeln",
        "<h1>Objektklassen-Regeln</h1>" +
        "<ul>" +
        "<li><b>Nummeriert:</b> reine Nummern und gepackte permanente MPC-Nummern. Wenn die ersten fünf Zeichen eine packed permanente Nummer enthalten, wird nur diese Nummer verwendet.</li>" +
        "<li><b>Unnummeriert:</b> normale oder gepackte provisorische MPC-Bezeichnungen wie K24S010.</li>" +
        "<li><b>ITF:</b> temporäre interne/NEOCP-artige Bezeichnungen und explizite ITF-Kürzel. Die ITF-Namensliste wird täglich aus dem Cache aktualisiert.</li>" +
        "<li><b>Planetensatellit:</b> S/...-Bezeichnungen.</li>" +
        "<li><b>Komet:</b> C/, P/, D/, I/, A/ sowie gepackte Kometenformen.</li>" +
        "<li>Die Objektklassenlisten zeigen zusätzlich <b>unpacked</b> und, wenn verfügbar, Bahnelemente aus MPCORB beziehungsweise CometEls.</li>" +
        "<li><b>Sonstige:</b> nur leere oder defekte Bezeichnungen. Nicht-leere unbekannte Kürzel werden als ITF einsortiert.</li>" +
        "</ul>");
    }
    private void ActivateWindow(string key)
    {
        // The window is obtained through EnsureMdiWindow. Any restore button for it is removed
        // before the window is shown, activated, flashed and named in the status bar.
        var form = EnsureMdiWindow(key);
        if (form == null || form.IsDisposed) return;
        RestoreMinimizedWindow(key);
        if (form.WindowState == FormWindowState.Minimized) form.WindowState = FormWindowState.Normal;
        if (!form.Visible) form.Show();
        form.Activate();
        form.BringToFront();
        form.Invalidate(true);
        NativeMethods.Flash(form.Handle);
        if (statusText != null) statusText.Text = "Fenster hervorgehoben: " + form.Text;
    }

    private void MinimizeWindow(string key)
    {
        // Nothing happens for unknown or disposed windows.
        if (!mdiWindows.TryGetValue(key, out var form) || form.IsDisposed) return;
        // Bounds are saved only while the window is shown and not minimized, so the stored layout
        // keeps a usable size.
        if (form.Visible && form.WindowState != FormWindowState.Minimized) SaveMdiWindowLayout(key, form);
        // The flag is raised while WindowState and visibility change here and is set back in
        // finally, even if Hide throws; a layout being applied keeps it raised.
        bool applyingLayout = suppressMdiMinimizeHandling;
        suppressMdiMinimizeHandling = true;
        try
        {
            // MDI-Fenster in .NET/Windows koennen nicht zuverlaessig in die
            // Explorer-Taskleiste minimiert werden. Deshalb versteckt
            // innerhalb der Anwendung eigene Buttons.
            form.WindowState = FormWindowState.Normal;
            // Mono keeps the icon bounds of a form set from Minimized to Normal; the saved layout
            // holds its place from before.
            Rectangle? saved = WindowLayoutStore.Load(key); if (saved.HasValue) form.Bounds = saved.Value;
            // Hiding the window, instead of minimizing it, takes it off screen.
            form.Hide();
        }
        finally
        {
            suppressMdiMinimizeHandling = applyingLayout;
        }
        // Only data windows get the hidden status, and only when data is loaded and no refresh is
        // already pending for that key.
        if (converted != null && converted.Count > 0 && IsDataWindowKey(key) && !pendingWindowRefresh.Contains(key)) SetWindowDataStatus(key, WindowStatusHidden);
        AddMinimizedWindowButton(key);
        // A half-applied layout is not saved.
        if (!applyingLayout) SaveRuntimeWindowConfiguration();
        // The status text uses the base title when one is known and the raw key otherwise.
        if (statusText != null) statusText.Text = "Fenster minimiert: " + WindowTitle(windowBaseTitles.ContainsKey(key) ? windowBaseTitles[key] : key);
    }

    private void AddMinimizedWindowButton(string key)
    {
        if (minimizedWindowBar == null) return;
        // When restore buttons are turned off in the settings, the bar is hidden and no button is
        // made, so the window stays hidden until it is restored another way.
        if (appSettings == null || !appSettings.ShowMinimizedWindowButtons)
        {
            minimizedWindowBar.Visible = false;
            return;
        }
        // An existing button for the key is shown again rather than duplicated.
        if (minimizedWindowButtons.TryGetValue(key, out var existing) && existing != null && !existing.IsDisposed)
        {
            existing.Visible = true;
            minimizedWindowBar.Visible = true;
            UpdateMinimizedWindowBarPosition();
            return;
        }
        // Known windows get their title plus data status; other keys show the key itself.
        string title = windowBaseTitles.ContainsKey(key) ? WindowTitleWithDataStatus(key, WindowTitle(windowBaseTitles[key])) : key;
        var button = new Button
        {
            Text = title,
            Width = MinimizedButtonWidth(title),
            Height = 28,
            Margin = new Padding(3, 2, 3, 2),
            TextAlign = ContentAlignment.MiddleLeft,
            FlatStyle = FlatStyle.System,
            AutoEllipsis = true
        };
        toolTip.SetToolTip(button, "Minimiertes Fenster wiederherstellen: " + title);
        // RestoreMinimizedWindow removes and disposes this button again.
        button.Click += (_, _) => RestoreMinimizedWindow(key);
        minimizedWindowButtons[key] = button;
        minimizedWindowBar.Controls.Add(button);
        minimizedWindowBar.Visible = true;
        UpdateMinimizedWindowBarPosition();
    }

    private void RestoreMinimizedWindow(string key)
    {
        // Removing the button first means the bar hides itself once the last button is gone.
        if (minimizedWindowButtons.TryGetValue(key, out var button))
        {
            minimizedWindowButtons.Remove(key);
            if (button != null && !button.IsDisposed)
            {
                minimizedWindowBar.Controls.Remove(button);
                button.Dispose();
            }
        }
        if (minimizedWindowBar != null)
        {
            minimizedWindowBar.Visible = minimizedWindowButtons.Count > 0;
            UpdateMinimizedWindowBarPosition();
        }
        var form = EnsureMdiWindow(key);
        if (form == null || form.IsDisposed) return;
        // Unlike MinimizeWindow, the flag is set back to false here, not to its earlier value, so
        // a caller that had raised it finds it cleared.
        suppressMdiMinimizeHandling = true;
        try
        {
            form.WindowState = FormWindowState.Normal;
            if (!form.Visible) form.Show();
        }
        finally
        {
            suppressMdiMinimizeHandling = false;
        }
        form.Activate();
        form.BringToFront();
        form.Invalidate(true);
        // Data is refreshed after the window is visible, and then the runtime window state is
        // saved.
        RefreshWindowDataIfNeeded(key);
        SaveRuntimeWindowConfiguration();
    }

    private static int MinimizedButtonWidth(string title)
    {
        int len = string.IsNullOrWhiteSpace(title) ? 12 : title.Length;
        // Width is 90 plus 7 per character, kept between 260 and 520. For example, 20 characters
        // give 230, raised to 260; 40 give 370; 80 give 650, cut to 520. A blank title counts as
        // 12 characters, giving 260.
        return Math.Max(260, Math.Min(520, 90 + len * 7));
    }

    private static void SaveMdiWindowLayout(string key, Form form)
    {
        // Minimized bounds are not stored.
        if (form.WindowState == FormWindowState.Minimized) return;
        WindowLayoutStore.Save(key, form.Bounds);
    }

    private void SaveRuntimeWindowConfiguration()
    {
        // Nothing is saved while the application is closing or before any window exists. Failures
        // are logged, not thrown.
        if (appClosing || mdiWindows == null || mdiWindows.Count == 0) return;
        try { WindowConfigurationStore.SaveRuntime(mdiWindows); }
        catch (Exception ex) { RuntimeLog.Error("Laufzeit-Fensterzustand konnte nicht gespeichert werden", ex); }
    }
    private void ApplyRuntimeWindowConfiguration()
    {
        try
        {
            // A missing or empty runtime state leaves the windows as they are. Load errors are
            // logged.
            var states = WindowConfigurationStore.LoadRuntime();
            if (states == null || states.Count == 0) return;
            ApplyWindowConfiguration(states);
            RuntimeLog.Info("Laufzeit-Fensterzustand angewendet: " + states.Count.ToString(CultureInfo.InvariantCulture));
        }
        catch (Exception ex) { RuntimeLog.Error("Laufzeit-Fensterzustand konnte nicht geladen werden", ex); }
    }

    private void RestoreAllMdiChildren()
    {
        // The keys are copied with ToList before the loop. Every known key is passed to
        // EnsureMdiWindow and then restored and shown in normal state.
        foreach (var key in windowBaseTitles.Keys.ToList())
        {
            var form = EnsureMdiWindow(key);
            if (form == null || form.IsDisposed) continue;
            RestoreMinimizedWindow(key);
            form.WindowState = FormWindowState.Normal;
            if (!form.Visible) form.Show();
            form.BringToFront();
            form.Invalidate(true);
        }
    }

    private string WindowKeyForForm(Form form)
    {
        foreach (var pair in mdiWindows)
        {
            // Windows are matched by reference. A form that is not registered gives "".
            if (object.ReferenceEquals(pair.Value, form)) return pair.Key;
        }
        return "";
    }

    private void ArrangeWindowsStacked()
    {
        ArrangeVisibleWindows(VisibleNormalWindows(null), 1, 0);
    }

    private void ArrangeWindowsSideBySide()
    {
        var all = VisibleNormalWindows(null);
        ArrangeVisibleWindows(all, all.Count, 1);
    }

    private void ArrangeChartWindowsSideBySide()
    {
        // Only windows whose key starts with "chart_", ignoring case, are arranged. At most two
        // are passed when there are several.
        var charts = VisibleNormalWindows(key => key.StartsWith("chart_", StringComparison.OrdinalIgnoreCase));
        if (charts.Count == 0) return;
        ArrangeVisibleWindows(charts, Math.Min(2, charts.Count), 0);
    }

    private void ArrangeVisibleWindowsWell()
    {
        var visible = VisibleNormalWindows(null);
        ArrangeNoOverlapGrid(visible, false);
        if (statusText != null) statusText.Text = "Sichtbare Fenster gut verteilt: " + visible.Count.ToString(CultureInfo.InvariantCulture);
    }

    private void ArrangeVisibleWindowsWithOverlap()
    {
        var visible = VisibleNormalWindows(null);
        // The overlap percent is kept between 0 and 50 and is 10 without settings, so a setting of
        // 80 becomes 50.
        ArrangeOverlapGrid(visible, Math.Max(0, Math.Min(50, appSettings?.WindowOverlapPercent ?? 10)));
        if (statusText != null) statusText.Text = "Sichtbare Fenster mit leichter überlappung verteilt: " + visible.Count.ToString(CultureInfo.InvariantCulture);
    }

    private void ArrangeWindowsCascade()
    {
        ArrangeVisibleCascade(VisibleNormalWindows(null));
    }

    private void SaveWindowConfiguration()
    {
        var recent = WindowConfigurationStore.Recent();
        // The first remembered path that still exists, other than Ansicht-Standard, is overwritten.
        // If none exists, the user is asked for a file instead.
        string path = recent.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x) && File.Exists(x) && !IsStandardWindowConfiguration(x));
        if (string.IsNullOrWhiteSpace(path))
        {
            SaveWindowConfigurationAs();
            return;
        }
        WindowConfigurationStore.Save(path, mdiWindows);
        // The saved path is remembered, and the recent menu is rebuilt so it shows that path.
        WindowConfigurationStore.RememberRecent(path);
        UpdateRecentWindowConfigurationMenu();
        if (statusText != null) statusText.Text = "Fensterkonfiguration gespeichert: " + path;
    }

    private void SaveWindowConfigurationAs()
    {
        using var sfd = new SaveFileDialog();
        sfd.Title = "Fensterkonfiguration speichern";
        sfd.Filter = "Fensterkonfiguration (*.winlayout)|*.winlayout|Textdateien (*.txt)|*.txt|Alle Dateien (*.*)|*.*";
        sfd.InitialDirectory = WindowConfigurationStore.ConfigurationDirectory();
        // The default name follows the input file, so "obs.txt" suggests "obs.winlayout".
        sfd.FileName = string.IsNullOrWhiteSpace(currentInputFileName) ? "my_astrometry_fenster.winlayout" : Path.GetFileNameWithoutExtension(currentInputFileName) + ".winlayout";
        if (sfd.ShowDialog(this) != DialogResult.OK) return;
        WindowConfigurationStore.Save(sfd.FileName, mdiWindows);
        WindowConfigurationStore.RememberRecent(sfd.FileName);
        UpdateRecentWindowConfigurationMenu();
        if (statusText != null) statusText.Text = "Fensterkonfiguration gespeichert: " + sfd.FileName;
    }

    private void LoadWindowConfigurationFromFile()
    {
        using var ofd = new OpenFileDialog();
        ofd.Title = "Fensterkonfiguration laden";
        ofd.Filter = "Fensterkonfiguration (*.winlayout;*.txt)|*.winlayout;*.txt|Alle Dateien (*.*)|*.*";
        ofd.InitialDirectory = WindowConfigurationStore.ConfigurationDirectory();
        if (ofd.ShowDialog(this) != DialogResult.OK) return;
        LoadWindowConfiguration(ofd.FileName);
    }

    private void LoadWindowConfiguration(string path)
    {
        var states = WindowConfigurationStore.Load(path);
        ApplyWindowConfiguration(states);
        WindowConfigurationStore.RememberRecent(path);
        UpdateRecentWindowConfigurationMenu();
        // After the standard layout is applied, its positions are replaced by the no-overlap grid
        // of ArrangeVisibleWindowsWell.
        if (IsStandardWindowConfiguration(path)) ArrangeVisibleWindowsWell();
        if (statusText != null) statusText.Text = "Fensterkonfiguration geladen: " + path;
    }

    private void LoadStandardWindowConfiguration()
    {
        EnsureStandardWindowConfiguration();
        LoadWindowConfiguration(WindowConfigurationStore.StandardPath());
    }

    private static bool IsStandardWindowConfiguration(string path)
    {
        // Only the file name without extension is compared, ignoring case, so
        // "x/ansicht-standard.txt" in any folder counts as the standard layout.
        return !string.IsNullOrWhiteSpace(path) && string.Equals(Path.GetFileNameWithoutExtension(path), "Ansicht-Standard", StringComparison.OrdinalIgnoreCase);
    }

    private void UpdateRecentWindowConfigurationMenu()
    {
        if (recentWindowConfigurationsMenuItem == null) return;
        recentWindowConfigurationsMenuItem.DropDownItems.Clear();
        var recent = WindowConfigurationStore.Recent();
        recentWindowConfigurationsMenuItem.Enabled = recent.Count > 0;
        // With no recent files, the submenu gets one disabled "(keine)" entry and the parent item
        // is disabled.
        if (recent.Count == 0)
        {
            recentWindowConfigurationsMenuItem.DropDownItems.Add("(keine)", null, delegate { }).Enabled = false;
            return;
        }
        string standardPath = WindowConfigurationStore.StandardPath();
        EnsureStandardWindowConfiguration();
        // The standard layout is put first whenever it is not already in the list.
        if (!recent.Any(x => string.Equals(x, standardPath, StringComparison.OrdinalIgnoreCase))) recent.Insert(0, standardPath);
        foreach (var path in recent)
        {
            string title = Path.GetFileNameWithoutExtension(path);
            if (string.IsNullOrWhiteSpace(title)) title = path;
            // Each foreach iteration has its own path variable, so every item loads its own file.
            var item = new ToolStripMenuItem(title, null, delegate { LoadWindowConfiguration(path); });
            item.ToolTipText = path;
            recentWindowConfigurationsMenuItem.DropDownItems.Add(item);
        }
    }

    private void ApplyWindowConfiguration(Dictionary<string, WindowConfigurationState> states)
    {
        if (states == null || states.Count == 0) return;
        // The flag stays raised for the whole loop. MinimizeWindow therefore sees it raised and
        // skips its runtime save while the layout is only partly applied.
        suppressMdiMinimizeHandling = true;
        try
        {
            foreach (var pair in states)
            {
                // Windows that may not be restored automatically are hidden without a restore
                // button.
                if (!CanAutoRestoreWindow(pair.Key))
                {
                    HideWindowWithoutMinimizedButton(pair.Key);
                    continue;
                }
                if (!pair.Value.Visible || pair.Value.Minimized)
                {
                    // Hidden or minimized entries only affect windows that already exist; they are
                    // not created just to be hidden.
                    if (mdiWindows.TryGetValue(pair.Key, out var hidden) && hidden != null && !hidden.IsDisposed) MinimizeWindow(pair.Key);
                }
                else
                {
                    // Visible entries are created as needed and given their saved state.
                    var form = EnsureMdiWindow(pair.Key);
                    if (form != null && !form.IsDisposed) ApplyWindowStateToForm(pair.Key, form, pair.Value);
                }
            }
        }
        finally
        {
            suppressMdiMinimizeHandling = false;
        }
        UpdateWindowTitles();
        UpdateMinimizedWindowBarPosition();
    }

    private static bool CanAutoRestoreWindow(string key)
    {
        // Every key except "orbit_elements", matched ignoring case, may be restored automatically.
        return !string.Equals(key, "orbit_elements", StringComparison.OrdinalIgnoreCase);
    }

    private void HideWindowWithoutMinimizedButton(string key)
    {
        if (!mdiWindows.TryGetValue(key, out var form) || form == null || form.IsDisposed) return;
        form.WindowState = FormWindowState.Normal;
        form.Hide();
        // Any restore button for the key is removed and disposed, and the bar is hidden once no
        // buttons remain.
        if (minimizedWindowButtons.TryGetValue(key, out var existing))
        {
            minimizedWindowButtons.Remove(key);
            if (existing != null && !existing.IsDisposed && minimizedWindowBar != null)
            {
                minimizedWindowBar.Controls.Remove(existing);
                existing.Dispose();
            }
        }
        if (minimizedWindowBar != null) minimizedWindowBar.Visible = minimizedWindowButtons.Count > 0;
        // The hidden status is set only while data is loaded; otherwise the status is cleared.
        SetWindowDataStatus(key, converted != null && converted.Count > 0 ? WindowStatusHidden : "");
    }

    private List<Form> VisibleNormalWindows(Predicate<string> keyFilter)
    {
        var result = new List<Form>();
        foreach (var pair in mdiWindows)
        {
            // A null filter accepts every key. Hidden, disposed and minimized windows are always
            // left out.
            if (keyFilter != null && !keyFilter(pair.Key)) continue;
            var f = pair.Value;
            if (f != null && !f.IsDisposed && f.Visible && f.WindowState != FormWindowState.Minimized) result.Add(f);
        }
        return result;
    }

    private Rectangle MdiClientArea()
    {
        // Uses the MDI client area when there is one, and the form's own client area otherwise.
        foreach (Control c in Controls)
        {
            if (c is MdiClient mdi) return mdi.ClientRectangle;
        }
        return ClientRectangle;
    }

    private MdiClient FindMdiClient()
    {
        foreach (Control c in Controls)
        {
            if (c is MdiClient m) return m;
        }
        return null;
    }

    private void UpdateMinimizedWindowBarPosition()
    {
        if (minimizedWindowBar == null) return;
        var mdi = FindMdiClient();
        // When the MDI area shows a horizontal scrollbar, the bar grows from 38 to 96 pixels with
        // 58 pixels of bottom padding, to leave room for the scrollbar.
        bool reserveScrollbarSpace = mdi != null && NativeMethods.HasHorizontalScrollbar(mdi.Handle);
        minimizedWindowBar.Height = reserveScrollbarSpace ? 96 : 38;
        minimizedWindowBar.Padding = reserveScrollbarSpace ? new Padding(4, 4, 4, 58) : new Padding(4, 4, 4, 3);
    }
}
