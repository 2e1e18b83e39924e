using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace MpcObsFilmStudio
{
    internal sealed partial class MainForm : Form
    {
        private const string SettingsFileFilter = "Einstellungen (*.json)|*.json|Alle Dateien (*.*)|*.*";

        private void ShowSettings()
        {
            ShowSettings(this);
        }

        /// <summary>
        /// After OK the settings are taken over, saved and applied; the film wizard opens them
        /// through this too (EditSettingsFromMovieWizard).
        /// </summary>
        private bool ShowSettings(IWin32Window owner)
        {
            using (var dlg = new SettingsForm(appSettings))
            {
                if (dlg.ShowDialog(owner) != DialogResult.OK || dlg.Settings == null) return false;
                appSettings = dlg.Settings;
            }
            SaveSettingsIfKnown();
            ApplySettingsToWindows();
            return true;
        }

        /// <summary>
        /// Silent save to the known settings file; used after every change of a setting. Failures
        /// are logged only.
        /// </summary>
        private void SaveSettingsIfKnown()
        {
            if (string.IsNullOrWhiteSpace(settingsFilePath) || appSettings == null) return;
            try { AnalysisSettingsStore.Save(settingsFilePath, appSettings); }
            catch (Exception ex) { RuntimeLog.Error("Einstellungen konnten nicht gespeichert werden: " + settingsFilePath, ex); }
        }

        /// <summary>
        /// The menu's explicit save to the known file; without a known file it asks for one.
        /// </summary>
        private void SaveSettingsKnown()
        {
            if (string.IsNullOrWhiteSpace(settingsFilePath))
            {
                SaveSettingsToFile();
                return;
            }
            try
            {
                AnalysisSettingsStore.Save(settingsFilePath, appSettings);
                statusText.Text = "Einstellungen gespeichert: " + settingsFilePath;
            }
            catch (Exception ex)
            {
                RuntimeLog.Error("Einstellungen konnten nicht gespeichert werden: " + settingsFilePath, ex);
                MessageBox.Show(this, ex.Message, "Einstellungen speichern", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// The chosen file becomes the known settings file, so later silent saves go there too.
        /// </summary>
        private void SaveSettingsToFile()
        {
            using (var dlg = new SaveFileDialog())
            {
                dlg.Title = "Einstellungen speichern unter";
                dlg.Filter = SettingsFileFilter;
                dlg.InitialDirectory = Path.GetDirectoryName(Path.GetFullPath(settingsFilePath ?? AnalysisSettingsStore.StartupPath()));
                dlg.FileName = Path.GetFileName(settingsFilePath ?? AnalysisSettingsStore.StartupPath());
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                settingsFilePath = dlg.FileName;
            }
            UpdateSettingsFileMenuText();
            SaveSettingsKnown();
        }

        private void LoadSettingsFromFile()
        {
            using (var dlg = new OpenFileDialog())
            {
                dlg.Title = "Einstellungen laden";
                dlg.Filter = SettingsFileFilter;
                dlg.InitialDirectory = Path.GetDirectoryName(Path.GetFullPath(settingsFilePath ?? AnalysisSettingsStore.StartupPath()));
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                LoadSettingsFile(dlg.FileName);
            }
        }

        /// <summary>
        /// Reads the file (a missing or unreadable one gives the defaults), makes it the known
        /// settings file and applies it to charts, status line and language menu.
        /// </summary>
        private void LoadSettingsFile(string path)
        {
            appSettings = AnalysisSettingsStore.Load(path);
            settingsFilePath = path;
            UpdateSettingsFileMenuText();
            ApplySettingsToWindows();
            RuntimeLog.Info("Einstellungen geladen: " + path);
        }

        private void ApplySettingsToWindows()
        {
            ApplyChartSettings();
            UpdateSettingsStatus();
            UpdateLanguageMenuChecks();
        }

        private void UpdateSettingsFileMenuText()
        {
            if (saveSettingsMenuItem == null) return;
            saveSettingsMenuItem.Text = string.IsNullOrWhiteSpace(settingsFilePath) ? "Einstellungen speichern" : "Einstellungen speichern: " + Path.GetFileName(settingsFilePath);
            saveSettingsMenuItem.ToolTipText = settingsFilePath ?? "";
        }

        /// <summary>
        /// Shows the HTML help of the interface language inside the program.
        /// </summary>
        private void ShowHelp()
        {
            string lang = appSettings != null && appSettings.Language == "en" ? "en" : "de";
            string path = HelpFilePath(lang, false);
            if (!File.Exists(path))
            {
                OpenHelpFile(lang, false);
                return;
            }
            string html = File.ReadAllText(path);
            Match body = Regex.Match(html, "<body[^>]*>(.*)</body>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            ShowHtmlInfoWindow(lang == "en" ? "Help" : "Hilfe", body.Success ? body.Groups[1].Value : html);
        }

        /// <summary>
        /// The first-start guide on demand, with the same three answers as on the first start.
        /// </summary>
        private void ShowFirstStepsGuide()
        {
            using (var dlg = new FirstStartGuideForm())
            {
                DialogResult result = dlg.ShowDialog(this);
                if (!dlg.ShowAgain) MarkFirstStartGuideSeen();
                if (result == DialogResult.Yes) OpenInputFile();
                else if (result == DialogResult.Retry) OpenHelpFile(appSettings != null && appSettings.Language == "en" ? "en" : "de", false);
            }
        }

        private void ShowAbout()
        {
            MessageBox.Show(this,
                "MPC Obs Film Studio\r\nVersion 0.43\r\n\r\n" +
                "Liest Kleinplaneten-Beobachtungen (MPC OBS80 oder ADES), wertet sie aus und zeigt Tabellen, Grafiken, HTML-Berichte und Filme.\r\n\r\n" +
                "Programmordner: " + ProjectPaths.Root + "\r\nEinstellungen: " + (settingsFilePath ?? ""),
                "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// A non-modal window showing an HTML fragment. Under Mono the WebBrowser control shows no
        /// page, so the text is shown there without markup.
        /// </summary>
        private void ShowHtmlInfoWindow(string title, string htmlFragment)
        {
            var form = new Form { Text = title, StartPosition = FormStartPosition.CenterParent, Size = new Size(820, 600), Font = Font, ShowInTaskbar = false };
            if (Type.GetType("Mono.Runtime") != null)
            {
                var text = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = SystemColors.Window, Text = HtmlToPlainText(htmlFragment) };
                form.Shown += delegate { text.Select(0, 0); };
                form.Controls.Add(text);
            }
            else
                form.Controls.Add(new WebBrowser { Dock = DockStyle.Fill, AllowNavigation = false, DocumentText = "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><meta http-equiv=\"X-UA-Compatible\" content=\"IE=edge\"></head><body style=\"font-family:Segoe UI,sans-serif;font-size:10pt\">" + htmlFragment + "</body></html>" });
            form.Show(this);
        }

        /// <summary>
        /// Headings, paragraphs and list items become lines (items with a bullet); all other tags
        /// are dropped and entities decoded.
        /// </summary>
        private static string HtmlToPlainText(string html)
        {
            string text = Regex.Replace(html ?? "", @"<(head|style|script)[^>]*>.*?</\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"\s+", " ");
            text = Regex.Replace(text, @"<li[^>]*>", "\r\n• ", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"</(h[1-6]|p|ul|ol|table|tr|div)>|<br\s*/?>", "\r\n", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"<h[1-6][^>]*>", "\r\n", RegexOptions.IgnoreCase);
            text = System.Net.WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]+>", ""));
            text = Regex.Replace(text, @"[ \t]*\r\n[ \t]*", "\r\n");
            return Regex.Replace(text, @"(\r\n){3,}", "\r\n\r\n").Trim();
        }

        /// <summary>
        /// The shipped help: help/help_de.html, help/help_en.html and the PDF manuals beside them.
        /// </summary>
        private static string HelpFilePath(string lang, bool pdf)
        {
            string language = string.Equals(lang, "en", StringComparison.OrdinalIgnoreCase) ? "en" : "de";
            return Path.Combine(ProjectPaths.Root, "help", "help_" + language + (pdf ? ".pdf" : ".html"));
        }

        private void OpenHelpFile(string lang, bool pdf)
        {
            string path = HelpFilePath(lang, pdf);
            OpenExistingFile(path, "Die Hilfedatei fehlt:\r\n" + path, pdf ? "PDF-Handbuch" : "HTML-Hilfe");
        }

        /// <summary>
        /// On Shown: the saved runtime window states if there are any, otherwise the standard
        /// windows at their default places, then evenly distributed over the client area.
        /// </summary>
        private void ApplyStartupWindowLayout()
        {
            if (startupWindowStates != null && startupWindowStates.Count > 0)
            {
                ApplyRuntimeWindowConfiguration();
                return;
            }
            ApplyWindowConfiguration(RegisteredDefaultWindowStates());
            ArrangeNoOverlapGrid(VisibleNormalWindows(null), false);
        }

        private void ResetWindowLayout()
        {
            WindowLayoutStore.Clear();
            suppressMdiMinimizeHandling = true;
            try
            {
                foreach (var pair in mdiWindows)
                {
                    Rectangle bounds;
                    if (pair.Value == null || pair.Value.IsDisposed || !defaultWindowBounds.TryGetValue(pair.Key, out bounds)) continue;
                    pair.Value.WindowState = FormWindowState.Normal;
                    pair.Value.Bounds = bounds;
                }
            }
            finally
            {
                suppressMdiMinimizeHandling = false;
            }
            SaveRuntimeWindowConfiguration();
            statusText.Text = "Fensterpositionen zurückgesetzt.";
        }

        /// <summary>
        /// Equal cells, filled row by row. A count of 0 is derived from the other one; both 0 gives
        /// a near-square grid. Rows are added when columns x rows cannot hold all windows.
        /// </summary>
        private void ArrangeVisibleWindows(List<Form> forms, int columns, int rows)
        {
            if (forms == null || forms.Count == 0) return;
            int count = forms.Count;
            if (columns <= 0) columns = rows > 0 ? (count + rows - 1) / rows : (int)Math.Ceiling(Math.Sqrt(count));
            columns = Math.Min(columns, count);
            rows = Math.Max(rows, (count + columns - 1) / columns);
            Rectangle area = MdiClientArea();
            int width = Math.Max(1, area.Width / columns);
            int height = Math.Max(1, area.Height / rows);
            PlaceWindows(forms, i => new Rectangle(area.X + i % columns * width, area.Y + i / columns * height, width, height));
        }

        /// <summary>
        /// A grid without overlap. Unless keepOrder is set, the windows are placed in their reading
        /// order (top to bottom, then left to right) so each lands near where it was.
        /// </summary>
        private void ArrangeNoOverlapGrid(List<Form> forms, bool keepOrder)
        {
            if (forms == null) return;
            ArrangeOverlapGrid(keepOrder ? forms : forms.OrderBy(f => f.Top).ThenBy(f => f.Left).ToList(), 0);
        }

        /// <summary>
        /// The grid whose cells are closest to a 3:2 shape with few empty cells; each window is
        /// enlarged by overlapPercent (0..50) of its cell and kept inside the client area.
        /// </summary>
        private void ArrangeOverlapGrid(List<Form> forms, int overlapPercent)
        {
            if (forms == null || forms.Count == 0) return;
            int count = forms.Count;
            Rectangle area = MdiClientArea();
            int columns = 1;
            double bestScore = double.MaxValue;
            for (int c = 1; c <= count; c++)
            {
                int r = (count + c - 1) / c;
                double aspect = (area.Width / (double)c) / Math.Max(1.0, area.Height / (double)r);
                double score = Math.Abs(Math.Log(Math.Max(1e-6, aspect) / 1.5)) + 0.15 * (c * r - count);
                if (score < bestScore) { bestScore = score; columns = c; }
            }
            int rows = (count + columns - 1) / columns;
            int cellWidth = Math.Max(1, area.Width / columns);
            int cellHeight = Math.Max(1, area.Height / rows);
            int percent = Math.Max(0, Math.Min(50, overlapPercent));
            int width = Math.Min(area.Width, cellWidth * (100 + percent) / 100);
            int height = Math.Min(area.Height, cellHeight * (100 + percent) / 100);
            PlaceWindows(forms, i => new Rectangle(
                Math.Max(area.X, Math.Min(area.X + i % columns * cellWidth, area.Right - width)),
                Math.Max(area.Y, Math.Min(area.Y + i / columns * cellHeight, area.Bottom - height)),
                width, height));
        }

        /// <summary>
        /// Equal windows, each one title bar further right and down; the offsets start again at
        /// the top left when the next window would leave the client area.
        /// </summary>
        private void ArrangeVisibleCascade(List<Form> forms)
        {
            if (forms == null || forms.Count == 0) return;
            const int step = 28;
            Rectangle area = MdiClientArea();
            int width = Math.Max(area.Width * 3 / 5, area.Width - (forms.Count - 1) * step);
            int height = Math.Max(area.Height * 3 / 5, area.Height - (forms.Count - 1) * step);
            int slots = Math.Max(1, Math.Min(area.Width - width, area.Height - height) / step + 1);
            PlaceWindows(forms, i => new Rectangle(area.X + i % slots * step, area.Y + i % slots * step, width, height));
        }

        /// <summary>
        /// Puts each window in normal state at its bounds, later ones in front, and stores the new
        /// layout. The minimize handlers are held off meanwhile.
        /// </summary>
        private void PlaceWindows(List<Form> forms, Func<int, Rectangle> boundsAt)
        {
            suppressMdiMinimizeHandling = true;
            try
            {
                for (int i = 0; i < forms.Count; i++)
                {
                    Form form = forms[i];
                    if (form == null || form.IsDisposed) continue;
                    form.WindowState = FormWindowState.Normal;
                    form.Bounds = boundsAt(i);
                    form.BringToFront();
                    string key = WindowKeyForForm(form);
                    if (key.Length > 0) SaveMdiWindowLayout(key, form);
                }
            }
            finally
            {
                suppressMdiMinimizeHandling = false;
            }
            SaveRuntimeWindowConfiguration();
        }
    }
}
