/*
 * Checks in the background whether MPC's NEOCP list can be downloaded, and logs either the line
 * count or the error. Trigger first checks the per-user switch file. It then calls Due, which
 * reads and rewrites the last-run time file under a lock, and finally claims the running flag
 * before queueing Run on the thread pool. Run clears the flag when it ends, whatever the outcome.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace MpcObsFilmStudio
{
    /// <summary>
    /// Background check of MPC's neocp.txt, at most once in ten minutes per user account. The
    /// on/off switch and the time of the last check are kept per user account. Nothing here throws
    /// into or blocks the caller.
    /// </summary>
    internal static class EmbeddedNeocpProbe
    {
        private const string NeocpUrl = "https://www.minorplanetcenter.net/iau/NEO/neocp.txt";
        private static readonly TimeSpan MinimumInterval = TimeSpan.FromMinutes(10);
        private static readonly object Sync = new object();
        /// <summary>
        /// 1 while a download is queued or running, 0 otherwise. It is only changed through
        /// Interlocked.
        /// </summary>
        private static int running;

        private static string StateDirectory
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MpcObsFilmStudio"); }
        }

        private static string EnabledPath { get { return Path.Combine(StateDirectory, "neocp_probe_enabled.txt"); } }
        private static string LastRunPath { get { return Path.Combine(StateDirectory, "neocp_probe_last_utc.txt"); } }

        public static bool Enabled
        {
            get
            {
                // A missing file, any content other than "0", or a read error all count as
                // enabled.
                try { return !File.Exists(EnabledPath) || File.ReadAllText(EnabledPath).Trim() != "0"; }
                catch { return true; }
            }
        }

        public static void SetEnabled(bool enabled)
        {
            try
            {
                Directory.CreateDirectory(StateDirectory);
                File.WriteAllText(EnabledPath, enabled ? "1" : "0", Encoding.UTF8);
            }
            catch (Exception ex) { RuntimeLog.Error("MPC-Statusprüfung: Schalter nicht gespeichert", ex); }
        }

        public static void Trigger()
        {
            try
            {
                if (!Enabled || !Due(DateTime.UtcNow)) return;
                // Exchange sets the flag and returns the old value in one step, so of two
                // concurrent callers only one sees 0 and queues a run.
                if (Interlocked.Exchange(ref running, 1) == 1) return;
                ThreadPool.QueueUserWorkItem(_ => Run());
            }
            catch (Exception ex) { RuntimeLog.Error("MPC-Statusprüfung nicht gestartet", ex); }
        }

        private static bool Due(DateTime nowUtc)
        {
            lock (Sync)
            {
                DateTime last;
                // A missing or unparsable file leads to a run. Example: a last run at 12:00 UTC
                // and now 12:07 give 7 minutes, under 10, so no run; at 12:10 the difference
                // equals the interval and the check runs.
                if (File.Exists(LastRunPath) && DateTime.TryParse(File.ReadAllText(LastRunPath).Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out last) && nowUtc - last < MinimumInterval)
                    return false;
                // The time is written before the download, so parallel programs of the same user skip theirs.
                Directory.CreateDirectory(StateDirectory);
                // The round-trip "o" format keeps the UTC marker, so the TryParse above reads the
                // same instant back.
                File.WriteAllText(LastRunPath, nowUtc.ToString("o", CultureInfo.InvariantCulture), Encoding.UTF8);
                return true;
            }
        }

        private static void Run()
        {
            try
            {
                using (var client = new WebClient())
                {
                    client.Headers.Add("User-Agent", "MPC Obs Film Studio");
                    string text = client.DownloadString(NeocpUrl);
                    // Counts the non-empty pieces after splitting on line feeds; the log reports
                    // this count as the number of objects.
                    int lines = text.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Length;
                    RuntimeLog.Info("MPC-Statusprüfung: neocp.txt erreichbar, " + lines.ToString(CultureInfo.InvariantCulture) + " Objekte auf der NEOCP.");
                }
            }
            catch (Exception ex) { RuntimeLog.Error("MPC-Statusprüfung: neocp.txt nicht erreichbar", ex); }
            finally { Interlocked.Exchange(ref running, 0); }
        }
    }
}
