/*
 * Shows a progress window for long loads, writes a line-based log file and stores window bounds
 * per key. A worker drives LoadProgressDialog: BeginPhase resets the counter and stopwatch,
 * Advance or Step adds to a shared counter, and RefreshProgress paints on the UI thread. Repaints
 * are limited to one per 100 ms and the ETA to one per second, and Finish forces a last repaint
 * and closes. Cancellation is off until EnableCancellation is called, and it reaches the worker
 * only as an OperationCanceledException from Advance or ThrowIfCancellationRequested. RuntimeLog
 * appends timestamped lines under a logs folder, and WindowLayoutStore rewrites a whole text file
 * of rectangles on each save.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace MpcObsFilmStudio
{
    /// <summary>
    /// Has no control box, so the user cannot close it from the title bar. Its counters are written
    /// by the worker thread that reports progress and read by the UI thread that paints.
    /// </summary>
    internal sealed class LoadProgressDialog : Form
    {
        private readonly ProgressBar progressBar;
        private readonly Label phaseLabel;
        private readonly Label counterLabel;
        private readonly Label etaLabel;
        private readonly Label finishLabel;
        private readonly Button cancelButton;
        private readonly Stopwatch stopwatch = new Stopwatch();
        private string cancelWarningText = "";
        /// <summary>
        /// Set on the UI thread by RequestCancel and read by the worker; volatile so the worker
        /// sees the change without a lock.
        /// </summary>
        private volatile bool cancelRequested;
        /// <summary>
        /// Items done in the current phase; Advance updates it with Interlocked and sets it back to
        /// total if it runs past.
        /// </summary>
        private int current;
        /// <summary>
        /// MinValue makes the first throttled refresh of a phase always pass the 100 ms check.
        /// </summary>
        private DateTime lastUiUpdate = DateTime.MinValue;
        /// <summary>
        /// Paces the ETA and end-time labels to one recalculation per second unless a refresh is
        /// forced.
        /// </summary>
        private DateTime lastEtaUpdate = DateTime.MinValue;
        private string phase = "";
        private string progressUnitText = "Zeilen verarbeitet";
        /// <summary>
        /// Starts at 1 so the percentage never divides by zero before the first BeginPhase.
        /// </summary>
        private int total = 1;

        public LoadProgressDialog()
        {
            Text = "Daten laden";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ControlBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(520, 184);
            Font = new Font("Segoe UI", 9f);
            BackColor = SystemColors.Control;

            phaseLabel = new Label();
            phaseLabel.Left = 14;
            phaseLabel.Top = 14;
            phaseLabel.Width = 490;
            phaseLabel.Height = 22;
            phaseLabel.Text = "Vorbereitung...";

            progressBar = new ProgressBar();
            progressBar.Left = 14;
            progressBar.Top = 42;
            progressBar.Width = 490;
            progressBar.Height = 22;
            progressBar.Minimum = 0;
            // 1000 steps give tenth-of-a-percent resolution; RefreshProgress scales current/total
            // into this range.
            progressBar.Maximum = 1000;

            counterLabel = new Label();
            counterLabel.Left = 14;
            counterLabel.Top = 72;
            counterLabel.Width = 490;
            counterLabel.Height = 20;

            etaLabel = new Label();
            etaLabel.Left = 14;
            etaLabel.Top = 96;
            etaLabel.Width = 490;
            etaLabel.Height = 20;

            finishLabel = new Label();
            finishLabel.Left = 14;
            finishLabel.Top = 120;
            finishLabel.Width = 356;
            finishLabel.Height = 20;

            cancelButton = new Button();
            cancelButton.Left = 386;
            cancelButton.Top = 116;
            cancelButton.Width = 118;
            cancelButton.Height = 28;
            cancelButton.Text = "Abbrechen";
            cancelButton.Enabled = false;
            cancelButton.Visible = false;
            cancelButton.FlatStyle = FlatStyle.System;
            cancelButton.Click += delegate { RequestCancel(); };

            Controls.Add(phaseLabel);
            Controls.Add(progressBar);
            Controls.Add(counterLabel);
            Controls.Add(etaLabel);
            Controls.Add(finishLabel);
            Controls.Add(cancelButton);
            // The handle is made on the creating (UI) thread, so a worker's first BeginPhase or
            // Advance is marshalled there even before the dialog was shown.
            CreateHandle();
        }

        /// <summary>
        /// Also clears the flag, so a dialog used for a second run starts uncancelled. The text
        /// becomes the confirmation question, with a default when null or blank.
        /// </summary>
        public void EnableCancellation(string warningText)
        {
            cancelWarningText = warningText ?? "";
            cancelRequested = false;
            cancelButton.Enabled = true;
            cancelButton.Visible = true;
        }

        public void BeginPhase(string newPhase, int totalItems)
        {
            BeginPhase(newPhase, totalItems, "Zeilen verarbeitet");
        }

        /// <summary>
        /// From a worker this blocks on Invoke, so the counter and stopwatch are reset before the
        /// worker's first Advance of the phase. A totalItems of 0 or less becomes 1, so an empty
        /// phase shows 0 of 1.
        /// </summary>
        public void BeginPhase(string newPhase, int totalItems, string unitText)
        {
            if (InvokeRequired)
            {
                Invoke((MethodInvoker)delegate { BeginPhase(newPhase, totalItems, unitText); });
                return;
            }

            phase = String.IsNullOrWhiteSpace(newPhase) ? "Daten laden" : newPhase;
            progressUnitText = String.IsNullOrWhiteSpace(unitText) ? "Schritte" : unitText;
            Text = phase;
            total = Math.Max(1, totalItems);
            current = 0;
            stopwatch.Restart();
            lastEtaUpdate = DateTime.MinValue;
            lastUiUpdate = DateTime.MinValue;
            // Forced, so the new phase name and zero count appear at once despite the throttle.
            RefreshProgress(true);
        }

        public void Step()
        {
            Advance(1);
        }

        /// <summary>
        /// Checks for a cancel both before and after counting, so the worker stops on its next call
        /// either way. Negative counts add nothing. Example: total 100, current 98, Advance(5)
        /// yields 103, which is set back to 100.
        /// </summary>
        public void Advance(int count)
        {
            ThrowIfCancellationRequested();
            int newCurrent = Interlocked.Add(ref current, Math.Max(0, count));
            if (newCurrent > total)
            {
                Interlocked.Exchange(ref current, total);
            }
            RefreshProgress(false);
            ThrowIfCancellationRequested();
        }

        /// <summary>
        /// For long work between Advance calls; the exception goes back to the code that runs the
        /// work.
        /// </summary>
        public void ThrowIfCancellationRequested()
        {
            if (cancelRequested)
            {
                throw new OperationCanceledException("Werteberechnung durch Anwender abgebrochen.");
            }
        }

        /// <summary>
        /// No is the default button, so pressing Enter keeps the run going. Only Yes sets the flag,
        /// and the button is then disabled so the question is not asked again.
        /// </summary>
        private void RequestCancel()
        {
            string question = String.IsNullOrWhiteSpace(cancelWarningText) ? "Vorgang wirklich abbrechen?" : cancelWarningText;
            if (MessageBox.Show(this, question, "Werteberechnung abbrechen", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                return;
            }
            cancelRequested = true;
            cancelButton.Enabled = false;
            phaseLabel.Text = "Abbruch angefordert...";
            // Paints the new label text at once, before the worker's next progress call.
            Application.DoEvents();
        }

        /// <summary>
        /// Setting current to total makes the last paint show 100% before the form closes.
        /// </summary>
        public void Finish()
        {
            if (InvokeRequired)
            {
                Invoke((MethodInvoker)Finish);
                return;
            }
            current = total;
            RefreshProgress(true);
            Close();
        }

        /// <summary>
        /// On a worker thread it only decides whether to post a forced repaint. On the UI thread it
        /// skips calls within 100 ms of the last repaint unless forced or the phase is complete.
        /// </summary>
        private void RefreshProgress(bool forceEta)
        {
            if (IsDisposed || Disposing)
            {
                return;
            }

            if (InvokeRequired)
            {
                DateTime nowBackground = DateTime.Now;
                // Throttling before posting keeps a tight worker loop from flooding the message
                // queue.
                if (!forceEta && current < total && (nowBackground - lastUiUpdate).TotalMilliseconds < 100)
                {
                    return;
                }
                lastUiUpdate = nowBackground;
                // BeginInvoke throws once the window handle is gone; the exception is ignored so a
                // closed dialog does not stop the worker.
                try
                {
                    BeginInvoke((MethodInvoker)delegate { RefreshProgress(true); });
                }
                catch
                {
                }
                return;
            }

            DateTime now = DateTime.Now;
            if (!forceEta && current < total && (now - lastUiUpdate).TotalMilliseconds < 100)
            {
                return;
            }
            lastUiUpdate = now;

            // Example: current 37, total 120 gives 37000/120 = 308.3, shown as 308 of 1000, with
            // the label reading 30.8%.
            int value = Math.Max(0, Math.Min(1000, (int)Math.Round((current * 1000.0) / Math.Max(1, total))));
            double percent = (current * 100.0) / Math.Max(1, total);
            progressBar.Value = value;
            phaseLabel.Text = phase;
            counterLabel.Text = String.Format(CultureInfo.InvariantCulture, "{0:0.0}% | {1:n0} von {2:n0} {3}", percent, current, total, progressUnitText);

            // The ETA changes at most once a second, but always on a forced call and on the final
            // count.
            if (forceEta || current >= total || (now - lastEtaUpdate).TotalSeconds >= 1)
            {
                lastEtaUpdate = now;
                if (current <= 0)
                {
                    etaLabel.Text = "ETA: wird berechnet";
                    finishLabel.Text = "Endzeit: wird berechnet";
                }
                else
                {
                    // Linear estimate: 50 items in 20 s is 0.4 s per item, so 150 remaining items
                    // give 60 s, shown as "1:00".
                    double elapsed = stopwatch.Elapsed.TotalSeconds;
                    double secondsPerItem = elapsed / current;
                    double remaining = Math.Max(0, (total - current) * secondsPerItem);
                    TimeSpan remainingSpan = TimeSpan.FromSeconds(remaining);
                    etaLabel.Text = "ETA: " + FormatDuration(remainingSpan);
                    finishLabel.Text = "Endzeit: " + now.Add(remainingSpan).ToString("HH:mm:ss", CultureInfo.InvariantCulture);
                }
            }

            // The dialog shows itself on its first repaint, so callers need not call Show.
            if (!Visible)
            {
                Show();
            }
            Update();
            // Lets the UI handle input, including the cancel button, when progress is reported
            // from the UI thread itself.
            Application.DoEvents();
        }

        private static string FormatDuration(TimeSpan span)
        {
            if (span.TotalHours >= 1)
            {
                // Whole hours, so a day or more is not cut down to its hour field.
                return ((int)span.TotalHours).ToString(CultureInfo.InvariantCulture) + span.ToString("\\:mm\\:ss", CultureInfo.InvariantCulture);
            }
            // Under an hour only minutes and seconds appear: 75 s becomes "1:15"; 26 h 5 min
            // becomes "26:05:00" above.
            return span.ToString("m\\:ss", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Each call opens, appends to and closes the file, so the log can be read while the program
    /// runs.
    /// </summary>
    internal static class RuntimeLog
    {
        /// <summary>
        /// Serializes appends from several threads within this process.
        /// </summary>
        private static readonly object Sync = new object();

        public static string LogPath
        {
            get { return Path.Combine(LogDirectory, "my_astrometry.log"); }
        }

        private static string LogDirectory
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs"); }
        }

        public static void Info(string message)
        {
            Write("INFO", message, null);
        }

        public static void Error(string message, Exception ex)
        {
            Write("ERROR", message, ex);
        }

        private static void Write(string level, string message, Exception ex)
        {
            try
            {
                Directory.CreateDirectory(LogDirectory);
                string path = LogPath;
                // One entry per line: millisecond timestamp, level and message, separated by " |
                // ".
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " | " + level + " | " + (message ?? "");
                if (ex != null)
                {
                    // Newlines in the exception text are replaced so a stack trace stays on one
                    // line.
                    line += " | " + ex.ToString().Replace(Environment.NewLine, " ");
                }
                lock (Sync)
                {
                    File.AppendAllText(path, line + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch
            {
                // Das Logging darf niemals den Hauptablauf blockieren oder zusätzliche Fehlerfenster erzeugen.
            }
        }
    }

    /// <summary>
    /// Holds one "key|x|y|width|height" line per window; keys match case-insensitively.
    /// </summary>
    internal static class WindowLayoutStore
    {
        /// <summary>
        /// Reads the whole file on each call and returns null for an unknown key or a missing file.
        /// </summary>
        public static Rectangle? Load(string key)
        {
            foreach (KeyValuePair<string, Rectangle> pair in ReadAll())
            {
                if (String.Equals(pair.Key, key, StringComparison.OrdinalIgnoreCase))
                {
                    return pair.Value;
                }
            }
            return null;
        }

        public static void Save(string key, Rectangle bounds)
        {
            // Read-modify-write of the whole file: the key's entry is replaced and all others are
            // kept.
            Dictionary<string, Rectangle> all = ReadAll();
            all[key] = bounds;
            WriteAll(all);
        }

        public static void Clear()
        {
            string path = LayoutPath();
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        private static Dictionary<string, Rectangle> ReadAll()
        {
            var result = new Dictionary<string, Rectangle>(StringComparer.OrdinalIgnoreCase);
            string path = LayoutPath();
            if (!File.Exists(path))
            {
                return result;
            }

            foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
            {
                // Lines without exactly five fields or with non-integer numbers are skipped. A key
                // that contains '|' splits into more fields and is not read back.
                string[] parts = line.Split('|');
                int x;
                int y;
                int width;
                int height;
                if (parts.Length == 5 &&
                    Int32.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out x) &&
                    Int32.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out y) &&
                    Int32.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out width) &&
                    Int32.TryParse(parts[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out height))
                {
                    // Small sizes are raised on load: a stored width of 50 comes back as 160. A
                    // later line with the same key overwrites an earlier one.
                    result[parts[0]] = new Rectangle(x, y, Math.Max(160, width), Math.Max(120, height));
                }
            }
            return result;
        }

        private static void WriteAll(Dictionary<string, Rectangle> values)
        {
            string path = LayoutPath();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var lines = new System.Collections.Generic.List<string>();
            // Entries are written in key order.
            foreach (KeyValuePair<string, Rectangle> pair in values.OrderBy(x => x.Key))
            {
                Rectangle b = pair.Value;
                lines.Add(String.Join("|", new string[] {
                    pair.Key,
                    b.X.ToString(CultureInfo.InvariantCulture),
                    b.Y.ToString(CultureInfo.InvariantCulture),
                    b.Width.ToString(CultureInfo.InvariantCulture),
                    b.Height.ToString(CultureInfo.InvariantCulture)
                }));
            }
            // Overwrites the previous file completely.
            File.WriteAllLines(path, lines.ToArray(), Encoding.UTF8);
        }

        private static string LayoutPath()
        {
            // Stored in a cache folder beside the executable; Clear deletes this file, so every
            // window loses its saved bounds.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cache", "window_layout.txt");
        }
    }
}
