/*
 * Turns observation and WAMO records into a numbered PNG frame sequence and then into an MP4.
 * ExportFrames builds a MovieRenderPlan from the night count and groups records by observing night
 * with NightSeries. One FrameWriter then writes the intro card, each chart's segment intro, build
 * and hold, and finally the outro card or end pause, its running counter naming every file. Each
 * chart is a SegmentChart whose ShowNights callback loads the records up to a night into a control
 * before DrawToBitmap captures it. EncodeMp4 runs afterwards on the written folder, finds FFmpeg
 * through FfmpegPath, follows FFmpeg's progress output and moves the finished file into place.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace MpcObsFilmStudio
{
    /// <summary>
    /// Renders the film frames as frame_000001.png, frame_000002.png, ... in the order the
    /// MovieRenderPlan lays them out, and encodes them with FFmpeg into an MP4.
    /// </summary>
    internal static class RaDecMovieFrameExporter
    {
        /// <summary>
        /// Printed at the foot of every card DrawCard draws: the intro, the segment intros and the
        /// outro.
        /// </summary>
        private const string Banner = "Erzeugt mit MPC Obs Film Studio - www.sky-tools.example/films";

        /// <summary>
        /// Runs the full folder and PATH search of FfmpegPath on each call.
        /// </summary>
        public static bool IsFfmpegAvailable()
        {
            return FfmpegPath().Length > 0;
        }

        /// <summary>
        /// The one FFmpeg lookup: tools\ffmpeg (or tools\ffmpeg\bin) in the program folder first,
        /// then the PATH. Returns "" when there is none.
        /// </summary>
        internal static string FfmpegPath()
        {
            // Each platform tries the spelling usual for it first, then the other one.
            string[] names = Path.DirectorySeparatorChar == '\\' ? new[] { "ffmpeg.exe", "ffmpeg" } : new[] { "ffmpeg", "ffmpeg.exe" };
            string tools = Path.Combine(ProjectPaths.Root, "tools", "ffmpeg");
            List<string> folders = new List<string> { tools, Path.Combine(tools, "bin") };
            // PATH entries come after the two tools folders, so a copy in the program folder is
            // found before an installed one; empty entries are dropped.
            folders.AddRange((Environment.GetEnvironmentVariable("PATH") ?? "").Split(new[] { Path.PathSeparator }, StringSplitOptions.RemoveEmptyEntries));
            foreach (string folder in folders)
            {
                foreach (string name in names)
                {
                    // Quotes around a PATH entry are stripped; an entry that Path.Combine rejects
                    // throws ArgumentException and is skipped rather than ending the search.
                    try
                    {
                        string candidate = Path.Combine(folder.Trim().Trim('"'), name);
                        if (File.Exists(candidate)) return candidate;
                    }
                    catch (ArgumentException) { }
                }
            }
            return "";
        }

        /// <summary>
        /// Writes every frame into renderWorkDir and returns what the encoder needs. The frames
        /// written add up to plan.TotalFrames: cards, holds and the end pause use the plan's
        /// counts, and each build writes SegmentBuildFrames frames.
        /// </summary>
        public static RaDecMovieFrameExportResult ExportFrames(List<ObservationRecord> records, AnalysisSettings settings, string renderWorkDir, string inputFileName, string musicInfo, MovieProgressDialog progress, List<MovieChartSelection> selections, bool allowFpsIncrease, List<WamoDeltaRecord> wamoRecords, Dictionary<MovieChartKind, MovieChartViewState> chartStates)
        {
            records = records ?? new List<ObservationRecord>();
            // With no selection the film shows a single sky map, so the plan always has at least
            // one segment.
            if (selections == null || selections.Count == 0) selections = new List<MovieChartSelection> { MovieChartSelection.BuiltIn(MovieChartKind.SkyMap, "") };
            // Nights are counted as RaDecMovieExporter counts them, so this plan matches the one
            // the caller started the progress with.
            NightSeries<ObservationRecord> observations = new NightSeries<ObservationRecord>(records, r => MainForm.ObservationNightDate(r.TimeUtc.Value, r.ObserverLongitudeDeg ?? settings.ObserverLongitudeDeg));
            // selections.Count is the segment count, which also decides whether segment intros and
            // holds exist at all.
            MovieRenderPlan plan = MovieRenderPlan.Create(settings, observations.Nights.Count, selections.Count, allowFpsIncrease);
            // WAMO records carry no longitude; the station's longitude comes from the observations.
            Dictionary<string, double> stationLongitudes = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            // A station seen with several longitudes keeps the one from the last such record in
            // list order.
            foreach (ObservationRecord r in records.Where(x => x.ObservatoryCode != null && x.ObserverLongitudeDeg.HasValue)) stationLongitudes[r.ObservatoryCode] = r.ObserverLongitudeDeg.Value;
            NightSeries<WamoDeltaRecord> wamo = new NightSeries<WamoDeltaRecord>(wamoRecords ?? new List<WamoDeltaRecord>(), w =>
            {
                double lon;
                // A WAMO station with no matching observation uses the configured observer
                // longitude.
                return MainForm.ObservationNightDate(w.ObservationUtc, w.ObservatoryCode != null && stationLongitudes.TryGetValue(w.ObservatoryCode, out lon) ? lon : settings.ObserverLongitudeDeg);
            });

            Directory.CreateDirectory(renderWorkDir);
            string sourceName = Path.GetFileName(inputFileName ?? "");
            // One writer serves the whole film, so frame numbers run on across cards and charts.
            FrameWriter writer = new FrameWriter(renderWorkDir, progress);
            RuntimeLog.Info("Filmframes: " + plan.Width.ToString(CultureInfo.InvariantCulture) + "x" + plan.Height.ToString(CultureInfo.InvariantCulture) + ", fps=" + plan.Fps.ToString(CultureInfo.InvariantCulture) + ", Frames=" + plan.TotalFrames.ToString(CultureInfo.InvariantCulture) + ", Nächte=" + observations.Nights.Count.ToString(CultureInfo.InvariantCulture) + ", Grafiken=" + selections.Count.ToString(CultureInfo.InvariantCulture));

            // IntroFrames is zero when the intro is off, so no card is drawn.
            if (plan.IntroFrames > 0)
            {
                writer.WriteCard(plan, settings, "Beobachtungsfilm", new[] { sourceName, "Erzeugt mit MPC Obs Film Studio", "www.sky-tools.example/films" }, plan.IntroFrames);
            }
            for (int i = 0; i < selections.Count; i++)
            {
                MovieChartSelection selection = selections[i];
                // Each chart is created, drawn and disposed within its own segment, so only one
                // chart control exists at a time.
                using (SegmentChart chart = CreateChart(selection, settings, plan, sourceName, chartStates, observations, wamo))
                {
                    // Segment intros exist only with more than one chart; the card names the
                    // chart, its position and its night range.
                    if (plan.SegmentIntroFrames > 0)
                    {
                        writer.WriteCard(plan, settings, selection.Label(), new[] { "Teil " + (i + 1).ToString(CultureInfo.InvariantCulture) + " von " + selections.Count.ToString(CultureInfo.InvariantCulture), NightRangeText(chart.Nights) }, plan.SegmentIntroFrames);
                    }
                    WriteBuild(writer, chart, plan, settings);
                    // The hold copies the last build frame, which shows every night.
                    writer.Repeat(plan.SegmentHoldFrames);
                }
            }
            if (plan.OutroFrames > 0)
            {
                // A music text gets the "Musik: " prefix unless it already starts with "Musik"; a
                // blank one reads "Musik: keine".
                string music = String.IsNullOrWhiteSpace(musicInfo) ? "Musik: keine" : musicInfo.StartsWith("Musik", StringComparison.Ordinal) ? musicInfo : "Musik: " + musicInfo;
                // OutroFrames already includes the end pause, so the card stays up through it.
                writer.WriteCard(plan, settings, "Technische Details", new[]
                {
                    "Quelle: " + sourceName,
                    "Beobachtungen: " + records.Count.ToString(CultureInfo.InvariantCulture) + " | Nächte: " + observations.Nights.Count.ToString(CultureInfo.InvariantCulture),
                    "Grafiken: " + String.Join(", ", selections.Select(x => x.Label()).ToArray()),
                    "Auflösung: " + plan.Width.ToString(CultureInfo.InvariantCulture) + "x" + plan.Height.ToString(CultureInfo.InvariantCulture) + " | fps: " + plan.Fps.ToString(CultureInfo.InvariantCulture) + " | Frames: " + plan.TotalFrames.ToString(CultureInfo.InvariantCulture) + " | Länge: " + plan.EffectiveLengthSeconds.ToString(CultureInfo.InvariantCulture) + " s",
                    music
                }, plan.OutroFrames);
            }
            else
            {
                // Without an outro the end pause keeps the last chart standing.
                writer.Repeat(plan.EndPauseFrames);
            }
            RuntimeLog.Info("Filmframes geschrieben: " + writer.Count.ToString(CultureInfo.InvariantCulture) + " in " + renderWorkDir);
            // FrameCount is what the writer really wrote; Fps is the plan's rate, which EncodeMp4
            // must use for the film to keep its length.
            return new RaDecMovieFrameExportResult { FrameCount = writer.Count, Fps = plan.Fps, Width = plan.Width, Height = plan.Height };
        }

        /// <summary>
        /// The build spreads the chart's nights evenly over its frames, as the HTML film does;
        /// the last frame always shows every night. A frame that would look like the one before
        /// is copied instead of drawn again.
        /// </summary>
        private static void WriteBuild(FrameWriter writer, SegmentChart chart, MovieRenderPlan plan, AnalysisSettings settings)
        {
            int build = plan.SegmentBuildFrames;
            int nights = chart.Nights.Count;
            string mode = (settings.MovieFourDUPhaseMode ?? "time").Trim().ToLowerInvariant();
            // -2 matches no night, not even -1, so the first frame is always drawn.
            int shownNight = -2;
            double shownPhase = double.NaN;
            for (int k = 0; k < build; k++)
            {
                // Frame k shows night floor(k * nights / build), and the last frame is forced to
                // the last night. Example: 3 nights in 7 frames give nights 0, 0, 0, 1, 1, 2, 2.
                // When a chart has more nights than frames, as a WAMO chart can, some nights are
                // skipped but never the last. The long cast keeps k * nights from overflowing int;
                // with no nights, -1 shows an empty chart.
                int night = nights == 0 ? -1 : (k == build - 1 ? nights - 1 : Math.Min(nights - 1, (int)((long)k * nights / build)));
                // Without a 4D chart the phase is NaN, and the repeat test below never compares
                // it.
                double phase = chart.FourD == null ? double.NaN : FourDPhase(mode, k, build, plan.Fps, settings.Generic4DSpeedSeconds, chart.Nights, night);
                // A frame equal to the last one drawn is copied, which saves drawing and PNG
                // encoding when frames outnumber nights.
                if (night == shownNight && (chart.FourD == null || phase == shownPhase))
                {
                    writer.Repeat(1);
                    continue;
                }
                // Records are swapped only when the night changes; a 4D chart with just a new
                // phase keeps its data.
                if (night != shownNight) chart.ShowNights(night);
                if (chart.FourD != null) chart.FourD.SetMoviePhase(phase);
                shownNight = night;
                shownPhase = phase;
                using (Bitmap frame = new Bitmap(plan.Width, plan.Height))
                {
                    // The bitmap has frame size, the same size CreateChart gave the control.
                    chart.Target.DrawToBitmap(frame, new Rectangle(0, 0, plan.Width, plan.Height));
                    // A chart with no nights (night -1) gets no caption.
                    if (night >= 0)
                    {
                        DrawNightCaption(frame, settings, "Nacht " + (night + 1).ToString(CultureInfo.InvariantCulture) + " von " + nights.ToString(CultureInfo.InvariantCulture) + " | " + chart.Nights[night].ToString("dd.MM.yyyy", CultureInfo.InvariantCulture));
                    }
                    writer.Write(frame);
                }
            }
        }

        /// <summary>
        /// U phase of a 4D chart: "time" follows the observation date of the night shown,
        /// "single" runs once from 0 to 1 over the build, "pingpong" moves back and forth, one
        /// way taking Generic4DSpeedSeconds of film time.
        /// </summary>
        private static double FourDPhase(string mode, int frame, int build, int fps, double speedSeconds, List<DateTime> nights, int night)
        {
            // single: frame 0 gives 0 and the last frame 1; a one-frame build shows 1 at once.
            if (mode == "single") return build <= 1 ? 1.0 : frame / (double)(build - 1);
            if (mode == "pingpong")
            {
                double span = Math.Max(1.0, speedSeconds);
                // pingpong: p is film time folded into one round trip of 2 * span seconds, span
                // being at least 1 s. Example: span 4 s at 25 fps, frame 150 is 6 s, p = 6, so the
                // phase is 2 - 6/4 = 0.5 on the way back.
                double p = (frame / (double)Math.Max(1, fps)) % (2 * span);
                return p <= span ? p / span : 2.0 - p / span;
            }
            // time, and any other mode text: the share of the date range reached by the night
            // shown; one night or none gives 1. Example: nights on days 0, 10 and 40 give 0, 0.25
            // and 1.
            if (night < 0 || nights.Count < 2) return 1.0;
            return (nights[night] - nights[0]).TotalDays / Math.Max(1e-9, (nights[nights.Count - 1] - nights[0]).TotalDays);
        }

        /// <summary>
        /// Builds the control for one selection at frame size and pairs it with a callback that
        /// loads the records up to a night. Observation charts step through observation nights,
        /// WAMO charts through WAMO nights.
        /// </summary>
        private static SegmentChart CreateChart(MovieChartSelection selection, AnalysisSettings settings, MovieRenderPlan plan, string sourceName, Dictionary<MovieChartKind, MovieChartViewState> chartStates, NightSeries<ObservationRecord> observations, NightSeries<WamoDeltaRecord> wamo)
        {
            Size size = new Size(plan.Width, plan.Height);
            if (selection.IsGeneric) return CreateGenericChart(selection.GenericPreset, settings, size, sourceName, observations);
            MovieChartViewState state;
            // A missing kind (or no states at all) uses the base state from the settings.
            if (chartStates == null || !chartStates.TryGetValue(selection.Kind, out state)) state = new MovieChartViewState { UseObjectClassColors = settings.UseObjectClassColors };
            ChartKind scatterKind;
            // A movie kind whose name matches a ChartKind member is drawn as a scatter chart;
            // every other kind goes to the switch below.
            if (Enum.TryParse(selection.Kind.ToString(), out scatterKind))
            {
                // Size, scales and view state are all set here, before the first ShowNights call
                // in WriteBuild supplies records.
                ScatterChartControl scatter = new ScatterChartControl(scatterKind) { Size = size };
                scatter.SetCurrentFileName(sourceName);
                scatter.SetPointMagnitudeScale(settings.PointMagnitudeMin, settings.PointMagnitudeMax);
                scatter.SetPointPixelScale(settings.PointPixelMin, settings.PointPixelMax, settings.PointSizeLogarithmic, settings.PointsEqualSize);
                scatter.SetGuiScale(settings.MovieFontPermille, settings.MovieBasePointPermille);
                scatter.SetPointSizePercent(state.PointSizePercent);
                scatter.SetObjectClassColors(state.UseObjectClassColors);
                scatter.SetClassMask(state.ClassMask);
                scatter.SetPointDensityMode(settings.UsePointDensityMode, settings.PointDensityThreshold);
                scatter.SetSkyStarsVisible(state.SkyStarsVisible);
                // The opposition projection fades its star background by its own setting.
                scatter.SetSkyBackgroundAlphaPercent(scatterKind == ChartKind.OppositionOffset ? settings.OppositionSkyFadePercent : state.SkyBackgroundAlphaPercent);
                // The sky map always uses the photographic style in the film, whatever the view
                // state says.
                if (scatterKind == ChartKind.SkyMap) scatter.SetSkyMapStyle(SkyMapStyle.Photographic);
                if (scatterKind == ChartKind.AltAz || scatterKind == ChartKind.DecAltitude) scatter.SetAltAzMinimumAltitude(settings.AltAzMinimumAltitudeDeg);
                scatter.SetRangeTrim(state.XLowerTrim, state.XUpperTrim, state.YLowerTrim, state.YUpperTrim);
                // The scatter control is both owner and drawing target.
                return new SegmentChart(scatter, scatter, observations.Nights, n => scatter.SetRecords(observations.UpTo(n)));
            }
            switch (selection.Kind)
            {
                case MovieChartKind.ObjectClassesHistogram:
                    ObjectClassHistogramControl classes = new ObjectClassHistogramControl { Size = size };
                    classes.SetObjectClassColors(state.UseObjectClassColors);
                    return new SegmentChart(classes, classes, observations.Nights, n => classes.SetRecords(observations.UpTo(n)));
                case MovieChartKind.WamoDeltaScatter:
                    WamoDeltaScatterControl delta = new WamoDeltaScatterControl { Size = size };
                    delta.SetCurrentFileName(sourceName);
                    delta.SetGuiScale(settings.MovieFontPermille, settings.MovieBasePointPermille);
                    delta.SetPointSizePercent(state.PointSizePercent);
                    delta.SetObjectClassColors(state.UseObjectClassColors);
                    delta.SetClassMask(state.ClassMask);
                    delta.SetPointDensityMode(settings.UsePointDensityMode, settings.PointDensityThreshold);
                    delta.SetLogarithmicY(state.LogarithmicY);
                    delta.SetRangeTrim(state.XLowerTrim, state.XUpperTrim, state.YLowerTrim, state.YUpperTrim);
                    // WAMO charts index the WAMO series, whose nights can differ from the
                    // observation nights the plan counted.
                    return new SegmentChart(delta, delta, wamo.Nights, n => delta.SetRecords(wamo.UpTo(n)));
                case MovieChartKind.WamoDeltaHistogram:
                    WamoDeltaHistogramControl deltaHistogram = new WamoDeltaHistogramControl { Size = size };
                    deltaHistogram.SetCurrentFileName(sourceName);
                    return new SegmentChart(deltaHistogram, deltaHistogram, wamo.Nights, n => deltaHistogram.SetRecords(wamo.UpTo(n)));
                default:
                    // Any kind not handled above becomes an OBS80 field histogram; one that is not
                    // discovery, note 1 or note 2 shows the magnitude band.
                    Obs80HistogramKind field = selection.Kind == MovieChartKind.DiscoveryHistogram ? Obs80HistogramKind.DiscoveryMark
                        : selection.Kind == MovieChartKind.Note1Histogram ? Obs80HistogramKind.Note1
                        : selection.Kind == MovieChartKind.Note2Histogram ? Obs80HistogramKind.Note2
                        : Obs80HistogramKind.MagBand;
                    Obs80FieldHistogramControl histogram = new Obs80FieldHistogramControl(field) { Size = size };
                    return new SegmentChart(histogram, histogram, observations.Nights, n => histogram.SetRecords(observations.UpTo(n)));
            }
        }

        /// <summary>
        /// The free charts draw in a child plot control, and DrawToBitmap does not draw children
        /// under Mono, so the plot is taken out of the toolbar layout and drawn at frame size.
        /// The video font replaces the preset's font.
        /// </summary>
        private static SegmentChart CreateGenericChart(GenericChartPreset source, AnalysisSettings settings, Size size, string sourceName, NightSeries<ObservationRecord> observations)
        {
            // Kinds other than 1D, 3D and 4D give a 2D chart.
            GenericChartControlBase owner = source.Kind == "1D" ? new GenericOneDControl()
                : source.Kind == "3D" ? new GenericThreeDControl()
                : source.Kind == "4D" ? (GenericChartControlBase)new GenericFourDControl()
                : new GenericTwoDControl();
            owner.Size = size;
            // ApplySettings gets a clone carrying the movie font; settings itself is not written
            // here.
            AnalysisSettings movieSettings = settings.Clone();
            movieSettings.ChartFontPermille = settings.MovieFontPermille;
            owner.ApplySettings(movieSettings);
            // The font is changed on a clone, so the caller's preset object is left as it was.
            GenericChartPreset preset = source.Clone();
            preset.FontPermille = 0;
            owner.ApplyPreset(preset);
            owner.SetCurrentFileName(sourceName);
            Control plot = FindPlot(owner);
            plot.Parent.Controls.Remove(plot);
            // Undocking lets the explicit frame size stand now that the plot has left its layout.
            plot.Dock = DockStyle.None;
            plot.Size = size;
            // The owner receives the records and the detached plot is drawn; FourD is set only for
            // a 4D chart, which turns on phase handling in WriteBuild.
            return new SegmentChart(owner, plot, observations.Nights, n => owner.SetRecords(observations.UpTo(n))) { FourD = owner as GenericFourDControl };
        }

        /// <summary>
        /// Depth-first search by type name for the first control named PlotControl; gives null when
        /// there is none.
        /// </summary>
        private static Control FindPlot(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                if (child.GetType().Name == "PlotControl") return child;
                Control found = FindPlot(child);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// One night gives "Nacht" and its date; several give the count and the first and last
        /// dates, all as dd.MM.yyyy.
        /// </summary>
        private static string NightRangeText(List<DateTime> nights)
        {
            if (nights.Count == 0) return "keine Beobachtungsnacht";
            string first = nights[0].ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
            string last = nights[nights.Count - 1].ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
            return nights.Count == 1 ? "Nacht " + first : nights.Count.ToString(CultureInfo.InvariantCulture) + " Nächte: " + first + " - " + last;
        }

        /// <summary>
        /// Font height in pixels as a permille of the frame height, at least 8. Example: 1080 px
        /// and 25 permille give 27 px.
        /// </summary>
        private static float BaseFontPixels(AnalysisSettings settings, int height)
        {
            return Math.Max(8f, height * Math.Max(1, settings.MovieFontPermille) / 1000f);
        }

        private static void DrawNightCaption(Bitmap frame, AnalysisSettings settings, string text)
        {
            using (Graphics g = Graphics.FromImage(frame))
            using (Font font = new Font("Segoe UI", BaseFontPixels(settings, frame.Height), GraphicsUnit.Pixel))
            using (SolidBrush back = new SolidBrush(Color.FromArgb(170, 255, 255, 255)))
            {
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                SizeF s = g.MeasureString(text, font);
                // The caption box sits top right, 4 px below the edge, on a translucent white back
                // so the chart stays visible beneath it.
                RectangleF box = new RectangleF(frame.Width - s.Width - 12, 4, s.Width + 8, s.Height + 2);
                g.FillRectangle(back, box);
                g.DrawString(text, font, Brushes.Black, box.Left + 4, box.Top + 1);
            }
        }

        /// <summary>
        /// Draws a dark card at frame size: the title at 28 % of the height, non-blank lines below
        /// it, each centred and trimmed with an ellipsis, and the banner near the bottom. The
        /// caller owns and disposes the bitmap.
        /// </summary>
        private static Bitmap DrawCard(MovieRenderPlan plan, AnalysisSettings settings, string title, string[] lines)
        {
            Bitmap card = new Bitmap(plan.Width, plan.Height);
            float basePx = BaseFontPixels(settings, plan.Height);
            using (Graphics g = Graphics.FromImage(card))
            using (Font titleFont = new Font("Segoe UI", basePx * 1.8f, FontStyle.Bold, GraphicsUnit.Pixel))
            using (Font font = new Font("Segoe UI", basePx, GraphicsUnit.Pixel))
            using (Font bannerFont = new Font("Segoe UI", basePx * 0.8f, GraphicsUnit.Pixel))
            using (SolidBrush text = new SolidBrush(Color.FromArgb(237, 242, 255)))
            using (StringFormat center = new StringFormat { Alignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter })
            {
                g.Clear(Color.FromArgb(7, 16, 33));
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                float y = plan.Height * 0.28f;
                g.DrawString(title ?? "", titleFont, text, new RectangleF(0, y, plan.Width, titleFont.Height * 1.2f), center);
                // Spacing is counted in font heights, so the layout scales with resolution and the
                // font setting.
                y += titleFont.Height * 1.6f;
                foreach (string line in lines.Where(x => !String.IsNullOrWhiteSpace(x)))
                {
                    g.DrawString(line, font, text, new RectangleF(8, y, plan.Width - 16, font.Height * 1.2f), center);
                    y += font.Height * 1.4f;
                }
                g.DrawString(Banner, bannerFont, text, new RectangleF(0, plan.Height - bannerFont.Height * 1.8f, plan.Width, bannerFont.Height * 1.2f), center);
            }
            return card;
        }

        /// <summary>
        /// Encodes all frame_*.png files in frameDir into mp4Path, with music when a path is given,
        /// and reports the seconds encoded to the dialog. Throws when FFmpeg is missing, cannot
        /// start, fails or is cancelled.
        /// </summary>
        public static void EncodeMp4(string frameDir, int fps, int crf, string musicPath, string mp4Path, MovieProgressDialog progress)
        {
            string ffmpeg = FfmpegPath();
            if (ffmpeg.Length == 0) throw new InvalidOperationException("FFmpeg wurde nicht gefunden.");
            fps = Math.Max(1, fps);
            // The length in seconds is the frame count over the rate: 1500 frames at 25 fps give
            // 60 s, used for -t and as the progress range.
            int frames = Directory.GetFiles(frameDir, "frame_*.png").Length;
            double seconds = frames / (double)fps;
            bool music = !String.IsNullOrWhiteSpace(musicPath);
            // The film is encoded next to its frames and moved to the target only when FFmpeg
            // finished, so a cancel or a failure leaves no MP4 behind.
            string temp = Path.Combine(frameDir, "encode_" + Guid.NewGuid().ToString("N") + ".mp4");
            // -progress pipe:1 makes FFmpeg write progress lines to standard output, where its
            // out_time line matches the time= pattern below; -nostats keeps the status line off
            // standard error.
            List<string> args = new List<string> { "-y", "-hide_banner", "-nostats", "-progress", "pipe:1", "-framerate", fps.ToString(CultureInfo.InvariantCulture), "-i", Path.Combine(frameDir, "frame_%06d.png") };
            // With music, video comes from the frames and audio from the first audio stream of the
            // music file, encoded as AAC at 192 kbit/s.
            if (music) args.AddRange(new[] { "-i", musicPath, "-map", "0:v:0", "-map", "1:a:0", "-c:a", "aac", "-b:a", "192k" });
            // -t cuts the music to the length of the film.
            args.AddRange(new[] { "-c:v", "libx264", "-crf", crf.ToString(CultureInfo.InvariantCulture), "-pix_fmt", "yuv420p", "-t", seconds.ToString("0.###", CultureInfo.InvariantCulture), "-movflags", "+faststart", temp });

            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = ffmpeg;
            // Every argument goes through QuoteArg, so paths with spaces stay single arguments.
            psi.Arguments = String.Join(" ", args.Select(WamoApiRunner.QuoteArg).ToArray());
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            // Both streams are redirected and read asynchronously, so neither pipe can fill up and
            // stall FFmpeg.
            psi.RedirectStandardError = true;
            RuntimeLog.Info("FFmpeg startet: " + psi.FileName + " " + psi.Arguments);
            // The progress range is the film length in whole seconds, rounded up.
            if (progress != null) progress.BeginEncoding("MP4 wird mit FFmpeg erzeugt...", (int)Math.Ceiling(seconds));

            long encodedMillis = 0;
            StringBuilder stderr = new StringBuilder();
            Regex timePattern = new Regex(@"time=(\d+):(\d+):(\d+(?:\.\d+)?)", RegexOptions.CultureInvariant);
            using (Process process = new Process())
            {
                process.StartInfo = psi;
                process.OutputDataReceived += (sender, e) =>
                {
                    Match m = e.Data == null ? Match.Empty : timePattern.Match(e.Data);
                    if (!m.Success) return;
                    // Example: time=00:01:02.5 gives 0 * 3600 + 1 * 60 + 2.5 = 62.5 s, stored as
                    // 62500 ms.
                    double t = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) * 3600.0 + int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) * 60.0 + double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
                    // The reader thread hands the value to the polling loop through Interlocked,
                    // since a long write is not atomic in a 32-bit process.
                    Interlocked.Exchange(ref encodedMillis, (long)(t * 1000));
                };
                // The builder is locked because this handler runs on another thread while the log
                // is read below.
                process.ErrorDataReceived += (sender, e) => { if (e.Data != null) lock (stderr) stderr.AppendLine(e.Data); };
                if (!process.Start()) throw new InvalidOperationException("FFmpeg konnte nicht gestartet werden.");
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                try
                {
                    // Polling on the caller's thread keeps the dialog responsive; a cancel makes
                    // UpdateEncodingSeconds throw.
                    do
                    {
                        if (progress != null) progress.UpdateEncodingSeconds(Interlocked.Read(ref encodedMillis) / 1000.0);
                    }
                    while (!process.WaitForExit(250));
                    // The parameterless WaitForExit also waits for the asynchronous readers to
                    // finish, so the log is complete before it is read.
                    process.WaitForExit();
                }
                catch
                {
                    // Any exception, a cancel included, kills FFmpeg if it still runs and removes
                    // the partial file before it is rethrown.
                    try { if (!process.HasExited) process.Kill(); process.WaitForExit(5000); } catch { }
                    DeleteQuietly(temp);
                    RuntimeLog.Info("FFmpeg abgebrochen, kein MP4 geschrieben.");
                    throw;
                }
                string log;
                lock (stderr) log = stderr.ToString();
                // A zero exit code without an output file also counts as a failure; only the last
                // 2000 characters of the log go into the message.
                if (process.ExitCode != 0 || !File.Exists(temp))
                {
                    DeleteQuietly(temp);
                    string tail = log.Length > 2000 ? log.Substring(log.Length - 2000) : log;
                    InvalidOperationException error = new InvalidOperationException("FFmpeg wurde mit ExitCode " + process.ExitCode.ToString(CultureInfo.InvariantCulture) + " beendet.\r\n" + tail);
                    RuntimeLog.Error("MP4-Kodierung fehlgeschlagen", error);
                    throw error;
                }
            }
            // The target is replaced only after a successful encode.
            if (File.Exists(mp4Path)) File.Delete(mp4Path);
            File.Move(temp, mp4Path);
            RuntimeLog.Info("MP4 geschrieben: " + mp4Path + ", Frames=" + frames.ToString(CultureInfo.InvariantCulture) + ", fps=" + fps.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Logs instead of throwing, so a failed delete does not hide the exception being handled.
        /// </summary>
        private static void DeleteQuietly(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch (Exception ex) { RuntimeLog.Error("Datei konnte nicht gelöscht werden: " + path, ex); }
        }

        /// <summary>
        /// Numbers the frames and steps the progress once per frame. A repeated frame is a copy
        /// of the file written last.
        /// </summary>
        private sealed class FrameWriter
        {
            private readonly string folder;
            private readonly MovieProgressDialog progress;
            /// <summary>
            /// Path of the last file written, which Repeat copies.
            /// </summary>
            private string lastPath = "";
            /// <summary>
            /// Frames written so far, which is also the number in the last file name.
            /// </summary>
            public int Count;

            public FrameWriter(string folder, MovieProgressDialog progress)
            {
                this.folder = folder;
                this.progress = progress;
            }

            private string NextPath()
            {
                Count++;
                // Six-digit numbers starting at 1 fit the frame_%06d.png pattern passed to FFmpeg.
                return Path.Combine(folder, "frame_" + Count.ToString("000000", CultureInfo.InvariantCulture) + ".png");
            }

            public void Write(Bitmap frame)
            {
                lastPath = NextPath();
                frame.Save(lastPath, ImageFormat.Png);
                if (progress != null) progress.Step();
            }

            /// <summary>
            /// A count of zero or less writes nothing.
            /// </summary>
            public void Repeat(int frames)
            {
                for (int i = 0; i < frames; i++)
                {
                    // Copying overwrites, so an older file with the same number is replaced.
                    File.Copy(lastPath, NextPath(), true);
                    if (progress != null) progress.Step();
                }
            }

            /// <summary>
            /// One drawn card, then frames - 1 copies of it; a count of 1 gives just the drawn
            /// card.
            /// </summary>
            public void WriteCard(MovieRenderPlan plan, AnalysisSettings settings, string title, string[] lines, int frames)
            {
                using (Bitmap card = DrawCard(plan, settings, title, lines)) Write(card);
                Repeat(frames - 1);
            }
        }

        /// <summary>
        /// Items ordered by observing night, so the items up to a night are a prefix of the list.
        /// </summary>
        private sealed class NightSeries<T>
        {
            public readonly List<DateTime> Nights;
            private readonly List<T> ordered;
            private readonly int[] countUpTo;

            public NightSeries(List<T> items, Func<T, DateTime> night)
            {
                // OrderBy is stable, so items of the same night keep their input order.
                List<KeyValuePair<DateTime, T>> keyed = items.Select(x => new KeyValuePair<DateTime, T>(night(x), x)).OrderBy(x => x.Key).ToList();
                ordered = keyed.Select(x => x.Value).ToList();
                Nights = new List<DateTime>();
                List<int> counts = new List<int>();
                for (int i = 0; i < keyed.Count; i++)
                {
                    // Nights holds each distinct night once, ascending, and countUpTo[i] is the
                    // number of items up to and including night i. Example: nights A, A, B give
                    // Nights [A, B] and counts [2, 3].
                    if (Nights.Count == 0 || keyed[i].Key != Nights[Nights.Count - 1]) { Nights.Add(keyed[i].Key); counts.Add(0); }
                    counts[counts.Count - 1] = i + 1;
                }
                countUpTo = counts.ToArray();
            }

            public List<T> UpTo(int night)
            {
                // Night -1 gives an empty list; any other night gives the prefix of ordered that
                // ends with its last item.
                return night < 0 ? new List<T>() : ordered.GetRange(0, countUpTo[night]);
            }
        }

        /// <summary>
        /// One chart of the film, created by CreateChart and disposed at the end of its segment.
        /// </summary>
        private sealed class SegmentChart : IDisposable
        {
            /// <summary>
            /// Owner receives the records; Target is what DrawToBitmap captures, which is the owner
            /// itself for every chart except the free ones.
            /// </summary>
            public readonly Control Owner;
            public readonly Control Target;
            public readonly List<DateTime> Nights;
            /// <summary>
            /// Takes an index into Nights, or -1 for no night.
            /// </summary>
            public readonly Action<int> ShowNights;
            /// <summary>
            /// Set only for a 4D free chart; null means no phase is driven.
            /// </summary>
            public GenericFourDControl FourD;

            public SegmentChart(Control owner, Control target, List<DateTime> nights, Action<int> showNights)
            {
                Owner = owner;
                Target = target;
                Nights = nights;
                ShowNights = showNights;
            }

            public void Dispose()
            {
                // A plot taken out of its chart is no longer disposed with it.
                if (Target != Owner) Target.Dispose();
                Owner.Dispose();
            }
        }
    }
}
