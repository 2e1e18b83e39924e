/*
 * ScatterChartControl turns a list of observation records into points for one chart kind, chosen
 * at construction, and gives ScatterChartBase the title, axes and an optional sky background.
 * Setters that change the points or axes (records, minimum altitude) call DataChanged. Setters
 * that only change the look call Invalidate. BuildPoints asks Values for the two numbers of each
 * record and drops records where either number is missing, NaN or infinite. BuildAxes then sets
 * fixed ranges or ranges fitted to the data, depending on the kind. The sky map settings also feed
 * StyleKey and GridColor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;

namespace MpcObsFilmStudio
{
    /// <summary>
    /// Scatter chart of one fixed pair of observation values per ChartKind (magnitude over time,
    /// RA/DEC sky map, elongations, azimuth/altitude, offsets to the opposition point and to the
    /// Moon, altitude over declination).
    /// </summary>
    internal sealed class ScatterChartControl : ScatterChartBase
    {
        /// <summary>
        /// The star field is built once for the type and shared by every instance, so all sky maps
        /// draw the same stars.
        /// </summary>
        private static readonly StarPoint[] Stars = MakeStars();
        /// <summary>
        /// Both definitions are looked up once and used only by the OppositionOffset kind in
        /// Values.
        /// </summary>
        private static readonly ObservationValueDefinition OppositionRa = ObservationValueCatalog.Find("opp_dra"), OppositionDec = ObservationValueCatalog.Find("opp_ddec");
        /// <summary>
        /// This is never null, because SetRecords replaces null with an empty list; a non-null list
        /// is stored as given, not copied.
        /// </summary>
        private List<ObservationRecord> records = new List<ObservationRecord>();
        private double minimumAltitude;
        /// <summary>
        /// Kept within 0..100 by SetSkyBackgroundAlphaPercent; 0 turns off the whole sky
        /// background, stars included.
        /// </summary>
        private int skyAlphaPercent = 100;
        private bool starsVisible = true;
        private SkyMapStyle skyStyle = SkyMapStyle.Classic;

        public ScatterChartControl(ChartKind kind) { Kind = kind; }

        public ChartKind Kind { get; private set; }
        public override bool UsesUtcAxis { get { return Kind == ChartKind.MagnitudeOverTime; } }
        public int SkyBackgroundAlphaPercent { get { return skyAlphaPercent; } }
        public bool SkyStarsVisible { get { return starsVisible; } }

        public void SetRecords(List<ObservationRecord> list) { records = list ?? new List<ObservationRecord>(); DataChanged(); }
        /// <summary>
        /// A non-empty message is drawn instead of the points; "" clears it.
        /// </summary>
        public void SetDisabledMessage(string message) { DisabledMessage = message ?? ""; Invalidate(); }
        /// <summary>
        /// Out-of-range input is clamped rather than rejected: 150 becomes 100 and -5 becomes 0.
        /// </summary>
        public void SetSkyBackgroundAlphaPercent(int percent) { skyAlphaPercent = Math.Max(0, Math.Min(100, percent)); Invalidate(); }
        public void SetSkyStarsVisible(bool visible) { starsVisible = visible; Invalidate(); }
        public void SetSkyMapStyle(SkyMapStyle style) { skyStyle = style; Invalidate(); }
        /// <summary>
        /// Lower end of the altitude axis (AltAz, DecAltitude); lower points are not drawn.
        /// </summary>
        public void SetAltAzMinimumAltitude(double degrees)
        {
            // NaN falls back to 0, and the upper clamp at 89 keeps at least one degree between
            // this lower end and the fixed top of 90; for example 95 becomes 89.
            minimumAltitude = double.IsNaN(degrees) ? 0 : Math.Max(-90, Math.Min(89, degrees));
            DataChanged();
        }

        protected override string ChartTitle
        {
            get
            {
                switch (Kind)
                {
                    case ChartKind.MagnitudeOverTime: return "Magnitude/Zeit";
                    case ChartKind.SkyMap: return "RA/DEC-Sternkarte";
                    case ChartKind.Elongation: return "Elongation Sonne/Mond";
                    case ChartKind.AltAz: return "Azimut/Höhe";
                    case ChartKind.OppositionOffset: return "Oppositionspunkt dRA/dDEC";
                    case ChartKind.MoonOffset: return "Mondposition dRA/dDEC";
                    case ChartKind.DecAltitude: return "Höhe/DEC";
                    default: return "RA/Azimut";
                }
            }
        }

        protected override string StyleKey
        {
            // Only the sky map gets a non-empty key; it joins opacity, a star flag and the enum
            // name, e.g. 40 with stars shown and Photographic gives "40sPhotographic".
            get { return Kind == ChartKind.SkyMap ? skyAlphaPercent.ToString(CultureInfo.InvariantCulture) + (starsVisible ? "s" : "-") + skyStyle : ""; }
        }

        /// <summary>
        /// The light grid colour is used only when the photographic background is more than 30
        /// percent opaque; at 30 or below the base grid colour stays.
        /// </summary>
        private bool Photographic { get { return Kind == ChartKind.SkyMap && skyStyle == SkyMapStyle.Photographic && skyAlphaPercent > 30; } }
        protected override Color GridColor { get { return Photographic ? Color.FromArgb(90, 200, 210, 235) : base.GridColor; } }

        protected override List<PlotPoint> BuildPoints()
        {
            List<PlotPoint> points = new List<PlotPoint>(records.Count);
            foreach (ObservationRecord rec in records)
            {
                if (rec == null) continue;
                double? x, y;
                Values(rec, out x, out y);
                if (!x.HasValue || !y.HasValue || double.IsNaN(x.Value) || double.IsNaN(y.Value) || double.IsInfinity(x.Value) || double.IsInfinity(y.Value)) continue;
                // A record whose time cannot be converted keeps its point, and its time is set to
                // NaN.
                double? time = OaDateGuard.ToNullable(rec.TimeUtc);
                points.Add(new PlotPoint { X = x.Value, Y = y.Value, Mag = rec.Magnitude, Class = rec.ObjectClass, Time = time ?? double.NaN });
            }
            return points;
        }

        /// <summary>
        /// The two plotted values of one record for this kind; null where a value is missing.
        /// </summary>
        private void Values(ObservationRecord rec, out double? x, out double? y)
        {
            // RA is converted from degrees to hours at 15 degrees per hour, so 90 degrees becomes
            // 6 h, which matches the 0..24 RA axis.
            double? raHours = rec.RaDeg.HasValue ? rec.RaDeg.Value / 15.0 : (double?)null;
            switch (Kind)
            {
                case ChartKind.MagnitudeOverTime: x = OaDateGuard.ToNullable(rec.TimeUtc); y = rec.Magnitude; break;
                case ChartKind.SkyMap: x = raHours; y = rec.DecDeg; break;
                case ChartKind.Elongation: x = rec.SunElongationDeg; y = rec.MoonElongationDeg; break;
                case ChartKind.AltAz: x = rec.ObjectAzDeg; y = rec.ObjectAltDeg; break;
                case ChartKind.OppositionOffset: x = OppositionRa.Numeric(rec); y = OppositionDec.Numeric(rec); break;
                case ChartKind.MoonOffset:
                    // RA difference folded into -180..180, as for the opposition point.
                    x = rec.RaDeg.HasValue && rec.MoonRaDeg.HasValue ? ObservationValueCatalog.SignedAngleDeg(rec.RaDeg.Value - rec.MoonRaDeg.Value) : (double?)null;
                    // The DEC difference is plain subtraction with no folding, because two
                    // declinations in -90..90 already differ by at most 180.
                    y = rec.DecDeg.HasValue && rec.MoonDecDeg.HasValue ? rec.DecDeg.Value - rec.MoonDecDeg.Value : (double?)null;
                    break;
                case ChartKind.DecAltitude: x = rec.DecDeg; y = rec.ObjectAltDeg; break;
                // Any kind not listed above plots RA in hours against azimuth, which matches the
                // default case in BuildAxes.
                default: x = raHours; y = rec.ObjectAzDeg; break;
            }
        }

        protected override void BuildAxes(List<PlotPoint> points, out AxisSpec x, out AxisSpec y)
        {
            switch (Kind)
            {
                case ChartKind.MagnitudeOverTime:
                    // Magnitude over time is the only kind whose two axes are both fitted to the
                    // data; it is also the kind for which UsesUtcAxis is true.
                    x = DataAxis("UTC", points.Select(p => p.X), false, true, false);
                    y = DataAxis("Magnitude (mag)", points.Select(p => p.Y), false, false, false);
                    break;
                case ChartKind.SkyMap:
                    // RA and DEC use fixed full ranges, so the sky map keeps the same frame
                    // whatever records are loaded.
                    x = FixedAxis("RA (h)", 0, 24, AxisSteps.Hours, true);
                    y = FixedAxis("DEC (°)", -90, 90, AxisSteps.Degrees, false);
                    break;
                case ChartKind.Elongation:
                    x = FixedAxis("Elongation Sonne (°)", 0, 180, AxisSteps.Degrees, false);
                    y = FixedAxis("Elongation Mond (°)", 0, 180, AxisSteps.Degrees, false);
                    break;
                case ChartKind.AltAz:
                    x = FixedAxis("Azimut (°)", 0, 360, AxisSteps.Degrees, false);
                    // The lower end follows SetAltAzMinimumAltitude, and the upper end is always
                    // the zenith.
                    y = FixedAxis("Höhe (°)", minimumAltitude, 90, AxisSteps.Degrees, false);
                    break;
                case ChartKind.OppositionOffset:
                case ChartKind.MoonOffset:
                    // Both offset kinds share axis handling; only the label suffix differs.
                    string to = Kind == ChartKind.MoonOffset ? "Mond" : "Opposition";
                    x = DataAxis("dRA " + to + " (°)", points.Select(p => p.X), true, false, false);
                    y = DataAxis("dDEC " + to + " (°)", points.Select(p => p.Y), true, false, false);
                    break;
                case ChartKind.DecAltitude:
                    x = DataAxis("DEC (°)", points.Select(p => p.X), false, false, false);
                    y = FixedAxis("Höhe (°)", minimumAltitude, 90, AxisSteps.Degrees, false);
                    break;
                default:
                    x = FixedAxis("RA (h)", 0, 24, AxisSteps.Hours, true);
                    y = FixedAxis("Azimut (°)", 0, 360, AxisSteps.Degrees, false);
                    break;
            }
        }

        /// <summary>
        /// Sky map only: a tinted plot area (pale for Classic, night blue for Photographic) and the
        /// fixed star field, both faded by the background opacity.
        /// </summary>
        protected override void DrawPlotBackground(IChartCanvas canvas, PlotFrame frame)
        {
            // Other kinds, and a sky map at zero opacity, draw nothing here, and BuildPoints is
            // unaffected.
            if (Kind != ChartKind.SkyMap || skyAlphaPercent <= 0) return;
            double alpha = skyAlphaPercent / 100.0;
            bool photo = skyStyle == SkyMapStyle.Photographic;
            Color back = photo ? Color.FromArgb(8, 14, 34) : Color.FromArgb(238, 242, 250);
            // The opacity scales the fill alpha, truncated to an integer: 50 percent gives
            // (int)127.5 = 127.
            canvas.Fill(Color.FromArgb((int)(255 * alpha), back), frame.Plot.Left, frame.Plot.Top, frame.Plot.Width, frame.Plot.Height, "sky");
            if (!starsVisible) return;
            foreach (StarPoint star in Stars)
            {
                // Stars at positions the frame does not contain are skipped before mapping.
                if (!frame.Contains(star.RaHours, star.DecDeg)) continue;
                // Star alpha grows with brightness and is scaled by opacity: at full opacity a
                // photographic star ranges from 90 (brightness 0) to 255 (brightness 1), and a
                // classic one from 60 to 210.
                Color color = photo ? Color.FromArgb((int)(alpha * (90 + 165 * star.Brightness)), 255, 255, 255) : Color.FromArgb((int)(alpha * (60 + 150 * star.Brightness)), 70, 80, 105);
                // Dot size also grows with brightness, from 0.5 to 2.3 for photographic and from
                // 0.4 to 1.7 for classic.
                canvas.Dot(color, frame.MapX(star.RaHours), frame.MapY(star.DecDeg), (float)((photo ? 0.5 : 0.4) + (photo ? 1.8 : 1.3) * star.Brightness), "star");
            }
        }

        /// <summary>
        /// 1600 stars spread evenly over the sphere from a fixed seed, so every chart and every
        /// run shows the same sky; most are faint.
        /// </summary>
        private static StarPoint[] MakeStars()
        {
            // A fixed seed makes the generated sequence repeat, so the same field appears on every
            // run.
            Random random = new Random(4711);
            StarPoint[] stars = new StarPoint[1600];
            for (int i = 0; i < stars.Length; i++)
            {
                // RA is uniform in 0..24 h, and DEC = asin(2u-1) gives an equal density per unit
                // of sky area, not per degree of declination. Brightness = u^4 skews toward faint:
                // half of all stars fall below 0.5^4 = 0.0625.
                stars[i] = new StarPoint
                {
                    RaHours = random.NextDouble() * 24.0,
                    DecDeg = Math.Asin(2 * random.NextDouble() - 1) * 180.0 / Math.PI,
                    Brightness = Math.Pow(random.NextDouble(), 4)
                };
            }
            return stars;
        }

        /// <summary>
        /// Each star is held in sky-map units (hours and degrees) so it can be passed straight to
        /// frame.MapX and frame.MapY; brightness is in 0..1.
        /// </summary>
        private struct StarPoint
        {
            public double RaHours;
            public double DecDeg;
            public double Brightness;
        }
    }
}
