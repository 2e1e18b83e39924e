/*
 * Shows a fixed-size modal dialog with read-only guide text, an optional row for correcting the
 * film length, and Rendern/Abbrechen buttons that close it with OK or Cancel. Only the Rendern
 * click handler fills the two result properties, so a caller should read them after an OK result;
 * on cancel or closing the window they keep false and 0.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MpcObsFilmStudio {
    internal sealed class MoviePreparationForm : Form {
        public bool ApplySuggestedLength { get; private set; }
        /// <summary>
        /// When no correction row is shown, this reports the current length passed to the
        /// constructor, unchanged.
        /// </summary>
        public int SelectedLengthSeconds { get; private set; }
        private readonly CheckBox applyLengthBox;
        private readonly NumericUpDown lengthBox;
        public MoviePreparationForm(string guideText, bool showLengthCorrection,
            int currentLengthSeconds, int suggestedLengthSeconds) {
            Text = "Film vorbereiten"; StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            // The correction row adds 62 pixels of height, and the text box, row and buttons below
            // are placed to fit either window size.
            ShowInTaskbar = false; ClientSize = new Size(600, showLengthCorrection ? 492 : 430);
            Font = new Font("Segoe UI", 9.0f);
            var text = new TextBox {
                Left = 12, Top = 12, Width = 576, Height = showLengthCorrection ? 352 : 330,
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Text = guideText
            };
            Controls.Add(text);
            int top = showLengthCorrection ? 374 : 354;
            if (showLengthCorrection) {
                // Ticked by default only when the suggested length is longer than the current one.
                applyLengthBox = new CheckBox {
                    Left = 14, Top = top, Width = 390, Height = 24,
                    Text = "Filmlänge auf die voraussichtliche Gesamtlänge korrigieren",
                    Checked = suggestedLengthSeconds > currentLengthSeconds,
                    FlatStyle = FlatStyle.System
                };
                Controls.Add(applyLengthBox);
                // The suggested value is clamped to the control's 5 to 86400 range, so 3 shows as
                // 5 and 100000 as 86400; an out-of-range Value would throw.
                lengthBox = new NumericUpDown {
                    Left = 420, Top = top, Width = 90, Minimum = 5, Maximum = 86400,
                    DecimalPlaces = 0,
                    Value = Math.Max(5m, Math.Min(86400m, suggestedLengthSeconds))
                };
                Controls.Add(lengthBox);
                top += 38;
            }
            var render = new Button {
                Text = "Rendern", Left = 408, Top = top, Width = 80, Height = 27,
                DialogResult = DialogResult.OK, FlatStyle = FlatStyle.System
            };
            // Enter reaches this same Click through AcceptButton, so both paths store the results
            // before the OK result closes the dialog.
            render.Click += (s, e) => {
                ApplySuggestedLength = applyLengthBox != null && applyLengthBox.Checked;
                SelectedLengthSeconds = lengthBox == null ? currentLengthSeconds : (int)lengthBox.Value;
            };
            var cancel = new Button {
                Text = "Abbrechen", Left = 500, Top = top, Width = 88, Height = 27,
                DialogResult = DialogResult.Cancel, FlatStyle = FlatStyle.System
            };
            Controls.Add(render); Controls.Add(cancel);
            AcceptButton = render; CancelButton = cancel;
        }
    }
}
