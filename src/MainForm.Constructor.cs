/*
 * Builds the main window in one constructor. It first loads the analysis settings and the saved
 * startup window states, then makes the form an MDI container and assembles the menu bar, whose
 * items mostly forward to handler methods elsewhere in the partial class. Next it creates the
 * input and output text boxes, the report list, the virtual analysis grid and the chart controls,
 * and hosts each one as a keyed MDI child through RegisterMdiWindow. The startup layout and the
 * first-start prompts wait for the Shown event. Closing saves the window configuration and
 * per-window layouts, then disposes timers, the celestial server, the strikeout font and the
 * column menu.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MpcObsFilmStudio
{
    sealed partial class MainForm : Form
    {
        public MainForm()
        {
            // The settings path is resolved first because Load reads from it, so appSettings is
            // filled before any menu or control is created.
            settingsFilePath = AnalysisSettingsStore.StartupPath();
            appSettings = AnalysisSettingsStore.Load(settingsFilePath);
            // Startup window states are only captured into a field here. The layout step runs
            // later, in the Shown handler, after every MDI child has been registered.
            startupWindowStates = LoadStartupWindowStates();
            // WindowState is set to maximized right after this, so the 1160×760 size applies only
            // when the user restores the window. MinimumSize still limits how small it can be
            // dragged.
            Text = "MPC Obs Film Studio"; StartPosition = FormStartPosition.CenterScreen; MinimumSize = new Size(980, 650); Size = new Size(1160, 760);
            // The form becomes an MDI container here, before any RegisterMdiWindow call creates
            // the keyed child windows.
            WindowState = FormWindowState.Maximized; Font = new Font("Segoe UI", 9F); BackColor = SystemColors.Control; IsMdiContainer = true;
            var menu = new MenuStrip();
            var file = new ToolStripMenuItem("&Datei");
            file.DropDownItems.Add("Beobachtungen öffnen...", null, (_, __) => OpenInputFile());
            // The recent-files submenu starts empty. It is rebuilt through UpdateRecentFilesMenu
            // each time the Datei menu drops down, so it reflects files opened since startup.
            recentFilesMenuItem = new ToolStripMenuItem("Zuletzt verwendete Dateien");
            file.DropDownItems.Add(recentFilesMenuItem);
            file.DropDownOpening += (_, __) => UpdateRecentFilesMenu();
            file.DropDownItems.Add("Umwandeln und auswerten", null, (_, __) => ConvertInput());
            file.DropDownItems.Add("OBS80 reduzieren: Nachtmitte je Objekt/Nacht...", null, (_, __) => ReduceCurrentObs80ByMenu());
            file.DropDownItems.Add("OBS80 speichern...", null, (_, __) => SaveObs80());
            file.DropDownItems.Add("Film erstellen...", null, (_, __) => CreateMovieWizard());
            file.DropDownItems.Add("HTML-Bericht speichern...", null, (_, __) => SaveHtmlReport());
            file.DropDownItems.Add(new ToolStripSeparator());
            // The movie and report viewer items start disabled. They are kept in fields, unlike
            // the export-status item, so their Enabled state can be changed after construction.
            openMovieMenuItem = new ToolStripMenuItem("Film ansehen", null, (_, __) => OpenLastMovie()) { Enabled = false };
            var movieStatusMenuItem = new ToolStripMenuItem("Letzter Filmexport...", null, (_, __) => ShowLastMovieExportStatus());
            openReportMenuItem = new ToolStripMenuItem("HTML-Bericht ansehen", null, (_, __) => OpenLastHtmlReport()) { Enabled = false };
            file.DropDownItems.Add(openMovieMenuItem);
            file.DropDownItems.Add(movieStatusMenuItem);
            file.DropDownItems.Add(openReportMenuItem);
            file.DropDownItems.Add(new ToolStripSeparator());
            file.DropDownItems.Add("Beenden", null, (_, __) => Close());
            menu.Items.Add(file);
            var settingsMenu = new ToolStripMenuItem("&Einstellungen");
            settingsMenu.DropDownItems.Add("Parameter...", null, (_, __) => ShowSettings());
            // Starts with an empty caption, so its visible text must come from later code.
            // UpdateSettingsFileMenuText runs once the whole menu bar is built.
            saveSettingsMenuItem = new ToolStripMenuItem("") { Enabled = true };
            saveSettingsMenuItem.Click += (_, __) => SaveSettingsKnown();
            settingsMenu.DropDownItems.Add(saveSettingsMenuItem);
            settingsMenu.DropDownItems.Add("Einstellungen speichern unter...", null, (_, __) => SaveSettingsToFile());
            settingsMenu.DropDownItems.Add("Einstellungen laden...", null, (_, __) => LoadSettingsFromFile());
            settingsMenu.DropDownItems.Add(new ToolStripSeparator());
            settingsMenu.DropDownItems.Add("MPC ObsCodes-Status...", null, (_, __) => ShowObsCodesStatus());
            settingsMenu.DropDownItems.Add("MPC ObsCodes neu laden", null, (_, __) => ReloadObsCodes());
            settingsMenu.DropDownItems.Add(new ToolStripSeparator());
            var mpcStatusProbeMenuItem = new ToolStripMenuItem("MPC-Status-Zusatzprüfung / MPC status supplementary check");
            mpcStatusProbeMenuItem.CheckOnClick = true;
            // The initial check mark mirrors EmbeddedNeocpProbe.Enabled, so the menu shows the
            // stored state rather than a fixed default.
            mpcStatusProbeMenuItem.Checked = EmbeddedNeocpProbe.Enabled;
            mpcStatusProbeMenuItem.ToolTipText = "Gemeinsame Hintergrundprüfung von neocp.txt, höchstens einmal in zehn Minuten je Benutzerkonto. Gilt für alle Zensatra-Software-Apps.";
            // With CheckOnClick, WinForms flips Checked before raising Click. The handler
            // therefore passes the new state to SetEnabled: clicking an unchecked item sends true.
            mpcStatusProbeMenuItem.Click += (_, __) => { EmbeddedNeocpProbe.SetEnabled(mpcStatusProbeMenuItem.Checked); };
            settingsMenu.DropDownItems.Add(mpcStatusProbeMenuItem);
            menu.Items.Add(settingsMenu);
            languageMenu = new ToolStripMenuItem("&Sprache");
            // CheckOnClick is off for both language items, so a click does not toggle its own
            // mark. The marks are set by code such as UpdateLanguageMenuChecks near the end of the
            // constructor.
            germanLanguageMenuItem = new ToolStripMenuItem("Deutsch", null, (_, __) => SetLanguage("de")) { CheckOnClick = false };
            englishLanguageMenuItem = new ToolStripMenuItem("English", null, (_, __) => SetLanguage("en")) { CheckOnClick = false };
            languageMenu.DropDownItems.Add(germanLanguageMenuItem);
            languageMenu.DropDownItems.Add(englishLanguageMenuItem);
            menu.Items.Add(languageMenu);
            var wamoMenu = new ToolStripMenuItem("&WAMO");
            wamoMenu.DropDownItems.Add("Aktuelle OBS80-Daten einreichen", null, (_, __) => SubmitCurrentObs80ToWamo());
            menu.Items.Add(wamoMenu);
            objectClassMenu = new ToolStripMenuItem("&Objektklassen");
            foreach (ObservationObjectClass cls in ObjectClassInfo.Classes)
            {
                // Each lambda keeps its own class value, so every menu item opens the members of
                // the class its label names.
                var captured = cls;
                objectClassMenu.DropDownItems.Add(ObjectClassInfo.Label(cls), null, (_, __) => ShowObjectClassMembers(captured));
            }
            objectClassMenu.DropDownItems.Add(new ToolStripSeparator());
            // This key must match the one passed to RegisterMdiWindow for the orbit elements grid
            // further down; with a different string this item would no longer refer to that
            // window.
            objectClassMenu.DropDownItems.Add("Bahnelemente anzeigen", null, (_, __) => ActivateWindow("orbit_elements"));
            objectClassMenu.DropDownItems.Add("Klassifikationsregeln anzeigen...", null, (_, __) => ShowObjectClassRules());
            menu.Items.Add(objectClassMenu);
            windowMenu = new ToolStripMenuItem("&Fenster");
            windowMenu.DropDownItems.Add("Alle Fenster anzeigen", null, (_, __) => RestoreAllMdiChildren());
            windowMenu.DropDownItems.Add("Sichtbare Fenster gut verteilen", null, (_, __) => ArrangeVisibleWindowsWell());
            windowMenu.DropDownItems.Add("Sichtbare Fenster mit leichter überlappung verteilen", null, (_, __) => ArrangeVisibleWindowsWithOverlap());
            windowMenu.DropDownItems.Add("Fenster übereinander anordnen", null, (_, __) => ArrangeWindowsStacked());
            windowMenu.DropDownItems.Add("Fenster nebeneinander anordnen", null, (_, __) => ArrangeWindowsSideBySide());
            windowMenu.DropDownItems.Add("Fenster überlappend anordnen", null, (_, __) => ArrangeWindowsCascade());
            windowMenu.DropDownItems.Add("Fensterpositionen zurücksetzen", null, (_, __) => ResetWindowLayout());
            windowMenu.DropDownItems.Add(new ToolStripSeparator());
            windowMenu.DropDownItems.Add("Fensterkonfiguration speichern", null, (_, __) => SaveWindowConfiguration());
            windowMenu.DropDownItems.Add("Fensterkonfiguration speichern unter...", null, (_, __) => SaveWindowConfigurationAs());
            windowMenu.DropDownItems.Add("Fensterkonfiguration laden...", null, (_, __) => LoadWindowConfigurationFromFile());
            windowMenu.DropDownItems.Add("Ansicht-Standard", null, (_, __) => LoadStandardWindowConfiguration());
            // Created empty and kept in a field. UpdateRecentWindowConfigurationMenu is called
            // after the menu bar is assembled.
            recentWindowConfigurationsMenuItem = new ToolStripMenuItem("Letzte Fensterkonfigurationen");
            windowMenu.DropDownItems.Add(recentWindowConfigurationsMenuItem);
            windowMenu.DropDownItems.Add(new ToolStripSeparator());
            // Both the window menu and the graphics menu refresh their check marks through the
            // same method each time they open.
            windowMenu.DropDownOpening += (_, __) => UpdateWindowMenuChecks();
            menu.Items.Add(windowMenu);
            graphicsMenu = new ToolStripMenuItem("&Grafiken");
            graphicsMenu.DropDownItems.Add("Alle Grafikfenster anzeigen", null, (_, __) => RestoreGraphicWindows());
            graphicsMenu.DropDownItems.Add("Grafikfenster nebeneinander anordnen", null, (_, __) => ArrangeChartWindowsSideBySide());
            graphicsMenu.DropDownItems.Add("CDS Aladin Lite anzeigen", null, (_, __) => ShowAladinWindow());
            graphicsMenu.DropDownItems.Add(new ToolStripSeparator());
            // The 1D to 4D submenus are created empty and kept in fields. UpdateGenericPresetMenus
            // runs later, after the generic chart controls exist and their preset setup calls have
            // finished.
            oneDMenuItem = new ToolStripMenuItem("1D");
            twoDMenuItem = new ToolStripMenuItem("2D");
            threeDMenuItem = new ToolStripMenuItem("3D");
            fourDMenuItem = new ToolStripMenuItem("4D");
            graphicsMenu.DropDownItems.Add(oneDMenuItem);
            graphicsMenu.DropDownItems.Add(twoDMenuItem);
            graphicsMenu.DropDownItems.Add(threeDMenuItem);
            graphicsMenu.DropDownItems.Add(fourDMenuItem);
            graphicsMenu.DropDownItems.Add(new ToolStripSeparator());
            graphicsMenu.DropDownItems.Add("1D/2D/3D/4D-Auswahlen exportieren...", null, (_, __) => ExportGenericPresets());
            // Count - 1 addresses the item added on the line just before. The tooltip assignment
            // must therefore directly follow that Add, or it would land on a different item.
            graphicsMenu.DropDownItems[graphicsMenu.DropDownItems.Count - 1].ToolTipText = "Speichert alle frei angelegten 1D-, 2D-, 3D- und 4D-Auswahlen in eine austauschbare Datei.";
            graphicsMenu.DropDownItems.Add("1D/2D/3D/4D-Auswahlen importieren...", null, (_, __) => ImportGenericPresets());
            graphicsMenu.DropDownItems[graphicsMenu.DropDownItems.Count - 1].ToolTipText = "Liest frei angelegte 1D-, 2D-, 3D- und 4D-Auswahlen aus einer Datei ein und ergänzt das Grafik-Menü.";
            graphicsMenu.DropDownItems.Add(new ToolStripSeparator());
            graphicsMenu.DropDownOpening += (_, __) => UpdateWindowMenuChecks();
            menu.Items.Add(graphicsMenu);
            var help = new ToolStripMenuItem("&Hilfe");
            help.DropDownItems.Add("Hilfe...", null, (_, __) => ShowHelp());
            help.DropDownItems.Add("Erste Schritte...", null, (_, __) => ShowFirstStepsGuide());
            help.DropDownItems.Add("Film-Anleitung...", null, (_, __) => ShowMovieGuide());
            help.DropDownItems.Add(new ToolStripSeparator());
            help.DropDownItems.Add("HTML-Hilfe Deutsch öffnen", null, (_, __) => OpenHelpFile("de", false));
            help.DropDownItems.Add("HTML Help English öffnen", null, (_, __) => OpenHelpFile("en", false));
            help.DropDownItems.Add("PDF-Handbuch Deutsch öffnen", null, (_, __) => OpenHelpFile("de", true));
            help.DropDownItems.Add("PDF Manual English öffnen", null, (_, __) => OpenHelpFile("en", true));
            help.DropDownItems.Add(new ToolStripSeparator());
            help.DropDownItems.Add("Info...", null, (_, __) => ShowAbout());
            menu.Items.Add(help);
            // The menu strip is added as a control now, but it is only assigned as MainMenuStrip
            // after the status strip has been created.
            Controls.Add(menu);
            UpdateSettingsFileMenuText();
            UpdateRecentWindowConfigurationMenu();
            // The minimized-window bar is docked at the bottom and hidden at start. WrapContents
            // off with AutoScroll on keeps it one row high (38 px), so many entries scroll
            // horizontally instead of growing the bar.
            minimizedWindowBar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 38, Visible = false, WrapContents = false, AutoScroll = true, Padding = new Padding(4, 4, 4, 3), BackColor = SystemColors.Control };
            Controls.Add(minimizedWindowBar);
            // One shared ToolTip serves every control below. Tips appear after 400 ms and stay for
            // 12 s, and ShowAlways lets them appear even when the form is not the active window.
            toolTip = new ToolTip { AutoPopDelay = 12000, InitialDelay = 400, ReshowDelay = 100, ShowAlways = true };
            // The input box stays editable while the OBS80 output box is read-only. Each Rectangle
            // is the window's initial bounds inside the MDI client area.
            inputBox = MakeTextBox(); RegisterMdiWindow("input", "Eingabe: OBS80 oder ADES", inputBox, new Rectangle(16, 32, 620, 420), true);
            obs80Box = MakeTextBox(); obs80Box.ReadOnly = true; RegisterMdiWindow("obs80", "GUI-Ausgabe: MPC OBS80", obs80Box, new Rectangle(660, 32, 620, 280), true);
            reportList = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = true, HideSelection = false };
            // The five report columns start at 90, 100, 130, 92 and 520 px, together 932 px, wider
            // than the 620 px window, so the notes column is the one that runs off to the right.
            reportList.Columns.Add("Typ", 90); reportList.Columns.Add("Objekt", 100); reportList.Columns.Add("Datum", 130); reportList.Columns.Add("Observatorium", 92); reportList.Columns.Add("Hinweis", 520);
            RegisterMdiWindow("report", "Prüfung", reportList, new Rectangle(660, 330, 620, 320), true);
            // The grid is read-only and in virtual mode, so it stores no cell values itself.
            // Columns fill the available width, which is why only a vertical scrollbar is enabled.
            analysisGrid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                ReadOnly = true,
                VirtualMode = true,
                RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = true,
                ScrollBars = ScrollBars.Vertical,
                BackgroundColor = SystemColors.Window,
                BorderStyle = BorderStyle.Fixed3D
            };
            analysisGrid.SortCompare += AnalysisGridSortCompare;
            // In virtual mode every displayed cell value is requested through
            // AnalysisGridCellValueNeeded, so without this subscription the table would show no
            // data.
            analysisGrid.CellValueNeeded += AnalysisGridCellValueNeeded;
            analysisGrid.CellFormatting += AnalysisGridCellFormatting;
            analysisGrid.ColumnHeaderMouseClick += AnalysisGridColumnHeaderMouseClick;
            analysisGrid.CellMouseDown += AnalysisGridCellMouseDown;
            // Derived from the grid's own font, so the struck-out rows match the normal row size.
            // The form owns this font and disposes it in the FormClosing handler.
            strikeGridFont = new Font(analysisGrid.Font, FontStyle.Strikeout);
            ConfigureAnalysisGrid();
            toolTip.SetToolTip(inputBox, "Hier OBS80- oder ADES-Beobachtungen einfügen. Beim Auswerten werden ADES-Daten zuerst nach OBS80 umgewandelt.");
            toolTip.SetToolTip(obs80Box, "Ausgabe der erzeugten OBS80-Zeilen. Bei sehr großen Dateien wird hier eine Vorschau angezeigt; gespeichert wird aus den vollständigen Daten.");
            toolTip.SetToolTip(reportList, "Prüf- und Warnmeldungen zur Umwandlung und Analyse. Normale Massenmeldungen werden zusammengefasst, damit große Dateien schnell bleiben.");
            toolTip.SetToolTip(analysisGrid, "Virtuelle Ergebnistabelle aller ausgewerteten Beobachtungen. Spaltenkopf anklicken zum Sortieren.");
            RegisterMdiWindow("table", "Tabelle", analysisGrid, new Rectangle(72, 470, 900, 360), true);
            // Seven scatter controls are created, one per ChartKind; each becomes its own MDI
            // window further down.
            magnitudeChart = new ScatterChartControl(ChartKind.MagnitudeOverTime); skyChart = new ScatterChartControl(ChartKind.SkyMap); elongationChart = new ScatterChartControl(ChartKind.Elongation); altitudeChart = new ScatterChartControl(ChartKind.AltAz); oppositionChart = new ScatterChartControl(ChartKind.OppositionOffset); moonOffsetChart = new ScatterChartControl(ChartKind.MoonOffset); decAltitudeChart = new ScatterChartControl(ChartKind.DecAltitude);
            classHistogram = new ObjectClassHistogramControl(); discoveryHistogram = new Obs80FieldHistogramControl(Obs80HistogramKind.DiscoveryMark); note1Histogram = new Obs80FieldHistogramControl(Obs80HistogramKind.Note1); note2Histogram = new Obs80FieldHistogramControl(Obs80HistogramKind.Note2); magBandHistogram = new Obs80FieldHistogramControl(Obs80HistogramKind.MagBand);
            wamoDeltaScatter = new WamoDeltaScatterControl(); wamoDeltaHistogram = new WamoDeltaHistogramControl(); orbitElementsGrid = new OrbitElementsGridControl(); genericOneDChart = new GenericOneDControl(); genericTwoDChart = new GenericTwoDControl(); genericThreeDChart = new GenericThreeDControl(); genericFourDChart = new GenericFourDControl();
            // Each SaveRequested handler tags the preset with its dimension string, so
            // SaveGenericPreset receives "1D" to "4D" together with that control's current
            // selection.
            genericOneDChart.SaveRequested += (_, __) => SaveGenericPreset("1D", genericOneDChart.CurrentPreset());
            genericTwoDChart.SaveRequested += (_, __) => SaveGenericPreset("2D", genericTwoDChart.CurrentPreset());
            genericThreeDChart.SaveRequested += (_, __) => SaveGenericPreset("3D", genericThreeDChart.CurrentPreset());
            genericFourDChart.SaveRequested += (_, __) => SaveGenericPreset("4D", genericFourDChart.CurrentPreset());
            // These four calls run after all chart controls exist and before any of them is
            // registered as a window. Each one acts on controls created just above.
            EnsureDefaultGenericPresets();
            ForceGenericStartupDefaultsOnce();
            ApplyChartSettings();
            LoadLastGenericChartSelections();
            // Scatter charts are wrapped by MakeChartHost, while the histograms are registered
            // directly. Moon position and Höhe/DEC start with identical bounds, so they open on
            // top of each other until a layout moves them.
            RegisterMdiWindow("chart_magnitude", "Magnitude/Zeit", MakeChartHost(magnitudeChart), new Rectangle(1000, 470, 560, 360), true); RegisterMdiWindow("chart_sky", "RA/DEC-Sternkarte", MakeChartHost(skyChart), new Rectangle(120, 120, 760, 500), true); RegisterMdiWindow("chart_elongation", "Elongation", MakeChartHost(elongationChart), new Rectangle(720, 120, 560, 360), true); RegisterMdiWindow("chart_altaz", "Azimut/Höhe", MakeChartHost(altitudeChart), new Rectangle(420, 520, 560, 360), true); RegisterMdiWindow("chart_opposition", "Oppositionspunkt", MakeChartHost(oppositionChart), new Rectangle(520, 160, 560, 360), true); RegisterMdiWindow("chart_moon_offset", "Mondposition", MakeChartHost(moonOffsetChart), new Rectangle(560, 200, 560, 360), true); RegisterMdiWindow("chart_dec_altitude", "Höhe/DEC", MakeChartHost(decAltitudeChart), new Rectangle(560, 200, 560, 360), true);
            RegisterMdiWindow("chart_classes", "Objektklassen", classHistogram, new Rectangle(980, 120, 460, 300), true); RegisterMdiWindow("chart_discovery", "Entdeckungsstern", discoveryHistogram, new Rectangle(1040, 160, 460, 280), true); RegisterMdiWindow("chart_note1", "OBS80 Note1", note1Histogram, new Rectangle(1080, 200, 460, 280), true); RegisterMdiWindow("chart_note2", "OBS80 Note2", note2Histogram, new Rectangle(1120, 240, 460, 280), true); RegisterMdiWindow("chart_magband", "MagBand", magBandHistogram, new Rectangle(1160, 280, 460, 280), true);
            RegisterMdiWindow("wamo_delta_scatter", "WAMO Delta/Zeit", MakeWamoDeltaHost(wamoDeltaScatter), new Rectangle(120, 560, 620, 340), true); RegisterMdiWindow("wamo_delta_histogram", "WAMO Delta-Histogramm", wamoDeltaHistogram, new Rectangle(760, 560, 520, 340), true);
            // The orbit elements window is the only registration that passes false as the last
            // argument; every other call passes true.
            RegisterMdiWindow("orbit_elements", "Bahnelemente", orbitElementsGrid, new Rectangle(160, 140, 980, 430), false);
            RegisterMdiWindow("generic_1d", "1D", genericOneDChart, new Rectangle(220, 160, 680, 430), true); RegisterMdiWindow("generic_2d", "2D", genericTwoDChart, new Rectangle(260, 200, 760, 470), true); RegisterMdiWindow("generic_3d", "3D", genericThreeDChart, new Rectangle(300, 240, 940, 520), true); RegisterMdiWindow("generic_4d", "4D", genericFourDChart, new Rectangle(340, 280, 980, 560), true);
            toolTip.SetToolTip(orbitElementsGrid, "Sortierbare Bahnelemente-Tabelle. Spalten können verschoben und in der Breite geändert werden; Spaltenkopf anklicken zum Sortieren.");
            toolTip.SetToolTip(genericOneDChart, "Freie 1D-Auswertung: Wert auswählen, Histogramm oder Torte anzeigen, Säulenzahl einstellen und Auswahl speichern.");
            toolTip.SetToolTip(genericTwoDChart, "Freie 2D-Auswertung: Werte für X und Y auswählen, optional logarithmisch darstellen und Auswahl speichern.");
            toolTip.SetToolTip(genericThreeDChart, "Freie 3D-Punktwolke: Achsen frei wählen, Mausziehen dreht, Mausrad zoomt, Auswahl kann gespeichert werden.");
            toolTip.SetToolTip(genericFourDChart, "Freie 4D-Punktwolke: X/Y/Z frei wählen, U als farbige laufende Dimension anzeigen und Auswahl speichern.");
            UpdateGenericPresetMenus();
            statusText = new ToolStripStatusLabel("Bereit. OBS80 einfügen oder ADES-Datei öffnen.");
            // The status strip is added last among the docked controls, and MainMenuStrip is
            // assigned only now that all menus are complete.
            status = new StatusStrip(); status.Items.Add(statusText); Controls.Add(status); MainMenuStrip = menu;
            UpdateSettingsStatus();
            UpdateLanguageMenuChecks();
            // Shown fires once, after the form is first displayed, so the startup layout is
            // applied to a visible, already maximized MDI client.
            Shown += (_,__) =>
            {
                ApplyStartupWindowLayout();
                // BeginInvoke queues the prompt to run after the Shown handler returns, so the
                // layout is in place first. When the first-start guide is shown (returns true),
                // the offer to reload the last input file is skipped.
                BeginInvoke(new Action(() => { if (!ShowFirstStartGuideIfNeeded()) PromptLoadLastInputFileOnStartup(); }));
            };
            // Keeps the minimized-window bar placed correctly whenever the main form is resized or
            // maximized.
            SizeChanged += (_, __) => UpdateMinimizedWindowBarPosition();
            // appClosing is set before anything else, so any code that checks it during teardown
            // sees it. Layouts are saved only for windows that are not yet disposed, and each
            // owned resource is null-checked before it is disposed.
            FormClosing += (_, __) => { appClosing = true; SaveRuntimeWindowConfiguration(); foreach (var pair in mdiWindows) { if (!pair.Value.IsDisposed) SaveMdiWindowLayout(pair.Key, pair.Value); } foreach (var timer in layoutSaveTimers.Values) if (timer != null) timer.Dispose(); if (celestialServer != null) celestialServer.Dispose(); if (strikeGridFont != null) strikeGridFont.Dispose(); if (analysisGridColumnMenu != null) analysisGridColumnMenu.Dispose(); };
            // The timer ticks every 650 ms and each tick inverts blinkState, so one on-off cycle
            // of the blink style lasts 1300 ms.
            blinkTimer = new System.Windows.Forms.Timer { Interval = 650 };
            blinkTimer.Tick += (sender, e) => { blinkState = !blinkState; ApplyBlinkStyle(); };
            blinkTimer.Start();
            // Logs the start together with the current working directory.
            RuntimeLog.Info("Programm gestartet. Version 0.43 Arbeitsverzeichnis=" + Environment.CurrentDirectory);
        }
    }
}
