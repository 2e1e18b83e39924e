/*
 * Resolves three-character observatory codes to sites by parsing a locally cached copy of the
 * Minor Planet Center code list, and computes approximate Sun and Moon positions, angular
 * separations and altitude/azimuth. The catalog downloads the list when the cache file is missing
 * or a refresh is forced, falls back to a bundled copy, and parses fixed columns into a
 * case-insensitive dictionary. Lookups may cause at most one forced re-download per catalog
 * instance for an unknown code; PrepareForCodes ends that phase, after which lookups read the
 * dictionary without locking. The calculator keeps no state, and every position starts from a
 * Julian date counted from J2000.0.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace MpcObsFilmStudio {
    /// <summary>
    /// Latitude and east longitude are in degrees, with longitude folded into -180..180; LoadSites
    /// always sets ElevationMeters to 0.
    /// </summary>
    internal sealed class ObservatorySite {
        public string Code; public string Name;
        public double LatitudeDeg; public double LongitudeEastDeg; public double ElevationMeters;
    }

    internal sealed class ObservatoryCatalog {
        private const string MpcObsCodesUrl = "https://www.minorplanetcenter.net/iau/lists/ObsCodes.html";
        /// <summary>
        /// Keys compare case-insensitively, so "abc" finds a site stored under "ABC".
        /// </summary>
        private readonly Dictionary<string, ObservatorySite> sites = new Dictionary<string, ObservatorySite>(StringComparer.OrdinalIgnoreCase);
        private readonly object lookupSync = new object();
        /// <summary>
        /// Set once the single forced refresh for an unknown code has been used, whether or not the
        /// download succeeded.
        /// </summary>
        private bool refreshedForUnknownCode;
        /// <summary>
        /// Written last inside the lock and volatile, so a thread that reads true without the lock
        /// sees the dictionary as filled before it.
        /// </summary>
        private volatile bool codesPrepared;

        /// <summary>
        /// Downloads only when no cache file exists yet, then parses whichever file is available.
        /// </summary>
        public static ObservatoryCatalog LoadDefault() {
            var catalog = new ObservatoryCatalog();
            catalog.EnsureLocalText(false);
            catalog.LoadSites();
            return catalog;
        }

        /// <summary>
        /// Builds a fresh catalog just to count its codes, so this call can itself download the
        /// list when the cache file is missing; the timestamp is the file's local last-write time.
        /// </summary>
        public static string CacheStatusText() {
            var catalog = LoadDefault();
            string path = CachePath();
            var text = new StringBuilder();
            text.AppendLine("Quelle: " + MpcObsCodesUrl);
            text.AppendLine("Cache: " + path);
            if (File.Exists(path)) {
                var info = new FileInfo(path);
                text.AppendLine("Stand: " + info.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                text.AppendLine("Größe: " + info.Length.ToString(CultureInfo.InvariantCulture) + " Bytes");
            } else {
                text.AppendLine("Stand: Cache-Datei nicht vorhanden");
            }
            text.AppendLine("Erkannte Stationscodes: " + catalog.sites.Count.ToString(CultureInfo.InvariantCulture));
            text.AppendLine("Verhalten: Einmal lokal nutzen; bei unbekanntem Code einmal MPC neu laden.");
            return text.ToString();
        }

        /// <summary>
        /// Forces a download into the cache file, then reports through CacheStatusText, which reads
        /// the refreshed file into a new catalog.
        /// </summary>
        public static string ForceRefreshDefault() {
            var catalog = new ObservatoryCatalog();
            catalog.EnsureLocalText(true);
            catalog.LoadSites();
            return CacheStatusText();
        }

        public ObservatorySite Find(string code) {
            // Null or blank codes return null without touching the dictionary or the network;
            // surrounding spaces are trimmed before lookup.
            if (string.IsNullOrWhiteSpace(code)) return null;
            code = code.Trim();
            // After PrepareForCodes the dictionary is only read, and an unknown code returns null
            // without any refresh.
            if (codesPrepared) {
                ObservatorySite known;
                return sites.TryGetValue(code, out known) ? known : null;
            }
            lock (lookupSync) {
                ObservatorySite site;
                if (sites.TryGetValue(code, out site)) {
                    return site;
                }
                // The flag is set before downloading, so a failed download is not retried on the
                // next unknown code. Once prepared, other threads read without the lock, so the
                // dictionary is not reloaded any more.
                if (!refreshedForUnknownCode && !codesPrepared) {
                    refreshedForUnknownCode = true;
                    EnsureLocalText(true);
                    LoadSites();
                    if (sites.TryGetValue(code, out site)) {
                        return site;
                    }
                }
            }
            // Reached when the code is still missing after the refresh, or when the refresh was
            // already used.
            return null;
        }

        /// <summary>
        /// Call with all codes of a batch before concurrent lookups. For " abc", "ABC" and "xyz"
        /// with only ABC known, trimming and case-insensitive Distinct merge the first two, ABC is
        /// skipped, and xyz triggers the one refresh.
        /// </summary>
        public void PrepareForCodes(IEnumerable<string> codes) {
            if (codesPrepared) return;
            lock (lookupSync) {
                // Checked again inside the lock, since another thread may have finished preparing
                // while this one waited.
                if (codesPrepared) return;
                foreach (string code in (codes ?? Enumerable.Empty<string>()).Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).Distinct(StringComparer.OrdinalIgnoreCase)) {
                    if (sites.ContainsKey(code)) continue;
                    // The loop ends at the first code not found: either the refresh was already
                    // used, or it is used now; later codes are not checked.
                    if (refreshedForUnknownCode) break;
                    refreshedForUnknownCode = true;
                    EnsureLocalText(true);
                    LoadSites();
                    break;
                }
                // Set even when a download failed, so the prepared state never waits on network
                // access.
                codesPrepared = true;
            }
        }

        /// <summary>
        /// Without forceDownload an existing cache file is kept as it is.
        /// </summary>
        private void EnsureLocalText(bool forceDownload) {
            string path = CachePath();
            if (!forceDownload && File.Exists(path)) return;
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (var client = new WebClient()) {
                    client.Headers.Add("User-Agent", "MPC Obs Film Studio");
                    client.DownloadFile(MpcObsCodesUrl, path);
                }
                EmbeddedNeocpProbe.Trigger();
            } catch {
                string bundled = BundledPath();
                if (!File.Exists(path) && File.Exists(bundled)) {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.Copy(bundled, path, false);
                }
            }
        }

        /// <summary>
        /// Clears first, so when neither cache nor bundled file exists the catalog ends empty and
        /// every lookup returns null.
        /// </summary>
        private void LoadSites() {
            sites.Clear();
            string path = CachePath();
            if (!File.Exists(path)) path = BundledPath();
            if (!File.Exists(path)) return;
            string text;
            try {
                text = File.ReadAllText(path, Encoding.UTF8);
            } catch {
                // If the UTF-8 read throws, the file is read once more with the system default
                // encoding.
                text = File.ReadAllText(path, Encoding.Default);
            }
            string html = WebUtility.HtmlDecode(text);
            html = Regex.Replace(html, "<[^>]+>", " ");
            foreach (string raw in html.Replace("\r\n","\n").Replace('\r','\n').Split('\n')) {
                string line = raw.TrimEnd();
                // Lines shorter than 31 characters cannot hold all columns, so they are skipped.
                if (line.Length < 31) continue;
                string code = Safe(line, 0, 3).Trim();
                // A code must be exactly three letters or digits, which drops headings and other
                // text lines.
                if (!Regex.IsMatch(code, "^[A-Za-z0-9]{3}$")) continue;
                double lonE, rho, z;
                // Fixed columns: 4..12 east longitude, 13..20 rho, 21..29 z; a line where any of
                // them fails to parse as an invariant number is skipped.
                if (!double.TryParse(Safe(line, 4, 9).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out lonE)) continue;
                if (!double.TryParse(Safe(line, 13, 8).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out rho)) continue;
                if (!double.TryParse(Safe(line, 21, 9).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out z)) continue;
                // Latitude is the angle of the (z, rho) pair, e.g. rho 0.7 and z 0.7 give 45
                // degrees.
                double lat = Math.Atan2(z, rho) * 180.0 / Math.PI;
                // A later line with the same code replaces the earlier site.
                sites[code] = new ObservatorySite {
                    Code = code, Name = Safe(line, 30, line.Length - 30).Trim(),
                    LongitudeEastDeg = NormalizeLongitudeEast(lonE), LatitudeDeg = lat,
                    ElevationMeters = 0.0
                };
            }
        }

        /// <summary>
        /// Clamps the substring to the text: a start at or past the end gives an empty string, and
        /// an overlong length is cut, so Safe("ABCDE", 3, 9) is "DE".
        /// </summary>
        private static string Safe(string text, int start, int length) {
            if (string.IsNullOrEmpty(text) || start >= text.Length) return "";
            if (start + length > text.Length) length = text.Length - start;
            return text.Substring(start, length);
        }

        private static string CachePath() {
            return Path.Combine(ProjectPaths.Root, "cache", "ObsCodes.html");
        }

        private static string BundledPath() {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "ObsCodes.html");
        }

        /// <summary>
        /// The C# remainder keeps the sign, so both ends are folded: 359.5 becomes -0.5 and -200
        /// becomes 160.
        /// </summary>
        private static double NormalizeLongitudeEast(double value) {
            value = value % 360.0;
            if (value > 180.0) value -= 360.0;
            if (value < -180.0) value += 360.0;
            return value;
        }
    }

    /// <summary>
    /// Fast mode for the Sun drops the 2g term, and for the Moon keeps only the main longitude and
    /// latitude terms.
    /// </summary>
    internal static class AstronomyCalculator {
        private const double DegToRad = Math.PI / 180.0;
        private const double RadToDeg = 180.0 / Math.PI;

        public static EquatorialPosition SunPosition(DateTime utc, AstronomyAccuracyMode mode) {
            // Any mode other than Fast uses the fuller series.
            return mode == AstronomyAccuracyMode.Fast ? FastSunPosition(utc) : SunPosition(utc);
        }

        public static EquatorialPosition MoonPosition(DateTime utc, AstronomyAccuracyMode mode) {
            return mode == AstronomyAccuracyMode.Fast ? FastMoonPosition(utc) : MoonPosition(utc);
        }

        private static EquatorialPosition FastSunPosition(DateTime utc) {
            double jd = JulianDate(utc);
            // n is days since JD 2451545.0 (J2000.0); the obliquity eps shrinks slowly as n grows.
            double n = jd - 2451545.0;
            double L = NormalizeDeg(280.460 + 0.9856474 * n);
            double g = NormalizeDeg(357.528 + 0.9856003 * n);
            double lambda = NormalizeDeg(L + 1.915 * SinDeg(g));
            double eps = 23.439 - 0.0000004 * n;
            // Atan2 puts RA in the right quadrant, and NormalizeDeg then maps e.g. -90 to 270.
            double ra = Atan2Deg(CosDeg(eps) * SinDeg(lambda), CosDeg(lambda));
            double dec = AsinDeg(SinDeg(eps) * SinDeg(lambda));
            return new EquatorialPosition { RaDeg = NormalizeDeg(ra), DecDeg = dec };
        }

        private static EquatorialPosition FastMoonPosition(DateTime utc) {
            double jd = JulianDate(utc);
            double n = jd - 2451545.0;
            double L = NormalizeDeg(218.316 + 13.176396 * n);
            double m = NormalizeDeg(134.963 + 13.064993 * n);
            double f = NormalizeDeg(93.272 + 13.229350 * n);
            double lambda = NormalizeDeg(L + 6.289 * SinDeg(m));
            double beta = 5.128 * SinDeg(f);
            double eps = 23.4393 - 0.0000004 * n;
            // Rotates the ecliptic unit vector about x by eps to get equatorial x, y, z; dec is
            // the angle of z against the xy length.
            double x = CosDeg(lambda) * CosDeg(beta);
            double y = SinDeg(lambda) * CosDeg(beta) * CosDeg(eps) - SinDeg(beta) * SinDeg(eps);
            double z = SinDeg(lambda) * CosDeg(beta) * SinDeg(eps) + SinDeg(beta) * CosDeg(eps);
            double ra = Atan2Deg(y, x);
            double dec = Atan2Deg(z, Math.Sqrt(x * x + y * y));
            return new EquatorialPosition { RaDeg = NormalizeDeg(ra), DecDeg = dec };
        }

        public static EquatorialPosition SunPosition(DateTime utc) {
            double jd = JulianDate(utc);
            double n = jd - 2451545.0;
            double L = NormalizeDeg(280.460 + 0.9856474 * n);
            double g = NormalizeDeg(357.528 + 0.9856003 * n);
            // Adds the 2g term that the fast path leaves out.
            double lambda = NormalizeDeg(L + 1.915 * SinDeg(g) + 0.020 * SinDeg(2.0 * g));
            double eps = 23.439 - 0.0000004 * n;
            double ra = Atan2Deg(CosDeg(eps) * SinDeg(lambda), CosDeg(lambda));
            double dec = AsinDeg(SinDeg(eps) * SinDeg(lambda));
            return new EquatorialPosition { RaDeg = NormalizeDeg(ra), DecDeg = dec };
        }

        public static EquatorialPosition MoonPosition(DateTime utc) {
            double jd = JulianDate(utc);
            double n = jd - 2451545.0;
            double Lp = NormalizeDeg(218.316 + 13.176396 * n);
            double Mp = NormalizeDeg(134.963 + 13.064993 * n);
            double M = NormalizeDeg(357.529 + 0.98560028 * n);
            double D = NormalizeDeg(297.850 + 12.190749 * n);
            double F = NormalizeDeg(93.272 + 13.229350 * n);
            // Periodic terms in D, M, Mp and F refine Lp; the sum is normalized only afterwards.
            double lambda = Lp
                + 6.289 * SinDeg(Mp)
                + 1.274 * SinDeg(2.0 * D - Mp)
                + 0.658 * SinDeg(2.0 * D)
                + 0.214 * SinDeg(2.0 * Mp)
                - 0.186 * SinDeg(M)
                - 0.114 * SinDeg(2.0 * F)
                + 0.059 * SinDeg(2.0 * D - 2.0 * Mp)
                + 0.057 * SinDeg(2.0 * D - M - Mp)
                + 0.053 * SinDeg(2.0 * D + Mp)
                + 0.046 * SinDeg(2.0 * D - M)
                + 0.041 * SinDeg(M - Mp);
            double beta = 5.128 * SinDeg(F)
                + 0.280 * SinDeg(Mp + F)
                + 0.277 * SinDeg(Mp - F)
                + 0.173 * SinDeg(2.0 * D - F)
                + 0.055 * SinDeg(2.0 * D + F - Mp)
                + 0.046 * SinDeg(2.0 * D - F - Mp)
                + 0.033 * SinDeg(2.0 * D + F)
                + 0.017 * SinDeg(2.0 * Mp + F);
            lambda = NormalizeDeg(lambda);
            double eps = 23.4393 - 0.0000004 * n;
            double x = CosDeg(lambda) * CosDeg(beta);
            double y = SinDeg(lambda) * CosDeg(beta) * CosDeg(eps) - SinDeg(beta) * SinDeg(eps);
            double z = SinDeg(lambda) * CosDeg(beta) * SinDeg(eps) + SinDeg(beta) * CosDeg(eps);
            double ra = Atan2Deg(y, x);
            double dec = Atan2Deg(z, Math.Sqrt(x * x + y * y));
            return new EquatorialPosition { RaDeg = NormalizeDeg(ra), DecDeg = dec };
        }

        /// <summary>
        /// Uses the Sun–Moon separation e as 100·(1−cos e)/2, so 0 degrees gives 0 percent, 90
        /// gives 50 and 180 gives 100.
        /// </summary>
        public static double MoonIlluminationPercent(EquatorialPosition sun, EquatorialPosition moon) {
            double elongation = AngularSeparationDeg(sun.RaDeg, sun.DecDeg, moon.RaDeg, moon.DecDeg);
            return 100.0 * (1.0 - CosDeg(elongation)) / 2.0;
        }

        public static double AngularSeparationDeg(double ra1Deg, double dec1Deg, double ra2Deg, double dec2Deg) {
            double cosValue = SinDeg(dec1Deg) * SinDeg(dec2Deg)
                + CosDeg(dec1Deg) * CosDeg(dec2Deg) * CosDeg(ra1Deg - ra2Deg);
            // Rounding can push the cosine just outside -1..1, where Math.Acos returns NaN;
            // clamping keeps identical points at 0 degrees.
            if (cosValue < -1.0) cosValue = -1.0;
            if (cosValue > 1.0) cosValue = 1.0;
            return Math.Acos(cosValue) * RadToDeg;
        }

        public static HorizontalPosition EquatorialToHorizontal(DateTime utc, double latitudeDeg, double longitudeEastDeg, double raDeg, double decDeg) {
            double lst = LocalSiderealTimeDeg(utc, longitudeEastDeg);
            // Hour angle in -180..180, negative east of the meridian.
            double ha = NormalizeSignedDeg(lst - raDeg);
            double alt = AsinDeg(SinDeg(decDeg) * SinDeg(latitudeDeg) + CosDeg(decDeg) * CosDeg(latitudeDeg) * CosDeg(ha));
            // Azimuth counts from north through east: dec 0 with hour angle -90 gives atan2(1, 0)
            // = 90, due east.
            double az = Atan2Deg(-SinDeg(ha), TanDeg(decDeg) * CosDeg(latitudeDeg) - SinDeg(latitudeDeg) * CosDeg(ha));
            return new HorizontalPosition { AzDeg = NormalizeDeg(az), AltDeg = alt };
        }

        private static double LocalSiderealTimeDeg(DateTime utc, double longitudeEastDeg) {
            double jd = JulianDate(utc);
            double t = (jd - 2451545.0) / 36525.0;
            // GMST in degrees from days and Julian centuries since J2000.0; adding east longitude
            // gives local sidereal time.
            double gmst = 280.46061837 + 360.98564736629 * (jd - 2451545.0) + 0.000387933 * t * t - t * t * t / 38710000.0;
            return NormalizeDeg(gmst + longitudeEastDeg);
        }

        private static double JulianDate(DateTime utc) {
            // ToUniversalTime shifts a Local-kind value, while a Utc-kind value stays unchanged.
            utc = utc.ToUniversalTime();
            int y = utc.Year;
            int m = utc.Month;
            double dayFrac = utc.Day + (utc.Hour + (utc.Minute + (utc.Second + utc.Millisecond / 1000.0) / 60.0) / 60.0) / 24.0;
            // January and February count as months 13 and 14 of the previous year, and b is the
            // Gregorian correction. For 2000-01-01 12:00: y 1999, m 13, dayFrac 1.5, b -13, giving
            // 2452653 + 428 + 1.5 - 13 - 1524.5 = 2451545.0.
            if (m <= 2) { y -= 1; m += 12; }
            int a = y / 100;
            int b = 2 - a + a / 4;
            return Math.Floor(365.25 * (y + 4716)) + Math.Floor(30.6001 * (m + 1)) + dayFrac + b - 1524.5;
        }

        private static double NormalizeDeg(double x) {
            // The remainder keeps the sign, so -30 stays -30 here and is then lifted to 330.
            x %= 360.0;
            if (x < 0.0) x += 360.0;
            return x;
        }

        private static double NormalizeSignedDeg(double x) {
            x = NormalizeDeg(x);
            // 200 becomes -160, while exactly 180 stays 180.
            if (x > 180.0) x -= 360.0;
            return x;
        }

        private static double SinDeg(double x) { return Math.Sin(x * DegToRad); }
        private static double CosDeg(double x) { return Math.Cos(x * DegToRad); }
        private static double TanDeg(double x) { return Math.Tan(x * DegToRad); }
        private static double AsinDeg(double x) { return Math.Asin(x) * RadToDeg; }
        private static double Atan2Deg(double y, double x) { return Math.Atan2(y, x) * RadToDeg; }
    }
}
