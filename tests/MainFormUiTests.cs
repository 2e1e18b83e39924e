/*
 * Drives the main window through reflection: `Call` and `Field` reach its private methods and
 * fields by name, and each test invokes them and checks fields, child-window bounds, menu state or
 * the files written. `ShownMainForm` gives every window test the same start: no stored window
 * positions, the guide flag present, default settings and a fixed 1200×800 frame. `DialogDriver`
 * answers the modal dialogs that a called method opens, one handler per dialog in the order they
 * appear. Tests share files under the project root, the configuration directory and the temp
 * folder, and each deletes what it wrote in a `finally` block.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace MpcObsFilmStudio.Tests
{
    /// <summary>
    /// Settings, help and window jobs of the main window, reached through its private methods.
    /// Needs an X display (xvfb-run).
    /// </summary>
    public class MainFormUiTests
    {
        /// <summary>
        /// Covers instance and static, public and non-public members, so one lookup finds both
        /// private instance methods and private static helpers.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;

        /// <summary>
        /// Looks the method up by name alone, so an overloaded name throws
        /// `AmbiguousMatchException` and an unknown name ends in a `NullReferenceException`;
        /// exceptions thrown inside the method arrive wrapped in `TargetInvocationException`.
        /// </summary>
        private static object Call(MainForm form, string name, params object[] args)
        {
            return typeof(MainForm).GetMethod(name, Any).Invoke(form, args);
        }

        /// <summary>
        /// The cast to `T` happens after reading the value, so asking for the wrong type fails with
        /// `InvalidCastException` rather than returning null.
        /// </summary>
        private static T Field<T>(MainForm form, string name)
        {
            return (T)typeof(MainForm).GetField(name, Any).GetValue(form);
        }

        /// <summary>
        /// A shown main window without saved window states, whose first-start guide and reload
        /// prompt cannot come up.
        /// </summary>
        private static MainForm ShownMainForm()
        {
            // Removes the runtime window configuration and the per-window layouts, so the form
            // opens with its built-in positions rather than ones an earlier test stored.
            File.Delete(WindowConfigurationStore.RuntimePath());
            WindowLayoutStore.Clear();
            string flag = Path.Combine(ProjectPaths.Root, "cache", "first_start_guide_seen.flag");
            // `File.WriteAllText` does not create missing folders, so the cache directory is made
            // first.
            Directory.CreateDirectory(Path.GetDirectoryName(flag));
            File.WriteAllText(flag, "test");
            var form = new MainForm();
            // Replaces whatever settings the constructor set up with fresh defaults, so assertions
            // about limits and language start from known values.
            typeof(MainForm).GetField("appSettings", Any).SetValue(form, new AnalysisSettings());
            // The state is set to `Normal` before the bounds, because bounds set on a maximized
            // window would not give the 1200×800 frame that the arrangement tests measure inside.
            form.WindowState = FormWindowState.Normal;
            form.Bounds = new Rectangle(0, 0, 1200, 800);
            form.Show();
            // The start's queued reload prompt runs now, while there is no last file to offer.
            Application.DoEvents();
            return form;
        }

        /// <summary>An OBS80 file of one object seen at G96 on two nights, the later one first.</summary>
        private static string TwoNightsFile()
        {
            // The GUID keeps parallel or repeated runs from sharing a temp file.
            string path = Path.Combine(Path.GetTempPath(), "mofs_ui_" + Guid.NewGuid().ToString("N") + ".txt");
            // If `LineG96` lacked the text `"10.25000"`, `Replace` would return it unchanged and
            // both lines would describe the same night.
            File.WriteAllLines(path, new[] { CoreJobTests.LineG96.Replace("10.25000", "12.25000"), CoreJobTests.LineG96 });
            return path;
        }

        /// <summary>
        /// Creates `count` MDI children of 300×200, each offset 10 pixels right and down from the
        /// one before, for example child 0 at (0,0) and child 2 at (20,20), so they start out
        /// overlapping. `Manual` start position makes `Show` keep these bounds.
        /// </summary>
        private static List<Form> Children(MainForm form, int count)
        {
            var list = new List<Form>();
            for (int i = 0; i < count; i++)
            {
                var child = new Form { MdiParent = form, StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(10 * i, 10 * i, 300, 200) };
                child.Show();
                list.Add(child);
            }
            return list;
        }

        /// <summary>
        /// A silent save writes to the current `settingsFilePath`. Loading another file switches
        /// that path and refreshes the language menu checks, the status text and the save menu
        /// caption.
        /// </summary>
        [Fact]
        public void SettingsSavedAndLoadedBackAreReapplied()
        {
            string first = Path.Combine(Path.GetTempPath(), "mofs_ui_" + Guid.NewGuid().ToString("N") + ".json");
            string second = Path.Combine(Path.GetTempPath(), "mofs_ui_" + Guid.NewGuid().ToString("N") + ".json");
            using (MainForm form = ShownMainForm())
            {
                try
                {
                    typeof(MainForm).GetField("settingsFilePath", Any).SetValue(form, first);
                    Field<AnalysisSettings>(form, "appSettings").Language = "en";
                    Field<AnalysisSettings>(form, "appSettings").LargeFileObservationLimit = 4321;
                    // Writes to `first` only because `settingsFilePath` was just set to it.
                    Call(form, "SaveSettingsIfKnown");
                    Assert.Equal("en", AnalysisSettingsStore.Load(first).Language);
                    Assert.Equal(4321, AnalysisSettingsStore.Load(first).LargeFileObservationLimit);

                    // Written straight through the store, so the form learns these values only
                    // through `LoadSettingsFile`.
                    AnalysisSettingsStore.Save(second, new AnalysisSettings { Language = "de", LargeFileObservationLimit = 12345 });
                    Call(form, "LoadSettingsFile", second);
                    Assert.Equal(second, Field<string>(form, "settingsFilePath"));
                    Assert.Equal(12345, Field<AnalysisSettings>(form, "appSettings").LargeFileObservationLimit);
                    Assert.True(Field<ToolStripMenuItem>(form, "germanLanguageMenuItem").Checked);
                    Assert.False(Field<ToolStripMenuItem>(form, "englishLanguageMenuItem").Checked);
                    // The status line shows the loaded limit grouped as "12,345".
                    Assert.Contains("12,345", Field<ToolStripStatusLabel>(form, "statusText").Text);
                    Assert.Contains(Path.GetFileName(second), Field<ToolStripMenuItem>(form, "saveSettingsMenuItem").Text);

                    // Later silent saves go to the loaded file.
                    Field<AnalysisSettings>(form, "appSettings").Language = "en";
                    Call(form, "SaveSettingsIfKnown");
                    Assert.Equal("en", AnalysisSettingsStore.Load(second).Language);
                }
                finally
                {
                    // `File.Delete` does not throw for a missing file, so cleanup works even if a
                    // save never happened.
                    File.Delete(first);
                    File.Delete(second);
                }
            }
        }

        [Fact]
        public void ArrangementsGiveGridOverlapAndCascade()
        {
            using (MainForm form = ShownMainForm())
            {
                // Every arrangement below must keep each window inside this rectangle.
                var area = (Rectangle)Call(form, "MdiClientArea");
                List<Form> windows = Children(form, 5);

                // The pair loop visits each pair once, 10 pairs for five windows, and requires
                // that no two windows touch.
                Call(form, "ArrangeNoOverlapGrid", windows, false);
                foreach (Form w in windows) Assert.True(area.Contains(w.Bounds), w.Bounds + " outside " + area);
                for (int i = 0; i < windows.Count; i++)
                    for (int j = i + 1; j < windows.Count; j++)
                        Assert.False(windows[i].Bounds.IntersectsWith(windows[j].Bounds));
                // Windows must cover more than half the area, so a grid that only shrinks windows
                // to avoid overlap fails.
                Assert.True(windows.Sum(w => w.Width * w.Height) > area.Width * area.Height / 2);

                // With an overlap of 20, at least one pair must intersect, while all windows still
                // stay inside the area.
                Call(form, "ArrangeOverlapGrid", windows, 20);
                foreach (Form w in windows) Assert.True(area.Contains(w.Bounds));
                Assert.Contains(windows, a => windows.Any(b => a != b && a.Bounds.IntersectsWith(b.Bounds)));

                // A cascade gives every window the first one's size and shifts each by 28 pixels
                // in x and y, for example window 4 at the first window's location plus (112,112).
                Call(form, "ArrangeVisibleCascade", windows);
                for (int i = 1; i < windows.Count; i++)
                {
                    Assert.Equal(windows[0].Size, windows[i].Size);
                    Assert.Equal(windows[i - 1].Location + new Size(28, 28), windows[i].Location);
                }
                foreach (Form w in windows) Assert.True(area.Contains(w.Bounds));

                // One column: full width, one window below the other.
                Call(form, "ArrangeVisibleWindows", windows, 1, 0);
                Assert.All(windows, w => Assert.Equal(area.Width, w.Width));
                Assert.Equal(windows.Select(w => w.Top).OrderBy(y => y), windows.Select(w => w.Top));
                Assert.Equal(area.Height / 5, windows[1].Top - windows[0].Top);
            }
        }

        [Fact]
        public void StartupLayoutShowsStandardWindowsAndResetRestoresDefaults()
        {
            using (MainForm form = ShownMainForm())
            {
                // An empty state map means no saved window states, so the startup layout has to
                // fall back to its standard set.
                typeof(MainForm).GetField("startupWindowStates", Any).SetValue(form, new Dictionary<string, WindowConfigurationState>());
                Call(form, "ApplyStartupWindowLayout");
                var windows = Field<Dictionary<string, Form>>(form, "mdiWindows");
                var visible = windows.Where(p => p.Value.Visible).Select(p => p.Key).OrderBy(k => k).ToList();
                // Keys are sorted before comparison, so only the set of visible windows matters,
                // not the order they were shown in.
                Assert.Equal(new[] { "chart_altaz", "chart_classes", "chart_elongation", "chart_magnitude", "chart_sky", "input", "report", "table" }, visible);
                var shown = windows.Values.Where(w => w.Visible).ToList();
                // The standard layout must place its visible windows side by side without overlap.
                Assert.DoesNotContain(shown, a => shown.Any(b => a != b && a.Bounds.IntersectsWith(b.Bounds)));

                Call(form, "ResetWindowLayout");
                var defaults = Field<Dictionary<string, Rectangle>>(form, "defaultWindowBounds");
                // Checks every window in `mdiWindows`, hidden ones too; a key missing from
                // `defaultWindowBounds` would throw `KeyNotFoundException`.
                Assert.All(windows, p => Assert.Equal(defaults[p.Key], p.Value.Bounds));
            }
        }

        [Fact]
        public void ScrollbarAndFlashWorkWithoutUser32()
        {
            using (MainForm form = ShownMainForm())
            {
                MdiClient client = form.Controls.OfType<MdiClient>().Single();
                List<Form> windows = Children(form, 2);
                // Both children lie inside the client area at first. Moving the second so its
                // 300-pixel width reaches 250 pixels past the right edge must make a horizontal
                // scrollbar appear.
                Assert.False(NativeMethods.HasHorizontalScrollbar(client.Handle));
                windows[1].Left = client.ClientSize.Width - 50;
                Assert.True(NativeMethods.HasHorizontalScrollbar(client.Handle));
                // A zero handle must give `false` rather than throw.
                Assert.False(NativeMethods.HasHorizontalScrollbar(IntPtr.Zero));

                windows[0].Text = "Tabelle";
                // Polls 40 times at 50 ms (about two seconds), pumping messages each time.
                // `marked` records whether the title ever changed during that time, and the title
                // must be back to the original text at the end.
                NativeMethods.Flash(windows[0].Handle);
                bool marked = false;
                for (int i = 0; i < 40; i++)
                {
                    Application.DoEvents();
                    marked |= windows[0].Text != "Tabelle";
                    Thread.Sleep(50);
                }
                Assert.True(marked);
                Assert.Equal("Tabelle", windows[0].Text);
            }
        }

        [Fact]
        public void LastFreeChartSelectionsSurviveTheStart()
        {
            // Writes the flag before the form is constructed, so it is already present when the
            // constructor runs.
            string flag = Path.Combine(ProjectPaths.Root, "cache", "generic_start_defaults_20260705_023.flag");
            Directory.CreateDirectory(Path.GetDirectoryName(flag));
            File.WriteAllText(flag, "test");
            var last = new[]
            {
                new GenericChartPreset { Name = "a", Kind = "2D", XId = "ra_h", YId = "mag", LogY = true, ClassMask = ObservationObjectClassMask.Comet, PointSizePercent = 120, FontPermille = 30 },
                new GenericChartPreset { Name = "b", Kind = "3D", XId = "sun_elon", YId = "moon_elon", ZId = "mag", PointSizePercent = 120, FontPermille = 30 },
                new GenericChartPreset { Name = "c", Kind = "4D", XId = "mag", YId = "obj_alt", ZId = "moon_alt", UId = "moon_illum", LogX = true, PointSizePercent = 120, FontPermille = 30 }
            };
            // Each preset is stored under its own `Kind`, giving one last selection per chart
            // type.
            foreach (GenericChartPreset preset in last) GenericChartPresetStore.SaveLast(preset.Kind, preset);
            // The charts select their defaults when created; that must not overwrite the stored
            // selections that the start then applies.
            using (var form = new MainForm())
            {
                foreach (GenericChartPreset preset in last)
                {
                    // Maps the kind to the chart field that shows it; any kind other than 2D or 3D
                    // is taken as the 4D chart.
                    string chart = preset.Kind == "2D" ? "genericTwoDChart" : preset.Kind == "3D" ? "genericThreeDChart" : "genericFourDChart";
                    GenericChartPreset shown = Field<GenericChartControlBase>(form, chart).CurrentPreset();
                    GenericChartPreset stored = GenericChartPresetStore.LoadLast(preset.Kind);
                    foreach (GenericChartPreset p in new[] { shown, stored })
                        Assert.Equal(preset.XId + preset.YId + preset.ZId + preset.UId + preset.LogX + preset.LogY + preset.ClassMask, p.XId + p.YId + p.ZId + p.UId + p.LogX + p.LogY + p.ClassMask);
                }
            }
        }

        [Fact]
        public void ReportWithTheCurrentChartStateRendersTheClosedChartsFromTheRecords()
        {
            string input = TwoNightsFile();
            string report = Path.ChangeExtension(input, ".html");
            using (MainForm form = ShownMainForm())
            {
                try
                {
                    // The default layout: Oppositionspunkt, Mondposition and Höhe/DEC stay closed.
                    typeof(MainForm).GetField("startupWindowStates", Any).SetValue(form, new Dictionary<string, WindowConfigurationState>());
                    Call(form, "ApplyStartupWindowLayout");
                    // The default layout was applied just before, so the charts named in the
                    // existing comment are closed while the data loads.
                    Call(form, "LoadInputFile", input, true);
                    // The handlers answer the dialogs in order: the report wizard is confirmed
                    // with "Weiter", then the save dialog receives the report path.
                    using (new DialogDriver(wizard => DialogDriver.Click(wizard, "Weiter"), save => DialogDriver.SaveAs(save, report)))
                        Call(form, "SaveHtmlReport");
                    string html = File.ReadAllText(report);
                    // Titles of closed charts must appear, so the report draws them from the
                    // records instead of needing open windows.
                    foreach (string title in new[] { "Oppositionspunkt", "Mondposition", "Höhe/DEC", "RA/DEC-Sternkarte" }) Assert.Contains(title, html);
                    Assert.DoesNotContain("Keine auswertbaren Punkte", html);
                    string shownSky = Field<ScatterChartControl>(form, "skyChart").ToSvg();
                    // The sky chart's SVG from `"<svg"` onward must appear unchanged in the
                    // report, so the report embeds the chart as currently shown; if `"<svg"` were
                    // missing, `IndexOf` returns -1 and `Substring` throws.
                    Assert.Contains(shownSky.Substring(shownSky.IndexOf("<svg", StringComparison.Ordinal)), html);
                }
                finally
                {
                    File.Delete(input);
                    File.Delete(report);
                }
            }
        }

        [Fact]
        public void WizardsStayOpenAfterTheHintUntilTheChoiceIsValid()
        {
            // Picks the first check box whose text matches exactly; with no match, `First` throws.
            Action<Form, string, bool> tick = (form, text, value) => form.Controls.OfType<CheckBox>().First(b => b.Text == text).Checked = value;
            using (var report = new ReportWizardForm(new AnalysisSettings()))
            using (var driver = new DialogDriver(
                wizard => { foreach (CheckBox box in wizard.Controls.OfType<CheckBox>()) box.Checked = false; DialogDriver.Click(wizard, "Weiter"); },
                hint => DialogDriver.Click(hint, "OK"),
                wizard => { tick(wizard, "Elongation", true); DialogDriver.Click(wizard, "Weiter"); }))
            {
                Assert.Equal(DialogResult.OK, report.ShowDialog());
                // `Seen` lists the form types in the order they came up, so the wizard must
                // reappear after the message box instead of closing.
                Assert.Equal(new[] { "ReportWizardForm", "MessageBoxForm", "ReportWizardForm" }, driver.Seen);
                Assert.Equal(ReportChartKind.Elongation, Assert.Single(report.Options.ChartKinds));
            }
            using (var film = new MovieWizardForm("obs.txt", new AnalysisSettings(), new List<ObservationRecord>(), false, null, null, null, null, null))
            using (var driver = new DialogDriver(
                wizard => { tick(wizard, "MP4-Film erzeugen", false); tick(wizard, "PNG-Frames behalten", false); DialogDriver.Click(wizard, "Weiter"); },
                hint => DialogDriver.Click(hint, "OK"),
                wizard => { tick(wizard, "PNG-Frames behalten", true); DialogDriver.Click(wizard, "Weiter"); }))
            {
                Assert.Equal(DialogResult.OK, film.ShowDialog());
                Assert.Equal(new[] { "MovieWizardForm", "MessageBoxForm", "MovieWizardForm" }, driver.Seen);
                Assert.True(film.Options.KeepPngFrames && !film.Options.CreateMp4);
            }
        }

        [Fact]
        public void HeaderRightClickOpensTheColumnMenuAndALeftClickSorts()
        {
            string input = TwoNightsFile();
            using (MainForm form = ShownMainForm())
            {
                try
                {
                    Call(form, "ActivateWindow", "table");
                    Call(form, "LoadInputFile", input, true);
                    var grid = Field<DataGridView>(form, "analysisGrid");
                    // Simulates a header click by invoking the grid's protected mouse handlers in
                    // down, up, click order. Row -1 of `GetCellDisplayRectangle` is the header,
                    // and the point is its centre.
                    Action<MouseButtons, int> click = (button, column) =>
                    {
                        Rectangle header = grid.GetCellDisplayRectangle(column, -1, true);
                        var args = new MouseEventArgs(button, 1, header.X + header.Width / 2, header.Y + header.Height / 2, 0);
                        foreach (string name in new[] { "OnMouseDown", "OnMouseUp", "OnMouseClick" })
                            typeof(DataGridView).GetMethod(name, Any).Invoke(grid, new object[] { args });
                    };
                    click(MouseButtons.Right, 1);
                    var menu = Field<ContextMenuStrip>(form, "analysisGridColumnMenu");
                    Assert.True(menu.Visible);
                    using (new DialogDriver(chooser =>
                    {
                        var list = chooser.Controls.OfType<CheckedListBox>().Single();
                        // Leaves only item 0 checked, so exactly one column stays visible
                        // afterwards.
                        for (int i = 1; i < list.Items.Count; i++) list.SetItemChecked(i, false);
                        DialogDriver.Click(chooser, "OK");
                    }))
                    {
                        menu.Items.Cast<ToolStripItem>().Single(x => x.Text == "Spalten auswählen...").PerformClick();
                        // Lets the click's work and the chooser dialog finish while the driver is
                        // still active.
                        Application.DoEvents();
                    }
                    Assert.Single(grid.Columns.Cast<DataGridViewColumn>(), c => c.Visible);

                    // The second right-click targets the one column still visible, because a
                    // hidden column has no header rectangle to hit.
                    click(MouseButtons.Right, grid.Columns.Cast<DataGridViewColumn>().First(c => c.Visible).Index);
                    Assert.True(menu.Visible);
                    menu.Items.Cast<ToolStripItem>().Single(x => x.Text == "Alle Spalten einblenden").PerformClick();
                    Assert.All(grid.Columns.Cast<DataGridViewColumn>(), c => Assert.True(c.Visible));

                    // Closes the menu first, so the left click reaches the header as a sort click.
                    menu.Close();
                    click(MouseButtons.Left, grid.Columns["DecText"].Index);
                    Assert.Equal(SortOrder.Ascending, grid.Columns["DecText"].HeaderCell.SortGlyphDirection);
                }
                finally { File.Delete(input); }
            }
        }

        [Fact]
        public void MinimizedWindowComesBackInPlaceAndSaveWritesTheFileChosenLast()
        {
            // Removes the standard file and the recent list, so only this test's saves create
            // them.
            string standard = WindowConfigurationStore.StandardPath();
            string chosen = Path.Combine(WindowConfigurationStore.ConfigurationDirectory(), "mofs_ui_" + Guid.NewGuid().ToString("N") + ".winlayout");
            File.Delete(standard);
            File.Delete(Path.Combine(WindowConfigurationStore.ConfigurationDirectory(), "recent_window_configs.txt"));
            using (MainForm form = ShownMainForm())
            {
                try
                {
                    var table = Field<Dictionary<string, Form>>(form, "mdiWindows")["table"];
                    Call(form, "ActivateWindow", "table");
                    var place = new Rectangle(40, 30, 500, 300);
                    table.Bounds = place;
                    // Stores the same bounds the window now has, which are the bounds it must
                    // return to when restored.
                    WindowLayoutStore.Save("table", place);
                    table.WindowState = FormWindowState.Minimized;
                    Application.DoEvents();
                    // Minimizing hides the child, and its button in `minimizedWindowButtons`
                    // brings it back.
                    Assert.False(table.Visible);
                    Field<Dictionary<string, Button>>(form, "minimizedWindowButtons")["table"].PerformClick();
                    Assert.True(table.Visible);
                    Assert.Equal(place, table.Bounds);

                    // Reading `standard` right after "Save as" requires that step to have written
                    // the standard file too, since it was deleted at the start.
                    using (new DialogDriver(save => DialogDriver.SaveAs(save, chosen)))
                        Call(form, "SaveWindowConfigurationAs");
                    string standardText = File.ReadAllText(standard);
                    table.Bounds = new Rectangle(60, 50, 420, 260);
                    // A plain save must go to the file chosen last and leave the standard file's
                    // text unchanged.
                    Call(form, "SaveWindowConfiguration");
                    Assert.Equal(table.Bounds, WindowConfigurationStore.Load(chosen)["table"].Bounds);
                    Assert.Equal(standardText, File.ReadAllText(standard));
                }
                finally { File.Delete(chosen); }
            }
        }

        [Fact]
        public void AladinFallbackPageFollowsTheDataWhenWebView2FailsToStart()
        {
            string input = TwoNightsFile();
            using (MainForm form = ShownMainForm())
            {
                try
                {
                    // The stand-in's failed start lays the fallback browser over the control; "Neu
                    // laden" then fills that page (Mono's WebBrowser gives no text back to read).
                    Call(form, "ShowAladinWindow");
                    Application.DoEvents();
                    Assert.NotNull(Field<WebBrowser>(form, "aladinFallbackBrowser"));
                    Call(form, "LoadInputFile", input, true);
                    // Searches all controls of the Aladin window for a tool strip item named "Neu
                    // laden"; `Single` throws if there is none or more than one.
                    DialogDriver.All(Field<Dictionary<string, Form>>(form, "mdiWindows")["aladin"]).OfType<ToolStrip>()
                        .SelectMany(t => t.Items.Cast<ToolStripItem>()).Single(i => i.Text == "Neu laden").PerformClick();
                    Assert.Equal("CDS Aladin Lite vorbereitet. WebView2 nicht verfügbar, bitte extern öffnen.", Field<ToolStripStatusLabel>(form, "statusText").Text);
                }
                finally { File.Delete(input); }
            }
        }

        [Fact]
        public void HelpFilesExistAndNameEveryMenu()
        {
            using (var form = new MainForm())
            {
                // Removes the `&` mnemonic markers, so the check looks for menu names as they read
                // on screen.
                var menus = form.MainMenuStrip.Items.OfType<ToolStripMenuItem>().Select(m => m.Text.Replace("&", "")).ToList();
                foreach (string lang in new[] { "de", "en" })
                {
                    string html = (string)Call(form, "HelpFilePath", lang, false);
                    string pdf = (string)Call(form, "HelpFilePath", lang, true);
                    Assert.True(File.Exists(html), html);
                    Assert.True(File.Exists(pdf), pdf);
                    // Both help formats must exist for each language, and the PDF must start with
                    // its `%PDF` header.
                    Assert.StartsWith("%PDF", File.ReadAllText(pdf).Substring(0, 4));
                    string text = File.ReadAllText(html);
                    foreach (string menu in menus) Assert.Contains(menu, text);
                }
                // An unknown language code falls back to the German HTML file.
                Assert.EndsWith(Path.Combine("help", "help_de.html"), (string)Call(form, "HelpFilePath", "xx", false));
            }
        }
    }
}
