/*
 * Checks AnalysisSettingsStore and the per-user NEOCP probe switch. The settings test saves to and
 * loads from a unique temp file, then shows that unreadable or missing files give default
 * settings. The probe test uses the state folder under TestEnvironment.DataHome.
 */
using System.IO;
using Xunit;

namespace MpcObsFilmStudio.Tests
{
    public class SettingsStoreTests
    {
        [Fact]
        public void SettingsSavedAndLoadedBackAndUnreadableFileGivesDefaults()
        {
            string path = Path.Combine(Path.GetTempPath(), "mofs_settings_" + System.Guid.NewGuid().ToString("N") + ".json");
            try
            {
                var settings = new AnalysisSettings { MovieFps = 48, MaxMagnitude = 21.5, AccuracyMode = AstronomyAccuracyMode.Fast, Language = "en", MovieResolution = "1280x720" };
                AnalysisSettingsStore.Save(path, settings);
                AnalysisSettings loaded = AnalysisSettingsStore.Load(path);
                Assert.Equal(48, loaded.MovieFps);
                Assert.Equal(21.5, loaded.MaxMagnitude);
                Assert.Equal(AstronomyAccuracyMode.Fast, loaded.AccuracyMode);
                Assert.Equal("en", loaded.Language);
                Assert.Equal("1280x720", loaded.MovieResolution);

                // A truncated JSON object cannot be parsed, so Load gives default values and does
                // not throw.
                File.WriteAllText(path, "{ kaputt");
                Assert.Equal(new AnalysisSettings().MovieFps, AnalysisSettingsStore.Load(path).MovieFps);
                // A missing file also gives defaults, where MaxMagnitude is null.
                Assert.Null(AnalysisSettingsStore.Load(path + ".fehlt").MaxMagnitude);
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void NeocpProbeSwitchIsRememberedPerUserAndOffMeansNoCheck()
        {
            // State lives under the DataHome folder that TestEnvironment sets as XDG_DATA_HOME.
            string state = Path.Combine(TestEnvironment.DataHome, "MpcObsFilmStudio");
            EmbeddedNeocpProbe.SetEnabled(false);
            Assert.False(EmbeddedNeocpProbe.Enabled);
            Assert.True(File.Exists(Path.Combine(state, "neocp_probe_enabled.txt")));
            // While the probe is off, Trigger leaves no last-run stamp.
            EmbeddedNeocpProbe.Trigger();
            Assert.False(File.Exists(Path.Combine(state, "neocp_probe_last_utc.txt")));
            // Turning the probe back on leaves the per-user switch on for later tests.
            EmbeddedNeocpProbe.SetEnabled(true);
            Assert.True(EmbeddedNeocpProbe.Enabled);
        }
    }
}
