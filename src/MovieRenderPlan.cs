using System;
using System.Globalization;

namespace MpcObsFilmStudio
{
    /// <summary>
    /// Frame budget of a film. Intro, data and outro frames follow one another, so TotalFrames is
    /// IntroFrames + DataFrames + OutroFrames. The data part holds, per chart, an optional segment
    /// intro, the night-by-night build and an optional hold; the end pause closes the outro, or
    /// the data part when there is no outro. The set length includes all of these. Each chart gets
    /// at least one build frame per night: either the frame rate is raised so that the set length
    /// is kept, or the film becomes longer.
    /// </summary>
    internal sealed class MovieRenderPlan
    {
        public int EffectiveLengthSeconds;
        public int TotalFrames;
        public int Width;
        public int Height;
        public int Fps;
        public int IntroFrames;
        public int DataFrames;
        public int OutroFrames;
        public int SegmentIntroFrames;
        public int SegmentBuildFrames;
        public int SegmentHoldFrames;
        public int EndPauseFrames;

        public static MovieRenderPlan Create(AnalysisSettings settings, int nightCount)
        {
            return Create(settings, nightCount, 1, settings != null && settings.MovieAllowFpsIncrease);
        }

        public static MovieRenderPlan Create(AnalysisSettings settings, int nightCount, int selectionCount, bool allowFpsIncrease)
        {
            AnalysisSettings s = settings ?? new AnalysisSettings();
            MovieRenderPlan plan = new MovieRenderPlan();
            ParseResolution(s.MovieResolution, out plan.Width, out plan.Height);
            int segments = Math.Max(1, selectionCount);
            bool combined = segments > 1;
            // The minimums are those of the settings dialog.
            int length = Math.Max(5, s.MovieLengthSeconds);
            int introSeconds = s.MovieIntro ? Math.Max(5, s.MovieIntroSeconds) : 0;
            int outroSeconds = s.MovieOutro ? Math.Max(5, s.MovieOutroSeconds) : 0;
            int endPauseSeconds = Math.Max(3, s.MovieEndPauseSeconds);
            int segmentIntroSeconds = combined ? Math.Max(3, s.MovieSegmentIntroSeconds) : 0;
            int segmentHoldSeconds = combined ? Math.Max(2, s.MovieSegmentHoldSeconds) : 0;
            int dataSeconds = length - introSeconds - outroSeconds - endPauseSeconds - segments * (segmentIntroSeconds + segmentHoldSeconds);
            int neededFrames = Math.Max(1, nightCount);

            int fps = Math.Max(1, s.MovieFps);
            int build = dataSeconds > 0 ? dataSeconds * fps / segments : 0;
            if (build < neededFrames && allowFpsIncrease && dataSeconds > 0)
            {
                // Smallest rate at which every chart still gets one frame per night within the
                // set length, e.g. 900 nights in 20 s of build gives 45 fps.
                fps = (int)Math.Ceiling(neededFrames * (double)segments / dataSeconds);
                build = dataSeconds * fps / segments;
            }
            // When the fixed parts already fill the set length, each chart gets one second.
            if (dataSeconds <= 0) build = Math.Max(build, fps);
            build = Math.Max(build, neededFrames);

            plan.Fps = fps;
            plan.SegmentBuildFrames = build;
            plan.SegmentIntroFrames = segmentIntroSeconds * fps;
            plan.SegmentHoldFrames = segmentHoldSeconds * fps;
            plan.EndPauseFrames = endPauseSeconds * fps;
            plan.IntroFrames = introSeconds * fps;
            plan.OutroFrames = s.MovieOutro ? outroSeconds * fps + plan.EndPauseFrames : 0;
            plan.DataFrames = segments * (plan.SegmentIntroFrames + build + plan.SegmentHoldFrames) + (s.MovieOutro ? 0 : plan.EndPauseFrames);
            plan.TotalFrames = plan.IntroFrames + plan.DataFrames + plan.OutroFrames;
            plan.EffectiveLengthSeconds = (int)Math.Ceiling(plan.TotalFrames / (double)fps);
            return plan;
        }

        /// <summary>
        /// "1280x720" gives 1280 and 720; anything that is not two positive numbers gives
        /// 1920x1080.
        /// </summary>
        private static void ParseResolution(string text, out int width, out int height)
        {
            width = 1920;
            height = 1080;
            string[] parts = (text ?? "").ToLowerInvariant().Split('x');
            int w, h;
            if (parts.Length == 2
                && int.TryParse(parts[0].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out w)
                && int.TryParse(parts[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out h)
                && w > 0 && h > 0)
            {
                width = w;
                height = h;
            }
        }
    }
}
