using System.Text;
using System.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace MpcObsFilmStudio {
    /// <summary>
    /// Beobachterseitige Delta-T-Erkenntnis. Der alte TSV-Cache speicherte je Eintrag den rohen Beobachtungs-String als Schlüssel,
    /// die Beobachtungszeit, die Übermittlungszeit, die Abweichung in Stunden, das Objekt,
    /// den Sternwarten-Code und den rohen Obs80-String. Der aktive Cache wird von der WAMO-CLI verwaltet.
    /// </summary>
    internal static class WamoDeltaCache {
        public static readonly string SharedCachePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "WAMO", "wamo_cache.sqlite");
        /// <summary>
        /// Strips byte-order marks and all CR/LF anywhere in the line, then trims outer whitespace,
        /// so the same line read from files with different encodings or line endings gives one key.
        /// A null line gives an empty key.
        /// </summary>
        public static string Key(string obs80Line) => (obs80Line ?? "").Replace("\uFEFF", "").Replace("\r", "").Replace("\n", "").Trim();
        public static Dictionary<string, WamoDeltaRecord> Load() {
            // Ordinal comparison matches the comparer used for keys elsewhere, so keys that differ
            // only by case or culture stay distinct.
            return new Dictionary<string, WamoDeltaRecord>(StringComparer.Ordinal);
        }
        /// <summary>Temp-Ergebnisse werden nicht mehr im Projektordner geschrieben; alte TSV-Reste werden nicht ausgewertet.</summary>
        public static void Store(IEnumerable<WamoDeltaRecord> records) {
            RuntimeLog.Info("Alter WAMO-TSV-Cache wird nicht mehr geschrieben. Aktiver lokaler WAMO-Cache: " + SharedCachePath);
        }

        /// <summary>Der lokale Cache wird von der WAMO-CLI selbst verwaltet; hier wird nur protokolliert.</summary>
        public static void StoreBlockResult(IEnumerable<string> submittedLines, IEnumerable<WamoDeltaRecord> records) {
            RuntimeLog.Info("WAMO-CLI verwaltet den aktiven lokalen Cache selbst: " + SharedCachePath);
        }

        /// <summary>Gibt alle nicht leeren Zeilen ohne Duplikate (nach normalisiertem Schlüssel) in ihrer Reihenfolge zurück.</summary>
        public static List<string> MissingLines(IEnumerable<string> lines, Dictionary<string, WamoDeltaRecord> cache) {
            var missing = new List<string>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // A null sequence is treated as empty and yields an empty list.
            foreach (var raw in lines ?? new List<string>()) {
                var key = Key(raw);
                // Empty or whitespace-only keys are skipped, and of lines with equal keys only the
                // first is kept; the raw line, not the key, goes into the result, so input order
                // and original text are preserved.
                if (string.IsNullOrWhiteSpace(key) || !seen.Add(key)) continue;
                missing.Add(raw);
            }
            return missing;
        }
        /// <summary>
        /// A record counts only when both timestamps are set and the delay is zero or more.
        /// </summary>
        private static bool IsPositive(WamoDeltaRecord rec) => rec != null && rec.ObservationUtc != DateTime.MinValue && rec.SubmissionUtc != DateTime.MinValue && rec.DeltaHours >= 0;
        private static void Save(Dictionary<string, WamoDeltaRecord> cache) {
            var path = CachePath();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var rows = new List<string>();
            // Rows are sorted ordinally by key so the same cache always writes the same file.
            foreach (var kv in cache.OrderBy(x => x.Key, StringComparer.Ordinal)) {
                var rec = kv.Value;
                // Text fields are Base64-encoded so tabs or line breaks inside them cannot split a
                // row or a column.
                rows.Add(string.Join("\t", new [] {
                    Encode(kv.Key),
                    rec.ObservationUtc.Ticks.ToString(CultureInfo.InvariantCulture),
                    rec.SubmissionUtc.Ticks.ToString(CultureInfo.InvariantCulture),
                    rec.DeltaHours.ToString("0.########", CultureInfo.InvariantCulture),
                    Encode(rec.ObjectId), Encode(rec.ObservatoryCode), Encode(rec.RawObs80Line)
                }));
            }
            File.WriteAllLines(path, rows.ToArray(), Encoding.UTF8);
        }
        private static WamoDeltaRecord Clone(WamoDeltaRecord rec) => new WamoDeltaRecord { ObservationUtc = rec.ObservationUtc, SubmissionUtc = rec.SubmissionUtc, DeltaHours = rec.DeltaHours, ObjectId = rec.ObjectId, ObservatoryCode = rec.ObservatoryCode, RawObs80Line = rec.RawObs80Line };
        private static string CachePath() => Path.Combine(ProjectPaths.Root, "cache", "wamo_delta_cache.tsv");
        private static string Encode(string value) => Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? ""));
        private static string Decode(string value) => Encoding.UTF8.GetString(Convert.FromBase64String(value ?? ""));
    }
}
