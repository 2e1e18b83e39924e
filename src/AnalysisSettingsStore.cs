/*
 * Loads and saves the settings object as UTF-8 JSON with JavaScriptSerializer, by default at
 * settings.json in the project's cache folder. Load returns a fresh default object for a blank
 * path, a missing file, a JSON null or any read or parse error, and logs only the error case. Save
 * creates the target folder first and lets file errors reach the caller.
 */
using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace MpcObsFilmStudio
{
    /// <summary>
    /// Reads and writes AnalysisSettings as JSON. A missing or unreadable file gives the defaults.
    /// </summary>
    internal static class AnalysisSettingsStore
    {
        public static string StartupPath()
        {
            return Path.Combine(ProjectPaths.Root, "cache", "settings.json");
        }

        public static AnalysisSettings Load(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return new AnalysisSettings();
                AnalysisSettings settings = new JavaScriptSerializer().Deserialize<AnalysisSettings>(File.ReadAllText(path, Encoding.UTF8));
                return settings ?? new AnalysisSettings();
            }
            catch (Exception ex)
            {
                RuntimeLog.Error("Einstellungen konnten nicht gelesen werden: " + path, ex);
                return new AnalysisSettings();
            }
        }

        public static void Save(string path, AnalysisSettings settings)
        {
            string directory = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            // A null argument writes the defaults instead of the JSON text null, so a later Load
            // still gets a full object.
            File.WriteAllText(path, new JavaScriptSerializer().Serialize(settings ?? new AnalysisSettings()), Encoding.UTF8);
        }
    }
}
