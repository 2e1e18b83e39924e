/*
 * Builds the object-class filter button rows for the scatter charts and the two embedded sky
 * views, one for d3-celestial and one for CDS Aladin Lite. Each filter row pairs an "Alle" toggle
 * with one toggle per object class, and the row's handlers share one syncing flag so that a change
 * one handler makes in code is not replayed by the others. Both sky views load their pages from
 * the single celestialServer. EnsureD3CelestialServer starts that server on first use and pushes
 * the current survey and records to it on every call. The reload methods then navigate with a
 * timestamp query, and Aladin uses WebView2 where it can, otherwise a WebBrowser that shows an
 * info page.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace MpcObsFilmStudio
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Returns one non-wrapping row of toggle buttons for a WAMO delta chart, wired the same
        /// way as MakeClassFilterRow but aimed at WamoDeltaScatterControl. Every button starts
        /// checked.
        /// </summary>
        private Control MakeWamoClassFilterRow(WamoDeltaScatterControl chart)
        {
            var panel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoScroll = false,
                Padding = new Padding(2, 1, 0, 0),
                Margin = new Padding(0)
            };

            var allButton = MakeClassButton("Alle", true);
            var classButtons = new Dictionary<ObservationObjectClass, CheckBox>();
            // syncing is shared by all closures of this row. While it is true, each CheckedChanged
            // handler returns at once, so setting Checked from code does not reach the chart twice
            // or set off the other buttons.
            bool syncing = false;
            panel.Controls.Add(allButton);

            foreach (var c in ObjectClassInfo.Classes)
            {
                var captured = c;
                var button = MakeClassButton(ObjectClassInfo.ShortLabel(c), true);
                button.ForeColor = ObjectClassInfo.Color(c);
                classButtons[c] = button;
                panel.Controls.Add(button);
                toolTip.SetToolTip(button, ObjectClassInfo.Label(c) + " in dieser WAMO-Grafik anzeigen oder ausblenden.");
                // A class toggle changes only its own class on the chart and then recomputes Alle.
                // Unchecking one class clears Alle without touching the others, and checking the
                // last unchecked class sets Alle again.
                button.CheckedChanged += delegate
                {
                    if (syncing) return;
                    chart.SetClassVisibility(captured, button.Checked);
                    syncing = true;
                    allButton.Checked = classButtons.Values.All(x => x.Checked);
                    syncing = false;
                };
            }

            toolTip.SetToolTip(allButton, "Alle Objektklassen in dieser WAMO-Grafik anzeigen oder ausblenden.");
            // Alle copies its state to every class button under the syncing flag, so their
            // handlers skip their per-class calls. The whole mask is then set in a single
            // SetClassMask call, All or None.
            allButton.CheckedChanged += delegate
            {
                if (syncing) return;
                syncing = true;
                foreach (var b in classButtons.Values) b.Checked = allButton.Checked;
                syncing = false;
                chart.SetClassMask(allButton.Checked ? ObservationObjectClassMask.All : ObservationObjectClassMask.None);
            };
            return panel;
        }

        /// <summary>
        /// Same pattern as the WAMO row, for a ScatterChartControl. Class toggles are additive:
        /// each one changes only its own class.
        /// </summary>
        private Control MakeClassFilterRow(ScatterChartControl chart)
        {
            var panel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoScroll = false,
                Padding = new Padding(2, 1, 0, 0),
                Margin = new Padding(0)
            };

            var allButton = MakeClassButton("Alle", true);
            var classButtons = new Dictionary<ObservationObjectClass, CheckBox>();
            bool syncing = false;
            panel.Controls.Add(allButton);
            toolTip.SetToolTip(allButton, "Alle Objektklassen in dieser Grafik anzeigen oder ausblenden.");

            foreach (var c in ObjectClassInfo.Classes)
            {
                var button = MakeClassButton(ObjectClassInfo.ShortLabel(c), true);
                button.ForeColor = ObjectClassInfo.Color(c);
                classButtons[c] = button;
                panel.Controls.Add(button);
                toolTip.SetToolTip(button, ObjectClassInfo.Label(c) + " additiv in dieser Grafik anzeigen oder ausblenden.");
                var captured = c;
                button.CheckedChanged += delegate
                {
                    if (syncing) return;
                    chart.SetClassVisibility(captured, button.Checked);
                    syncing = true;
                    allButton.Checked = classButtons.Values.All(x => x.Checked);
                    syncing = false;
                };
            }

            allButton.CheckedChanged += delegate
            {
                if (syncing) return;
                syncing = true;
                foreach (var b in classButtons.Values) b.Checked = allButton.Checked;
                syncing = false;
                chart.SetClassMask(allButton.Checked ? ObservationObjectClassMask.All : ObservationObjectClassMask.None);
            };

            return panel;
        }

        /// <summary>
        /// Appearance.Button makes the check box look like a toggle button. The width is 14 plus 7
        /// per character, held between 34 and 54. For example, "Alle" gives 14 + 4*7 = 42, a
        /// one-letter label gives 21 and is raised to 34, and an eight-letter label gives 70 and is
        /// cut to 54.
        /// </summary>
        private static CheckBox MakeClassButton(string text, bool isChecked)
        {
            return new CheckBox
            {
                Appearance = Appearance.Button,
                AutoSize = false,
                Width = Math.Max(34, Math.Min(54, 14 + text.Length * 7)),
                Height = 22,
                Checked = isChecked,
                Text = text,
                TextAlign = ContentAlignment.MiddleCenter,
                FlatStyle = FlatStyle.System,
                Font = new Font("Segoe UI", 7.5F),
                Margin = new Padding(1, 0, 1, 0)
            };
        }

        /// <summary>
        /// Builds the d3-celestial tab: a toolbar above a WebBrowser kept in celestialBrowser,
        /// which ReloadD3Celestial reuses later. The first page load is tried here. If the server
        /// cannot start, the browser shows the error page and the reload button can try again.
        /// </summary>
        private Control MakeD3CelestialHost()
        {
            var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0) };

            var toolStrip = new ToolStrip
            {
                GripStyle = ToolStripGripStyle.Hidden,
                RenderMode = ToolStripRenderMode.System
            };
            var reloadButton = new ToolStripButton("Neu laden");
            var openExternalButton = new ToolStripButton("Extern öffnen");
            var infoLabel = new ToolStripLabel("d3-celestial lokal");
            toolStrip.Items.Add(reloadButton);
            toolStrip.Items.Add(openExternalButton);
            toolStrip.Items.Add(new ToolStripSeparator());
            toolStrip.Items.Add(infoLabel);

            celestialBrowser = new System.Windows.Forms.WebBrowser
            {
                Dock = DockStyle.Fill,
                ScriptErrorsSuppressed = true,
                AllowWebBrowserDrop = false,
                WebBrowserShortcutsEnabled = true,
                IsWebBrowserContextMenuEnabled = true
            };
            reloadButton.Click += delegate { ReloadD3Celestial(); };
            openExternalButton.Click += delegate
            {
                try
                {
                    // Ensuring the server first starts it if needed and pushes the current
                    // records, so the external browser sees the same data as the embedded view.
                    EnsureD3CelestialServer();
                    NativeMethods.OpenWithShell(celestialServer.SkyUrl);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.Message, "d3-celestial", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            };

            // The Fill browser is added before the Top-docked toolbar. WinForms docks the control
            // added later first, so the toolbar takes the top edge and the browser fills the rest.
            panel.Controls.Add(celestialBrowser);
            panel.Controls.Add(toolStrip);
            toolStrip.Dock = DockStyle.Top;

            try
            {
                EnsureD3CelestialServer();
                infoLabel.Text = "d3-celestial: " + celestialServer.SkyUrl;
                celestialBrowser.Navigate(celestialServer.SkyUrl);
            }
            catch (Exception ex)
            {
                celestialBrowser.DocumentText = D3CelestialServer.ErrorHtml(ex.Message);
                infoLabel.Text = "d3-celestial nicht bereit";
            }

            return panel;
        }

        /// <summary>
        /// Builds the Aladin tab. The host is a WebView2 when that control can be created,
        /// otherwise a WebBrowser stored in aladinFallbackBrowser. If the WebView2 runtime later
        /// fails to initialize, the same kind of fallback is laid over it.
        /// </summary>
        private Control MakeAladinHost()
        {
            var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0) };

            var toolStrip = new ToolStrip
            {
                GripStyle = ToolStripGripStyle.Hidden,
                RenderMode = ToolStripRenderMode.System
            };
            var reloadButton = new ToolStripButton("Neu laden");
            var openExternalButton = new ToolStripButton("Extern öffnen");
            var surveyBox = new ToolStripComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 190
            };
            surveyBox.Items.Add(new AladinSurveyOption("DSS colored", "P/DSS2/color"));
            surveyBox.Items.Add(new AladinSurveyOption("2MASS colored", "P/2MASS/color"));
            surveyBox.Items.Add(new AladinSurveyOption("AllWISE color", "P/allWISE/color"));
            surveyBox.Items.Add(new AladinSurveyOption("PanSTARRS color", "P/PanSTARRS/DR1/color-z-zg-g"));
            // The first survey is selected before the SelectedIndexChanged handler is attached, so
            // this does not trigger a reload.
            surveyBox.SelectedIndex = 0;
            var infoLabel = new ToolStripLabel("CDS Aladin Lite");
            toolStrip.Items.Add(reloadButton);
            toolStrip.Items.Add(openExternalButton);
            toolStrip.Items.Add(new ToolStripSeparator());
            toolStrip.Items.Add(new ToolStripLabel("Karte:"));
            toolStrip.Items.Add(surveyBox);
            toolStrip.Items.Add(new ToolStripSeparator());
            toolStrip.Items.Add(infoLabel);

            Control aladinHost;
            try
            {
                aladinWebView = new Microsoft.Web.WebView2.WinForms.WebView2
                {
                    Dock = DockStyle.Fill,
                    CreationProperties = new Microsoft.Web.WebView2.WinForms.CoreWebView2CreationProperties
                    {
                        UserDataFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "webview2-userdata")
                    }
                };
                // Runs when WebView2 initialization ends; ReloadAladin starts it by setting
                // Source. On failure a fallback WebBrowser is created once, filled with the info
                // page and brought in front of the WebView2, and from then on ReloadAladin writes
                // into the fallback. If the server is not running yet, the info page gets an empty
                // URL and a count of 0.
                aladinWebView.CoreWebView2InitializationCompleted += delegate(object sender, Microsoft.Web.WebView2.Core.CoreWebView2InitializationCompletedEventArgs args)
                {
                    if (!args.IsSuccess && aladinFallbackBrowser == null)
                    {
                        aladinFallbackBrowser = new System.Windows.Forms.WebBrowser
                        {
                            Dock = DockStyle.Fill,
                            ScriptErrorsSuppressed = true,
                            AllowWebBrowserDrop = false,
                            WebBrowserShortcutsEnabled = true,
                            IsWebBrowserContextMenuEnabled = true
                        };
                        aladinFallbackBrowser.DocumentText = D3CelestialServer.AladinInfoHtml(celestialServer == null ? "" : celestialServer.AladinUrl, celestialServer == null ? 0 : celestialServer.ObservationCount);
                        panel.Controls.Add(aladinFallbackBrowser);
                        aladinFallbackBrowser.BringToFront();
                    }
                };
                aladinHost = aladinWebView;
                toolTip.SetToolTip(aladinWebView, "CDS Aladin Lite läuft hier eingebettet über Microsoft Edge WebView2.");
            }
            catch
            {
                // The WebBrowser becomes the host itself. ReloadAladin fills it with the info page
                // instead of navigating.
                aladinFallbackBrowser = new System.Windows.Forms.WebBrowser
                {
                    Dock = DockStyle.Fill,
                    ScriptErrorsSuppressed = true,
                    AllowWebBrowserDrop = false,
                    WebBrowserShortcutsEnabled = true,
                    IsWebBrowserContextMenuEnabled = true
                };
                aladinHost = aladinFallbackBrowser;
                toolTip.SetToolTip(aladinFallbackBrowser, "WebView2 ist nicht verfügbar. Bitte 'Extern öffnen' benutzen.");
            }

            reloadButton.ToolTipText = "Aladin-Lite-Karte mit den aktuellen Beobachtungspunkten neu laden.";
            openExternalButton.ToolTipText = "Aladin-Lite-Karte zusätzlich im Standardbrowser öffnen.";
            surveyBox.ToolTipText = "Hintergrundkarte für CDS Aladin Lite auswählen, ohne das interne Aladin-Menü zu benutzen.";

            reloadButton.Click += delegate { ReloadAladin(); };
            // The chosen survey is stored in aladinSurvey. ReloadAladin hands it to the server
            // through EnsureD3CelestialServer before navigating.
            surveyBox.SelectedIndexChanged += delegate
            {
                var option = surveyBox.SelectedItem as AladinSurveyOption;
                if (option == null) return;
                aladinSurvey = option.SurveyId;
                ReloadAladin();
            };
            openExternalButton.Click += delegate
            {
                try
                {
                    EnsureD3CelestialServer();
                    NativeMethods.OpenWithShell(celestialServer.AladinUrl);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.Message, "CDS Aladin Lite", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            };

            // Same docking order as the d3-celestial tab: content first, toolbar last, so the
            // toolbar sits on top.
            panel.Controls.Add(aladinHost);
            panel.Controls.Add(toolStrip);
            toolStrip.Dock = DockStyle.Top;

            // ReloadAladin catches its own errors, so this catch gets failures from
            // EnsureD3CelestialServer and from the label update.
            try
            {
                EnsureD3CelestialServer();
                infoLabel.Text = "CDS Aladin Lite: " + celestialServer.AladinUrl;
                ReloadAladin();
            }
            catch (Exception ex)
            {
                if (aladinFallbackBrowser != null)
                    aladinFallbackBrowser.DocumentText = D3CelestialServer.ErrorHtml("CDS Aladin Lite nicht bereit: " + ex.Message);
                infoLabel.Text = "CDS Aladin Lite nicht bereit";
            }

            return panel;
        }

        /// <summary>
        /// Every call, even when the server is already running, hands it the current survey and the
        /// converted records. A caller that ensures the server right before navigating therefore
        /// serves current data.
        /// </summary>
        private void EnsureD3CelestialServer()
        {
            if (celestialServer == null)
            {
                // Kept only once started, so a failed start is tried again on the next call.
                D3CelestialServer server = new D3CelestialServer();
                server.Start();
                celestialServer = server;
            }
            celestialServer.SetAladinSurvey(aladinSurvey);
            celestialServer.SetRecords(converted);
        }

        private void ReloadD3Celestial()
        {
            // Returns quietly when the d3-celestial tab was never built.
            if (celestialBrowser == null) return;
            try
            {
                EnsureD3CelestialServer();
                // The ticks value makes each URL unique, so the browser asks the server again
                // instead of reusing a cached page. Invariant culture keeps the value as plain
                // digits.
                celestialBrowser.Navigate(celestialServer.SkyUrl + "?t=" + DateTime.UtcNow.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture));
                if (statusText != null) statusText.Text = "d3-celestial-Sternkarte neu geladen.";
            }
            catch (Exception ex)
            {
                celestialBrowser.DocumentText = D3CelestialServer.ErrorHtml(ex.Message);
                if (statusText != null) statusText.Text = "d3-celestial nicht bereit.";
            }
        }

        private void ReloadAladin()
        {
            // Nothing to load until an Aladin host exists, either the WebView2 or the fallback
            // browser.
            if (aladinWebView == null && aladinFallbackBrowser == null) return;
            try
            {
                EnsureD3CelestialServer();
                string url = celestialServer.AladinUrl + "?t=" + DateTime.UtcNow.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // After a failed WebView2 start the fallback browser lies over the control and takes the page.
                if (aladinWebView != null && aladinFallbackBrowser == null)
                {
                    // CoreWebView2 is null until WebView2 has initialized. Setting Source instead
                    // starts initialization and navigates once it is ready.
                    if (aladinWebView.CoreWebView2 != null)
                        aladinWebView.CoreWebView2.Navigate(url);
                    else
                        aladinWebView.Source = new Uri(url);
                    if (statusText != null) statusText.Text = "CDS Aladin Lite in WebView2 geladen.";
                }
                else
                {
                    // The fallback browser always exists in this branch, because the case with
                    // both hosts null returned at the top.
                    aladinFallbackBrowser.DocumentText = D3CelestialServer.AladinInfoHtml(celestialServer.AladinUrl, celestialServer.ObservationCount);
                    if (statusText != null) statusText.Text = "CDS Aladin Lite vorbereitet. WebView2 nicht verfügbar, bitte extern öffnen.";
                }
            }
            catch (Exception ex)
            {
                if (aladinFallbackBrowser != null)
                    aladinFallbackBrowser.DocumentText = D3CelestialServer.ErrorHtml("CDS Aladin Lite nicht bereit: " + ex.Message);
                if (statusText != null) statusText.Text = "CDS Aladin Lite nicht bereit.";
            }
        }
    }
}
