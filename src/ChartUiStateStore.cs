using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace MpcObsFilmStudio
{
    /// <summary>
    /// The slider and button state of each chart window, one JSON file a key under cache/chart_ui.
    /// A key never saved, or a file that cannot be read, gives the ChartUiState defaults.
    /// </summary>
    internal static class ChartUiStateStore
    {
        private static string PathFor(string key)
        {
            string safe = string.Concat((key ?? "").Split(Path.GetInvalidFileNameChars()));
            return Path.Combine(ProjectPaths.Root, "cache", "chart_ui", safe + ".json");
        }

        public static ChartUiState Load(string key)
        {
            try
            {
                string path = PathFor(key);
                if (!File.Exists(path)) return new ChartUiState();
                return new JavaScriptSerializer().Deserialize<ChartUiState>(File.ReadAllText(path, Encoding.UTF8)) ?? new ChartUiState();
            }
            catch (Exception ex)
            {
                RuntimeLog.Error("Grafikzustand nicht lesbar: " + key, ex);
                return new ChartUiState();
            }
        }

        public static void Save(string key, ChartUiState state)
        {
            try
            {
                string path = PathFor(key);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, new JavaScriptSerializer().Serialize(state ?? new ChartUiState()), Encoding.UTF8);
            }
            catch (Exception ex) { RuntimeLog.Error("Grafikzustand nicht gespeichert: " + key, ex); }
        }
    }
}
