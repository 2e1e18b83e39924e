/*
 * Stores 1D to 4D chart presets as text files: one file of named presets and one last-used preset
 * for each kind. ToLine writes a preset as ampersand-separated key=value pairs with escaped
 * values, and FromLine reads them back, filling defaults for missing keys. Save loads the kind's
 * list, drops an entry with the same name regardless of case, appends the copy and rewrites the
 * whole file. EnsureDefaults and ImportAll go through Save, and ExportAll goes through LoadAll.
 * Read failures are logged and give null or an empty list; Save, ExportAll and ImportAll pass file
 * errors to the caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace MpcObsFilmStudio
{
    /// <summary>
    /// Saved 1D-4D selections under cache/generic_presets, one preset a line as escaped
    /// key=value pairs. The export file holds the presets of all four kinds in the same format.
    /// </summary>
    internal static class GenericChartPresetStore
    {
        private static readonly string[] Kinds = { "1D", "2D", "3D", "4D" };

        private static string PresetDirectory()
        {
            string directory = Path.Combine(ProjectPaths.Root, "cache", "generic_presets");
            // The folder is created on every path lookup, so every writer can assume it exists.
            Directory.CreateDirectory(directory);
            return directory;
        }

        private static string SavedPath(string kind) { return Path.Combine(PresetDirectory(), "presets_" + kind + ".txt"); }
        private static string LastPath(string kind) { return Path.Combine(PresetDirectory(), "last_" + kind + ".txt"); }

        public static void SaveLast(string kind, GenericChartPreset preset)
        {
            if (preset == null) return;
            try { File.WriteAllText(LastPath(kind), ToLine(preset), Encoding.UTF8); }
            catch (Exception ex) { RuntimeLog.Error("Letzte " + kind + " Auswahl nicht gespeichert", ex); }
        }

        public static GenericChartPreset LoadLast(string kind)
        {
            try { return File.Exists(LastPath(kind)) ? FromLine(File.ReadAllText(LastPath(kind), Encoding.UTF8)) : null; }
            catch (Exception ex) { RuntimeLog.Error("Letzte " + kind + " Auswahl nicht lesbar", ex); return null; }
        }

        public static List<GenericChartPreset> LoadAll(string kind)
        {
            try
            {
                if (!File.Exists(SavedPath(kind))) return new List<GenericChartPreset>();
                // Lines that FromLine rejects, blank or without a kind, are dropped silently.
                return File.ReadAllLines(SavedPath(kind), Encoding.UTF8).Select(FromLine).Where(x => x != null).ToList();
            }
            catch (Exception ex) { RuntimeLog.Error(kind + " Auswahlen nicht lesbar", ex); return new List<GenericChartPreset>(); }
        }

        /// <summary>
        /// A preset with the name of a saved one replaces it.
        /// </summary>
        public static void Save(string kind, GenericChartPreset preset)
        {
            if (preset == null) return;
            GenericChartPreset copy = preset.Clone();
            // The kind comes from the argument, so a preset saved under a kind always reads back
            // with that kind, whatever its own field held.
            copy.Kind = kind;
            // The name match ignores case: saving "Sky" after "sky" replaces the older one, and
            // the new copy moves to the end of the file.
            List<GenericChartPreset> all = LoadAll(kind).Where(x => !string.Equals(x.Name, copy.Name, StringComparison.OrdinalIgnoreCase)).ToList();
            all.Add(copy);
            File.WriteAllLines(SavedPath(kind), all.Select(ToLine).ToArray(), Encoding.UTF8);
        }

        /// <summary>
        /// Writes the defaults only while nothing is saved for the kind.
        /// </summary>
        public static void EnsureDefaults(string kind, GenericChartPreset[] defaults)
        {
            try
            {
                // Once the file exists, even with no presets in it, the defaults are not written
                // again. If two defaults share a name, the later one wins because each goes
                // through Save.
                if (File.Exists(SavedPath(kind)) || defaults == null) return;
                foreach (GenericChartPreset preset in defaults) Save(kind, preset);
            }
            catch (Exception ex) { RuntimeLog.Error(kind + " Standardauswahlen nicht angelegt", ex); }
        }

        public static void ExportAll(string path)
        {
            // The four lists are joined in the order 1D to 4D. Each line carries its Kind key,
            // which ImportAll uses to send it back to the right file.
            File.WriteAllLines(path, Kinds.SelectMany(LoadAll).Select(ToLine).ToArray(), Encoding.UTF8);
        }

        public static int ImportAll(string path)
        {
            int count = 0;
            foreach (GenericChartPreset preset in File.ReadAllLines(path, Encoding.UTF8).Select(FromLine))
            {
                // Lines that are blank, have no kind or name a kind outside the four are skipped
                // and not counted.
                if (preset == null || !Kinds.Contains(preset.Kind)) continue;
                Save(preset.Kind, preset);
                count++;
            }
            return count;
        }

        /// <summary>
        /// Kind and name, escaped so that the token holds none of the list separators , ; |.
        /// </summary>
        public static string ToMovieToken(GenericChartPreset preset)
        {
            // EscapeDataString also escapes colons, so the separator is the only raw colon in the
            // token. Example: kind "2D" and name "My set" give "2D:My%20set".
            return Uri.EscapeDataString(preset.Kind ?? "") + ":" + Uri.EscapeDataString(preset.Name ?? "");
        }

        private static string ToLine(GenericChartPreset p)
        {
            var pairs = new List<KeyValuePair<string, string>>
            {
                Pair("Name", p.Name), Pair("Kind", p.Kind), Pair("ValueId", p.ValueId), Pair("XId", p.XId), Pair("YId", p.YId),
                Pair("ZId", p.ZId), Pair("UId", p.UId), Pair("Bins", p.Bins.ToString(CultureInfo.InvariantCulture)),
                Pair("PointSizePercent", p.PointSizePercent.ToString(CultureInfo.InvariantCulture)),
                Pair("FontPermille", p.FontPermille.ToString(CultureInfo.InvariantCulture)), Pair("PieMode", p.PieMode ? "1" : "0"),
                Pair("LogValue", p.LogValue ? "1" : "0"), Pair("LogX", p.LogX ? "1" : "0"), Pair("LogY", p.LogY ? "1" : "0"),
                Pair("LogZ", p.LogZ ? "1" : "0"), Pair("LogU", p.LogU ? "1" : "0"), Pair("Mono", p.Mono ? "1" : "0"),
                Pair("ClassMask", ((int)p.ClassMask).ToString(CultureInfo.InvariantCulture)),
                Pair("USpeedSeconds", p.USpeedSeconds.ToString("R", CultureInfo.InvariantCulture))
            };
            // Escaping keeps & and = inside values from breaking the pair split; the keys are
            // fixed names written raw. The "R" format lets the double read back exactly.
            return string.Join("&", pairs.Select(x => x.Key + "=" + Uri.EscapeDataString(x.Value ?? "")));
        }

        private static KeyValuePair<string, string> Pair(string key, string value) { return new KeyValuePair<string, string>(key, value); }

        /// <summary>
        /// Null for a blank line or one without a kind; unknown keys are ignored.
        /// </summary>
        private static GenericChartPreset FromLine(string line)
        {
            if (string.IsNullOrWhiteSpace(line)) return null;
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string part in line.Trim().Split('&'))
            {
                int eq = part.IndexOf('=');
                // Parts without = or with an empty key are skipped, and a repeated key overwrites
                // the earlier value. Values are escaped, so the first = is the only separator.
                if (eq > 0) values[part.Substring(0, eq)] = Uri.UnescapeDataString(part.Substring(eq + 1));
            }
            Func<string, string> text = key => values.ContainsKey(key) ? values[key] : "";
            // A missing or non-integer value falls back to the given default, e.g. Bins 12.
            Func<string, int, int> number = (key, fallback) => { int v; return int.TryParse(text(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : fallback; };
            // Only the exact text "1" counts as true; anything else, including a missing key, is
            // false.
            Func<string, bool> flag = key => text(key) == "1";
            var p = new GenericChartPreset
            {
                Name = text("Name"), Kind = text("Kind"), ValueId = text("ValueId"), XId = text("XId"), YId = text("YId"), ZId = text("ZId"), UId = text("UId"),
                Bins = number("Bins", 12), PointSizePercent = number("PointSizePercent", 100), FontPermille = number("FontPermille", 0),
                PieMode = flag("PieMode"), LogValue = flag("LogValue"), LogX = flag("LogX"), LogY = flag("LogY"), LogZ = flag("LogZ"), LogU = flag("LogU"), Mono = flag("Mono"),
                ClassMask = (ObservationObjectClassMask)number("ClassMask", (int)ObservationObjectClassMask.All)
            };
            double speed;
            // A missing or unparsable speed leaves the class default of 10 seconds.
            if (double.TryParse(text("USpeedSeconds"), NumberStyles.Float, CultureInfo.InvariantCulture, out speed)) p.USpeedSeconds = speed;
            return string.IsNullOrWhiteSpace(p.Kind) ? null : p;
        }
    }
}
