/*
 * Builds a fixed-size modal welcome dialog in code, with a read-only list of steps, a show-again
 * checkbox and three buttons. Each button carries a DialogResult, so a click closes the form
 * without any click handler, and the caller acts on the returned value. Enter triggers the open
 * button and Escape the close button.
 */
using System.Drawing;
using System.Windows.Forms;

namespace MpcObsFilmStudio
{
    /// <summary>
    /// Guide shown on the first start. It closes with Yes to open an observation file, Retry to
    /// open the help, or Cancel. ShowAgain is read after it closes.
    /// </summary>
    internal sealed class FirstStartGuideForm : Form
    {
        /// <summary>
        /// Checked by default, so the guide appears again unless the user clears the box.
        /// </summary>
        private readonly CheckBox showAgainBox;

        public bool ShowAgain { get { return showAgainBox.Checked; } }

        public FirstStartGuideForm()
        {
            Text = "Erste Schritte"; StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            ShowInTaskbar = false; ClientSize = new Size(560, 330); Font = new Font("Segoe UI", 9.0f);
            // With TabStop off, keyboard focus skips the read-only text and moves between the
            // checkbox and buttons.
            var text = new TextBox
            {
                Left = 12, Top = 12, Width = 536, Height = 226, Multiline = true, ReadOnly = true, TabStop = false, ScrollBars = ScrollBars.Vertical,
                Text = "Willkommen bei MPC Obs Film Studio.\r\n\r\n" +
                    "1. Datei > Beobachtungen öffnen... lädt eine OBS80- oder ADES-Datei. Beobachtungen können auch in das Fenster \"Eingabe\" eingefügt werden.\r\n" +
                    "2. Datei > Umwandeln und auswerten erzeugt die OBS80-Zeilen, prüft sie und berechnet Sonne, Mond, Elongation, Azimut/Höhe und Objektklasse.\r\n" +
                    "3. Ergebnisse stehen in den Fenstern Tabelle und Prüfung sowie in den Grafikfenstern (Menü Grafiken und Fenster).\r\n" +
                    "4. Datei > HTML-Bericht speichern... und Datei > Film erstellen... fassen die Auswertung zusammen.\r\n" +
                    "5. Einstellungen > Parameter... legt Beobachterort, Genauigkeit, Punkte, Schrift und Film fest.\r\n\r\n" +
                    "Die Hilfe (Menü Hilfe) beschreibt alle Menüs."
            };
            showAgainBox = new CheckBox { Left = 14, Top = 248, Width = 530, Height = 24, Text = "Diesen Hinweis beim nächsten Start wieder anzeigen", Checked = true, FlatStyle = FlatStyle.System };
            var open = new Button { Text = "Datei öffnen...", Left = 176, Top = 290, Width = 120, Height = 27, DialogResult = DialogResult.Yes, FlatStyle = FlatStyle.System };
            var help = new Button { Text = "Hilfe öffnen", Left = 304, Top = 290, Width = 120, Height = 27, DialogResult = DialogResult.Retry, FlatStyle = FlatStyle.System };
            var close = new Button { Text = "Schließen", Left = 432, Top = 290, Width = 116, Height = 27, DialogResult = DialogResult.Cancel, FlatStyle = FlatStyle.System };
            Controls.Add(open); Controls.Add(help); Controls.Add(close); Controls.Add(showAgainBox); Controls.Add(text);
            AcceptButton = open; CancelButton = close;
        }
    }
}
