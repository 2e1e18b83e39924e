/*
 * Runs WamoApiRunner against the program that WAMO_CLI_EXE names, with submissions read from the
 * TSV file that WAMO_MPC_SUBMISSIONS names. The constructor finds stubs/wamo_cli by walking up
 * from the test assembly's folder and writes a submissions file with two of the three observation
 * lines. Dispose clears both variables and deletes the cache database, the submissions file and
 * this instance's run files. A shared cache is therefore never carried into the next test, and the
 * per-instance source prefix keeps run files apart.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace MpcObsFilmStudio.Tests
{
    /// <summary>WamoApiRunner with the WAMO CLI stand-in stubs/wamo_cli, set through WAMO_CLI_EXE.</summary>
    public class WamoRunnerTests : IDisposable
    {
        /// <summary>
        /// Fixed-width observation lines differing in designation, time and observatory code. Only
        /// A and B appear in the submissions file.
        /// </summary>
        private const string LineA = "     K24A00A  C2024 03 05.25000 10 02 00.00 +12 34 56.7          18.5 V      G96";
        private const string LineB = "     K24A00B  C2024 03 06.50000 10 02 00.00 +12 34 56.7          18.5 V      F51";
        private const string LineC = "     K24A00C  C2024 03 07.00000 10 02 00.00 +12 34 56.7          18.5 V      703";
        /// <summary>
        /// The cache path is shared by every runner call and sits under XDG_DATA_HOME.
        /// </summary>
        private static readonly string CacheDb = WamoDeltaCache.SharedCachePath;
        private readonly string submissions = Path.Combine(Path.GetTempPath(), "mofs_wamo_submissions_" + Guid.NewGuid().ToString("N") + ".tsv");
        private readonly string sourcePrefix = "wamotest_" + Guid.NewGuid().ToString("N").Substring(0, 8);
        private int runs;

        public WamoRunnerTests()
        {
            // Confirms the module initializer has moved per-user data to the temp folder before
            // the cache file is touched.
            Assert.StartsWith(TestEnvironment.DataHome, CacheDb);
            // CodeBase, not Location: the test runner shadow-copies the assemblies to a temp folder.
            string dir = Path.GetDirectoryName(new Uri(typeof(WamoRunnerTests).Assembly.CodeBase).LocalPath);
            while (!File.Exists(Path.Combine(dir, "stubs", "wamo_cli"))) dir = Path.GetDirectoryName(dir);
            Environment.SetEnvironmentVariable("WAMO_CLI_EXE", Path.Combine(dir, "stubs", "wamo_cli"));
            Environment.SetEnvironmentVariable("WAMO_MPC_SUBMISSIONS", submissions);
            // A header line, then each line with submission time and identification separated by
            // tabs. A uses an ISO time with Z, B a space-separated time.
            File.WriteAllLines(submissions, new[]
            {
                "# submitted OBS80 line, submission time UTC, identified as",
                LineA + "\t2024-03-05T10:00:00Z\t2024 AA",
                LineB + "\t2024-03-07 06:30:00\t2024 AB"
            });
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("WAMO_CLI_EXE", null);
            Environment.SetEnvironmentVariable("WAMO_MPC_SUBMISSIONS", null);
            if (File.Exists(CacheDb)) File.Delete(CacheDb);
            if (File.Exists(submissions)) File.Delete(submissions);
            // Run files are written next to the runner's assembly, so only names with this
            // instance's prefix are removed.
            string runsDir = Path.Combine(Path.GetDirectoryName(typeof(WamoApiRunner).Assembly.Location), "wamo_runs");
            if (Directory.Exists(runsDir))
                foreach (string f in Directory.GetFiles(runsDir, "wamo_" + sourcePrefix + "*")) File.Delete(f);
        }

        // A new source name per call, so no run reads the table of an earlier one (the stamp has one-second resolution).
        private string Source() => sourcePrefix + "_" + (++runs) + ".txt";

        [Fact]
        public void FullRunGivesDelayOfFoundLinesOnly()
        {
            // The blank line is skipped, and LineC, absent from the submissions, yields no record.
            List<WamoDeltaRecord> records = WamoApiRunner.Run(new List<string> { LineA, "  ", LineB, LineC }, Source(), null, true);

            Assert.Equal(new[] { LineA, LineB }, records.Select(r => r.RawObs80Line).ToArray());
            WamoDeltaRecord a = records[0], b = records[1];
            // Day fraction .25 of the observation is 06:00. Submission at 10:00 the same day gives
            // 4 h.
            Assert.Equal(new DateTime(2024, 3, 5, 6, 0, 0, DateTimeKind.Utc), a.ObservationUtc);
            Assert.Equal(new DateTime(2024, 3, 5, 10, 0, 0, DateTimeKind.Utc), a.SubmissionUtc);
            Assert.Equal(4.0, a.DeltaHours, 6);
            // LineB is observed at noon (fraction .5) and submitted at 06:30 the next day, 18.5 h.
            // The time without a zone is read as UTC.
            Assert.Equal(18.5, b.DeltaHours, 6);
            Assert.Equal("2024 AA", a.ObjectId);
            Assert.Equal("2024 AB", b.ObjectId);
            Assert.Equal("G96", a.ObservatoryCode);
            Assert.Equal("F51", b.ObservatoryCode);
        }

        [Fact]
        public void CacheOnlyRunAnswersFromCacheAfterCachedFullRun()
        {
            // A run with the cache switched off leaves nothing to answer from.
            Assert.Single(WamoApiRunner.Run(new List<string> { LineA }, Source(), null, false));
            // The fourth argument false ran without the cache, so a cache-only run finds nothing.
            Assert.Empty(WamoApiRunner.RunCacheOnly(new List<string> { LineA }, Source()));

            // This cached run stores LineA; LineC is not found and gives no record.
            Assert.Single(WamoApiRunner.Run(new List<string> { LineA, LineC }, Source(), null, true));
            // With the submissions file gone, the result below can come only from the cache.
            File.Delete(submissions);
            WamoDeltaRecord cached = Assert.Single(WamoApiRunner.RunCacheOnly(new List<string> { LineA }, Source(), null));
            Assert.Equal(4.0, cached.DeltaHours, 6);
            Assert.Equal("2024 AA", cached.ObjectId);

            // Lines the cache lacks (here one the service did not find, and one never asked) end the stand-in
            // with a non-zero exit; the runner returns the known rows without throwing.
            Assert.Equal(new[] { LineA }, WamoApiRunner.RunCacheOnly(new List<string> { LineC, LineA, LineB }, Source()).Select(r => r.RawObs80Line).ToArray());
            // A request with no cached line returns an empty list.
            Assert.Empty(WamoApiRunner.RunCacheOnly(new List<string> { LineC }, Source()));
        }

        [Fact]
        public void FailingOrMissingProgramThrows()
        {
            // The service stand-in is unreachable: a full run throws with the exit code.
            Environment.SetEnvironmentVariable("WAMO_MPC_SUBMISSIONS", null);
            // Without a submissions file the program exits with code 2, which the runner reports
            // in the exception message.
            var failed = Assert.Throws<InvalidOperationException>(() => WamoApiRunner.Run(new List<string> { LineA }, Source(), null));
            Assert.Contains("ExitCode 2", failed.Message);

            string nowhere = Path.Combine(TestEnvironment.DataHome, "no_such_dir", "wamo_cli");
            Environment.SetEnvironmentVariable("WAMO_CLI_EXE", nowhere);
            // A path that does not exist is reported as the missing file name.
            Assert.Equal(nowhere, Assert.Throws<FileNotFoundException>(() => WamoApiRunner.Run(new List<string> { LineA }, Source(), null)).FileName);
            Environment.SetEnvironmentVariable("WAMO_CLI_EXE", "");
            // An empty variable falls back to the runner's default program path, which does not
            // exist here.
            Assert.Equal(@"E:\codex\wamo\dist\wamo_cli.exe", Assert.Throws<FileNotFoundException>(() => WamoApiRunner.RunCacheOnly(new List<string> { LineA }, Source())).FileName);
        }
    }
}
