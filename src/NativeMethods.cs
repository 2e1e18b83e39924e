using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace MpcObsFilmStudio
{
    /// <summary>
    /// Window helpers that work from a handle. They use only managed Windows Forms, so they run
    /// on Windows and under Mono, where user32.dll does not exist.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// Draws attention to a window by marking its title a few times in a row. A title that
        /// someone else changes meanwhile is left alone and ends the flashing.
        /// </summary>
        public static void Flash(IntPtr handle)
        {
            Form form = Control.FromHandle(handle) as Form;
            if (form == null || form.IsDisposed) return;
            string original = form.Text;
            string marked = "» " + original + " «";
            int ticks = 0;
            var timer = new Timer { Interval = 160 };
            timer.Tick += delegate
            {
                bool ours = !form.IsDisposed && (form.Text == original || form.Text == marked);
                if (!ours || ++ticks > 6)
                {
                    timer.Stop();
                    timer.Dispose();
                    if (ours && form.Text == marked) form.Text = original;
                    return;
                }
                form.Text = form.Text == original ? marked : original;
            };
            timer.Start();
        }

        /// <summary>
        /// True when the MDI client behind the handle scrolls sideways: a visible, not minimized
        /// child window reaches past the left or right edge of its client area.
        /// </summary>
        public static bool HasHorizontalScrollbar(IntPtr handle)
        {
            Control control = Control.FromHandle(handle);
            if (control == null || control.IsDisposed) return false;
            foreach (Control child in control.Controls)
            {
                if (!child.Visible) continue;
                if (child is Form && ((Form)child).WindowState == FormWindowState.Minimized) continue;
                if (child.Left < 0 || child.Right > control.ClientSize.Width) return true;
            }
            return false;
        }

        /// <summary>
        /// Opens a file or URL with the program the desktop associates with it. Mono on Linux
        /// cannot shell-execute a document ("Access denied"); xdg-open opens it there.
        /// </summary>
        public static void OpenWithShell(string target)
        {
            Process.Start(Path.DirectorySeparatorChar == '\\' ? new ProcessStartInfo(target) { UseShellExecute = true } : new ProcessStartInfo("xdg-open", WamoApiRunner.QuoteArg(target)) { UseShellExecute = false });
        }
    }
}
