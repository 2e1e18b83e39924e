/*
 * Runs the conversion and analysis jobs end to end on fixed sample text. It covers ADES to OBS80
 * conversion with rejection of unsuitable rows, reading an OBS80 file line by line, and analysis
 * with Sun, Moon and altitude values at bundled stations. It also covers packing, unpacking and
 * classifying designations, and saving, exporting and importing chart presets. The shared
 * constants are two OBS80 lines of one object half a day apart at two stations, and a small ADES
 * table whose last two rows are expected to be rejected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace MpcObsFilmStudio.Tests
{
    /// <summary>
    /// The jobs of the first commit's own conversion and analysis code, run against the bundled
    /// data/ObsCodes.html (no network).
    /// </summary>
    public class CoreJobTests
    {
        // 80 columns: packed designation, CCD note, date, RA, Dec, magnitude, band, station.
        internal const string LineG96 = "     K24A01A  C2024 03 10.25000 10 00 00.00 +10 00 00.0          20.5 G      G96";
        /// <summary>
        /// The same object twelve hours after LineG96 (day .75 against .25), 10 s of RA and 5
        /// arcsec of Dec further on, seen from F51.
        /// </summary>
        internal const string LineF51 = "     K24A01A  C2024 03 10.75000 10 00 10.00 +10 00 05.0          20.4 G      F51";

        /// <summary>
        /// Pipe-separated ADES rows: an unnumbered optical row, a numbered one, a radar row (mode
        /// RAD) and an optical row at the unlisted station XX.
        /// </summary>
        internal const string Ades =
            "permID |provID   |trkSub |mode|stn |obsTime                 |ra        |dec      |mag |band\n" +
            "       |2024 AA1 |       |CCD |G96 |2024-03-10T06:00:00Z    |150.0     |10.0     |20.5|G\n" +
            "433    |         |       |CCD |691 |2024-03-11T07:00:00Z    |45.5      |-5.25    |12.1|V\n" +
            "       |2024 AB1 |       |RAD |253 |2024-03-11T07:00:00Z    |45.5      |-5.25    |    |\n" +
            "       |2024 AC1 |       |CCD |XX  |2024-03-11T07:00:00Z    |45.5      |-5.25    |    |\n";

        [Fact]
        public void AdesTextIsConvertedToObs80AndNonOpticalOrUnknownStationRowsAreRejected()
        {
            ConversionResult result = ObservationConverter.Convert(Ades, new AnalysisSettings(), null);
            // Two of the four rows survive, which matches the RejectedCount of 2 checked below.
            Assert.Equal(2, result.Obs80Lines.Count);
            Assert.All(result.Obs80Lines, l => Assert.Equal(80, l.Length));
            Assert.EndsWith("G96", result.Obs80Lines[0]);
            // Offset 5, length 7 is columns 6-12, where 2024 AA1 appears packed as K24A01A.
            Assert.Equal("K24A01A", result.Obs80Lines[0].Substring(5, 7));
            Assert.Equal("433", ObservationConverter.ParseObs80(result.Obs80Lines[1]).ObjectId);
            // Fixed columns: a number in 1-5, magnitude in 66-70 and band in 71.
            Assert.StartsWith("00433 ", result.Obs80Lines[1]);
            Assert.Equal(20.5, ObservationConverter.ParseObs80(result.Obs80Lines[0]).Magnitude);
            Assert.Equal("V", ObservationConverter.ParseObs80(result.Obs80Lines[1]).Band);
            Assert.Equal(2, result.RejectedCount);
            Assert.True(ObservationConverter.LooksLikeAdesText(Ades));
            // A numbered comet goes into columns 1-5 like a number.
            string comet = ObservationConverter.Convert(Ades.Substring(0, Ades.IndexOf('\n') + 1) + "2P     |         |       |CCD |G96 |2024-03-10T06:00:00Z    |150.0     |10.0     |15.5|G\n", new AnalysisSettings(), null).Obs80Lines.Single();
            // The header is kept and a single row for periodic comet 2P follows; Single also
            // checks that exactly one line comes out.
            Assert.StartsWith("0002P       ", comet);
            // A plain OBS80 line must not be taken for ADES text.
            Assert.False(ObservationConverter.LooksLikeAdesText(LineG96));
        }

        [Fact]
        public void Obs80FileIsReadLineByLineAndShortOrNonOpticalLinesAreLeftOut()
        {
            // GetTempFileName creates an empty file that WriteAllLines overwrites; the finally
            // block deletes it even when an assertion fails.
            string path = Path.GetTempFileName();
            try
            {
                // Five lines: a comment, two valid lines, a 9-character line, and a copy of
                // LineF51 with RAD written over columns 41-45 that keeps its 80 characters. Only
                // one of the three lines that are left out counts as rejected.
                File.WriteAllLines(path, new[] { "# comment", LineG96, "too short", LineF51, LineF51.Substring(0, 40) + " RAD " + LineF51.Substring(45) });
                ConversionResult result = ObservationConverter.ConvertObs80File(path, new AnalysisSettings(), null);
                Assert.Equal(2, result.Obs80Lines.Count);
                Assert.Equal(1, result.RejectedCount);
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void Obs80LinesAreAnalysedAtBundledStations()
        {
            // The third line moves LineG96 to station ZZ9, which is not in the bundled list, so
            // only two records come back and one is rejected.
            AnalysisResult result = Obs80AnalysisEngine.Analyze(new[] { LineG96, LineF51, LineG96.Substring(0, 77) + "ZZ9" }, new AnalysisSettings(), null);
            Assert.Equal(2, result.Records.Count);
            ObservationRecord g96 = result.Records.Single(r => r.ObservatoryCode == "G96");
            // Day 10.25000 is 06:00 UTC on 10 March; the one-second tolerance allows for rounding
            // of the day fraction.
            Assert.Equal(new DateTime(2024, 3, 10, 6, 0, 0), g96.TimeUtc.Value, TimeSpan.FromSeconds(1));
            // RA 10 h 00 m 00 s is 150 degrees.
            Assert.Equal(150.0, g96.RaDeg.Value, 3);
            Assert.Equal(10.0, g96.DecDeg.Value, 3);
            // Early March: the Sun stands near RA 350 deg, Dec -4 deg; RA 150 deg is near opposition.
            Assert.InRange(g96.SunRaDeg.Value, 345, 355);
            Assert.InRange(g96.SunElongationDeg.Value, 150, 180);
            Assert.True(g96.MoonElongationDeg.HasValue && g96.MoonIlluminationPercent.HasValue);
            // 06:00 UTC at Mt. Lemmon is 23:00 local time: object high in the south-west, Sun far below.
            Assert.InRange(g96.ObjectAltDeg.Value, 30, 90);
            Assert.True(g96.SunAltDeg.Value < -18);
            // A packed provisional designation without a number classifies as Unnumbered.
            Assert.Equal(ObservationObjectClass.Unnumbered, g96.ObjectClass);
            Assert.Equal(1, result.RejectedCount);
        }

        [Fact]
        public void DesignationsArePackedUnpackedAndClassified()
        {
            // Only the provisional field is filled here; Trim allows for padding around the packed
            // form.
            Assert.Equal("K24A01A", ObjectDesignationDecoder.PackAdesObjectId("", "2024 AA1", "").Trim());
            Assert.Equal("2024 AA1", ObjectDesignationDecoder.Unpack("K24A01A"));
            // An order number of 100 or more packs its tens as one base-62 character.
            Assert.Equal("K07TC3A", ObjectDesignationDecoder.PackAdesObjectId("", "2007 TA123", ""));
            Assert.Equal("2007 TA123", ObjectDesignationDecoder.Unpack("K07TC3A"));
            // A temporary designation in columns 6-12 behind blank number columns is no packed number.
            Assert.Equal("A1234", ObservationConverter.ParseObs80("     A1234  " + LineG96.Substring(12)).ObjectId);
            // Five digits classify as Numbered, the K-prefixed packed provisional form as
            // Unnumbered, and the C-prefixed form as Comet.
            Assert.Equal(ObservationObjectClass.Numbered, ObjectClassifier.Classify("00433"));
            Assert.Equal(ObservationObjectClass.Unnumbered, ObjectClassifier.Classify("K24A01A"));
            Assert.Equal(ObservationObjectClass.Comet, ObjectClassifier.Classify("CK24A010"));
        }

        [Fact]
        public void PresetsAreSavedExportedAndImported()
        {
            string exportPath = Path.GetTempFileName();
            try
            {
                // The name contains a comma, a semicolon and a pipe, plus a random suffix so that
                // the entry is unique in the store.
                var preset = new GenericChartPreset { Name = "Test, mit; Trennern|" + Guid.NewGuid().ToString("N"), Kind = "2D", XId = "ra_h", YId = "dec_deg", LogY = true, ClassMask = ObservationObjectClassMask.Comet, USpeedSeconds = 2.5 };
                GenericChartPresetStore.Save("2D", preset);
                // Single fails if saving produced the entry twice.
                GenericChartPreset saved = GenericChartPresetStore.LoadAll("2D").Single(x => x.Name == preset.Name);
                Assert.True(saved.LogY);
                Assert.Equal(ObservationObjectClassMask.Comet, saved.ClassMask);
                Assert.Equal(2.5, saved.USpeedSeconds);
                string token = GenericChartPresetStore.ToMovieToken(preset);
                // The movie token holds none of the three separators, even though the name
                // contains all of them.
                Assert.True(token.IndexOfAny(new[] { ',', ';', '|' }) < 0);

                GenericChartPresetStore.ExportAll(exportPath);
                // Two entries are appended after the export: a 3D preset named Neu without
                // ClassMask, and, after a blank line, an entry without Kind.
                File.AppendAllText(exportPath, "Name=Neu&Kind=3D&XId=ra_h&YId=dec_deg&ZId=obj_alt\n\nName=Ohne Art\n");
                int before = GenericChartPresetStore.LoadAll("3D").Count(x => x.Name == "Neu");
                int imported = GenericChartPresetStore.ImportAll(exportPath);
                // The import count equals the number of lines carrying Kind=, so the blank line
                // and the Kind-less entry add nothing.
                Assert.Equal(File.ReadAllLines(exportPath).Count(l => l.Contains("Kind=")), imported);
                GenericChartPreset neu = GenericChartPresetStore.LoadAll("3D").Single(x => x.Name == "Neu");
                // A missing ClassMask becomes All.
                Assert.Equal(ObservationObjectClassMask.All, neu.ClassMask);
                // Importing the exported preset under its existing name leaves a single 2D entry.
                Assert.Equal(1, GenericChartPresetStore.LoadAll("2D").Count(x => x.Name == preset.Name));
                // Neu may already be in the store before the import; the Single above shows that
                // importing it does not add a second one.
                Assert.True(before <= 1);
            }
            finally { File.Delete(exportPath); }
        }
    }
}
