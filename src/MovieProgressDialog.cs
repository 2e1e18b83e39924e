/*
 * Shows progress while a film is produced, in three modes: counted frames (BeginPhase and Step),
 * an open-ended marquee with elapsed time (BeginMarquee and Pulse), and seconds of film encoded
 * (BeginEncoding and UpdateEncodingSeconds). The worker calls these from its own thread, and they
 * invoke or post onto the UI thread. After the cancel button is clicked, each reporting call
 * throws OperationCanceledException, so the cancel reaches the worker as an exception.
 * RefreshProgress repaints at most every 80 ms unless forced and does nothing in marquee mode.
 * Finish fills the bar outside marquee mode and closes the form.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace MpcObsFilmStudio
{
    internal sealed class MovieProgressDialog : Form
    {
        private readonly ProgressBar progressBar;
        private readonly Label phaseLabel;
        private readonly Label counterLabel;
        private readonly Label etaLabel;
        private readonly Button cancelButton;
        private readonly Stopwatch stopwatch = new Stopwatch();
        /// <summary>
        /// Written by the cancel button on the UI thread and read by the worker through
        /// CancelRequested; volatile so no lock is needed.
        /// </summary>
        private volatile bool cancelRequested;
        private int current;
        private int total = 1;
        /// <summary>
        /// Upper limit for UpdateEncodingSeconds, so reported times past the film length show as
        /// the full length.
        /// </summary>
        private int encodeDurationSeconds = 1;
        private string unitText = "Frames";
        private DateTime lastUiUpdate = DateTime.MinValue;
        /// <summary>
        /// While true, RefreshProgress and Finish leave the bar and labels alone and only Pulse
        /// updates the elapsed-time text.
        /// </summary>
        private bool marquee;

        public MovieProgressDialog()
        {
            Text = "Film wird erzeugt";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            TopMost = true;
            ClientSize = new Size(540, 146);
            Font = new Font("Segoe UI", 9f);

            phaseLabel = new Label();
            phaseLabel.Left = 14;
            phaseLabel.Top = 14;
            phaseLabel.Width = 510;
            phaseLabel.Height = 22;
            phaseLabel.Text = "Vorbereitung...";

            progressBar = new ProgressBar();
            progressBar.Left = 14;
            progressBar.Top = 42;
            progressBar.Width = 510;
            progressBar.Height = 22;
            progressBar.Minimum = 0;
            progressBar.Maximum = 1000;

            counterLabel = new Label();
            counterLabel.Left = 14;
            counterLabel.Top = 72;
            counterLabel.Width = 510;
            counterLabel.Height = 20;

            etaLabel = new Label();
            etaLabel.Left = 14;
            etaLabel.Top = 96;
            etaLabel.Width = 340;
            etaLabel.Height = 20;

            cancelButton = new Button();
            cancelButton.Left = 414;
            cancelButton.Top = 104;
            cancelButton.Width = 110;
            cancelButton.Height = 27;
            cancelButton.Text = "Abbrechen";
            cancelButton.FlatStyle = FlatStyle.System;
            // There is no confirmation; the flag is set at once and the worker sees it on its next
            // reporting call.
            cancelButton.Click += delegate
            {
                cancelRequested = true;
                cancelButton.Enabled = false;
                phaseLabel.Text = "Abbruch angefordert...";
            };

            Controls.Add(phaseLabel);
            Controls.Add(progressBar);
            Controls.Add(counterLabel);
            Controls.Add(etaLabel);
            Controls.Add(cancelButton);
        }

        /// <summary>
        /// Lets the worker check for a cancel without calling a method that throws.
        /// </summary>
        public bool CancelRequested { get { return cancelRequested; } }

        /// <summary>
        /// A blocking Invoke makes the reset complete before the worker's first Step. It also
        /// switches the bar back from marquee to blocks and the unit back to frames.
        /// </summary>
        public void BeginPhase(string phase, int totalItems)
        {
            if (InvokeRequired)
            {
                Invoke((MethodInvoker)delegate { BeginPhase(phase, totalItems); });
                return;
            }
            marquee = false;
            unitText = "Frames";
            total = Math.Max(1, totalItems);
            current = 0;
            stopwatch.Restart();
            progressBar.Style = ProgressBarStyle.Blocks;
            progressBar.Value = 0;
            phaseLabel.Text = phase;
            RefreshProgress(true);
        }

        /// <summary>
        /// Unlike the other Begin methods, this one is posted without waiting, so the worker
        /// continues at once. Pulse calls posted after it run after it in queue order.
        /// </summary>
        public void BeginMarquee(string phase)
        {
            if (InvokeRequired)
            {
                BeginInvoke((MethodInvoker)delegate { BeginMarquee(phase); });
                return;
            }
            marquee = true;
            stopwatch.Restart();
            progressBar.Style = ProgressBarStyle.Marquee;
            progressBar.MarqueeAnimationSpeed = 35;
            phaseLabel.Text = phase;
            counterLabel.Text = "";
            etaLabel.Text = "Laufzeit: 0 s";
            Update();
            Application.DoEvents();
        }

        /// <summary>
        /// The bar counts seconds of film rather than frames: a 95-second film runs from 0 to 95.
        /// </summary>
        public void BeginEncoding(string phase, int durationSeconds)
        {
            if (InvokeRequired)
            {
                Invoke((MethodInvoker)delegate { BeginEncoding(phase, durationSeconds); });
                return;
            }
            marquee = false;
            total = Math.Max(1, durationSeconds);
            current = 0;
            encodeDurationSeconds = total;
            unitText = "Sekunden Film";
            stopwatch.Restart();
            progressBar.Style = ProgressBarStyle.Blocks;
            progressBar.Value = 0;
            phaseLabel.Text = phase;
            RefreshProgress(true);
        }

        public void UpdateEncodingSeconds(double encodedSeconds)
        {
            if (InvokeRequired)
            {
                // Posted without waiting, so the cancel check uses the flag as it is now, not
                // after the queued update. The posted update only paints; the cancel is thrown
                // here on the worker, not inside the UI thread's message loop.
                BeginInvoke((MethodInvoker)delegate { try { UpdateEncodingSeconds(encodedSeconds); } catch (OperationCanceledException) { } });
                if (CancelRequested)
                {
                    throw new OperationCanceledException("Filmexport wurde vom Anwender abgebrochen.");
                }
                return;
            }
            if (IsDisposed)
            {
                return;
            }
            // Never moves backwards and never passes the film length. With a length of 95: 40.6
            // becomes 41; a later 40.2 leaves 41; 120 becomes 95.
            current = Math.Max(current, Math.Min(encodeDurationSeconds, (int)Math.Round(encodedSeconds)));
            RefreshProgress(false);
            if (CancelRequested)
            {
                throw new OperationCanceledException("Filmexport wurde vom Anwender abgebrochen.");
            }
        }

        /// <summary>
        /// Stops at total, so extra Steps leave the count at total.
        /// </summary>
        public void Step()
        {
            if (InvokeRequired)
            {
                // Works like UpdateEncodingSeconds: the posted call only paints, and the cancel is
                // thrown to the worker from the check below.
                BeginInvoke((MethodInvoker)delegate { try { Step(); } catch (OperationCanceledException) { } });
                if (CancelRequested)
                {
                    throw new OperationCanceledException("Filmexport wurde vom Anwender abgebrochen.");
                }
                return;
            }
            if (current < total)
            {
                current++;
            }
            RefreshProgress(false);
            if (CancelRequested)
            {
                throw new OperationCanceledException("Filmexport wurde vom Anwender abgebrochen.");
            }
        }

        /// <summary>
        /// In marquee mode it updates the elapsed time, with 12.6 s shown as "13 s"; in every mode
        /// it pumps messages so the cancel button stays usable.
        /// </summary>
        public void Pulse()
        {
            if (InvokeRequired)
            {
                BeginInvoke((MethodInvoker)delegate { try { Pulse(); } catch (OperationCanceledException) { } });
                if (CancelRequested)
                {
                    throw new OperationCanceledException("Filmexport wurde vom Anwender abgebrochen.");
                }
                return;
            }
            if (IsDisposed)
            {
                return;
            }
            if (marquee)
            {
                etaLabel.Text = "Laufzeit: " + stopwatch.Elapsed.TotalSeconds.ToString("0", CultureInfo.InvariantCulture) + " s";
            }
            Update();
            Application.DoEvents();
            if (CancelRequested)
            {
                throw new OperationCanceledException("Filmexport wurde vom Anwender abgebrochen.");
            }
        }

        /// <summary>
        /// In marquee mode there is no count to complete, so the form just closes.
        /// </summary>
        public void Finish()
        {
            if (InvokeRequired)
            {
                Invoke((MethodInvoker)delegate { Finish(); });
                return;
            }
            if (IsDisposed)
            {
                return;
            }
            if (!marquee)
            {
                current = total;
                RefreshProgress(true);
            }
            Close();
        }

        /// <summary>
        /// Callers run it on the UI thread. It skips a call within 80 ms of the last repaint unless
        /// forced or the count is complete.
        /// </summary>
        private void RefreshProgress(bool force)
        {
            if (IsDisposed || marquee)
            {
                return;
            }

            DateTime now = DateTime.Now;
            if (!force && current < total && (now - lastUiUpdate).TotalMilliseconds < 80)
            {
                return;
            }
            lastUiUpdate = now;

            // Example: 30 of 240 frames gives 30000/240 = 125 of 1000.
            progressBar.Value = Math.Max(0, Math.Min(1000, (int)Math.Round((current * 1000.0) / Math.Max(1, total))));
            counterLabel.Text = string.Format(CultureInfo.InvariantCulture, "{0:n0} von {1:n0} {2}", current, total, unitText);

            if (current <= 0)
            {
                etaLabel.Text = "ETA: wird berechnet";
            }
            else
            {
                double elapsed = stopwatch.Elapsed.TotalSeconds;
                double secondsPerItem = elapsed / Math.Max(1, current);
                // Linear estimate: 60 frames in 30 s is 0.5 s each, so 180 remaining frames give
                // 90 s, shown as "1:30".
                TimeSpan eta = TimeSpan.FromSeconds(Math.Max(0, (total - current) * secondsPerItem));
                etaLabel.Text = "ETA: " + FormatDuration(eta) + " | Ende: " + DateTime.Now.Add(eta).ToString("HH:mm:ss", CultureInfo.InvariantCulture);
            }

            Update();
            Application.DoEvents();
        }

        private static string FormatDuration(TimeSpan span)
        {
            if (span.TotalHours >= 1.0)
            {
                // Spans of one hour or more need the whole hours; "m" alone would drop them and
                // "h" would drop the days.
                return ((int)span.TotalHours).ToString(CultureInfo.InvariantCulture) + span.ToString("\\:mm\\:ss", CultureInfo.InvariantCulture);
            }
            // Under an hour: 59 min 59 s is shown as "59:59"; two hours become "2:00:00" above.
            return span.ToString("m\\:ss", CultureInfo.InvariantCulture);
        }
    }
}
