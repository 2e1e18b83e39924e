/*
 * Tests how a movie render plan divides a film's frames, and how the frame exporter and the MP4
 * encoder follow that plan. MovieRenderPlan.Create is fed settings from Film, a night count, a
 * chart count and a flag that decides between raising the frame rate and lengthening the film. The
 * expected frame counts are then checked against AssertConsistent. Later tests analyse synthetic
 * 80-column observation lines, export PNG frames into a temporary folder and encode them with
 * ffmpeg. They check the frame count, the image size and the duration reported by ffprobe. The
 * external tools must be reachable for these tests to pass.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace MpcObsFilmStudio.Tests
{
    public class MovieRenderTests
    {
        /// <summary>
        /// Fixed settings so that only the frame rate, the length and the intro and outro switches
        /// vary. For example, at 30 fps the intro is 5 s, which is 150 frames, and the outro plus
        /// the end pause is 8 s, which is 240 frames.
        /// </summary>
        private static AnalysisSettings Film(int fps, int length, bool intro, bool outro)
        {
            return new AnalysisSettings
            {
                MovieResolution = "1280x720", MovieFps = fps, MovieLengthSeconds = length,
                MovieIntro = intro, MovieIntroSeconds = 5, MovieOutro = outro, MovieOutroSeconds = 5,
                MovieEndPauseSeconds = 3, MovieSegmentIntroSeconds = 3, MovieSegmentHoldSeconds = 2
            };
        }

        /// <summary>
        /// The plan must add up: the total is the sum of its three parts, and the length is the
        /// total divided by fps, rounded up. For example, 598 frames at 10 fps gives 59.8, which
        /// rounds up to 60.
        /// </summary>
        private static void AssertConsistent(MovieRenderPlan plan)
        {
            Assert.Equal(plan.IntroFrames + plan.DataFrames + plan.OutroFrames, plan.TotalFrames);
            Assert.Equal((int)Math.Ceiling(plan.TotalFrames / (double)plan.Fps), plan.EffectiveLengthSeconds);
        }

        [Fact]
        public void PlanFitsIntroDataAndOutroIntoTheSetLength()
        {
            MovieRenderPlan plan = MovieRenderPlan.Create(Film(30, 60, true, true), 10, 1, true);
            // With 1800 frames at 30 fps, the intro takes 150 and the outro plus the end pause
            // takes 240, which leaves 1410 frames for data.
            Assert.Equal(new[] { 1280, 720, 30, 150, 1410, 240, 1800, 60 }, new[] { plan.Width, plan.Height, plan.Fps, plan.IntroFrames, plan.DataFrames, plan.OutroFrames, plan.TotalFrames, plan.EffectiveLengthSeconds });
            // A single chart gets no segment intro and no hold.
            Assert.Equal(0, plan.SegmentIntroFrames + plan.SegmentHoldFrames);
            AssertConsistent(plan);

            // Without intro and outro the build gets their time and the end pause holds the last chart.
            AnalysisSettings bare = Film(30, 60, false, false);
            // An unreadable resolution falls back to 1920x1080.
            bare.MovieResolution = "kaputt";
            plan = MovieRenderPlan.Create(bare, 10, 1, true);
            // The data span of 1800 frames is a build of 1710 frames plus the 90 frames of the 3 s
            // end pause.
            Assert.Equal(new[] { 1920, 1080, 0, 0, 1710, 1800, 60 }, new[] { plan.Width, plan.Height, plan.IntroFrames, plan.OutroFrames, plan.SegmentBuildFrames, plan.DataFrames, plan.EffectiveLengthSeconds });
            AssertConsistent(plan);
        }

        [Fact]
        public void PlanGivesEveryNightAFrameByHigherFpsOrALongerFilm()
        {
            MovieRenderPlan faster = MovieRenderPlan.Create(Film(30, 60, true, true), 5000, 1, true);
            // 13 s is fixed for intro, outro and pause, which leaves 47 s for the build. 5000
            // nights divided by 47 is 106.4, so the rate rises to 107 fps, and 47 × 107 = 5029
            // frames.
            Assert.Equal(107, faster.Fps);
            Assert.True(faster.SegmentBuildFrames >= 5000);
            Assert.Equal(60, faster.EffectiveLengthSeconds);
            AssertConsistent(faster);

            MovieRenderPlan longer = MovieRenderPlan.Create(Film(30, 60, true, true), 5000, 1, false);
            Assert.Equal(30, longer.Fps);
            // With a fixed 30 fps, each night gets exactly one frame. The total is 150 + 5000 +
            // 240 = 5390 frames, which is 179.7 s and rounds up to 180.
            Assert.Equal(5000, longer.SegmentBuildFrames);
            Assert.Equal(180, longer.EffectiveLengthSeconds);
            AssertConsistent(longer);

            // When intro, outro and end pause already fill the length, a higher fps cannot help:
            // the chart gets one second and the film grows.
            MovieRenderPlan quick = MovieRenderPlan.Create(Film(30, 10, true, true), 3, 1, true);
            Assert.Equal(30, quick.Fps);
            Assert.Equal(30, quick.SegmentBuildFrames);
            // The total is 150 + 30 + 240 = 420 frames, which at 30 fps is 14 s.
            Assert.Equal(14, quick.EffectiveLengthSeconds);
            AssertConsistent(quick);
        }

        [Fact]
        public void PlanCombinesChartsWithSegmentIntroAndHold()
        {
            MovieRenderPlan plan = MovieRenderPlan.Create(Film(10, 60, true, true), 20, 3, true);
            // 600 frames minus 50 for the intro and 80 for the outro leaves 470, or 156 per chart.
            // Taking away the 30-frame segment intro and the 20-frame hold leaves a build of 106
            // frames. The data is 3 × 156 = 468 frames, and the total is 598.
            Assert.Equal(new[] { 30, 106, 20, 468, 598, 60 }, new[] { plan.SegmentIntroFrames, plan.SegmentBuildFrames, plan.SegmentHoldFrames, plan.DataFrames, plan.TotalFrames, plan.EffectiveLengthSeconds });
            AssertConsistent(plan);
        }

        private static string Obs80(string designation, int day, string ra, string dec, string mag)
        {
            // The fields are laid out so that the line comes to 80 characters when RA and Dec are
            // 11 characters each and the magnitude is 4. The assertion stops any change in layout
            // from slipping through.
            string line = "     " + designation + "  C" + "2024 01 " + day.ToString("00", CultureInfo.InvariantCulture) + ".30000 " + ra + " " + dec + " " + new string(' ', 9) + mag + " V" + new string(' ', 6) + "G96";
            Assert.Equal(80, line.Length);
            return line;
        }

        private static List<ObservationRecord> AnalysedRecords()
        {
            var lines = new List<string>();
            // Two objects are observed on four separate nights, and the RA moves by one minute
            // each night, which gives 8 records.
            int[] days = { 5, 6, 8, 12 };
            for (int i = 0; i < days.Length; i++)
            {
                lines.Add(Obs80("K24A01A", days[i], "10 0" + i + " 00.00", "+10 00 00.0", "20.5"));
                lines.Add(Obs80("K24B02B", days[i], "14 3" + i + " 00.00", "-05 30 00.0", "19.1"));
            }
            AnalysisResult result = Obs80AnalysisEngine.Analyze(lines, new AnalysisSettings(), null);
            Assert.Equal(8, result.Records.Count);
            return result.Records;
        }

        private static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "mofs_film_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        private static string Probe(string file, string entries)
        {
            // The CSV output has no key names (p=0), so only the bare values come back, such as a
            // duration.
            var psi = new ProcessStartInfo("ffprobe", "-v error -show_entries " + entries + " -of csv=p=0 \"" + file + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process p = Process.Start(psi)) { string text = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return text.Trim(); }
        }

        private static void Run(string exe, string args)
        {
            var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardError = true };
            // Standard error is read to its end before the wait, so a full pipe cannot stall the
            // child process. A nonzero exit fails the test.
            using (Process p = Process.Start(psi)) { p.StandardError.ReadToEnd(); p.WaitForExit(); Assert.Equal(0, p.ExitCode); }
        }

        [Fact]
        public void FilmFramesFollowThePlanAndEncodeToAnMp4OfThePlannedLength()
        {
            AnalysisSettings settings = Film(4, 25, true, true);
            settings.MovieResolution = "320x200";
            settings.MovieFourDUPhaseMode = "pingpong";
            var selections = new List<MovieChartSelection>
            {
                MovieChartSelection.BuiltIn(MovieChartKind.SkyMap, ""),
                MovieChartSelection.Generic(new GenericChartPreset { Kind = "4D", XId = "ra_h", YId = "dec_deg", ZId = "sun_elon", UId = "utc" }, "")
            };
            string dir = NewFolder();
            try
            {
                List<ObservationRecord> records = AnalysedRecords();
                // At 4 fps and 25 s, the plan has 100 frames. The intro takes 20 and the outro
                // plus pause takes 32, which leaves 24 frames for each chart: a segment intro of
                // 12, a build of 4 (one frame per night) and a hold of 8.
                MovieRenderPlan plan = MovieRenderPlan.Create(settings, 4, 2, true);
                Assert.Equal(100, plan.TotalFrames);
                RaDecMovieFrameExportResult export = RaDecMovieFrameExporter.ExportFrames(records, settings, dir, "/data/beispiel.txt", "Testmusik (CC BY)", null, selections, true, new List<WamoDeltaRecord>(), new Dictionary<MovieChartKind, MovieChartViewState>());
                string[] frames = Directory.GetFiles(dir, "frame_*.png").OrderBy(x => x, StringComparer.Ordinal).ToArray();
                Assert.Equal(plan.TotalFrames, export.FrameCount);
                Assert.Equal(plan.TotalFrames, frames.Length);
                // Frame names are numbered from 1 with six digits, so the hundredth frame is
                // frame_000100.
                Assert.Equal(Path.Combine(dir, "frame_000100.png"), frames[99]);
                foreach (int i in new[] { 0, 40, 99 })
                    using (Image img = Image.FromFile(frames[i])) Assert.Equal(new Size(320, 200), img.Size);
                // First chart: intro 20, segment intro 12, build 4 (frames 33-36), hold 8.
                byte[] firstNight = File.ReadAllBytes(frames[32]);
                byte[] allNights = File.ReadAllBytes(frames[35]);
                Assert.NotEqual(firstNight, allNights);
                Assert.Equal(allNights, File.ReadAllBytes(frames[43]));

                string music = Path.Combine(dir, "music.wav");
                // The 30 s tone is longer than the 25 s film, so the duration check below confirms
                // that the output ends with the frames.
                Run("ffmpeg", "-v error -f lavfi -i sine=frequency=440:duration=30 -y \"" + music + "\"");
                string mp4 = Path.Combine(dir, "film.mp4");
                RaDecMovieFrameExporter.EncodeMp4(dir, export.Fps, 30, music, mp4, null);
                double duration = double.Parse(Probe(mp4, "format=duration"), CultureInfo.InvariantCulture);
                Assert.InRange(duration, plan.TotalFrames / (double)plan.Fps - 0.1, plan.TotalFrames / (double)plan.Fps + 0.1);
                Assert.Contains("audio", Probe(mp4, "stream=codec_type"));
                Assert.Single(Directory.GetFiles(dir, "*.mp4"));
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void FreeChartTakesThePresetAxesBeforeItSitsInAForm()
        {
            // The film draws a saved 1D-4D selection on a chart that is never shown.
            using (var twoD = new GenericTwoDControl())
            using (var oneD = new GenericOneDControl())
            {
                twoD.ApplyPreset(new GenericChartPreset { Kind = "2D", XId = "ra_h", YId = "mag" });
                oneD.ApplyPreset(new GenericChartPreset { Kind = "1D", ValueId = "sun_elon", Bins = 12 });
                Assert.Equal("ra_h mag sun_elon", twoD.CurrentPreset().XId + " " + twoD.CurrentPreset().YId + " " + oneD.CurrentPreset().ValueId);
            }
        }

        [Fact]
        public void CancelDuringEncodingLeavesNoMp4()
        {
            string dir = NewFolder();
            try
            {
                // ffmpeg writes 50 test frames named in the exporter's pattern, starting at
                // frame_000001.png.
                Run("ffmpeg", "-v error -f lavfi -i testsrc=size=320x200:rate=25 -frames:v 50 \"" + Path.Combine(dir, "frame_%06d.png") + "\"");
                using (MovieProgressDialog progress = new MovieProgressDialog())
                {
                    progress.Show();
                    // Cancel is pressed before encoding starts, so EncodeMp4 must raise
                    // OperationCanceledException and leave no MP4 file.
                    progress.Controls.OfType<Button>().Single(b => b.Text == "Abbrechen").PerformClick();
                    Assert.True(progress.CancelRequested);
                    string mp4 = Path.Combine(dir, "film.mp4");
                    Assert.Throws<OperationCanceledException>(() => RaDecMovieFrameExporter.EncodeMp4(dir, 25, 20, "", mp4, progress));
                    Assert.Empty(Directory.GetFiles(dir, "*.mp4"));
                }
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void FfmpegIsTakenFromTheProgramToolsFolderBeforeThePath()
        {
            string bin = Path.Combine(ProjectPaths.Root, "tools", "ffmpeg", "bin");
            Directory.CreateDirectory(bin);
            string local = Path.Combine(bin, "ffmpeg");
            try
            {
                // An empty file named ffmpeg in tools/ffmpeg/bin under the project root is enough
                // to be chosen ahead of the PATH.
                File.WriteAllText(local, "");
                Assert.Equal(local, RaDecMovieFrameExporter.FfmpegPath());
            }
            finally { Directory.Delete(Path.Combine(ProjectPaths.Root, "tools"), true); }
            // Once the tools folder is deleted, the lookup returns a different path, and ffmpeg
            // must still be found elsewhere.
            Assert.NotEqual(local, RaDecMovieFrameExporter.FfmpegPath());
            Assert.True(RaDecMovieFrameExporter.IsFfmpegAvailable());
        }
    }
}
