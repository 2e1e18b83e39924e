/*
 * Drives MainForm's input and analysis paths directly, with Call, Get and Set reaching private
 * methods and fields by reflection. Obs80 and Utc build well-formed 80-column lines at a chosen
 * day and hour in March 2024. The tests load OBS80 and ADES files, check that a worker's progress
 * calls end up on the UI thread, and reduce lines to one per object and night. They also
 * round-trip report chart selections, attach WAMO delays to records by their OBS80 line, and
 * format declinations.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace MpcObsFilmStudio.Tests
{
    /// <summary>
    /// Input, analysis and WAMO attachment through MainForm as the program joins it (created under
    /// Xvfb, private members reached by reflection). All stations come from data/ObsCodes.html.
    /// </summary>
    public class MainFormInputTests
    {
        /// <summary>
        /// Covers instance and static members of any visibility, so private helpers on the form can
        /// be found.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        private static object Call(object target, string name, params object[] args)
        {
            // A Type as target means a static call; otherwise the method is looked up on the
            // object's runtime type.
            Type type = target as Type ?? target.GetType();
            // The lookup matches on name and parameter count only, so two overloads with the same
            // number of parameters make Single throw.
            MethodInfo method = type.GetMethods(Any).Single(m => m.Name == name && m.GetParameters().Length == args.Length);
            // Unwrapping TargetInvocationException lets an assertion or caller see the method's
            // own exception type.
            try { return method.Invoke(target is Type ? null : target, args); }
            catch (TargetInvocationException ex) { throw ex.InnerException; }
        }

        private static T Get<T>(object target, string name) { return (T)target.GetType().GetField(name, Any).GetValue(target); }

        private static void Set(object target, string name, object value) { target.GetType().GetField(name, Any).SetValue(target, value); }

        /// <summary>
        /// An 80-column OBS80 line: 12-character designation, note C, date with day fraction, RA,
        /// Dec, magnitude with band, station in columns 78-80.
        /// </summary>
        private static string Obs80(string id, DateTime utc, string code)
        {
            // The day number plus the fraction of the day: 06:00 on the 10th gives 10.25.
            double day = utc.Day + utc.TimeOfDay.TotalDays;
            // Year, month and the day with five decimals, for example "2024 03 10.25000".
            string date = utc.ToString("yyyy MM ", CultureInfo.InvariantCulture) + day.ToString("00.00000", CultureInfo.InvariantCulture);
            // PadLeft(12) right-aligns the id in columns 1-12. The date ends at column 31 and
            // RA/Dec at 55. Padding to 65 starts the magnitude in column 66, and padding "19.5 V"
            // to 12 puts the station in columns 78-80.
            return (id.PadLeft(12) + "  C" + date + " 10 00 00.00 +20 00 00.0").PadRight(65) + "19.5 V".PadRight(12) + code;
        }

        private static DateTime Utc(int day, int hour) { return new DateTime(2024, 3, day, hour, 0, 0, DateTimeKind.Utc); }

        private static MainForm NewForm() { return new MainForm(); }

        private static string TempFile(string extension, IEnumerable<string> lines)
        {
            // A GUID in the name keeps tests from sharing a file.
            string path = Path.Combine(Path.GetTempPath(), "mofs_input_" + Guid.NewGuid().ToString("N") + extension);
            File.WriteAllLines(path, lines.ToArray());
            return path;
        }

        [Fact]
        public void Obs80FileLoadedAndAnalysedFillsRecordsGridAndRecentFiles()
        {
            // Two lines of one unnumbered object and one of number 433, all at G96.
            string[] lines = { Obs80("K24A01B", Utc(10, 3), "G96"), Obs80("K24A01B", Utc(10, 6), "G96"), Obs80("00433", Utc(11, 3), "G96") };
            string path = TempFile(".txt", lines);
            using (MainForm form = NewForm())
            {
                try
                {
                    Call(form, "LoadInputFile", path, true);
                    Assert.True(Get<bool>(form, "loadedInputIsObs80File"));
                    // For an OBS80 file the input box holds the marker text instead of the file
                    // contents, while the lines themselves go to lastObs80Lines.
                    Assert.Equal(Get<string>(form, "Obs80FileMarker"), Get<TextBox>(form, "inputBox").Text);
                    Assert.Equal(Path.GetFileName(path), Get<string>(form, "currentInputFileName"));
                    Assert.Equal(Path.GetFullPath(path), Get<AnalysisSettings>(form, "appSettings").LastInputFile);
                    Assert.False(Get<bool>(form, "isLoading"));
                    Assert.Equal(3, Get<List<string>>(form, "lastObs80Lines").Count);

                    var converted = Get<List<ObservationRecord>>(form, "converted");
                    Assert.Equal(3, converted.Count);
                    // The station name comes from the bundled station list for G96.
                    Assert.All(converted, r => Assert.Equal("Mt. Lemmon Survey", r.ObservatoryName));
                    Assert.True(converted.All(r => r.SunAltDeg.HasValue && r.ObjectAltDeg.HasValue));
                    var grid = Get<DataGridView>(form, "analysisGrid");
                    Assert.Equal(3, grid.RowCount);
                    // GridValue is static and takes a record and a column name; the Dec column
                    // shows +20 degrees as sexagesimal text.
                    Assert.Equal("+20 00 00.0", Call(typeof(MainForm), "GridValue", converted[0], grid.Columns["DecText"].Name));
                    Assert.NotNull(grid.Columns["Note"]);
                    Assert.True(Get<ListView>(form, "reportList").Items.Count > 0);
                    // The period runs from the earliest to the latest observation, 10 March 03:00
                    // to 11 March 03:00.
                    Assert.Equal("2024-03-10 03:00:00 bis 2024-03-11 03:00:00 UTC", Call(typeof(MainForm), "ObservationPeriodText", converted));

                    Call(form, "UpdateRecentFilesMenu");
                    var recent = Get<ToolStripMenuItem>(form, "recentFilesMenuItem");
                    // The recent-files menu carries the loaded file's full path as a tooltip.
                    Assert.Contains(recent.DropDownItems.Cast<ToolStripItem>(), x => x.ToolTipText == Path.GetFullPath(path));
                }
                finally { File.Delete(path); }
            }
        }

        [Fact]
        public void AnalysisProgressFromAWorkerBeforeTheDialogIsShownRunsOnTheUiThread()
        {
            using (var progress = new LoadProgressDialog())
            {
                // The worker calls into the dialog before it has been shown; the loop pumps
                // messages until the worker finishes or 10 seconds pass.
                var worker = System.Threading.Tasks.Task.Run(() => { progress.BeginPhase("Werteberechnung", 4); progress.Advance(1); });
                DateTime end = DateTime.Now.AddSeconds(10);
                while (!worker.IsCompleted && DateTime.Now < end) Application.DoEvents();
                // One more DoEvents runs anything the worker posted just before it ended.
                Application.DoEvents();
                Assert.Equal(System.Threading.Tasks.TaskStatus.RanToCompletion, worker.Status);
                // The window belongs to this (UI) thread and was shown there.
                Assert.False(progress.InvokeRequired);
                Assert.True(progress.Visible);
            }
        }

        [Fact]
        public void AdesFileLoadedIntoInputBoxAndConverted()
        {
            // A header, two optical rows and one radar row.
            string path = TempFile(".psv", new[]
            {
                "permID|provID|trkSub|mode|stn|obsTime|ra|dec|mag|band",
                "433|||CCD|G96|2024-03-10T04:00:00Z|150.0|20.0|15.2|V",
                "|2024 AB1||CCD|G96|2024-03-10T05:00:00Z|151.5|-12.5|19.9|G",
                "|2024 AB2||RAD|G96|2024-03-10T05:00:00Z|151.5|-12.5|19.9|G"
            });
            using (MainForm form = NewForm())
            {
                try
                {
                    Call(form, "LoadInputFile", path, false);
                    Assert.False(Get<bool>(form, "loadedInputIsObs80File"));
                    Assert.StartsWith("permID|", Get<TextBox>(form, "inputBox").Text);
                    Assert.Equal("Eingabe: ADES", Get<Dictionary<string, string>>(form, "windowBaseTitles")["input"]);
                    // Loading ADES only fills the input box; records appear after ConvertInput.
                    Assert.Empty(Get<List<ObservationRecord>>(form, "converted"));

                    Call(form, "ConvertInput");
                    List<string> obs80 = Get<List<string>>(form, "lastObs80Lines");
                    Assert.Equal(2, obs80.Count);
                    // Each accepted row becomes an 80-column line ending in its station code.
                    Assert.All(obs80, l => { Assert.Equal(80, l.Length); Assert.EndsWith("G96", l); });
                    var converted = Get<List<ObservationRecord>>(form, "converted");
                    Assert.Equal(2, converted.Count);
                    Assert.Equal(-12.5, converted[1].DecDeg.Value, 6);
                    // The radar row shows up in the report as a Verworfen entry.
                    Assert.Contains(Get<ListView>(form, "reportList").Items.Cast<ListViewItem>(), x => x.SubItems[0].Text == "Verworfen");
                }
                finally { File.Delete(path); }
            }
        }

        [Fact]
        public void NightMidpointReductionKeepsMiddleLinePerObjectAndNight()
        {
            // G96 and 691 lie near 111 degrees west: UTC 03-09 h is the local night that began on
            // the previous date, so the 10th and the 11th are two nights. Hours are multiples of
            // 3, exact in the five decimals of the day.
            string a1 = Obs80("K24A01B", Utc(10, 3), "G96"), a2 = Obs80("K24A01B", Utc(10, 6), "691"), a3 = Obs80("K24A01B", Utc(10, 9), "G96");
            // a4 and a5 are both on the 11th and are listed out of time order.
            string a4 = Obs80("K24A01B", Utc(11, 6), "G96"), a5 = Obs80("K24A01B", Utc(11, 3), "G96");
            string b1 = Obs80("00433", Utc(10, 9), "691");
            // The 16 date characters are replaced by month 13, day 40, so this line has no valid
            // time.
            string noTime = Obs80("00433", Utc(10, 9), "691").Remove(15, 16).Insert(15, "2024 13 40.00000");
            // The input is shuffled so the reduction cannot rely on line order.
            var input = new List<string> { a3, b1, a1, a4, noTime, a2, a5 };

            // b1 is the only timed line of 433. For the night of the 10th the middle of 03, 06 and
            // 09 UTC is a2, even though it comes from another station. For the 11th, with lines at
            // 03 and 06, a5 at 03 is kept. The line without a time does not appear.
            var reduced = (List<string>)Call(typeof(MainForm), "ReduceObs80ToNightMidpoints", input, new AnalysisSettings());
            Assert.Equal(new[] { b1, a2, a5 }, reduced);

            // In the form the reduced lines are kept in memory behind the marker and analysed again.
            using (MainForm form = NewForm())
            {
                // Five G96 lines of one object: 03, 09 and 06 UTC on the 10th, and 06 and 03 on
                // the 11th.
                var singleStation = new List<string> { a1, a3, a4, a5, Obs80("K24A01B", Utc(10, 6), "G96") };
                Call(form, "ApplyNightMidpointReduction", singleStation, new List<ReportItem>());
                // The reduced lines are not written to a file; the input box starts with the
                // memory marker instead.
                Assert.StartsWith(Get<string>(form, "ReducedObs80MemoryMarker"), Get<TextBox>(form, "inputBox").Text);
                Call(form, "ConvertInput");
                Assert.True(Get<bool>(form, "currentObs80IsReducedForAnalysis"));
                Assert.Equal(2, Get<List<string>>(form, "lastObs80Lines").Count);
                // One line per night: 06:00 on the 10th is the middle of three, and 03:00 on the
                // 11th is the one kept of two.
                Assert.Equal(new[] { Utc(10, 6), Utc(11, 3) }, Get<List<ObservationRecord>>(form, "converted").Select(r => r.TimeUtc.Value));
            }
        }

        [Fact]
        public void ReportChartKindsSerialiseAndParseBack()
        {
            // The duplicate SkyMap is written once, and first-seen order is kept.
            string text = (string)Call(typeof(MainForm), "SerializeReportChartKinds", new List<ReportChartKind> { ReportChartKind.SkyMap, ReportChartKind.AltAz, ReportChartKind.SkyMap });
            Assert.Equal("SkyMap,AltAz", text);
            var parsed = (HashSet<ReportChartKind>)Call(typeof(ReportWizardForm), "ParseReportChartKinds", text);
            // The parse gives a set, so the kinds are ordered by name before comparing.
            Assert.Equal(new[] { ReportChartKind.AltAz, ReportChartKind.SkyMap }, parsed.OrderBy(x => x.ToString()).ToArray());
            Assert.True((bool)Call(typeof(MainForm), "ReportSelectionContains", text, ReportChartKind.AltAz));
            Assert.False((bool)Call(typeof(MainForm), "ReportSelectionContains", text, ReportChartKind.Elongation));

            // No selection is written as "", which both readers take as every chart.
            string empty = (string)Call(typeof(MainForm), "SerializeReportChartKinds", new List<ReportChartKind>());
            Assert.Equal("", empty);
            // An empty string parses to the full set of nine chart kinds.
            Assert.Equal(9, ((HashSet<ReportChartKind>)Call(typeof(ReportWizardForm), "ParseReportChartKinds", empty)).Count);
            Assert.True((bool)Call(typeof(MainForm), "ReportSelectionContains", empty, ReportChartKind.MoonOffset));
        }

        [Fact]
        public void WamoDeltaAttachedByCacheKey()
        {
            string line = Obs80("K24A01B", Utc(10, 4), "G96");
            var hit = new ObservationRecord { Obs80Line = line };
            var miss = new ObservationRecord { Obs80Line = Obs80("K24A01B", Utc(10, 5), "G96") };
            var submitted = new DateTime(2024, 3, 10, 9, 0, 0, DateTimeKind.Utc);
            using (MainForm form = NewForm())
            {
                Set(form, "converted", new List<ObservationRecord> { hit, miss });
                // The first WAMO line is hit's line with a byte-order mark in front, trailing
                // blanks trimmed and CRLF added, and it still has to match. The second has the
                // same time and station as miss but belongs to 433.
                Call(form, "AttachWamoDeltaToConvertedRecords", new List<WamoDeltaRecord>
                {
                    new WamoDeltaRecord { RawObs80Line = "\uFEFF" + line.TrimEnd() + "\r\n", SubmissionUtc = submitted, DeltaHours = 5.0 },
                    new WamoDeltaRecord { RawObs80Line = Obs80("00433", Utc(10, 5), "G96"), SubmissionUtc = submitted, DeltaHours = 4.0 }
                });
                // Refreshing the charts after attaching must not throw; the records are checked
                // after the form is disposed.
                Call(form, "RefreshGenericChartsFromConverted");
            }
            Assert.Equal(submitted, hit.WamoSubmissionUtc);
            Assert.Equal(5.0, hit.WamoDeltaHours);
            // Neither WAMO line matches miss: the one at its time and station belongs to another
            // object, so the fields stay null.
            Assert.Null(miss.WamoSubmissionUtc);
            Assert.Null(miss.WamoDeltaHours);
        }

        [Fact]
        public void FormatDecDmsSignsAndCarries()
        {
            // The degrees are 12 and the 0.5 becomes 30 minutes.
            Assert.Equal("-12 30 00.0", Call(typeof(MainForm), "FormatDecDms", (double?)-12.5));
            // -0.5 keeps its minus sign although the degree field is 00.
            Assert.Equal("-00 30 00.0", Call(typeof(MainForm), "FormatDecDms", (double?)-0.5));
            // 45.99999 degrees rounds to 60.0 seconds, which carries into the minutes and then the
            // degrees, giving +46 00 00.0.
            Assert.Equal("+46 00 00.0", Call(typeof(MainForm), "FormatDecDms", (double?)45.99999));
            // 0.1 arcsec below 90 stays below 90 and shows as 89 59 59.9.
            Assert.Equal("+89 59 59.9", Call(typeof(MainForm), "FormatDecDms", (double?)(90.0 - 0.1 / 3600.0)));
            // Null and NaN both give an empty string.
            Assert.Equal("", Call(typeof(MainForm), "FormatDecDms", (double?)null));
            Assert.Equal("", Call(typeof(MainForm), "FormatDecDms", (double?)double.NaN));
        }
    }
}
