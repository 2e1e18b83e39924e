/*
 * Checks the histogram controls through their Slices, flattened to label=count strings by Counts.
 * The object-class histogram is tested for its fixed class order, colours, painting to a bitmap
 * and SVG export on a worker thread. The OBS80 field histograms are tested for folding case and
 * blanks, and the WAMO delay histogram for its delay classes and trimming to the filled range.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using Xunit;

namespace MpcObsFilmStudio.Tests
{
    public class HistogramChartTests
    {
        private static List<ObservationRecord> ClassRecords()
        {
            // Three numbered objects, one ITF and one comet; the other classes stay at zero.
            var classes = new[] { ObservationObjectClass.Comet, ObservationObjectClass.Numbered, ObservationObjectClass.Numbered, ObservationObjectClass.Itf, ObservationObjectClass.Numbered };
            return classes.Select(c => new ObservationRecord { ObjectClass = c }).ToList();
        }

        private static string Counts(List<HistogramSlice> slices) => string.Join(" ", slices.Select(s => s.Label + "=" + s.Count));

        [Fact]
        public void ClassHistogramCountsPerClassInFixedOrderAndPaintsBars()
        {
            using (var chart = new ObjectClassHistogramControl { Size = new Size(460, 300) })
            {
                chart.SetRecords(ClassRecords());
                // All six classes appear, empty ones included, in a fixed order rather than sorted
                // by count.
                Assert.Equal("nummeriert=3 unnummeriert=0 ITF=1 Planetensatellit=0 Komet=1 sonstige=0", Counts(chart.Slices));
                // Index 4 is the comet bar in that order.
                Assert.Equal(ObjectClassInfo.Color(ObservationObjectClass.Comet), chart.Slices[4].Color);

                // The film renders the chart with DrawToBitmap, without a window.
                using (var bmp = new Bitmap(460, 300))
                {
                    chart.DrawToBitmap(bmp, new Rectangle(0, 0, 460, 300));
                    // Counts the pixels whose colour exactly equals c over the whole 460x300
                    // bitmap.
                    Func<Color, int> pixels = c => Enumerable.Range(0, 300).Sum(y => Enumerable.Range(0, 460).Count(x => bmp.GetPixel(x, y).ToArgb() == c.ToArgb()));
                    // Three numbered objects against one comet: the numbered bar must cover more
                    // than twice the comet's pixels, while the empty unnumbered class paints none.
                    Assert.True(pixels(ObjectClassInfo.Color(ObservationObjectClass.Numbered)) > pixels(ObjectClassInfo.Color(ObservationObjectClass.Comet)) * 2);
                    Assert.Equal(0, pixels(ObjectClassInfo.Color(ObservationObjectClass.Unnumbered)));
                }

                // With class colours off, every slice takes MonoColor.
                chart.SetObjectClassColors(false);
                Assert.All(chart.Slices, s => Assert.Equal(HistogramChartControl.MonoColor, s.Color));
                // Null records give an empty slice list.
                chart.SetRecords(null);
                Assert.Empty(chart.Slices);
            }
        }

        [Fact]
        public void ClassHistogramSvgHoldsCountsAndLabelsAndIsBuiltOnAWorkerThread()
        {
            string svg = null, mono = null, empty = null; Exception error = null;
            // ToSvg is built off the UI thread; any exception is captured so that it surfaces as
            // an assertion on the test thread.
            var worker = new Thread(() =>
            {
                try
                {
                    svg = ObjectClassHistogramControl.ToSvg(ClassRecords(), new Size(900, 420), true);
                    mono = ObjectClassHistogramControl.ToSvg(ClassRecords(), new Size(900, 420), false);
                    empty = ObjectClassHistogramControl.ToSvg(new List<ObservationRecord>(), new Size(900, 420), true);
                }
                catch (Exception ex) { error = ex; }
            });
            worker.Start();
            // The 30-second limit makes a hang fail the test instead of blocking it.
            Assert.True(worker.Join(30000));
            Assert.Null(error);
            Assert.StartsWith("<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"900\" height=\"420\"", svg);
            Assert.Contains("<title>nummeriert: 3</title>", svg);
            Assert.Contains("<title>Komet: 1</title>", svg);
            Assert.Contains(">Planetensatellit</text>", svg);
            Assert.Contains(">Objektklassen</text>", svg);
            // This fill appears only with class colours; the mono export carries the other fill
            // below.
            Assert.Contains("fill=\"#ce4242\"", svg);
            Assert.DoesNotContain("fill=\"#ce4242\"", mono);
            Assert.Contains("fill=\"#2c69b0\"", mono);
            // Without records the SVG shows the empty-chart text and no bar tooltips.
            Assert.Contains(">Keine Werte</text>", empty);
            Assert.DoesNotContain("<title>", empty);
        }

        [Fact]
        public void Obs80FieldBucketsIgnoreCaseAndCollectBlanksAsLeer()
        {
            var records = new List<ObservationRecord>
            {
                new ObservationRecord { DiscoveryMark = "*", Note1 = "K", Note2 = "C", Band = "G" },
                new ObservationRecord { DiscoveryMark = "", Note1 = "k", Note2 = "c", Band = "g" },
                new ObservationRecord { DiscoveryMark = " ", Note1 = " ", Note2 = "B", Band = "G" },
                new ObservationRecord { DiscoveryMark = null, Note1 = null, Note2 = "", Band = null },
                new ObservationRecord { DiscoveryMark = "#", Note1 = "K", Note2 = "C", Band = "V" }
            };
            // Values are folded to upper case, and null, empty and blank values go into (leer);
            // the expected strings also count # together with *. Larger counts come first.
            var expected = new Dictionary<Obs80HistogramKind, string>
            {
                { Obs80HistogramKind.DiscoveryMark, "(leer)=3 *=2" },
                { Obs80HistogramKind.Note1, "K=3 (leer)=2" },
                { Obs80HistogramKind.Note2, "C=3 (leer)=1 B=1" },
                { Obs80HistogramKind.MagBand, "G=3 (leer)=1 V=1" }
            };
            foreach (var pair in expected)
            {
                using (var chart = new Obs80FieldHistogramControl(pair.Key))
                {
                    chart.SetRecords(records);
                    Assert.Equal(pair.Value, Counts(chart.Slices));
                }
            }
        }

        [Fact]
        public void WamoDelaysFallIntoDelayClassesTrimmedToTheFilledRange()
        {
            Func<double[], string> bins = hours =>
            {
                using (var chart = new WamoDeltaHistogramControl())
                {
                    // Only DeltaHours is set, since that is all the delay classes use.
                    chart.SetRecords(hours.Select(h => new WamoDeltaRecord { DeltaHours = h }).ToList());
                    return Counts(chart.Slices);
                }
            };
            // Lower limits belong to their class; negative and NaN delays are left out.
            Assert.Equal("1-3 h=2 3-6 h=1 6-12 h=0 12-24 h=0 1-2 d=2", bins(new[] { 1.0, 2.99, 3.0, 24.0, 47.9, -2.0, double.NaN }));
            // 2160 h is exactly the lower limit of 90-365 d; 8760 h and 50000 h both go into the
            // open top class.
            Assert.Equal("90-365 d=1 > 365 d=2", bins(new[] { 2160.0, 8760.0, 50000.0 }));
            // Zero is a valid delay and falls into the first class.
            Assert.Equal("0-1 h=1", bins(new[] { 0.0 }));
            // With nothing counted no slices remain, so the joined string is empty.
            Assert.Equal("", bins(new[] { -1.0 }));
        }
    }
}
