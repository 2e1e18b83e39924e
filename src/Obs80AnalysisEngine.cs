/*
 * Turns OBS80 text lines into analyzed observation records plus a report of rejections, a summary
 * and station warnings. Analyze parses each line and rejects it if its coordinates are missing or
 * its magnitude is too faint. Otherwise ApplyAstronomy resolves the station and computes Sun and
 * Moon positions, elongations and horizon coordinates, and ApplyVisibilityNotesAndColor derives
 * twilight notes and a row colour. Each line's outcome goes into its own array slot, so the
 * sequential and parallel passes produce the same input-ordered result. Accepted records are then
 * optionally sorted by time and numbered as movie frames.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Globalization;

namespace MpcObsFilmStudio
{
    internal static class Obs80AnalysisEngine
    {
        /// <summary>
        /// Inputs with fewer lines than this are always analyzed by the plain sequential loop.
        /// </summary>
        private const int ParallelAnalysisThreshold = 10000;

        /// <summary>
        /// Outcome for one input line. A rejected line keeps Accepted false and carries its reason
        /// in RejectionMessage.
        /// </summary>
        private sealed class AnalysisWorkItemResult
        {
            public ObservationRecord Record;
            public bool Accepted;
            public string RejectionMessage;
        }

        public static AnalysisResult Analyze(IEnumerable<string> obs80Lines, AnalysisSettings settings, LoadProgressDialog progress)
        {
            AnalysisResult result = new AnalysisResult();
            List<ObservationRecord> records = new List<ObservationRecord>();
            // The catalog is null when the station catalog setting is off.
            ObservatoryCatalog catalog = settings.UseMpcStationCatalog ? ObservatoryCatalog.LoadDefault() : null;
            List<string> lines = obs80Lines == null ? new List<string>() : obs80Lines.ToList();
            if (progress != null) progress.BeginPhase("Werte berechnen: Sonne, Mond, Elongation und Azimut/Höhe", lines.Count);
            // Every line's station code is handed to the catalog before any per-line lookup runs
            // in ApplyAstronomy.
            if (catalog != null) catalog.PrepareForCodes(lines.Select(ObservationConverter.ExtractObs80ObservatoryCode));
            // One slot per input line. Each call of analyzeOne writes only its own index, so
            // workers never share a slot and input order survives parallel execution.
            AnalysisWorkItemResult[] workResults = new AnalysisWorkItemResult[lines.Count];
            // Cancellation is checked before each line. Step sits in finally so the progress count
            // advances even when parsing or the astronomy throws.
            Action<int> analyzeOne = delegate(int lineIndex)
            {
                if (progress != null) progress.ThrowIfCancellationRequested();
                try
                {
                    ObservationRecord parsed = ObservationConverter.ParseObs80(lines[lineIndex]);
                    AnalysisWorkItemResult item = new AnalysisWorkItemResult();
                    item.Record = parsed;

                    // The checks run in order and the first failing one supplies the message. A
                    // missing magnitude never rejects; only a known magnitude above the limit does
                    // (limit 20, magnitude 21.3 is rejected).
                    if (settings.RejectRowsWithoutCoordinates && (!parsed.RaDeg.HasValue || !parsed.DecDeg.HasValue))
                    {
                        item.RejectionMessage = "Aus OBS80 verworfen: RA/Dec-Spalten leer oder ungültig.";
                    }
                    else if (settings.MaxMagnitude.HasValue && parsed.Magnitude.HasValue && parsed.Magnitude.Value > settings.MaxMagnitude.Value)
                    {
                        item.RejectionMessage = "Aus OBS80 verworfen: Helligkeit außerhalb der Einstellung.";
                    }
                    else if (!ApplyAstronomy(parsed, settings, catalog))
                    {
                        // ApplyAstronomy leaves its reason in Note. The generic station text is
                        // used only when that note is blank.
                        item.RejectionMessage = string.IsNullOrWhiteSpace(parsed.Note) ? "Aus OBS80 verworfen: kein gültiger MPC-Stationscode." : parsed.Note;
                    }
                    else
                    {
                        item.Accepted = true;
                    }
                    workResults[lineIndex] = item;
                }
                finally
                {
                    if (progress != null) progress.Step();
                }
            };

            if (ShouldUseParallelAnalysis(lines.Count))
            {
                int parallelism = AnalysisParallelism();
                RuntimeLog.Info("Parallele Werteberechnung gestartet. Zeilen=" + lines.Count.ToString(CultureInfo.InvariantCulture) + ", Worker=" + parallelism.ToString(CultureInfo.InvariantCulture));
                try
                {
                    System.Threading.Tasks.Parallel.For(0, lines.Count, new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = parallelism }, analyzeOne);
                }
                catch (AggregateException aggregate)
                {
                    // Cancellation is preferred over any other worker error, so callers see an
                    // OperationCanceledException whenever one occurred. Otherwise the first inner
                    // exception is rethrown.
                    AggregateException flattened = aggregate.Flatten();
                    OperationCanceledException cancelled = flattened.InnerExceptions.OfType<OperationCanceledException>().FirstOrDefault();
                    if (cancelled != null) throw cancelled;
                    throw flattened.InnerExceptions.FirstOrDefault() ?? aggregate;
                }
            }
            else
            {
                for (int i = 0; i < lines.Count; i++) analyzeOne(i);
            }

            // Walks the slots in input order, so rejection report rows follow the file order
            // regardless of sorting or parallelism.
            foreach (AnalysisWorkItemResult item in workResults)
            {
                if (item != null && item.Accepted)
                {
                    records.Add(item.Record);
                }
                else
                {
                    result.RejectedCount++;
                    ObservationRecord parsed = item == null ? null : item.Record;
                    AddReport(result, "Analyse", parsed == null ? "" : parsed.ObjectId, parsed == null ? "" : DateText(parsed.TimeUtc), parsed == null ? "" : parsed.ObservatoryCode, item == null || string.IsNullOrWhiteSpace(item.RejectionMessage) ? "Aus OBS80 verworfen: unbekannter Analysefehler." : item.RejectionMessage);
                }
            }

            IEnumerable<ObservationRecord> ordered = records;
            if (settings.SortByTime)
            {
                // Records without a time would sort after all timed ones; equal times are ordered
                // by object id.
                ordered = records
                    .OrderBy(x => x.TimeUtc ?? DateTime.MaxValue)
                    .ThenBy(x => x.ObjectId);
            }

            int index = 0;
            foreach (ObservationRecord rec in ordered)
            {
                rec.FrameIndex = index;
                // Frame time is index divided by the frame rate, with the rate floored at 1: at 25
                // fps frame 50 lands at 2.0 s, and a rate of 0 behaves like 1.
                rec.FrameTimeSeconds = (double)index / Math.Max(1, settings.MovieFps);
                rec.SourceFormat = "OBS80-Auswertung";
                result.Records.Add(rec);
                index++;
            }
            AddReport(result, "Analyse", "", "", "", string.Format(CultureInfo.InvariantCulture, "{0:n0} Beobachtungen aus OBS80-Spalten für Tabelle, Grafiken und Film-Daten berechnet.", result.Records.Count));
            // At most 200 station codes get a warning row, one row per code. Such rows are
            // rejected, so they are taken from the work results, not from Records.
            foreach (var invalidCodeGroup in workResults.Where(x => x != null && x.Record != null && x.Record.StationCodeWarning).Select(x => x.Record).GroupBy(x => x.ObservatoryCode ?? "").Take(200))
            {
                // Records with a null code share the empty-string group key.
                AddReport(result, "Warnung", "", "", invalidCodeGroup.Key, string.Format(CultureInfo.InvariantCulture, "Stationscode nicht in MPC ObsCodes.html gefunden: {0:n0} Beobachtungen betroffen.", invalidCodeGroup.Count()));
            }
            return result;
        }

        /// <summary>
        /// Parallel analysis needs at least 10000 lines and more than one worker. Setting the
        /// environment variable to exactly "1" turns it off.
        /// </summary>
        private static bool ShouldUseParallelAnalysis(int lineCount)
        {
            if (lineCount < ParallelAnalysisThreshold || AnalysisParallelism() <= 1) return false;
            return !string.Equals(Environment.GetEnvironmentVariable("MY_ASTROMETRY_DISABLE_PARALLEL_ANALYSIS"), "1", StringComparison.Ordinal);
        }

        /// <summary>
        /// Keeps back at least two processors, or 20 % rounded up, but never drops below one
        /// worker. With 8 processors, 2 are reserved and 6 work; with 16, 4 are reserved and 12
        /// work; with 2, one worker remains.
        /// </summary>
        private static int AnalysisParallelism()
        {
            int total = Math.Max(1, Environment.ProcessorCount);
            int reserve = Math.Max(2, (int)Math.Ceiling(total * 0.20));
            return Math.Max(1, total - reserve);
        }

        /// <summary>
        /// Returns false with the reason in Note, or true after filling every derived field. The
        /// station is resolved before the time is checked, so a row with both an unknown code and
        /// no time reports the station problem.
        /// </summary>
        private static bool ApplyAstronomy(ObservationRecord rec, AnalysisSettings settings, ObservatoryCatalog catalog)
        {
            // Sun and Moon values are still computed when the object's own RA/Dec are missing,
            // which can happen when missing coordinates are not rejected; only the object-specific
            // fields are skipped.
            ObservatorySite site = null;
            bool hasCode = !string.IsNullOrWhiteSpace(rec.ObservatoryCode);
            if (catalog != null && hasCode)
            {
                site = catalog.Find(rec.ObservatoryCode);
            }

            if (site == null && hasCode)
            {
                rec.ObservatoryName = "Unbekannter MPC-Code";
                rec.StationCodeWarning = true;
                rec.Note = "Warnung: Stationscode " + rec.ObservatoryCode + " nicht in MPC ObsCodes.html gefunden.";
                return false;
            }
            if (site == null)
            {
                rec.ObservatoryName = "kein MPC-Code";
                rec.StationCodeWarning = true;
                rec.Note = "Warnung: kein gültiger MPC-Stationscode in der OBS80-Zeile.";
                return false;
            }

            rec.ObservatoryName = site.Name;
            rec.ObserverLatitudeDeg = site.LatitudeDeg;
            rec.ObserverLongitudeDeg = site.LongitudeEastDeg;

            if (!rec.TimeUtc.HasValue)
            {
                rec.Note = "Zeit aus OBS80 nicht bestimmbar.";
                return false;
            }

            EquatorialPosition sun = AstronomyCalculator.SunPosition(rec.TimeUtc.Value, settings.AccuracyMode);
            EquatorialPosition moon = AstronomyCalculator.MoonPosition(rec.TimeUtc.Value, settings.AccuracyMode);
            rec.SunRaDeg = sun.RaDeg;
            rec.SunDecDeg = sun.DecDeg;
            rec.MoonRaDeg = moon.RaDeg;
            rec.MoonDecDeg = moon.DecDeg;
            rec.MoonIlluminationPercent = AstronomyCalculator.MoonIlluminationPercent(sun, moon);

            if (rec.RaDeg.HasValue && rec.DecDeg.HasValue)
            {
                rec.SunElongationDeg = AstronomyCalculator.AngularSeparationDeg(rec.RaDeg.Value, rec.DecDeg.Value, sun.RaDeg, sun.DecDeg);
                // Opposition elongation is 180° minus the solar elongation, clamped to 0–180: an
                // object 150° from the Sun is 30° from opposition.
                rec.OppositionElongationDeg = rec.SunElongationDeg.HasValue ? (double?)Math.Max(0.0, Math.Min(180.0, 180.0 - rec.SunElongationDeg.Value)) : null;
                rec.MoonElongationDeg = AstronomyCalculator.AngularSeparationDeg(rec.RaDeg.Value, rec.DecDeg.Value, moon.RaDeg, moon.DecDeg);
                HorizontalPosition objectHorizontal = AstronomyCalculator.EquatorialToHorizontal(rec.TimeUtc.Value, site.LatitudeDeg, site.LongitudeEastDeg, rec.RaDeg.Value, rec.DecDeg.Value);
                rec.ObjectAzDeg = objectHorizontal.AzDeg;
                rec.ObjectAltDeg = objectHorizontal.AltDeg;
            }

            HorizontalPosition sunHorizontal = AstronomyCalculator.EquatorialToHorizontal(rec.TimeUtc.Value, site.LatitudeDeg, site.LongitudeEastDeg, sun.RaDeg, sun.DecDeg);
            HorizontalPosition moonHorizontal = AstronomyCalculator.EquatorialToHorizontal(rec.TimeUtc.Value, site.LatitudeDeg, site.LongitudeEastDeg, moon.RaDeg, moon.DecDeg);
            rec.SunAzDeg = sunHorizontal.AzDeg;
            rec.SunAltDeg = sunHorizontal.AltDeg;
            rec.MoonAzDeg = moonHorizontal.AzDeg;
            rec.MoonAltDeg = moonHorizontal.AltDeg;
            // On success this replaces Note, so any earlier note on the record is overwritten by
            // the visibility notes.
            ApplyVisibilityNotesAndColor(rec);
            return true;
        }

        /// <summary>
        /// The Sun above the horizon strikes the row, sets the blink flag and paints it blue. The
        /// twilight bands (above -6°, above -12°, above -18°) add only a note. Below -18° the row
        /// keeps the window colour with no Sun note.
        /// </summary>
        private static void ApplyVisibilityNotesAndColor(ObservationRecord rec)
        {
            List<string> notes = new List<string>();
            Color color = SystemColors.Window;

            if (rec.SunAltDeg.HasValue)
            {
                double sunAlt = rec.SunAltDeg.Value;
                if (sunAlt > 0)
                {
                    rec.StrikeObservation = true;
                    rec.BlinkNote = true;
                    notes.Add("Sonne über dem Horizont!");
                    color = Color.FromArgb(0, 120, 255);
                }
                else if (sunAlt > -6)
                {
                    notes.Add("bürgerliche Dämmerung");
                }
                else if (sunAlt > -12)
                {
                    notes.Add("nautische Dämmerung");
                }
                else if (sunAlt > -18)
                {
                    notes.Add("astronomische Dämmerung");
                }

                if (sunAlt > -18 && sunAlt <= 0)
                {
                    // Twilight blue deepens linearly with Sun altitude: -9° gives t = 0.5, halfway
                    // from the current colour to blue, and exactly 0° gives t = 1, fully blue.
                    double tTwilight = Clamp((sunAlt + 18.0) / 18.0, 0.0, 1.0);
                    color = Blend(color, Color.FromArgb(0, 120, 255), tTwilight);
                }
            }

            if (rec.MoonAltDeg.HasValue && rec.MoonAltDeg.Value > 0)
            {
                double illum = rec.MoonIlluminationPercent ?? 0.0;
                // A risen Moon shades the row from white at 0 % illumination to light gray at 100
                // %. That shade is then mixed 55 % into the colour built so far.
                Color moonColor = Blend(Color.White, Color.LightGray, Clamp(illum / 100.0, 0.0, 1.0));
                color = Blend(color, moonColor, 0.55);
                notes.Add(string.Format(CultureInfo.InvariantCulture, "Mond Höhe {0:0.0}°", rec.MoonAltDeg.Value));
            }

            // A note is added when the object is within 5° of the Moon, whether or not the Moon is
            // up.
            if (rec.MoonElongationDeg.HasValue && rec.MoonElongationDeg.Value < 5.0)
            {
                notes.Add(string.Format(CultureInfo.InvariantCulture, "Elongation zum Mond {0:0.0}°", rec.MoonElongationDeg.Value));
            }

            rec.RowBackColor = color;
            // Notes are joined with "; "; the note is empty when none of the conditions apply.
            rec.Note = string.Join("; ", notes.ToArray());
        }

        private static double Clamp(double value, double min, double max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        /// <summary>
        /// Interpolates each RGB channel linearly and rounds. Alpha is not carried over, so the
        /// result is opaque. Red 255 to 0 at 0.5 gives 127.5, which Math.Round takes to 128.
        /// </summary>
        private static Color Blend(Color a, Color b, double amount)
        {
            amount = Clamp(amount, 0.0, 1.0);
            int r = (int)Math.Round(a.R + (b.R - a.R) * amount);
            int g = (int)Math.Round(a.G + (b.G - a.G) * amount);
            int bChannel = (int)Math.Round(a.B + (b.B - a.B) * amount);
            return Color.FromArgb(r, g, bChannel);
        }

        /// <summary>
        /// Uses a fixed invariant format and returns an empty string for a missing time.
        /// </summary>
        private static string DateText(DateTime? dt)
        {
            if (!dt.HasValue) return "";
            return dt.Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Null fields are stored as empty strings, so report consumers never see nulls.
        /// </summary>
        private static void AddReport(AnalysisResult result, string kind, string obj, string date, string code, string msg)
        {
            result.Report.Add(new ReportItem { Kind = kind, ObjectId = obj ?? "", DateText = date ?? "", ObservatoryCode = code ?? "", Message = msg ?? "" });
        }
    }
}
