/*
 * Holds every user setting as public fields with their defaults: observer site and accuracy, table
 * filters, point sizing and chart display, report choice, and movie timing and output.
 * AnalysisSettingsStore serializes this object with JavaScriptSerializer, which maps public fields
 * by name. A field's name is therefore also its key in the settings file. A key that is absent
 * from the file keeps the initializer value set here. Clone gives the settings dialog an
 * independent copy to edit.
 */
namespace MpcObsFilmStudio
{
    /// <summary>
    /// All user settings. Defaults follow the settings dialog's tooltips; the dialog works on a
    /// Clone() and writes back only on OK.
    /// </summary>
    internal sealed class AnalysisSettings
    {
        public string DefaultObservatoryCode = "";
        public bool UseMpcStationCatalog = true;
        public double ObserverLatitudeDeg;
        public double ObserverLongitudeDeg;
        public double ObserverElevationMeters;
        public AstronomyAccuracyMode AccuracyMode = AstronomyAccuracyMode.PreciseApproximation;
        public bool SortByTime = true;
        public bool RejectRowsWithoutCoordinates = true;
        public double? MaxMagnitude;
        public int LargeFileObservationLimit = 200000;
        public int ObjectClassListLimit = 20000;
        public string Language = "de";
        public string LastInputFile = "";

        public double PointMagnitudeMin = 18.0;
        public double PointMagnitudeMax = 23.0;
        public double PointPixelMin = 2.0;
        public double PointPixelMax = 8.0;
        public bool PointsEqualSize;
        public bool PointSizeLogarithmic;
        public bool UseObjectClassColors = true;
        public bool UsePointDensityMode = true;
        public int PointDensityThreshold = 10000;
        /// <summary>
        /// In thousandths, like MovieFontPermille: the default 20 is 2 percent.
        /// </summary>
        public int ChartFontPermille = 20;
        public bool ShowAxisSliders;
        public bool ShowMinimizedWindowButtons = true;
        public int WindowOverlapPercent = 10;
        public int Generic1DMaxBins = 20;
        public double Generic4DSpeedSeconds = 10.0;
        public int OppositionSkyFadePercent = 50;
        public double AltAzMinimumAltitudeDeg;
        public bool WamoCacheEnabled = true;

        public string ReportChartKinds = "";
        public bool ReportUseCurrentChartState = true;

        public int MovieFps = 30;
        /// <summary>
        /// The default equals one frame at the default MovieFps of 30, about 0.0333 s. The two are
        /// separate fields, so a settings file can hold a step that no longer matches the frame
        /// rate.
        /// </summary>
        public double FrameStepSeconds = 1.0 / 30.0;
        public string MovieResolution = "1920x1080";
        public int MovieCompressionCrf = 20;
        public int MovieLengthSeconds = 60;
        public bool MovieAllowFpsIncrease = true;
        public bool MovieIntro = true;
        public int MovieIntroSeconds = 5;
        public bool MovieOutro = true;
        public int MovieOutroSeconds = 5;
        public int MovieEndPauseSeconds = 3;
        public int MovieSegmentIntroSeconds = 3;
        public int MovieSegmentHoldSeconds = 2;
        public int MovieFontPermille = 20;
        public double MovieBasePointPermille = 1.0;
        public string MovieFourDUPhaseMode = "time";
        public bool MovieMusic;
        public string MovieChartKinds = "";
        public bool MovieCreateMp4 = true;
        public bool MovieKeepPngFrames;
        public string MoviePngWorkFolder = "";
        public bool MovieUseCurrentChartState = true;

        public AnalysisSettings Clone()
        {
            // Every field is a value type or an immutable string, so a member-wise copy is independent.
            return (AnalysisSettings)MemberwiseClone();
        }
    }
}
