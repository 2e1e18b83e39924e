/*
 * Registers the MDI child windows and restores them at startup from the saved runtime window
 * states. RegisterMdiWindow records defaults and a deferred factory for each key, and
 * EnsureMdiWindow runs that factory when the window is first needed. ShowMdiWindow builds the
 * child form, wires its layout saving, and turns a user close or minimize into MinimizeWindow.
 * startupWindowStates, read by LoadStartupWindowStates, decides which windows are created at once
 * and whether the first-start guide appears. Move and resize saves are debounced per window with
 * timers, and suppressMdiMinimizeHandling mutes these handlers while a state is applied in code.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace MpcObsFilmStudio
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Missing or unreadable state gives an empty dictionary with case-insensitive keys. Later
        /// that means no window is created at registration and the first-start guide may appear.
        /// </summary>
        private Dictionary<string, WindowConfigurationState> LoadStartupWindowStates()
        {
            try
            {
                return WindowConfigurationStore.LoadRuntime() ?? new Dictionary<string, WindowConfigurationState>(StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                RuntimeLog.Error("Laufzeit-Fensterzustand konnte beim Start nicht gelesen werden", ex);
                return new Dictionary<string, WindowConfigurationState>(StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Blank keys and null content are ignored. The menu item is added here, so the deferred
        /// factory passes false for both visibility and menu item: it builds the form hidden and
        /// without a second menu entry.
        /// </summary>
        private void RegisterMdiWindow(string key, string title, Control content, Rectangle defaultBounds, bool defaultVisible = true)
        {
            if (string.IsNullOrWhiteSpace(key) || content == null) return;
            defaultWindowBounds[key] = defaultBounds;
            windowBaseTitles[key] = title;
            AddWindowMenuItem(key, title);
            deferredMdiWindows[key] = delegate
            {
                return ShowMdiWindow(key, title, content, defaultBounds, false, false);
            };

            // Only windows saved as visible and not minimized are built now. The rest wait until
            // EnsureMdiWindow runs their factory.
            if (!StartupShouldCreateWindow(key, defaultVisible)) return;
            Form win = EnsureMdiWindow(key);
            if (win == null || win.IsDisposed) return;
            WindowConfigurationState state;
            if (startupWindowStates != null && startupWindowStates.TryGetValue(key, out state))
                ApplyWindowStateToForm(key, win, state);
            else
                win.Show();
        }

        /// <summary>
        /// True only when all of these hold: the caller allows the window, CanAutoRestoreWindow
        /// permits it, and the saved state for the key is visible and not minimized. With no saved
        /// states at all the result is false, so a first start opens no window here. A key saved as
        /// visible but minimized also gives false.
        /// </summary>
        private bool StartupShouldCreateWindow(string key, bool defaultVisible)
        {
            if (!defaultVisible) return false;
            if (!CanAutoRestoreWindow(key)) return false;
            if (startupWindowStates != null && startupWindowStates.Count > 0)
            {
                WindowConfigurationState state;
                return startupWindowStates.TryGetValue(key, out state) && state.Visible && !state.Minimized;
            }
            return false;
        }


        /// <summary>
        /// The eight keys the standard configuration shows, compared case-insensitively. Every
        /// other registered window is written there as hidden and minimized.
        /// </summary>
        private static bool IsStandardStartupWindowKey(string key)
        {
            return string.Equals(key, "input", StringComparison.OrdinalIgnoreCase)
                || string.Equals(key, "report", StringComparison.OrdinalIgnoreCase)
                || string.Equals(key, "table", StringComparison.OrdinalIgnoreCase)
                || string.Equals(key, "chart_magnitude", StringComparison.OrdinalIgnoreCase)
                || string.Equals(key, "chart_sky", StringComparison.OrdinalIgnoreCase)
                || string.Equals(key, "chart_elongation", StringComparison.OrdinalIgnoreCase)
                || string.Equals(key, "chart_altaz", StringComparison.OrdinalIgnoreCase)
                || string.Equals(key, "chart_classes", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the live window for the key, or builds one from the deferred factory when there
        /// is none or it was disposed. A null key is looked up as the empty string. The result is
        /// null when no factory is registered.
        /// </summary>
        private Form EnsureMdiWindow(string key)
        {
            Form win;
            if (mdiWindows.TryGetValue(key ?? "", out win) && win != null && !win.IsDisposed) return win;
            Func<Form> create;
            if (!deferredMdiWindows.TryGetValue(key ?? "", out create) || create == null) return null;
            win = create();
            RefreshWindowTitle(key);
            return win;
        }

        private void ApplyWindowStateToForm(string key, Form form, WindowConfigurationState state)
        {
            if (form == null || form.IsDisposed || state == null) return;
            // A hidden or minimized state only minimizes a window that is shown. A window not yet
            // shown stays as it is.
            if (!state.Visible || state.Minimized)
            {
                if (form.Visible) MinimizeWindow(key);
                return;
            }
            // Setting WindowState and Bounds raises SizeChanged and Move. The flag keeps these
            // from being taken as a user minimize or from scheduling a layout save halfway
            // through. A layout being applied keeps the flag raised afterwards.
            bool applyingLayout = suppressMdiMinimizeHandling;
            suppressMdiMinimizeHandling = true;
            try
            {
                // state.Maximized is not read: the form is always set to Normal before the saved
                // bounds are applied. The applied bounds are saved right away, because the
                // handlers that would save them are muted.
                form.WindowState = FormWindowState.Normal;
                form.Bounds = state.Bounds;
                if (!form.Visible) form.Show();
                form.BringToFront();
                SaveMdiWindowLayout(key, form);
            }
            finally
            {
                suppressMdiMinimizeHandling = applyingLayout;
            }
        }

        private void EnsureStandardWindowConfiguration()
        {
            // Does nothing before any window is registered. Otherwise it hands the registered
            // defaults to WindowConfigurationStore for the standard file.
            if (defaultWindowBounds == null || defaultWindowBounds.Count == 0) return;
            WindowConfigurationStore.EnsureStandard(
                WindowConfigurationStore.StandardPath(),
                RegisteredDefaultWindowStates());
        }

        private Dictionary<string, WindowConfigurationState> RegisteredDefaultWindowStates()
        {
            var result = new Dictionary<string, WindowConfigurationState>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in defaultWindowBounds)
            {
                // For example, chart_sky gets Visible true and Minimized false, while aladin gets
                // Visible false and Minimized true. Bounds are always the registered defaults, and
                // Maximized is false.
                bool visible = IsStandardStartupWindowKey(kv.Key);
                result[kv.Key] = new WindowConfigurationState
                {
                    Bounds = kv.Value,
                    Visible = visible,
                    Maximized = false,
                    Minimized = !visible
                };
            }
            return result;
        }


        /// <summary>
        /// Returns true when the guide dialog was shown, whatever the user chose, and false when it
        /// was skipped or failed. It is skipped when any saved window state exists or the seen-flag
        /// file is present.
        /// </summary>
        private bool ShowFirstStartGuideIfNeeded()
        {
            try
            {
                if (startupWindowStates != null && startupWindowStates.Count > 0) return false;
                if (File.Exists(FirstStartGuideSeenPath())) return false;
                using (var dlg = new FirstStartGuideForm())
                {
                    DialogResult result = dlg.ShowDialog(this);
                    // The flag is written only when the user cleared ShowAgain; otherwise the
                    // guide comes back on the next start. Yes opens an input file and Retry opens
                    // the German help.
                    if (!dlg.ShowAgain) MarkFirstStartGuideSeen();
                    if (result == DialogResult.Yes)
                    {
                        OpenInputFile();
                        return true;
                    }
                    if (result == DialogResult.Retry)
                    {
                        OpenHelpFile("de", false);
                        return true;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                RuntimeLog.Error("Erststart-Hinweis konnte nicht angezeigt werden", ex);
                return false;
            }
        }

        private static string FirstStartGuideSeenPath()
        {
            return Path.Combine(ProjectPaths.Root, "cache", "first_start_guide_seen.flag");
        }

        /// <summary>
        /// Only the existence of the file is checked later; the timestamp is not read back here.
        /// Write errors are swallowed, so the guide then appears again.
        /// </summary>
        private static void MarkFirstStartGuideSeen()
        {
            try
            {
                string path = FirstStartGuideSeenPath();
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), Encoding.UTF8);
            }
            catch { }
        }


        /// <summary>
        /// An open Aladin window is activated and reloaded; otherwise a new host and window are
        /// built. The default bounds apply only when WindowLayoutStore has no saved layout for
        /// aladin.
        /// </summary>
        private void ShowAladinWindow()
        {
            Form existing;
            if (mdiWindows.TryGetValue("aladin", out existing) && existing != null && !existing.IsDisposed)
            {
                ActivateWindow("aladin");
                ReloadAladin();
                return;
            }
            ShowMdiWindow("aladin", "CDS Aladin Lite", MakeAladinHost(), new Rectangle(180, 180, 760, 500));
            ActivateWindow("aladin");
            ReloadAladin();
        }

        /// <summary>
        /// Offers the last file only when the setting is set and the file still exists. Yes is the
        /// default button, and No does nothing. Errors are logged, not shown.
        /// </summary>
        private void PromptLoadLastInputFileOnStartup()
        {
            try
            {
                if (appSettings == null || string.IsNullOrWhiteSpace(appSettings.LastInputFile)) return;
                string lastPath = appSettings.LastInputFile;
                if (!File.Exists(lastPath)) return;
                DialogResult result = MessageBox.Show(
                    this,
                    "Zuletzt verwendeten Datensatz laden?\r\n\r\n" + lastPath,
                    "Letzten Datensatz laden",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button1);
                if (result == DialogResult.Yes) LoadInputFile(lastPath, true);
            }
            catch (Exception ex)
            {
                RuntimeLog.Error("Letzter Datensatz konnte beim Start nicht angeboten werden", ex);
            }
        }

        /// <summary>
        /// Builds an MDI child that is kept off the taskbar, with a bold title strip above the
        /// content. Bounds come from the saved layout for the key, otherwise from defaultBounds.
        /// The form goes into mdiWindows only after all its handlers are wired.
        /// </summary>
        private Form ShowMdiWindow(string key, string title, Control content, Rectangle defaultBounds, bool initiallyVisible = true, bool addMenuItem = true)
        {
            defaultWindowBounds[key] = defaultBounds;
            windowBaseTitles[key] = title;

            string windowTitle = WindowTitle(title);
            var form = new Form
            {
                Text = windowTitle,
                StartPosition = FormStartPosition.Manual,
                Bounds = WindowLayoutStore.Load(key) ?? defaultBounds,
                MinimizeBox = true,
                MaximizeBox = true,
                ShowIcon = true,
                FormBorderStyle = FormBorderStyle.Sizable,
                ShowInTaskbar = false,
                MdiParent = this
            };
            EnableDoubleBuffering(form);

            var shell = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0) };
            var titleLabel = new Label
            {
                Text = windowTitle,
                Dock = DockStyle.Top,
                Height = 23,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(8, 0, 4, 0),
                BackColor = Color.FromArgb(226, 232, 242),
                ForeColor = SystemColors.ControlText,
                Font = new Font(this.Font, FontStyle.Bold),
                AutoEllipsis = true
            };
            content.Dock = DockStyle.Fill;
            shell.Controls.Add(content);
            // The title label is added after the Fill content, so it docks first, at the top.
            shell.Controls.Add(titleLabel);
            form.Controls.Add(shell);

            // ResizeEnd saves at once. Move and Resize fire many times during a drag, so they go
            // through the debounced timer. Resize also invalidates the whole control tree so the
            // content repaints at the new size.
            form.ResizeEnd += delegate { SaveMdiWindowLayout(key, form); };
            form.Move += delegate { ScheduleMdiWindowLayoutSave(key, form); };
            form.Resize += delegate { form.Invalidate(true); shell.Invalidate(true); content.Invalidate(true); ScheduleMdiWindowLayoutSave(key, form); };
            form.Activated += delegate { if (statusText != null) statusText.Text = "Fenster aktiv: " + form.Text; };

            form.FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                SaveMdiWindowLayout(key, form);
                // A close caused by app shutdown, the closing MDI parent, Application.Exit or
                // Windows shutdown goes ahead. Any other close, such as the close button, is
                // cancelled and turned into MinimizeWindow, so the form object stays in mdiWindows
                // for reuse.
                if (appClosing || e.CloseReason == CloseReason.MdiFormClosing || e.CloseReason == CloseReason.ApplicationExitCall || e.CloseReason == CloseReason.WindowsShutDown) return;
                e.Cancel = true;
                MinimizeWindow(key);
            };
            form.SizeChanged += delegate
            {
                if (form.WindowState == FormWindowState.Minimized && !suppressMdiMinimizeHandling)
                {
                    // BeginInvoke posts MinimizeWindow to run after the current SizeChanged
                    // handling has finished. Minimizes made in code under
                    // suppressMdiMinimizeHandling are ignored.
                    BeginInvoke((MethodInvoker)delegate { MinimizeWindow(key); });
                }
            };

            mdiWindows[key] = form;
            windowTitleLabels[key] = titleLabel;
            if (addMenuItem) AddWindowMenuItem(key, title);
            if (initiallyVisible) form.Show();
            return form;
        }

        /// <summary>
        /// Debounces layout saves per key: each window has one timer, restarted on every call, so a
        /// save happens 450 ms after the last Move or Resize. For example, a drag that fires 30
        /// Move events causes one save, 450 ms after it stops. Windows that are not Normal, and
        /// changes made in code, are not scheduled.
        /// </summary>
        private void ScheduleMdiWindowLayoutSave(string key, Form form)
        {
            if (string.IsNullOrWhiteSpace(key) || form == null || form.IsDisposed) return;
            if (form.WindowState != FormWindowState.Normal || suppressMdiMinimizeHandling) return;
            System.Windows.Forms.Timer timer;
            if (!layoutSaveTimers.TryGetValue(key, out timer) || timer == null)
            {
                timer = new System.Windows.Forms.Timer();
                timer.Interval = 450;
                timer.Tick += delegate
                {
                    timer.Stop();
                    Form current;
                    // The tick looks the window up again by key and checks Normal once more, since
                    // the window may have been closed, rebuilt or changed state during the wait.
                    if (mdiWindows.TryGetValue(key, out current) && current != null && !current.IsDisposed && current.WindowState == FormWindowState.Normal)
                    {
                        SaveMdiWindowLayout(key, current);
                        SaveRuntimeWindowConfiguration();
                    }
                };
                layoutSaveTimers[key] = timer;
            }
            timer.Stop();
            timer.Start();
        }

        /// <summary>
        /// For example, base title Report with a loaded file shown as obs.txt gives "Report -
        /// obs.txt". Without a loaded file the base title is kept.
        /// </summary>
        private string WindowTitle(string baseTitle)
        {
            if (!string.IsNullOrWhiteSpace(currentInputFileName))
                return baseTitle + " - " + CurrentDisplayFileName();
            return baseTitle;
        }

        /// <summary>
        /// Appends the window's data status in brackets, as "Title [status]", when the key has a
        /// non-blank status; otherwise the title is returned unchanged.
        /// </summary>
        private string WindowTitleWithDataStatus(string key, string displayTitle)
        {
            string status;
            if (!string.IsNullOrWhiteSpace(key) && windowDataStatus.TryGetValue(key, out status) && !string.IsNullOrWhiteSpace(status))
                return displayTitle + " [" + status + "]";
            return displayTitle;
        }
    }
}
