/*
 * Checks ScatterChartControl, RangeSliderControl and WamoDeltaScatterControl through the SVG text
 * from ToSvg. The helpers reparse point circles and the plot rectangle, so positions can be
 * compared with values worked out here. Records() builds four observations with known angles, and
 * Expected() gives each chart kind's pair of axis values for a record. Tests exercise trims, zoom,
 * class filters, point sizes, time build and rendering as the public API and protected mouse
 * handlers drive them. Mouse handlers are called by reflection because the tests raise no real
 * input.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace MpcObsFilmStudio.Tests
{
    public class ScatterChartTests
    {
        /// <summary>
        /// Fixed UTC base time, so record times, and with them the OADate X values of the magnitude
        /// chart, are the same on every run.
        /// </summary>
        static readonly DateTime T0 = new DateTime(2024, 3, 1, 0, 0, 0, DateTimeKind.Utc);

        // RA, Dec, mag, Sun RA/Dec, Moon RA/Dec, Sun/Moon elongation, Az, Alt; the fourth lies below the horizon.
        static ObservationRecord Rec(int day, ObservationObjectClass cls, params double[] v) => new ObservationRecord
        {
            ObjectId = "K24A0" + day + "A", ObjectClass = cls, TimeUtc = T0.AddDays(day), RaDeg = v[0], DecDeg = v[1], Magnitude = v[2],
            SunRaDeg = v[3], SunDecDeg = v[4], MoonRaDeg = v[5], MoonDecDeg = v[6], SunElongationDeg = v[7], MoonElongationDeg = v[8],
            ObjectAzDeg = v[9], ObjectAltDeg = v[10]
        };

        /// <summary>
        /// Four records of three classes: RA 90, 170, 270 and 200 degrees, Dec +10, -20, +45 and 0,
        /// magnitudes 18, 20, 22.5 and 19. Altitude -10 makes the fourth record the one that charts
        /// with a horizon cut leave out.
        /// </summary>
        static List<ObservationRecord> Records() => new List<ObservationRecord>
        {
            Rec(0, ObservationObjectClass.Numbered, 90, 10, 18, 350, -7, 80, 15, 100, 20, 120, 40),
            Rec(1, ObservationObjectClass.Unnumbered, 170, -20, 20, 352, -6, 95, 18, 170, 90, 180, 30),
            Rec(2, ObservationObjectClass.Comet, 270, 45, 22.5, 354, -5, 110, 20, 80, 150, 300, 70),
            Rec(3, ObservationObjectClass.Numbered, 200, 0, 19, 356, -4, 125, 22, 150, 60, 200, -10)
        };

        /// <summary>
        /// Folds an angle difference into -180..180. Example: -440 gives ((-80) + 540) % 360 - 180
        /// = -80. The +540 keeps the second modulo positive for negative inputs, which C# % would
        /// otherwise leave negative.
        /// </summary>
        static double Signed(double d) => ((d % 360) + 540) % 360 - 180;

        /// <summary>
        /// Gives the X, Y values a chart kind is expected to plot for a record. RA becomes hours,
        /// time becomes an OADate, and offsets use Signed so they wrap around. The default branch
        /// covers DecAltitude.
        /// </summary>
        static double[] Expected(ChartKind kind, ObservationRecord r)
        {
            switch (kind)
            {
                case ChartKind.MagnitudeOverTime: return new[] { r.TimeUtc.Value.ToOADate(), r.Magnitude.Value };
                case ChartKind.SkyMap: return new[] { r.RaDeg.Value / 15, r.DecDeg.Value };
                case ChartKind.Elongation: return new[] { r.SunElongationDeg.Value, r.MoonElongationDeg.Value };
                case ChartKind.AltAz: return new[] { r.ObjectAzDeg.Value, r.ObjectAltDeg.Value };
                // Opposition offset is measured from the anti-Sun point. For the first record, 90
                // - 350 - 180 wraps to -80 in X and 10 + (-7) = 3 in Y.
                case ChartKind.OppositionOffset: return new[] { Signed(r.RaDeg.Value - r.SunRaDeg.Value - 180), r.DecDeg.Value + r.SunDecDeg.Value };
                case ChartKind.MoonOffset: return new[] { Signed(r.RaDeg.Value - r.MoonRaDeg.Value), r.DecDeg.Value - r.MoonDecDeg.Value };
                default: return new[] { r.DecDeg.Value, r.ObjectAltDeg.Value };
            }
        }

        /// <summary>
        /// Sizes the control before SetRecords so the layout has a fixed 900 x 640 area. Passing
        /// null uses the four standard records.
        /// </summary>
        static ScatterChartControl Chart(ChartKind kind, List<ObservationRecord> records = null)
        {
            var chart = new ScatterChartControl(kind) { Size = new Size(900, 640) };
            chart.SetRecords(records ?? Records());
            return chart;
        }

        /// <summary>
        /// Reads cx, cy of every circle whose class is role, in document order. Parsing uses
        /// invariant culture to match the dot decimals in the SVG. An absent role gives an empty
        /// list.
        /// </summary>
        static List<PointF> Points(string svg, string role = "pt") =>
            Regex.Matches(svg, "<circle class=\"" + role + "\" cx=\"([^\"]+)\" cy=\"([^\"]+)\"").Cast<Match>()
                .Select(m => new PointF(float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture))).ToList();

        /// <summary>
        /// Returns the plot area from the rect with class plot. If none is present, the empty
        /// groups would make float.Parse throw.
        /// </summary>
        static RectangleF Plot(string svg)
        {
            Match m = Regex.Match(svg, "<rect class=\"plot\" x=\"([^\"]+)\" y=\"([^\"]+)\" width=\"([^\"]+)\" height=\"([^\"]+)\"");
            float[] v = Enumerable.Range(1, 4).Select(i => float.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture)).ToArray();
            return new RectangleF(v[0], v[1], v[2], v[3]);
        }

        /// <summary>
        /// AltAz and DecAltitude expect three points because the fourth record lies below the
        /// zero-altitude limit set in the test. The other kinds plot all four.
        /// </summary>
        [Theory]
        [InlineData((int)ChartKind.MagnitudeOverTime, 4)]
        [InlineData((int)ChartKind.SkyMap, 4)]
        [InlineData((int)ChartKind.Elongation, 4)]
        [InlineData((int)ChartKind.AltAz, 3)]
        [InlineData((int)ChartKind.OppositionOffset, 4)]
        [InlineData((int)ChartKind.MoonOffset, 4)]
        [InlineData((int)ChartKind.DecAltitude, 3)]
        public void EachKindPlotsItsValuesOfTheRecords(int kindValue, int expectedPoints)
        {
            var kind = (ChartKind)kindValue;
            using (ScatterChartControl chart = Chart(kind))
            {
                // A zero minimum altitude drops the record at -10 degrees from the altitude-based
                // kinds.
                chart.SetAltAzMinimumAltitude(0);
                string svg = chart.ToSvg();
                List<PointF> pts = Points(svg);
                Assert.Equal(expectedPoints, pts.Count);
                // Points are placed linearly along both axes: the second of the first three lies
                // where its value lies between the other two.
                double[][] v = Records().Take(3).Select(r => Expected(kind, r)).ToArray();
                // Ratios cancel scale, offset and axis direction, so one check fits every kind.
                // For SkyMap X, RA 6, 11.33 and 18 h give (11.33 - 6) / (18 - 6) = 0.44. The value
                // is checked to two decimals.
                Assert.Equal((v[1][0] - v[0][0]) / (v[2][0] - v[0][0]), (pts[1].X - pts[0].X) / (pts[2].X - pts[0].X), 2);
                // The downward screen Y flips the sign of both differences, leaving the ratio
                // unchanged. For SkyMap, Dec 10, -20 and 45 give -30 / 35 = -0.857.
                Assert.Equal((v[1][1] - v[0][1]) / (v[2][1] - v[0][1]), (pts[1].Y - pts[0].Y) / (pts[2].Y - pts[0].Y), 2);
                RectangleF plot = Plot(svg);
                if (kind == ChartKind.SkyMap)
                {
                    // RA runs right to left over 24..0 h; RA 6 h, Dec +10 of the first record.
                    Assert.Equal(plot.Right - 6 / 24.0 * plot.Width, pts[0].X, 0);
                    // Dec spans -90..+90 from bottom to top, so +10 sits (10 + 90) / 180 of the
                    // height above the bottom.
                    Assert.Equal(plot.Bottom - 100 / 180.0 * plot.Height, pts[0].Y, 0);
                    // The sky map draws background stars as elements of class star, apart from the
                    // data points.
                    Assert.Contains("class=\"star\"", svg);
                }
                if (kind == ChartKind.OppositionOffset)
                {
                    // The opposition point is in the middle; the axis runs to 1.05 times the largest offset.
                    double a = 1.05 * Records().Max(r => Math.Abs(Expected(kind, r)[0]));
                    // The first record's offset is -80 and the largest is 96, so a = 100.8. X is
                    // Left + W/2 * (1 - 80 / 100.8), about Left + 0.10 W.
                    Assert.Equal(plot.Left + plot.Width / 2 * (1 + v[0][0] / a), pts[0].X, 0);
                }
                // The axis padding keeps even the extreme values inside the plot rectangle.
                Assert.True(pts.All(p => plot.Contains(p)));
            }
        }

        [Fact]
        public void TrimsNarrowTheRangeAndZoomPanAndRightClickChangeThem()
        {
            using (ScatterChartControl chart = Chart(ChartKind.SkyMap))
            {
                // Slider values run 0..1000 over the axis range, so 500 is half of 0..24 h.
                Assert.Equal("RA (h): 12", chart.FormatRangeSliderValue(true, 500));
                // On the Dec axis (-90..+90), 250 is -90 + 0.25 * 180 = -45.
                Assert.Equal("-45", chart.FormatRangeSliderLabel(false, 250));
                // RA 0..12 h and Dec -45..+90 leave RA 6 h and 11.3 h.
                chart.SetRangeTrim(0, 500, 250, 1000);
                string svg = chart.ToSvg();
                List<PointF> pts = Points(svg);
                Assert.Equal(2, pts.Count);
                RectangleF plot = Plot(svg);
                // With RA trimmed to 0..12 h and drawn right to left, 6 h lands at the centre of
                // the plot.
                Assert.Equal(plot.Right - 0.5 * plot.Width, pts[0].X, 0);
                // The trimmed axis now ends at 12, so 12 appears as a tick label.
                Assert.Contains(">12<", svg);

                int raised = 0;
                chart.RangeTrimChanged += delegate { raised++; };
                // Saves the trimmed view; the right click below returns to it.
                chart.RememberView();
                MethodInfo wheel = typeof(Control).GetMethod("OnMouseWheel", BindingFlags.Instance | BindingFlags.NonPublic);
                var center = new Point((int)(plot.Left + plot.Width / 2), (int)(plot.Top + plot.Height / 2));
                // One wheel notch of 120 zooms in about the plot centre.
                wheel.Invoke(chart, new object[] { new MouseEventArgs(MouseButtons.None, 0, center.X, center.Y, 120) });
                Assert.Equal(1, raised);
                // The X span of 500 shrinks to 400 and the Y span of 750 to 600, a factor of 0.8
                // on both axes, raised as one RangeTrimChanged.
                Assert.Equal(400, chart.XUpperTrim - chart.XLowerTrim);
                Assert.Equal(600, chart.YUpperTrim - chart.YLowerTrim);
                typeof(Control).GetMethod("OnMouseDown", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(chart, new object[] { new MouseEventArgs(MouseButtons.Right, 1, center.X, center.Y, 0) });
                // The right click restores the view stored by RememberView, raising the event a
                // second time.
                Assert.Equal(new[] { 0, 500, 250, 1000 }, new[] { chart.XLowerTrim, chart.XUpperTrim, chart.YLowerTrim, chart.YUpperTrim });
                chart.ResetView();
                // ResetView raises it a third time and clears the trims, so all four points are
                // back.
                Assert.Equal(3, raised);
                Assert.Equal(4, Points(chart.ToSvg()).Count);
            }

            // Both slider thumbs pulled together at the minimum: a drag from there widens the range again.
            using (var slider = new RangeSliderControl { Size = new Size(228, 40), Minimum = 0, Maximum = 1000, LowerValue = 0, UpperValue = 0 })
            {
                // Press at x = 14 where both thumbs sit, then drag 100 px right and release.
                foreach (var step in new[] { Tuple.Create("OnMouseDown", 14), Tuple.Create("OnMouseMove", 114), Tuple.Create("OnMouseUp", 114) })
                    typeof(RangeSliderControl).GetMethod(step.Item1, BindingFlags.Instance | BindingFlags.NonPublic)
                        .Invoke(slider, new object[] { new MouseEventArgs(MouseButtons.Left, 1, step.Item2, 30, 0) });
                // The drag moves the upper thumb and leaves the lower one at the minimum, so the
                // range opens to 0..500 and does not stay stuck at zero width.
                Assert.Equal(new[] { 0, 500 }, new[] { slider.LowerValue, slider.UpperValue });
            }
        }

        [Fact]
        public void ClassMaskColoursDensityAndDisabledMessage()
        {
            using (ScatterChartControl chart = Chart(ChartKind.Elongation))
            {
                // Hiding the comet class drops only the third record.
                chart.SetClassVisibility(ObservationObjectClass.Comet, false);
                string svg = chart.ToSvg();
                Assert.Equal(3, Points(svg).Count);
                Color numbered = ObjectClassInfo.Color(ObservationObjectClass.Numbered);
                // Points take their class colour as a lowercase hex fill.
                Assert.Contains(string.Format("fill=\"#{0:x2}{1:x2}{2:x2}\"", numbered.R, numbered.G, numbered.B), svg);
                chart.SetClassMask(ObservationObjectClassMask.None);
                // An empty mask hides every class.
                Assert.Empty(Points(chart.ToSvg()));
                chart.SetClassMask(ObservationObjectClassMask.All);
                // Density mode replaces the pt circles with dens elements, four here, one for each
                // record once all classes are shown again.
                chart.SetPointDensityMode(true, 3);
                svg = chart.ToSvg();
                Assert.Empty(Points(svg));
                Assert.Equal(4, Regex.Matches(svg, "class=\"dens\"").Count);
            }
            using (ScatterChartControl chart = Chart(ChartKind.AltAz))
            {
                // A disabled message is drawn in place of the points.
                chart.SetDisabledMessage("Azimut/Höhe entfällt: mehrere Stationen in den Eingabedaten.");
                string svg = chart.ToSvg();
                Assert.Contains("Azimut/Höhe entfällt", svg);
                Assert.Empty(Points(svg));
                // An empty message turns the chart back on. The below-horizon record stays hidden
                // without an explicit minimum altitude, so three points remain.
                chart.SetDisabledMessage("");
                Assert.Equal(3, Points(chart.ToSvg()).Count);
            }
        }

        [Fact]
        public void PointSizeFollowsMagnitudeAndPointSlider()
        {
            using (ScatterChartControl chart = Chart(ChartKind.SkyMap))
            {
                // Diameter falls linearly from 8 px at mag 18 to 2 px at mag 23: 8 - (mag - 18) *
                // 6 / 5. Mag 20 gives 5.6.
                chart.SetPointMagnitudeScale(18, 23);
                chart.SetPointPixelScale(2, 8, false, false);
                chart.SetPointSizePercent(200);
                // Diameters 8, 5.6, 2.6 and 6.8 px for mag 18, 20, 22.5 and 19, doubled by 200 %, give these radii.
                string[] radii = Regex.Matches(chart.ToSvg(), "class=\"pt\"[^>]* r=\"([^\"]+)\"").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
                // Radii appear in record order as the SVG writes them.
                Assert.Equal(new[] { "8", "5.6", "2.6", "6.8" }, radii);
            }
        }

        [Fact]
        public void WamoScatterPlotsDelayOverTimeWithLogAxisAndClassFilter()
        {
            using (var chart = new WamoDeltaScatterControl { Size = new Size(800, 500) })
            {
                // Null records are stored as an empty list.
                chart.SetRecords(null);
                Assert.Empty(chart.GetRecords());
                // Deltas 1, 10, 100 and 0 h six hours apart. The third ID is in comet form, and
                // the class filter below treats that record as a comet.
                var records = new[] { 1.0, 10.0, 100.0, 0.0 }.Select((d, i) => new WamoDeltaRecord { ObservationUtc = T0.AddHours(i * 6), DeltaHours = d, ObjectId = i == 2 ? "C/2023 A3" : "K24A00A" }).ToList();
                chart.SetRecords(records);
                chart.SetLogarithmicY(true);
                Assert.True(chart.LogarithmicY);
                string svg = chart.ToSvg();
                List<PointF> pts = Points(svg);
                // The zero delta has no place on the log axis, so three of the four records are
                // plotted.
                Assert.Equal(3, pts.Count);
                // 1, 10, 100 h lie evenly on the log axis; time runs left to right.
                Assert.Equal(pts[0].Y - pts[1].Y, pts[1].Y - pts[2].Y, 1);
                Assert.True(pts[0].X < pts[1].X && pts[1].X < pts[2].X);
                Assert.Contains(">100<", svg);
                // The range slider label names the log axis.
                Assert.StartsWith("Delta (h, log): ", chart.FormatRangeSliderValue(false, 0));
                chart.SetClassVisibility(ObservationObjectClass.Comet, false);
                // Hiding comets drops the record with the comet-form ID.
                Assert.Equal(2, Points(chart.ToSvg()).Count);
                chart.SetLogarithmicY(false);
                // On a linear axis the zero delta is plotted again: three points with the comet
                // still hidden.
                Assert.Equal(3, Points(chart.ToSvg()).Count);
                // Filters and axis mode change only what is drawn, so all four stored records
                // remain.
                Assert.Equal(4, chart.GetRecords().Count);
            }
        }

        [Fact]
        public void SvgOnWorkerThreadAndDrawToBitmapMatchTheChart()
        {
            string svg = null;
            Exception error = null;
            // Builds and exports a chart entirely on a separate thread. Any exception is captured
            // so the assertion reports it on the test thread.
            var worker = new Thread(() =>
            {
                try { using (ScatterChartControl chart = Chart(ChartKind.SkyMap)) { chart.SetSkyMapStyle(SkyMapStyle.Photographic); svg = chart.ToSvg(); } }
                catch (Exception ex) { error = ex; }
            });
            // Windows Forms controls need a single-threaded apartment.
            worker.SetApartmentState(ApartmentState.STA);
            worker.Start();
            worker.Join();
            Assert.Null(error);
            Assert.Equal(4, Points(svg).Count);

            using (ScatterChartControl chart = Chart(ChartKind.SkyMap))
            using (var bitmap = new Bitmap(chart.Width, chart.Height))
            {
                // With the sky background fully transparent, pixels outside the points stay at the
                // white chart background.
                chart.SetSkyBackgroundAlphaPercent(0);
                chart.DrawToBitmap(bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height));
                PointF p = Points(chart.ToSvg())[0];
                // The pixel at the first point's centre carries the Numbered colour, so the bitmap
                // drawing matches the SVG coordinates.
                Assert.Equal(ObjectClassInfo.Color(ObservationObjectClass.Numbered).ToArgb(), bitmap.GetPixel((int)Math.Round(p.X), (int)Math.Round(p.Y)).ToArgb());
                // Eight pixels to the right lies outside that point's circle.
                Assert.Equal(Color.White.ToArgb(), bitmap.GetPixel((int)Math.Round(p.X) + 8, (int)Math.Round(p.Y)).ToArgb());
            }
        }

        [Fact]
        public void TimeBuildShowsPointsInTimeOrderAndEndsByItself()
        {
            using (ScatterChartControl magnitude = Chart(ChartKind.MagnitudeOverTime))
            {
                // Toggling time build has no effect on the magnitude-over-time chart, whose X axis
                // already is time.
                magnitude.ToggleTimeBuild();
                Assert.False(magnitude.TimeBuildActive);
            }
            using (ScatterChartControl chart = Chart(ChartKind.SkyMap))
            {
                int changes = 0;
                chart.TimeBuildStateChanged += delegate { changes++; };
                chart.SetTimeBuildDurationSeconds(1);
                chart.ToggleTimeBuild();
                Assert.True(chart.TimeBuildActive);
                // At the start of the build only part of the records is shown.
                Assert.True(Points(chart.ToSvg()).Count < 4);
                DateTime end = DateTime.UtcNow.AddSeconds(10);
                // Pumps messages so the control's timer can run. The ten-second cap stops the test
                // from hanging if the build never ends.
                while (chart.TimeBuildActive && DateTime.UtcNow < end) { Application.DoEvents(); Thread.Sleep(20); }
                Assert.False(chart.TimeBuildActive);
                // One state change for the start and one for the end of the build.
                Assert.Equal(2, changes);
                Assert.Equal(4, Points(chart.ToSvg()).Count);
            }
        }
    }
}
