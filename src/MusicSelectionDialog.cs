/*
 * Lets the user pick a music file for a film from candidate paths with durations. The constructor
 * drops null, blank and missing paths, fills the list and preselects an entry derived from the
 * tick count. The user can play a title, ask for another suggestion and confirm. Confirming copies
 * the selected item's path and credit text into SelectedFile and SelectedCredit, which the caller
 * reads after the dialog closes with OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace MpcObsFilmStudio
{
    /// <summary>
    /// SelectedFile and SelectedCredit stay null unless OK is clicked with an item selected.
    /// </summary>
    internal sealed class MusicSelectionDialog : Form
    {
        private readonly ListBox listBox;
        private readonly Button listenButton;
        private readonly Button randomButton;
        private readonly Button okButton;
        private readonly Button cancelButton;
        private readonly List<MusicItem> items;

        public MusicSelectionDialog(IEnumerable<Tuple<string, double>> candidates, int targetSeconds)
        {
            Text = "Filmmusik auswählen";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(720, 420);
            MinimumSize = new Size(560, 320);
            Font = new Font("Segoe UI", 9f);

            // Item2 is the duration in seconds; a value of 0 or less is treated as unknown by
            // MusicItem.
            items = (candidates ?? Enumerable.Empty<Tuple<string, double>>())
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Item1) && File.Exists(x.Item1))
                .Select(x => new MusicItem(x.Item1, x.Item2))
                .ToList();

            Label intro = new Label();
            // A target below 1 second is shown as 1.
            intro.Text = "Musik ist aktiviert. Bitte einen Titel anhören und auswählen. Ziellänge des Films: " + Math.Max(1, targetSeconds).ToString(CultureInfo.InvariantCulture) + " s.";
            intro.Left = 12;
            intro.Top = 12;
            intro.Width = 680;
            intro.Height = 36;
            intro.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

            listBox = new ListBox();
            listBox.Left = 12;
            listBox.Top = 54;
            listBox.Width = 690;
            listBox.Height = 290;
            listBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            // Without whole-item sizing the list fills its anchored area exactly when the form is
            // resized.
            listBox.IntegralHeight = false;
            foreach (MusicItem item in items)
            {
                listBox.Items.Add(item);
            }
            if (listBox.Items.Count > 0)
            {
                // The tick count modulo the item count picks the start entry: with 5 items and a
                // tick count of 123457 it selects index 2.
                listBox.SelectedIndex = Math.Abs(Environment.TickCount) % listBox.Items.Count;
            }

            listenButton = new Button();
            listenButton.Text = "Anhören";
            listenButton.Left = 12;
            listenButton.Top = 360;
            listenButton.Width = 100;
            listenButton.Height = 28;
            listenButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            listenButton.Click += delegate { ListenToSelected(); };

            randomButton = new Button();
            randomButton.Text = "Andere vorschlagen";
            randomButton.Left = 120;
            randomButton.Top = 360;
            randomButton.Width = 150;
            randomButton.Height = 28;
            randomButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            randomButton.Click += delegate
            {
                if (listBox.Items.Count == 0)
                {
                    return;
                }
                // XOR with the current millisecond changes the pick on each click, but the same
                // entry can come up again.
                listBox.SelectedIndex = Math.Abs(Environment.TickCount ^ DateTime.Now.Millisecond) % listBox.Items.Count;
            };

            okButton = new Button();
            okButton.Text = "übernehmen";
            okButton.Left = 482;
            okButton.Top = 360;
            okButton.Width = 105;
            okButton.Height = 28;
            okButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            okButton.DialogResult = DialogResult.OK;
            // When nothing is selected the handler changes the result to Cancel, so the caller
            // gets no file.
            okButton.Click += delegate
            {
                MusicItem item = listBox.SelectedItem as MusicItem;
                if (item == null)
                {
                    DialogResult = DialogResult.Cancel;
                    return;
                }
                SelectedFile = item.Path;
                SelectedCredit = item.Credit;
            };

            cancelButton = new Button();
            cancelButton.Text = "Abbrechen";
            cancelButton.Left = 596;
            cancelButton.Top = 360;
            cancelButton.Width = 105;
            cancelButton.Height = 28;
            cancelButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            cancelButton.DialogResult = DialogResult.Cancel;

            Controls.Add(intro);
            Controls.Add(listBox);
            Controls.Add(listenButton);
            Controls.Add(randomButton);
            Controls.Add(okButton);
            Controls.Add(cancelButton);
            AcceptButton = okButton;
            CancelButton = cancelButton;
        }

        public string SelectedFile { get; private set; }
        public string SelectedCredit { get; private set; }

        /// <summary>
        /// Errors from opening the file are shown in a warning box and not passed on.
        /// </summary>
        private void ListenToSelected()
        {
            MusicItem item = listBox.SelectedItem as MusicItem;
            if (item == null)
            {
                return;
            }
            try
            {
                NativeMethods.OpenWithShell(item.Path);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Musik anhören", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// The list box shows each entry through ToString.
        /// </summary>
        private sealed class MusicItem
        {
            public readonly string Path;
            public readonly double Seconds;
            public readonly string Credit;

            public MusicItem(string path, double seconds)
            {
                Path = path;
                Seconds = seconds;
                // The credit names only the file name; a known length is rounded to whole seconds,
                // so 183.6 appears as 184.
                Credit = seconds > 0
                    ? "Musik: " + System.IO.Path.GetFileName(path) + " aus der Free Music Library, Länge ca. " + seconds.ToString("0", CultureInfo.InvariantCulture) + " s. Rechtehinweise bitte in der Bibliothek prüfen."
                    : "Musik: " + System.IO.Path.GetFileName(path) + " aus der Free Music Library. Länge nicht messbar; keine Dauerschleife. Rechtehinweise bitte in der Bibliothek prüfen.";
            }

            public override string ToString()
            {
                // Shows the file name, the rounded length when it is known, and the full path.
                string duration = Seconds > 0 ? " | " + Seconds.ToString("0", CultureInfo.InvariantCulture) + " s" : "";
                return System.IO.Path.GetFileName(Path) + duration + " | " + Path;
            }
        }
    }
}
