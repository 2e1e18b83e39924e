/*
 * Tests the film flow's pieces one by one: the night date of an observation, night counting, the
 * list of chart selections and the windows that cannot be filmed, remembered wizard options, music
 * lookup, frame export, the HTML player, the manifest and frame cleanup. `Call` reaches private
 * instance and static members alike, and `SetField` puts prepared records or file names into a
 * form. Each test works in its own temp folder, which it removes afterwards, and the shared 2D
 * preset file is restored to its earlier content.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Xunit;

namespace MpcObsFilmStudio.Tests
{
    public class MovieFlowTests
    {
        private static object Call(object target, string name, params object[] args)
        {
            // Passing a `Type` selects a static call: the method is looked up on that type and
            // invoked with a null target.
            Type type = target as Type ?? target.GetType();
            MethodInfo method = type.GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            try { return method.Invoke(target is Type ? null : target, args); }
            catch (TargetInvocationException ex) { throw ex.InnerException; }
        }

        private static void SetField(object target, string name, object value)
        {
            // Looks only for non-public instance fields declared on the object's runtime type.
            target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
        }

        private static string TempDir()
        {
            // A GUID-named folder per test keeps runs apart, and callers delete it recursively.
            string dir = Path.Combine(Path.GetTempPath(), "mofs_movie_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// The rows fix the rule: local time is UTC plus longitude/15 hours, and a local time
        /// before noon belongs to the previous date's night. For example, at -110.79° the offset is
        /// about -7.39 h, so 12:00 UTC on 6 March is about 04:37 local and gives 5 March. 249.21
        /// must behave like -110.79.
        /// </summary>
        [Theory]
        [InlineData("2024-03-05T23:00", 0.0, "2024-03-05")]       // evening at Greenwich
        [InlineData("2024-03-06T02:00", 0.0, "2024-03-05")]       // after midnight: still the evening's date
        [InlineData("2024-03-06T13:00", 0.0, "2024-03-06")]       // after local noon: next night
        [InlineData("2024-03-05T20:00", 135.0, "2024-03-05")]     // east: 05:00 local on 6 March
        [InlineData("2024-03-05T02:00", 135.0, "2024-03-04")]     // east: 11:00 local, before noon
        [InlineData("2024-03-06T05:00", -110.79, "2024-03-05")]   // G96 west: 21:37 local
        [InlineData("2024-03-06T12:00", -110.79, "2024-03-05")]   // G96 west: 04:37 local
        [InlineData("2024-03-06T12:00", 249.21, "2024-03-05")]    // same station as 0..360 east longitude
        public void NightDateFollowsLocalEveningAcrossMidnightAndLongitude(string utc, double longitude, string expected)
        {
            // Parsing with the invariant culture keeps the ISO strings independent of the
            // machine's locale.
            DateTime night = MainForm.ObservationNightDate(DateTime.Parse(utc, System.Globalization.CultureInfo.InvariantCulture), longitude);
            Assert.Equal(DateTime.Parse(expected, System.Globalization.CultureInfo.InvariantCulture), night);
        }

        [Fact]
        public void CountMovieNightsCountsLocalNightsPerStation()
        {
            var records = new List<ObservationRecord>
            {
                // Europe: evening and after midnight of the same night.
                new ObservationRecord { TimeUtc = new DateTime(2024, 3, 5, 21, 0, 0), ObserverLongitudeDeg = 10.0 },
                new ObservationRecord { TimeUtc = new DateTime(2024, 3, 6, 2, 0, 0), ObserverLongitudeDeg = 10.0 },
                // Arizona: 05:00 UTC on 6 March is the evening of 5 March there, the same date.
                new ObservationRecord { TimeUtc = new DateTime(2024, 3, 6, 5, 0, 0), ObserverLongitudeDeg = -110.79 },
                // No station longitude: the settings' longitude (135 E) makes it the night of 6 March.
                new ObservationRecord { TimeUtc = new DateTime(2024, 3, 6, 14, 0, 0) },
                // Without time the record cannot be placed in a night.
                new ObservationRecord { ObserverLongitudeDeg = 10.0 }
            };
            var settings = new AnalysisSettings { ObserverLongitudeDeg = 135.0 };
            // Expected 2. At 10° E, 21:00 and 02:00 UTC are about 21:40 and 02:40 local, both in
            // the night of 5 March. The Arizona record is about 22:37 local on 5 March. The record
            // without a longitude uses 135° E, so 14:00 UTC becomes 23:00 on 6 March. The record
            // without a time is skipped, and equal dates count once.
            Assert.Equal(2, (int)Call(typeof(MainForm), "CountMovieNights", records, settings));
        }

        [Fact]
        public void SelectionListFollowsWamoDataAndSavedPresets()
        {
            string presetFile = Path.Combine(ProjectPaths.Root, "cache", "generic_presets", "presets_2D.txt");
            // Saves the preset file's text, or null if it did not exist, so the `finally` block
            // can restore it.
            string before = File.Exists(presetFile) ? File.ReadAllText(presetFile, Encoding.UTF8) : null;
            string name = "Filmtest " + Guid.NewGuid().ToString("N");
            try
            {
                GenericChartPresetStore.Save("2D", new GenericChartPreset { Name = name, Kind = "2D", XId = "ra_h", YId = "dec_deg" });
                // The flag adds the two WAMO delta kinds; without it, 12 built-in selections
                // remain and saved generic presets are appended.
                var without = (List<MovieChartSelection>)Call(typeof(MainForm), "BuildAvailableMovieSelections", false);
                var with = (List<MovieChartSelection>)Call(typeof(MainForm), "BuildAvailableMovieSelections", true);

                Assert.DoesNotContain(without, x => x.Kind == MovieChartKind.WamoDeltaScatter || x.Kind == MovieChartKind.WamoDeltaHistogram);
                Assert.Equal("wamo_delta_scatter", with.Single(x => x.Kind == MovieChartKind.WamoDeltaScatter).WindowKey);
                Assert.Equal("wamo_delta_histogram", with.Single(x => x.Kind == MovieChartKind.WamoDeltaHistogram).WindowKey);
                Assert.Equal("chart_sky", without.Single(x => x.Kind == MovieChartKind.SkyMap).WindowKey);
                Assert.Equal(12, without.Count(x => !x.IsGeneric));

                MovieChartSelection saved = without.Single(x => x.IsGeneric && x.GenericPreset.Name == name);
                Assert.Equal("generic_2d", saved.WindowKey);
                // A generic selection carries the shared 2D window key and a label made of the
                // kind and the preset name.
                Assert.Equal("2D: " + name, saved.Label());

                using (var form = new MainForm())
                {
                    // Windows that cannot be filmed are listed with a reason. WAMO windows leave
                    // this list once their selections are available, and selectable windows never
                    // appear on it.
                    var unavailable = (List<MovieUnavailableWindow>)Call(form, "BuildUnavailableMovieWindows", without);
                    Assert.Contains(unavailable, x => x.WindowKey == "wamo_delta_scatter" && x.Reason.Contains("WAMO"));
                    Assert.Contains(unavailable, x => x.WindowKey == "aladin" && x.Title == "CDS Aladin Lite");
                    Assert.DoesNotContain(unavailable, x => x.WindowKey == "chart_sky" || x.WindowKey == "generic_2d");
                    var unavailableWithWamo = (List<MovieUnavailableWindow>)Call(form, "BuildUnavailableMovieWindows", with);
                    Assert.DoesNotContain(unavailableWithWamo, x => x.WindowKey.StartsWith("wamo_delta_"));
                }
            }
            finally
            {
                // Restores the file exactly: deletes it if it did not exist before, otherwise
                // writes the saved text back.
                if (before == null) File.Delete(presetFile); else File.WriteAllText(presetFile, before, Encoding.UTF8);
            }
        }

        [Fact]
        public void RememberedOptionsAreTheWizardsNextDefaults()
        {
            string settingsPath = Path.Combine(Path.GetTempPath(), "mofs_movie_settings_" + Guid.NewGuid().ToString("N") + ".json");
            try
            {
                using (var form = new MainForm())
                {
                    SetField(form, "settingsFilePath", settingsPath);
                    // The name holds `;` and `|`, so the check below shows that a selection token
                    // with these characters in its name still comes back from the stored settings.
                    var preset = new GenericChartPreset { Name = "Nacht; A|B", Kind = "3D", XId = "ra_h", YId = "dec_deg", ZId = "obj_alt" };
                    var options = new MovieCreationOptions
                    {
                        Selections = new List<MovieChartSelection>
                        {
                            MovieChartSelection.BuiltIn(MovieChartKind.AltAz, "chart_altaz"),
                            MovieChartSelection.BuiltIn(MovieChartKind.MoonOffset, "chart_moon_offset"),
                            MovieChartSelection.Generic(preset, "generic_3d")
                        },
                        CreateMp4 = false,
                        KeepPngFrames = true,
                        KeepConfiguredFps = true
                    };
                    // Keeping the configured frame rate must be stored as `MovieAllowFpsIncrease
                    // == false`.
                    Call(form, "RememberMovieCreationOptions", options);
                    var settings = (AnalysisSettings)form.GetType().GetField("appSettings", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
                    Assert.False(settings.MovieAllowFpsIncrease);

                    var tokens = (HashSet<string>)Call(typeof(MovieWizardForm), "ParseMovieSelectionTokens", settings.MovieChartKinds);
                    Assert.Contains(options.Selections[2].Token(), tokens);

                    // The wizard opened with no visible windows ticks the saved kinds and the outputs.
                    using (var wizard = new MovieWizardForm("obs.txt", settings, new List<ObservationRecord>(), false,
                        (List<MovieChartSelection>)Call(typeof(MainForm), "BuildAvailableMovieSelections", false), new List<MovieUnavailableWindow>(),
                        new HashSet<string>(), null, null))
                    {
                        Call(wizard, "SaveOptions");
                        // Only the two built-in kinds appear in `ChartKinds`; the generic
                        // selection does not count as one of them.
                        Assert.Equal(new[] { MovieChartKind.AltAz, MovieChartKind.MoonOffset }, wizard.Options.ChartKinds.OrderBy(x => x).ToArray());
                        Assert.False(wizard.Options.CreateMp4);
                        Assert.True(wizard.Options.KeepPngFrames);
                        Assert.True(wizard.Options.KeepConfiguredFps);
                    }
                }
            }
            finally
            {
                if (File.Exists(settingsPath)) File.Delete(settingsPath);
            }
        }

        [Fact]
        public void MusicChoiceWithoutMusicFolderOrWithMusicOff()
        {
            using (var form = new MainForm())
            {
                var settings = (AnalysisSettings)form.GetType().GetField("appSettings", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
                settings.MovieMusic = false;
                // Reflection writes the out parameter back into `args[1]`, which is why the array
                // is built by hand here.
                object[] args = { 30, null };
                Assert.Equal("", (string)form.GetType().GetMethod("ResolveMovieMusicFile", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, args));
                Assert.Equal("Musik ausgeschaltet", (string)args[1]);
            }

            string dir = TempDir();
            try
            {
                // A folder that does not exist yields an empty list instead of an exception.
                var none = (List<Tuple<string, double>>)Call(typeof(MainForm), "FindMovieMusicCandidates", Path.Combine(dir, "music"));
                Assert.Empty(none);

                // One second of 8 kHz mono 8-bit silence as a plain WAV, next to a file that is no audio.
                Directory.CreateDirectory(Path.Combine(dir, "music", "sub"));
                File.WriteAllText(Path.Combine(dir, "music", "liesmich.txt"), "keine Musik");
                using (var w = new BinaryWriter(File.Create(Path.Combine(dir, "music", "sub", "ruhe.wav"))))
                {
                    // Standard PCM WAV header: RIFF size is 36 plus the data length, then a
                    // 16-byte fmt chunk with format 1, one channel, 8000 Hz, 8000 bytes per
                    // second, block align 1 and 8 bits. The 8000 data bytes are 128, the silent
                    // midpoint for unsigned 8-bit samples, so the file lasts 8000 / 8000 = 1 s.
                    w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + 8000); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                    w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(8000); w.Write((short)1); w.Write((short)8);
                    w.Write(Encoding.ASCII.GetBytes("data")); w.Write(8000); w.Write(Enumerable.Repeat((byte)128, 8000).ToArray());
                }
                // The search must descend into `sub`, skip the text file and report a duration
                // near one second.
                var found = (List<Tuple<string, double>>)Call(typeof(MainForm), "FindMovieMusicCandidates", Path.Combine(dir, "music"));
                Assert.Equal("ruhe.wav", Path.GetFileName(found.Single().Item1));
                Assert.InRange(found.Single().Item2, 0.95, 1.05);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void FilmJobRunsFromTheAnalysedRecordsToTheHtmlFilmAndItsManifest()
        {
            // The film flow without its dialogs: records, nights, selections, plan, frames, player, manifest.
            string dir = TempDir();
            try
            {
                // The second line differs from `LineG96` only in the replaced date text, which
                // gives the analysis two separate nights.
                string secondNight = CoreJobTests.LineG96.Replace("2024 03 10.25000", "2024 03 12.25000");
                List<ObservationRecord> analysed = Obs80AnalysisEngine.Analyze(new[] { CoreJobTests.LineG96, secondNight }, new AnalysisSettings(), null).Records;
                using (var form = new MainForm())
                {
                    // Puts the analysed records and input name into the form, where
                    // `GetMovieRecords` and the manifest read them.
                    SetField(form, "converted", analysed);
                    SetField(form, "currentInputFileName", "zwei_naechte.txt");
                    // Small frames and no intro or outro keep the export short.
                    var settings = new AnalysisSettings { MovieResolution = "320x200", MovieFps = 5, MovieLengthSeconds = 12, MovieIntro = false, MovieOutro = false };
                    var records = (List<ObservationRecord>)Call(form, "GetMovieRecords");
                    int nights = (int)Call(typeof(MainForm), "CountMovieNights", records, settings);
                    Assert.Equal(2, nights);
                    var options = new MovieCreationOptions
                    {
                        Selections = ((List<MovieChartSelection>)Call(typeof(MainForm), "BuildAvailableMovieSelections", false)).Where(x => x.Kind == MovieChartKind.SkyMap || x.Kind == MovieChartKind.AltAz).ToList(),
                        CreateMp4 = false
                    };
                    // The plan is built from the same night and selection counts as the export, so
                    // its `TotalFrames` must match the number of PNGs written.
                    MovieRenderPlan plan = MovieRenderPlan.Create(settings, nights, options.Selections.Count, true);
                    RaDecMovieFrameExportResult export = RaDecMovieFrameExporter.ExportFrames(records, settings, dir, "zwei_naechte.txt", "", null, options.EffectiveSelections(), true, new List<WamoDeltaRecord>(), new Dictionary<MovieChartKind, MovieChartViewState>());
                    Assert.Equal(plan.TotalFrames, Directory.GetFiles(dir, "frame_*.png").Length);
                    string html = Path.Combine(dir, "film.html");
                    // The player gets the export's real frame count and fps, and its script must
                    // carry the plan's fps.
                    Call(typeof(MainForm), "WriteHtmlMoviePlayer", html, export.FrameCount, export.Fps, "zwei_naechte.txt");
                    Call(form, "WriteMovieManifest", Path.ChangeExtension(html, ".txt"), records.Count, plan, options, "", html, dir);
                    Assert.Contains("fps=" + plan.Fps + ";", File.ReadAllText(html, Encoding.UTF8));
                    string manifest = File.ReadAllText(Path.ChangeExtension(html, ".txt"), Encoding.UTF8);
                    // Chart names are listed in selection order.
                    Assert.Contains("Grafiken: RA/DEC-Sternkarte, Azimut/Höhe", manifest);
                    Assert.Contains("Frames: " + plan.TotalFrames, manifest);
                }
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void DeletingTheFramesKeepsTheOtherFilesOfTheChosenFolder()
        {
            string dir = TempDir();
            string htmlDir = TempDir();
            try
            {
                foreach (string d in new[] { dir, htmlDir })
                    for (int i = 1; i <= 3; i++) File.WriteAllBytes(Path.Combine(d, "frame_" + i.ToString("000000") + ".png"), new byte[] { 1 });
                string mp4 = Path.Combine(dir, "film.mp4");
                string notes = Path.Combine(dir, "notizen.txt");
                File.WriteAllBytes(mp4, new byte[] { 1 });
                File.WriteAllText(notes, "eigene Datei");
                using (var form = new MainForm())
                {
                    // Answers "Yes" to deleting and "No" to the second dialog. Afterwards only the
                    // frames are gone, and the MP4 and the unrelated notes file remain.
                    using (new DialogDriver(ask => DialogDriver.Click(ask, "Yes"), open => DialogDriver.Click(open, "No")))
                        Call(form, "AskDeleteMovieFrames", dir, true, false, mp4);
                    Assert.Empty(Directory.GetFiles(dir, "frame_*.png"));
                    Assert.True(File.Exists(mp4) && File.Exists(notes));

                    // An HTML film without MP4: frames, player and manifest go, and the folder they alone filled.
                    string html = Path.Combine(htmlDir, "film.html");
                    File.WriteAllText(html, "<html></html>");
                    File.WriteAllText(Path.ChangeExtension(html, ".txt"), "Manifest");
                    // With no MP4, the player and its manifest go along with the frames, and the
                    // folder they alone filled is removed.
                    using (new DialogDriver(ask => DialogDriver.Click(ask, "Yes")))
                        Call(form, "AskDeleteMovieFrames", htmlDir, false, true, html);
                    Assert.False(Directory.Exists(htmlDir));
                }
            }
            finally
            {
                // The existence check is needed because the HTML folder is expected to be gone
                // already.
                foreach (string d in new[] { dir, htmlDir }) if (Directory.Exists(d)) Directory.Delete(d, true);
            }
        }

        [Fact]
        public void HtmlPlayerAndManifestDescribeTheExport()
        {
            string dir = TempDir();
            try
            {
                // Six frames on disk, but the film has five: the stale sixth one must not play.
                for (int i = 0; i < 6; i++) File.WriteAllBytes(Path.Combine(dir, "frame_" + i.ToString("00000") + ".png"), new byte[] { 1 });
                string htmlPath = Path.Combine(dir, "film_C51_test.html");
                // Five frames at 12 fps; the input path contains `<` and `>`.
                Call(typeof(MainForm), "WriteHtmlMoviePlayer", htmlPath, 5, 12, @"C:\daten\C51 <Nacht>.txt");
                string html = File.ReadAllText(htmlPath, Encoding.UTF8);
                // The frame list runs from 0 to 4, so the sixth file on disk is left out.
                Assert.Contains("const frames=[\"frame_00000.png\",\"frame_00001.png\",\"frame_00002.png\",\"frame_00003.png\",\"frame_00004.png\"],fps=12;", html);
                Assert.DoesNotContain("frame_00005.png", html);
                // Only the file name is shown, with the angle brackets HTML-escaped.
                Assert.Contains("C51 &lt;Nacht&gt;.txt", html);
                // The slider's maximum is the last frame index, 5 − 1 = 4.
                Assert.Contains("max=\"4\"", html);

                // A plan for three nights and two selections, so its frame counts and length are
                // compared with the manifest lines below.
                MovieRenderPlan plan = MovieRenderPlan.Create(new AnalysisSettings { MovieResolution = "320x200", MovieLengthSeconds = 10 }, 3, 2, true);
                var options = new MovieCreationOptions
                {
                    Selections = new List<MovieChartSelection> { MovieChartSelection.BuiltIn(MovieChartKind.SkyMap, "chart_sky"), MovieChartSelection.BuiltIn(MovieChartKind.AltAz, "chart_altaz") },
                    CreateMp4 = false,
                    KeepPngFrames = true
                };
                string txtPath = Path.ChangeExtension(htmlPath, ".txt");
                using (var form = new MainForm())
                {
                    SetField(form, "currentInputFileName", "C51_test.txt");
                    // An empty music credit must come out as "Musik: ohne Musik".
                    Call(form, "WriteMovieManifest", txtPath, 42, plan, options, "", htmlPath, dir);
                }
                string manifest = File.ReadAllText(txtPath, Encoding.UTF8);
                Assert.Contains("Eingabedatei: C51_test.txt", manifest);
                Assert.Contains("Film: " + htmlPath, manifest);
                Assert.Contains("Format: HTML-Film mit PNG-Frames", manifest);
                Assert.Contains("Beobachtungen: 42", manifest);
                Assert.Contains("Grafiken: RA/DEC-Sternkarte, Azimut/Höhe", manifest);
                Assert.Contains("Auflösung: " + plan.Width + "x" + plan.Height, manifest);
                Assert.Contains("Frames: " + plan.TotalFrames + " (Vorspann " + plan.IntroFrames + ", Daten " + plan.DataFrames + ", Nachspann " + plan.OutroFrames + ")", manifest);
                Assert.Contains("Länge: " + plan.EffectiveLengthSeconds + " s", manifest);
                Assert.Contains("Musik: ohne Musik", manifest);
                Assert.Contains("PNG-Frames: " + dir, manifest);

                // A music credit already names itself ("Musik: ..."), as MusicSelectionDialog and the file picker give it.
                using (var form = new MainForm()) Call(form, "WriteMovieManifest", txtPath, 42, plan, options, "Musik: ruhe.wav (vom Anwender gewählt).", htmlPath, dir);
                Assert.Contains(Environment.NewLine + "Musik: ruhe.wav (vom Anwender gewählt)." + Environment.NewLine, File.ReadAllText(txtPath, Encoding.UTF8));
            }
            finally
            {
                // Recursive delete removes the frames, the player and the manifest together.
                Directory.Delete(dir, true);
            }
        }
    }
}
