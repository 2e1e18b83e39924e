/*
 * A worker thread drives this progress window through a WAMO run block by block. It calls SetBlock
 * as each block starts and Pulse while it waits, and it reads CancelRequested to learn whether to
 * stop. SetBlock, Pulse and SetCacheOnlyMode route their control updates through OnUi, which posts
 * them to the dialog's thread with BeginInvoke and drops them once the dialog is disposed.
 * Cancelling only sets a flag, and the worker decides when to stop.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace MpcObsFilmStudio
{
    /// <summary>
    /// Progress of a WAMO run in blocks. SetBlock and Pulse come from the worker thread and are
    /// passed to the UI thread; CancelRequested is read from the worker.
    /// </summary>
    internal sealed class WamoProgressDialog : Form
    {
        private readonly Label phaseLabel;
        private readonly Label blockLabel;
        private readonly Label timeLabel;
        private readonly ProgressBar progressBar;
        private readonly Button cancelButton;
        private readonly Stopwatch stopwatch = Stopwatch.StartNew();
        private readonly int lineCount;
        /// <summary>
        /// Volatile because the click handler sets it on the UI thread while the worker reads it.
        /// </summary>
        private volatile bool cancelRequested;
        /// <summary>
        /// MinValue lets the first Pulse pass the 500 ms check.
        /// </summary>
        private DateTime lastPulse = DateTime.MinValue;

        public bool CancelRequested { get { return cancelRequested; } }

        public WamoProgressDialog(int lineCount, int blockCount)
        {
            this.lineCount = lineCount;
            Text = "WAMO Einreichung";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ControlBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(520, 150);
            Font = new Font("Segoe UI", 9f);
            phaseLabel = new Label { Left = 14, Top = 14, Width = 490, Height = 20, Text = string.Format(CultureInfo.InvariantCulture, "{0:n0} OBS80-Zeilen werden mit der WAMO-CLI geprüft...", lineCount) };
            // At least 1, so a block count of zero still gives a valid range.
            progressBar = new ProgressBar { Left = 14, Top = 40, Width = 490, Height = 22, Minimum = 0, Maximum = Math.Max(1, blockCount) };
            blockLabel = new Label { Left = 14, Top = 70, Width = 490, Height = 20 };
            timeLabel = new Label { Left = 14, Top = 94, Width = 356, Height = 20 };
            cancelButton = new Button { Left = 386, Top = 110, Width = 118, Height = 28, Text = "Abbrechen", FlatStyle = FlatStyle.System };
            cancelButton.Click += delegate
            {
                cancelRequested = true;
                // The button is disabled after the first click, and the flag is never reset.
                cancelButton.Enabled = false;
                phaseLabel.Text = "Abbruch angefordert...";
            };
            Controls.AddRange(new Control[] { phaseLabel, progressBar, blockLabel, timeLabel, cancelButton });
        }

        public void SetCacheOnlyMode()
        {
            OnUi(() =>
            {
                Text = "WAMO Cache-Prüfung";
                phaseLabel.Text = string.Format(CultureInfo.InvariantCulture, "{0:n0} OBS80-Zeilen werden im lokalen WAMO-Cache gesucht...", lineCount);
            });
        }

        public void SetBlock(int block, int blockCount, int linesInBlock)
        {
            OnUi(() =>
            {
                progressBar.Maximum = Math.Max(1, blockCount);
                // The bar shows finished blocks: starting block 3 of 10 sets the value to 2.
                // Clamping keeps block 0, or a block past the count, from throwing when Value is
                // set.
                progressBar.Value = Math.Max(0, Math.Min(progressBar.Maximum, block - 1));
                blockLabel.Text = string.Format(CultureInfo.InvariantCulture, "Block {0:n0} von {1:n0}: {2:n0} OBS80-Zeilen", block, blockCount, linesInBlock);
            });
        }

        /// <summary>
        /// Shows that the run is alive; the elapsed time is refreshed at most twice a second.
        /// </summary>
        public void Pulse()
        {
            // The throttle check runs on the calling thread, so calls skipped here cost no
            // BeginInvoke.
            if ((DateTime.UtcNow - lastPulse).TotalMilliseconds < 500) return;
            lastPulse = DateTime.UtcNow;
            OnUi(() => timeLabel.Text = "Laufzeit: " + stopwatch.Elapsed.ToString("h\\:mm\\:ss", CultureInfo.InvariantCulture));
        }

        private void OnUi(Action action)
        {
            if (IsDisposed || Disposing) return;
            try
            {
                // BeginInvoke does not wait, so the worker never blocks on the UI. The disposed
                // check is repeated because the dialog can close before the posted call runs.
                if (InvokeRequired) BeginInvoke((MethodInvoker)delegate { if (!IsDisposed) action(); });
                else action();
            }
            catch (InvalidOperationException)
            {
                // The handle is gone while the dialog closes; the worker keeps running.
            }
        }
    }
}
