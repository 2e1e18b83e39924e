/*
 * Saves and restores window positions and states for named forms as pipe-separated text files in a
 * cache folder, and keeps a most-recent-first list of layout files. Both Save overloads write a
 * header line, then one line per key sorted case-insensitively: key, X, Y, width, height, then
 * visible, maximized and minimized flags as "1" or "0", with numbers in invariant culture. Load
 * reads those lines back into WindowConfigurationState objects keyed case-insensitively.
 * EnsureStandard writes a layout only when its file is missing, then records it as recent.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace MpcObsFilmStudio
{
    /// <summary>
    /// Plain data for one layout line; Visible starts true, so a state built in code is shown
    /// unless told otherwise.
    /// </summary>
    internal sealed class WindowConfigurationState
    {
        public Rectangle Bounds;
        public bool Maximized;
        public bool Minimized;
        public bool Visible = true;
    }

    internal static class WindowConfigurationStore
    {
        /// <summary>
        /// The directory is created on every call. Failures are swallowed, so the returned path may
        /// not exist; callers that then write there meet the failure themselves.
        /// </summary>
        public static string ConfigurationDirectory()
        {
            string directory = Path.Combine(ProjectPaths.Root, "cache", "window_configs");
            try { Directory.CreateDirectory(directory); } catch { }
            return directory;
        }
        /// <summary>
        /// Two fixed layout files live in that directory; SaveRuntime and LoadRuntime round-trip
        /// through the runtime one.
        /// </summary>
        public static string StandardPath() { return Path.Combine(ConfigurationDirectory(), "Ansicht-Standard.winlayout"); }
        public static string RuntimePath() { return Path.Combine(ConfigurationDirectory(), "_letzter_laufzeitzustand.winlayout"); }
        public static void SaveRuntime(Dictionary<string, Form> windows) { Save(RuntimePath(), windows); }
        public static Dictionary<string, WindowConfigurationState> LoadRuntime() { return Load(RuntimePath()); }
        /// <summary>
        /// Never overwrites an existing file, so a standard layout the user already has is kept.
        /// Only a newly written file is pushed to the front of the recent list.
        /// </summary>
        public static void EnsureStandard(string path, Dictionary<string, Form> windows)
        {
            if (string.IsNullOrWhiteSpace(path) || File.Exists(path)) return;
            Save(path, windows);
            RememberRecent(path);
        }
        /// <summary>
        /// Same as the form overload, but built from stored states, so a default can be written
        /// without live windows.
        /// </summary>
        public static void EnsureStandard(string path, Dictionary<string, WindowConfigurationState> states)
        {
            if (string.IsNullOrWhiteSpace(path) || File.Exists(path)) return;
            Save(path, states);
            RememberRecent(path);
        }

        public static List<string> Recent() { return Recent(RecentPath()); }

        /// <summary>
        /// Recent list kept in the given registry file; the recent input files use it as well.
        /// </summary>
        public static List<string> Recent(string registry)
        {
            // Lines are trimmed, blanks and paths whose file no longer exists are dropped, and
            // case-insensitive duplicates keep their first entry. Any read error yields an empty
            // list.
            if (!File.Exists(registry)) return new List<string>();
            try
            {
                return File.ReadAllLines(registry, Encoding.UTF8)
                    .Select(x => (x ?? "").Trim()).Where(x => x.Length > 0 && File.Exists(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            }
            catch { return new List<string>(); }
        }

        public static void RememberRecent(string path) { RememberRecent(RecentPath(), path); }

        public static void RememberRecent(string registry, string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            try
            {
                // The full path makes relative and absolute spellings of one file compare equal.
                string full = Path.GetFullPath(path);
                // The new path goes first, followed by the old entries without it; for example,
                // remembering A with a registry of [B, A] gives [A, B].
                var list = new List<string> { full };
                list.AddRange(Recent(registry).Where(x => !string.Equals(x, full, StringComparison.OrdinalIgnoreCase)));
                // Paths whose file does not exist are removed, so remembering a file that has not
                // been written yet leaves it out.
                list = list.Where(File.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                Directory.CreateDirectory(Path.GetDirectoryName(registry));
                File.WriteAllLines(registry, list.ToArray(), Encoding.UTF8);
            }
            catch { }
        }

        public static void Save(string path, Dictionary<string, Form> windows)
        {
            if (string.IsNullOrWhiteSpace(path) || windows == null) return;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var lines = new List<string>();
            lines.Add("# MPC Obs Film Studio Fensterkonfiguration");
            foreach (var pair in windows.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
            {
                Form f = pair.Value;
                if (f == null || f.IsDisposed) continue;
                // A hidden form counts as minimized too, so its line has visible 0 and minimized
                // 1.
                bool minimized = f.WindowState == FormWindowState.Minimized || !f.Visible;
                bool maximized = f.WindowState == FormWindowState.Maximized;
                // A maximized or minimized form stores its RestoreBounds, the normal-state
                // rectangle, so restoring gives a usable size. If that rectangle is empty, the
                // current Bounds are used.
                Rectangle b = f.WindowState == FormWindowState.Normal ? f.Bounds : f.RestoreBounds;
                if (b.Width <= 0 || b.Height <= 0) b = f.Bounds;
                lines.Add(string.Join("|",
                    pair.Key,
                    b.X.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    b.Y.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    b.Width.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    b.Height.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    f.Visible ? "1" : "0",
                    maximized ? "1" : "0",
                    minimized ? "1" : "0"));
            }
            // The whole file is replaced. Unlike RememberRecent, directory and write errors reach
            // the caller.
            File.WriteAllLines(path, lines.ToArray(), Encoding.UTF8);
        }

        public static void Save(string path, Dictionary<string, WindowConfigurationState> states)
        {
            if (string.IsNullOrWhiteSpace(path) || states == null) return;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var lines = new List<string> { "# MPC Obs Film Studio Fensterkonfiguration" };
            foreach (var pair in states.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
            {
                WindowConfigurationState s = pair.Value;
                if (s == null) continue;
                Rectangle b = s.Bounds;
                // A zero or negative size is replaced by a 640x400 rectangle at 20,20, so every
                // written line has a positive size.
                if (b.Width <= 0 || b.Height <= 0) b = new Rectangle(20, 20, 640, 400);
                lines.Add(string.Join("|", pair.Key,
                    b.X.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    b.Y.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    b.Width.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    b.Height.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    s.Visible ? "1" : "0", s.Maximized ? "1" : "0", s.Minimized ? "1" : "0"));
            }
            File.WriteAllLines(path, lines.ToArray(), Encoding.UTF8);
        }

        public static Dictionary<string, WindowConfigurationState> Load(string path)
        {
            var states = new Dictionary<string, WindowConfigurationState>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return states;
            foreach (string raw in File.ReadAllLines(path, Encoding.UTF8))
            {
                string line = raw ?? "";
                // Comments are recognised after leading whitespace, which also skips the header
                // line.
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#", StringComparison.Ordinal)) continue;
                string[] p = line.Split('|');
                // Lines with fewer than eight fields are skipped, and extra fields are ignored; a
                // non-numeric coordinate also skips the line.
                if (p.Length < 8) continue;
                int x, y, w, h;
                if (!int.TryParse(p[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out x)) continue;
                if (!int.TryParse(p[2], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out y)) continue;
                if (!int.TryParse(p[3], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out w)) continue;
                if (!int.TryParse(p[4], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out h)) continue;
                // A later line with the same key, in any casing, overwrites an earlier one. Size
                // is raised to at least 160x120: "main|10|20|100|500|1|0|0" gives a 160x500
                // rectangle at 10,20 that is visible. Only "1" counts as true.
                states[p[0]] = new WindowConfigurationState {
                    Bounds = new Rectangle(x, y, Math.Max(160, w), Math.Max(120, h)),
                    Visible = p[5] == "1",
                    Maximized = p[6] == "1",
                    Minimized = p[7] == "1"
                };
            }
            return states;
        }

        /// <summary>
        /// The registry of recent layouts sits beside the layouts themselves.
        /// </summary>
        private static string RecentPath() { return Path.Combine(ConfigurationDirectory(), "recent_window_configs.txt"); }
    }


    /// <summary>
    /// Chart display options with starting values: mono off, point size and sky background at 100
    /// percent, font 20 permille, logarithmic Y axis, 5 second build time.
    /// </summary>
    internal sealed class ChartUiState
    {
        public bool Mono = false;
        public int PointSizePercent = 100;
        public int FontPermille = 20;
        public int SkyBackgroundPercent = 100;
        public bool LogarithmicY = true;
        public int TimeBuildDurationSeconds = 5;
    }
}
