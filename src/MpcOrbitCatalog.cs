/*
 * Looks up orbital elements for a designation in two Minor Planet Center files cached on disk: the
 * gzip-compressed MPCORB.DAT and CometEls.txt. Find uses a comet-only table for comets, a combined
 * table for other classes, and nothing for ITF. Each table is rebuilt under a shared lock at most
 * every 30 minutes, after any file not written on the current UTC day has been downloaded again.
 * Each parsed line is stored under several normalized key forms, the first record for a key wins,
 * and Find probes the same forms in the same order. RefreshCacheIfNeededAsync downloads on a pool
 * thread and drops both tables.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace MpcObsFilmStudio
{
    /// <summary>
    /// Holds one catalogue line's fields as the text tokens split from the file. Comet records put
    /// perihelion distance in SemimajorAxis and leave MeanAnomaly empty.
    /// </summary>
    internal sealed class OrbitElementRecord
    {
        public string Designation;
        public string H;
        public string G;
        public string Epoch;
        public string MeanAnomaly, Perihelion, Node, Inclination, Eccentricity, SemimajorAxis;
        public string Source;
    }
    internal static class MpcOrbitCatalog
    {
        private const string MpcOrbUrl = "https://www.minorplanetcenter.net/iau/MPCORB/MPCORB.DAT.gz";
        private const string CometUrl = "https://www.minorplanetcenter.net/iau/MPCORB/CometEls.txt";
        private static readonly object Sync = new object();
        /// <summary>
        /// The combined table (MPCORB plus comets) and the comet-only table each have their own
        /// timestamp. All four fields change only under Sync.
        /// </summary>
        private static Dictionary<string, OrbitElementRecord> cachedRecords;
        private static Dictionary<string, OrbitElementRecord> cachedCometRecords;
        private static DateTime loadedUtc = DateTime.MinValue;
        private static DateTime loadedCometsUtc = DateTime.MinValue;

        public static OrbitElementRecord Find(string designation, ObservationObjectClass cls)
        {
            // ITF objects return null before any file is loaded or downloaded.
            if (cls == ObservationObjectClass.Itf) return null;
            Dictionary<string, OrbitElementRecord> dict = cls == ObservationObjectClass.Comet ? EnsureLoadedComets() : EnsureLoaded();
            if (dict == null || dict.Count == 0) return null;
            // Keys are tried in CandidateKeys order, and the first hit is returned.
            foreach (string key in CandidateKeys(designation))
            {
                OrbitElementRecord rec;
                if (dict.TryGetValue(key, out rec)) return rec;
            }
            return null;
        }

        public static void RefreshCacheIfNeededAsync()
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    // The download runs under the lock, as a lookup's own reload does, so the two
                    // never write or read the same files at once. Clearing the caches and resetting
                    // the timestamps forces the next lookup to reparse the freshly downloaded files.
                    lock (Sync) { RefreshCacheIfNeeded(); cachedRecords = null; cachedCometRecords = null; loadedUtc = DateTime.MinValue; loadedCometsUtc = DateTime.MinValue; }
                }
                catch (Exception ex) { RuntimeLog.Error("MPCORB Cache-Aktualisierung fehlgeschlagen", ex); }
            });
        }

        private static Dictionary<string, OrbitElementRecord> EnsureLoaded()
        {
            lock (Sync)
            {
                // Within 30 minutes of the last parse the existing table is returned without
                // touching the disk or the network.
                if (cachedRecords != null && (DateTime.UtcNow - loadedUtc).TotalMinutes < 30.0) return cachedRecords;
                RefreshCacheIfNeeded();
                cachedRecords = LoadRecords();
                loadedUtc = DateTime.UtcNow;
                return cachedRecords;
            }
        }

        private static Dictionary<string, OrbitElementRecord> EnsureLoadedComets()
        {
            lock (Sync)
            {
                if (cachedCometRecords != null && (DateTime.UtcNow - loadedCometsUtc).TotalMinutes < 30.0) return cachedCometRecords;
                // The comet path downloads only CometEls.txt, so a comet lookup never fetches
                // MPCORB.
                Directory.CreateDirectory(CacheDir());
                DownloadIfStale(CometUrl, CometPath(), false);
                cachedCometRecords = new Dictionary<string, OrbitElementRecord>(StringComparer.OrdinalIgnoreCase);
                LoadComets(cachedCometRecords, CometPath());
                loadedCometsUtc = DateTime.UtcNow;
                return cachedCometRecords;
            }
        }

        private static void RefreshCacheIfNeeded()
        {
            Directory.CreateDirectory(CacheDir());
            DownloadIfStale(MpcOrbUrl, MpcOrbPath(), true);
            DownloadIfStale(CometUrl, CometPath(), false);
        }

        /// <summary>
        /// Each file is downloaded at most once per UTC day. Errors, including HTTP failures and
        /// timeouts, are logged and swallowed, so callers parse whatever file is already on disk.
        /// </summary>
        private static void DownloadIfStale(string url, string path, bool gzip)
        {
            try
            {
                if (File.Exists(path) && File.GetLastWriteTimeUtc(path).Date >= DateTime.UtcNow.Date) return;
                // The body goes to a side file first, so the existing cached file stays in place
                // until the copy has completed.
                string tmp = path + ".download";
                try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.UserAgent = "MPC Obs Film Studio";
                request.Timeout = 20000;
                // Bounds each read of the body separately from the 20-second limit on getting the
                // response.
                request.ReadWriteTimeout = 60000;
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (Stream network = response.GetResponseStream())
                {
                    Stream input = network;
                    // MPCORB is decompressed while it streams, so only the plain text is written
                    // to disk. Disposing the wrapper also closes the network stream.
                    if (gzip) input = new GZipStream(network, CompressionMode.Decompress);
                    using (input) using (FileStream output = File.Create(tmp)) input.CopyTo(output);
                }
                // File.Move throws when the destination exists, so the old file is deleted first.
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
                RuntimeLog.Info("Bahnelemente aktualisiert: " + url);
                // Runs only after a file was actually replaced, not when the download is skipped
                // or fails.
                EmbeddedNeocpProbe.Trigger();
            }
            catch (Exception ex) { RuntimeLog.Error("Bahnelemente Download fehlgeschlagen: " + url, ex); }
        }

        private static Dictionary<string, OrbitElementRecord> LoadRecords()
        {
            Dictionary<string, OrbitElementRecord> result = new Dictionary<string, OrbitElementRecord>(StringComparer.OrdinalIgnoreCase);
            // MPCORB is loaded first and the first record for a key is kept, so on a key collision
            // the asteroid record shadows the comet record.
            LoadMpcOrb(result, MpcOrbPath());
            LoadComets(result, CometPath());
            return result;
        }

        private static void LoadMpcOrb(Dictionary<string, OrbitElementRecord> result, string path)
        {
            if (!File.Exists(path)) return;
            try
            {
                foreach (string raw in File.ReadLines(path, Encoding.ASCII))
                {
                    // Skips blank lines, dashed separator lines and the "Num" header line.
                    if (string.IsNullOrWhiteSpace(raw) || raw.StartsWith("-", StringComparison.Ordinal) || raw.StartsWith("Num", StringComparison.OrdinalIgnoreCase)) continue;
                    // Lines with fewer than 11 tokens are dropped. Tokens 0–8 and 10 are stored,
                    // token 3 is converted by UnpackPackedDate, and token 9 is not kept.
                    string[] p = Regex.Split(raw.Trim(), @"\s+");
                    if (p.Length < 11) continue;
                    OrbitElementRecord rec = new OrbitElementRecord { Designation = p[0], H = p[1], G = p[2], Epoch = ObjectDesignationDecoder.UnpackPackedDate(p[3]), MeanAnomaly = p[4], Perihelion = p[5], Node = p[6], Inclination = p[7], Eccentricity = p[8], SemimajorAxis = p.Length > 10 ? p[10] : "", Source = "MPCORB" };
                    AddRecordKeys(result, rec.Designation, rec);
                    // Registers the record under its unpacked designation too, so either written
                    // form finds it.
                    AddRecordKeys(result, ObjectDesignationDecoder.Unpack(rec.Designation), rec);
                }
            }
            catch (Exception ex) { RuntimeLog.Error("MPCORB Cache konnte nicht gelesen werden", ex); }
        }

        private static void LoadComets(Dictionary<string, OrbitElementRecord> result, string path)
        {
            if (!File.Exists(path)) return;
            try
            {
                foreach (string raw in File.ReadLines(path, Encoding.ASCII))
                {
                    if (string.IsNullOrWhiteSpace(raw) || raw.TrimStart().StartsWith("#", StringComparison.Ordinal)) continue;
                    string[] p = Regex.Split(raw.Trim(), @"\s+");
                    // Lines with fewer than 12 tokens are skipped. The epoch is built as
                    // "year-month-day" from tokens 1–3.
                    if (p.Length < 12) continue;
                    // CometEls.txt columns: designation, year, month, day,
                    // perihelion distance, eccentricity, argument of
                    // perihelion, ascending node, inclination, absolute magnitude,
                    // slope, ...
                    OrbitElementRecord rec = new OrbitElementRecord { Designation = p[0], H = p.Length > 10 ? p[10] : "", G = p.Length > 11 ? p[11] : "", Epoch = p.Length > 3 ? p[1] + "-" + p[2] + "-" + p[3] : "", MeanAnomaly = "", Perihelion = p.Length > 6 ? p[6] : "", Node = p.Length > 7 ? p[7] : "", Inclination = p.Length > 8 ? p[8] : "", Eccentricity = p.Length > 5 ? p[5] : "", SemimajorAxis = p.Length > 4 ? p[4] : "", Source = "CometEls q/e" };
                    AddRecordKeys(result, rec.Designation, rec);
                    AddRecordKeys(result, ObjectDesignationDecoder.Unpack(rec.Designation), rec);
                    // When token 12 looks like a prefix and year such as "C/2020" and token 13
                    // follows, the pair is added as another designation. For example, "C/2020" and
                    // "F3" give the key "C/2020F3".
                    if (p.Length > 13 && Regex.IsMatch(p[12], @"^[CPDIA]/\d{4}$", RegexOptions.IgnoreCase)) AddRecordKeys(result, p[12] + " " + p[13], rec);
                }
            }
            catch (Exception ex) { RuntimeLog.Error("Kometen-Bahnelemente Cache konnte nicht gelesen werden", ex); }
        }

        private static void AddRecordKeys(Dictionary<string, OrbitElementRecord> result, string designation, OrbitElementRecord rec)
        {
            // An existing key is never overwritten, so duplicates within or across files keep the
            // earlier record.
            foreach (string key in CandidateKeys(designation)) if (!result.ContainsKey(key)) result[key] = rec;
        }

        private static IEnumerable<string> CandidateKeys(string designation)
        {
            string raw = (designation ?? "").Trim();
            // A null or blank designation yields no keys, so Find returns null and AddRecordKeys
            // adds nothing.
            if (raw.Length == 0) yield break;
            // Produces up to four keys (raw, whitespace-stripped, class-normalized, unpacked),
            // each passed through Key. They may repeat, and repeats are harmless for both lookup
            // and insertion.
            yield return Key(raw);
            yield return Key(Regex.Replace(raw, @"\s+", ""));
            yield return Key(ObjectDesignationDecoder.NormalizeForClass(raw));
            yield return Key(ObjectDesignationDecoder.Unpack(raw));
        }

        private static string Key(string value)
        {
            // Uppercases the value and removes all whitespace. For example, "2024 ab" becomes
            // "2024AB".
            return Regex.Replace((value ?? "").Trim().ToUpperInvariant(), @"\s+", "");
        }

        private static string CacheDir()
        {
            return Path.Combine(ProjectPaths.Root, "cache", "mpcorb");
        }
        private static string MpcOrbPath()
        {
            return Path.Combine(CacheDir(), "MPCORB.DAT");
        }
        private static string CometPath()
        {
            return Path.Combine(CacheDir(), "CometEls.txt");
        }
    }
}
