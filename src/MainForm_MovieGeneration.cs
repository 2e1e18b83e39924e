/*
 * Runs the whole movie export from the main form: it collects observation records, walks the user
 * through a chain of dialogs, renders PNG frames and then encodes an MP4 or writes an HTML player
 * page. Every dialog step can end the run early, and each early exit logs the reason and sets the
 * status bar text. Frames are always rendered into a fresh folder under the cache. They are copied
 * to the chosen frame folder only when that folder is a different directory and the frames are to
 * be kept. The helper methods handle choosing and comparing folders, deleting folders with
 * retries, snapshotting chart view state, and the closing prompts that offer to delete the frames
 * or open the result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace MpcObsFilmStudio
{
    internal sealed partial class MainForm
    {
        /// <summary>
        /// The order of steps matters: wizard, optional quick-test confirmation, length check,
        /// chart-state choice, MP4 target, PNG folder and disk check, FFmpeg check with HTML
        /// fallback, music, then rendering. Later steps read flags that earlier steps may have
        /// changed. For example, the FFmpeg fallback turns CreateMp4 off and KeepPngFrames on
        /// before frameFilesNeeded is computed.
        /// </summary>
        private void CreateMovieWizard()
        {
            List<ObservationRecord> records = GetMovieRecords();
            // With no WAMO scatter control the list is empty. Its count then serves as the flag
            // that tells the wizard and the selection builder whether the WAMO chart can be
            // offered.
            List<WamoDeltaRecord> wamoDeltaRecords = wamoDeltaScatter == null ? new List<WamoDeltaRecord>() : wamoDeltaScatter.GetRecords();
            if (records.Count == 0)
            {
                MessageBox.Show(this, "Es gibt keine auswertbaren Beobachtungen mit Zeit, RA und DEC.", "Film erstellen", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            List<MovieChartSelection> availableSelections = BuildAvailableMovieSelections(wamoDeltaRecords.Count > 0);
            MovieCreationOptions options;
            // The wizard gets the settings-edit callback and a function that returns appSettings.
            // Settings changed from inside the wizard are therefore read at the time of use rather
            // than taken from the object passed in here.
            using (MovieWizardForm wizard = new MovieWizardForm(
                currentInputFileName,
                appSettings,
                records,
                wamoDeltaRecords.Count > 0,
                availableSelections,
                BuildUnavailableMovieWindows(availableSelections),
                VisibleMovieSelectionKeys(),
                EditSettingsFromMovieWizard,
                () => appSettings))
            {
                DialogResult wizardResult = wizard.ShowDialog(this);
                // A null Options object counts as a cancel even when the dialog returned OK.
                if (wizardResult != DialogResult.OK || wizard.Options == null)
                {
                    RuntimeLog.Info("Film abgebrochen: Grafikauswahl wurde geschlossen.");
                    statusText.Text = "Film abgebrochen: Grafikauswahl geschlossen.";
                    return;
                }
                options = wizard.Options;
            }
            // This runs as soon as the wizard returns OK. It therefore happens even if one of the
            // later dialogs cancels the run.
            RememberMovieCreationOptions(options);

            // movieSettings is the object changed for this run only. Quick-test limits are written
            // to it alone, while changes that should last are written to appSettings separately
            // below.
            AnalysisSettings movieSettings = appSettings.Clone();
            if (options.QuickTest)
            {
                DialogResult quickWarn = MessageBox.Show(
                    this,
                    "Schnelltest erzeugt nur einen kleinen Testfilm mit 320x200 Pixeln und kurzer Laufzeit.\r\n\r\n" +
                    "Das ist NICHT der endgültige Film. Für den endgültigen Film bitte 'Schnelltest' ausschalten.\r\n\r\n" +
                    "Testfilm wirklich jetzt erzeugen?",
                    "Schnelltest ist kein endgültiger Film",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);
                if (quickWarn != DialogResult.Yes)
                {
                    RuntimeLog.Info("Film abgebrochen: Schnelltest wurde nach Warnhinweis nicht bestätigt.");
                    statusText.Text = "Film abgebrochen: Schnelltest nicht bestätigt.";
                    return;
                }
                movieSettings.MovieResolution = "320x200";
                // The length is only ever shortened. A configured 30 s becomes 10 s, while a
                // configured 6 s stays 6 s.
                movieSettings.MovieLengthSeconds = Math.Min(movieSettings.MovieLengthSeconds, 10);
            }

            RuntimeLog.Info("Filmoptionen: MP4=" + options.CreateMp4.ToString() +
                ", Schnelltest=" + options.QuickTest.ToString() +
                ", Musik=" + movieSettings.MovieMusic.ToString() +
                ", Auflösung=" + movieSettings.MovieResolution +
                ", Länge=" + movieSettings.MovieLengthSeconds.ToString(CultureInfo.InvariantCulture) +
                ", fps=" + movieSettings.MovieFps.ToString(CultureInfo.InvariantCulture));

            // The number of nights and the number of selected charts feed the render plan. The
            // inverted KeepConfiguredFps flag lets the plan adjust fps instead of keeping the
            // configured value. The plan's TotalFrames and EffectiveLengthSeconds drive the
            // progress bar, the disk checks and the music length below.
            int availableNightCount = CountMovieNights(records, movieSettings);
            List<MovieChartSelection> selections = options.EffectiveSelections();
            MovieRenderPlan renderPlan = MovieRenderPlan.Create(movieSettings, availableNightCount, selections.Count, !options.KeepConfiguredFps);
            using (MoviePreparationForm prep = new MoviePreparationForm(
                BuildMovieGuideText("Film erstellen", records.Count, options, renderPlan),
                options.KeepConfiguredFps,
                movieSettings.MovieLengthSeconds,
                renderPlan.EffectiveLengthSeconds))
            {
                if (prep.ShowDialog(this) != DialogResult.OK)
                {
                    RuntimeLog.Info("Film abgebrochen: Vorbereitung/Prüfung wurde geschlossen.");
                    statusText.Text = "Film abgebrochen: Vorbereitung geschlossen.";
                    return;
                }
                // A length accepted from the preparation dialog always applies to this run. It is
                // written to appSettings and saved only outside quick test, so a test run never
                // changes the stored length. The render plan is rebuilt because the frame count
                // depends on the length.
                if (prep.ApplySuggestedLength)
                {
                    movieSettings.MovieLengthSeconds = prep.SelectedLengthSeconds;
                    if (!options.QuickTest)
                    {
                        appSettings.MovieLengthSeconds = prep.SelectedLengthSeconds;
                    }
                    selections = options.EffectiveSelections();
                    renderPlan = MovieRenderPlan.Create(movieSettings, availableNightCount, selections.Count, !options.KeepConfiguredFps);
                    if (!options.QuickTest)
                    {
                        SaveSettingsIfKnown();
                        UpdateSettingsStatus();
                    }
                }
            }
            // The default button follows the last saved choice: Yes if the current chart state was
            // used last time, otherwise No.
            DialogResult chartStateResult = MessageBox.Show(
                this,
                "Welche Grafikeinstellungen sollen für den Film verwendet werden?\r\n\r\nJa: aktueller Zustand je Grafikfenster (Slider, Klassenfilter, mono/Farbe, Sternkarten-Transparenz).\r\nNein: Basiszustand aus den Einstellungen.",
                "Grafikzustand für Film",
                MessageBoxButtons.YesNoCancel,
                MessageBoxIcon.Question,
                appSettings.MovieUseCurrentChartState ? MessageBoxDefaultButton.Button1 : MessageBoxDefaultButton.Button2);
            if (chartStateResult == DialogResult.Cancel)
            {
                RuntimeLog.Info("Film abgebrochen: Auswahl des Grafikzustands wurde geschlossen.");
                statusText.Text = "Film abgebrochen: Grafikzustand nicht gewählt.";
                return;
            }
            // The choice is stored and saved right away, so it stays stored even if a later step
            // cancels.
            options.UseCurrentChartState = chartStateResult == DialogResult.Yes;
            appSettings.MovieUseCurrentChartState = options.UseCurrentChartState;
            SaveSettingsIfKnown();
            // Choosing No yields an empty dictionary, which is what stands for the base state from
            // the settings.
            Dictionary<MovieChartKind, MovieChartViewState> movieChartStates = BuildMovieChartViewStates(options.UseCurrentChartState);

            string mp4Path = "";
            if (options.CreateMp4)
            {
                using (SaveFileDialog movieSave = new SaveFileDialog())
                {
                    movieSave.Title = "MP4-Film speichern";
                    movieSave.Filter = "MP4 (*.mp4)|*.mp4";
                    // The suggested name is the prefix, the report base name and a local timestamp
                    // in yyyyMMdd_HHmmss format. A quick test gets a "testfilm_" prefix so it is
                    // not mistaken for the final film.
                    movieSave.FileName = (options.QuickTest ? "testfilm_" : "film_") + ReportBaseName() + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".mp4";
                    if (movieSave.ShowDialog(this) != DialogResult.OK)
                    {
                        RuntimeLog.Info("Film abgebrochen: MP4-Zieldatei wurde nicht gewählt.");
                        statusText.Text = "Film abgebrochen: keine MP4-Zieldatei gewählt.";
                        return;
                    }
                    mp4Path = movieSave.FileName;
                    RuntimeLog.Info("Film MP4-Zieldatei gewählt: " + mp4Path);
                }
            }

            string outputFrameDir;
            bool pngFolderChosenBeforeDiskCheck = false;
            // A user-chosen frame folder is needed only when frames outlive the run, meaning they
            // are kept next to an MP4 or they form an HTML movie. For MP4-only runs the preferred
            // folder is just a reference, and frames never reach it because they are not copied.
            if (options.KeepPngFrames || !options.CreateMp4)
            {
                outputFrameDir = PreferredMovieFrameFolder();
                string pngFolderTitle = options.CreateMp4 ? "Arbeitsordner für PNG-Filmframes wählen" : "Ordner für PNG-Filmframes wählen";
                if (!PickFolderWithExplorer(pngFolderTitle, ref outputFrameDir))
                {
                    RuntimeLog.Info("Film abgebrochen: PNG-Arbeitsordner wurde nicht gewählt.");
                    statusText.Text = "Film abgebrochen: kein PNG-Arbeitsordner gewählt.";
                    return;
                }
                appSettings.MoviePngWorkFolder = outputFrameDir;
                SaveSettingsIfKnown();
                RuntimeLog.Info("Film PNG-Arbeitsordner gewählt: " + outputFrameDir);
                pngFolderChosenBeforeDiskCheck = true;
            }
            else
            {
                outputFrameDir = PreferredMovieFrameFolder();
            }

            // The disk check takes the folder by reference and may replace it, so outputFrameDir
            // can change here.
            if (options.KeepPngFrames || !options.CreateMp4)
            {
                if (!EnsurePngDiskSpace(ref outputFrameDir, renderPlan))
                {
                    RuntimeLog.Info("Film abgebrochen: PNG-Speicherplatzprüfung nicht bestanden oder abgebrochen.");
                    statusText.Text = "Film abgebrochen: PNG-Speicherplatzprüfung.";
                    return;
                }
            }
            RuntimeLog.Info((options.KeepPngFrames || !options.CreateMp4)
                ? "Film PNG-Speicherplatzprüfung abgeschlossen."
                : "Film PNG-Zielordnerprüfung übersprungen: MP4-only rendert lokal.");

            string musicPath = "";
            string musicInfo = "";
            string htmlPath = "";
            if (options.CreateMp4)
            {
                // All three answers lead to the second availability check. Cancel ends the run. No
                // skips installing. Yes installs, and a failed install shows a warning.
                if (!RaDecMovieFrameExporter.IsFfmpegAvailable())
                {
                    DialogResult ffmpegInstallResult = MessageBox.Show(this,
                        "FFmpeg wurde nicht gefunden. Für MP4-Filme soll FFmpeg automatisch als portable lokale Version installiert werden.\r\n\r\n" +
                        "Quelle: FFmpeg.org verweist für Windows-Builds auf gyan.dev. Die Dateien werden nach tools\\ffmpeg im Programmordner geladen.\r\n\r\n" +
                        "FFmpeg jetzt automatisch installieren?",
                        "FFmpeg installieren",
                        MessageBoxButtons.YesNoCancel,
                        MessageBoxIcon.Question);
                    if (ffmpegInstallResult == DialogResult.Cancel)
                    {
                        RuntimeLog.Info("Film abgebrochen: FFmpeg-Installation wurde geschlossen.");
                        statusText.Text = "Film abgebrochen: FFmpeg nicht bestätigt.";
                        return;
                    }
                    if (ffmpegInstallResult == DialogResult.Yes && !InstallFfmpegPortable())
                    {
                        MessageBox.Show(this, "FFmpeg konnte nicht automatisch installiert werden. Der Film wird als HTML-Film mit PNG-Frames erzeugt.", "FFmpeg", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    // If FFmpeg is still missing, the run switches to an HTML movie. That needs
                    // kept frames, so the user is asked for a folder only if none was chosen
                    // earlier. The HTML file is then placed in that folder.
                    if (!RaDecMovieFrameExporter.IsFfmpegAvailable())
                    {
                        options.CreateMp4 = false;
                        options.KeepPngFrames = true;
                        if (!pngFolderChosenBeforeDiskCheck || String.IsNullOrWhiteSpace(outputFrameDir))
                        {
                            outputFrameDir = PreferredMovieFrameFolder();
                            if (!PickFolderWithExplorer("Ordner für HTML-Film und PNG-Filmframes wählen", ref outputFrameDir))
                            {
                                RuntimeLog.Info("Film abgebrochen: HTML/PNG-Ordner wurde nicht gewählt.");
                                statusText.Text = "Film abgebrochen: kein HTML/PNG-Ordner gewählt.";
                                return;
                            }
                            appSettings.MoviePngWorkFolder = outputFrameDir;
                            SaveSettingsIfKnown();
                            pngFolderChosenBeforeDiskCheck = true;
                            if (!EnsurePngDiskSpace(ref outputFrameDir, renderPlan))
                            {
                                RuntimeLog.Info("Film abgebrochen: PNG-Speicherplatzprüfung für HTML-Film nicht bestanden oder abgebrochen.");
                                statusText.Text = "Film abgebrochen: PNG-Speicherplatzprüfung.";
                                return;
                            }
                        }
                        htmlPath = Path.Combine(outputFrameDir, "film_" + ReportBaseName() + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".html");
                    }
                }

                // Music is looked up only for an MP4 that is still going ahead. After the HTML
                // fallback CreateMp4 is false, so no music is searched. An empty path means the
                // MP4 is encoded without a music track.
                if (options.CreateMp4 && movieSettings.MovieMusic)
                {
                    RuntimeLog.Info("Filmmusik wird gesucht. ZielLänge=" + renderPlan.EffectiveLengthSeconds.ToString(CultureInfo.InvariantCulture) + "s");
                    musicPath = ResolveMovieMusicFile(renderPlan.EffectiveLengthSeconds, out musicInfo);
                    if (String.IsNullOrWhiteSpace(musicPath))
                    {
                        RuntimeLog.Info("MP4-Film wird nach ausdrücklicher Anwenderbestätigung ohne Musik erzeugt.");
                    }
                    else
                    {
                        RuntimeLog.Info("Filmmusik bereit: " + musicPath);
                    }
                }
            }

            string finalFrameDir = outputFrameDir;
            // Each call creates a new time-stamped folder. Staging is on whenever this render
            // folder differs from the final frame folder. frameFilesNeeded is computed after the
            // fallback, so an HTML fallback counts as needing frames.
            string renderWorkDir = NewMovieWorkFolder("movie_render");
            bool stageFramesLocally = !SameDirectory(renderWorkDir, finalFrameDir);
            bool frameFilesNeeded = options.KeepPngFrames || !options.CreateMp4;
            // This disk check also takes the folder by reference and may replace renderWorkDir.
            if (!EnsureMovieWorkDiskSpace(ref renderWorkDir, renderPlan))
            {
                RuntimeLog.Info("Film abgebrochen: Speicherplatzprüfung für lokalen Render-Arbeitsordner.");
                statusText.Text = "Film abgebrochen: Speicherplatzprüfung.";
                return;
            }
            RuntimeLog.Info("Film-Render-Arbeitsordner: " + renderWorkDir + ", ZielFrames=" + finalFrameDir + ", Staging=" + stageFramesLocally.ToString());
            try
            {
                RuntimeLog.Info("Filmerzeugung startet. RenderOrdner=" + renderWorkDir + ", ZielFrames=" + finalFrameDir + ", MP4=" + mp4Path + ", Grafiken=" + String.Join(",", selections.Select(x => x.Label()).ToArray()));
                // The progress dialog is modeless, and its cancel flag is polled by the export and
                // copy steps. Application.DoEvents lets it paint before the long, blocking export
                // begins.
                using (MovieProgressDialog progress = new MovieProgressDialog())
                {
                    progress.Show(this);
                    // Der Cancel-Dialog soll waehrend der langen Rueckkanal-Phasen immer im Vordergrund stehen.
                    progress.TopMost = true;
                    progress.BringToFront();
                    progress.Activate();
                    progress.BeginPhase("Filmframes werden geschrieben...", renderPlan.TotalFrames);
                    Application.DoEvents();
                    RuntimeLog.Info("Filmframes werden geschrieben. Erwartete Frames=" + renderPlan.TotalFrames.ToString(CultureInfo.InvariantCulture));
                    // Frames always go to renderWorkDir. The returned Fps, not the configured one,
                    // is used for encoding and for the HTML player, because the plan may have
                    // changed it.
                    RaDecMovieFrameExportResult export = RaDecMovieFrameExporter.ExportFrames(records, movieSettings, renderWorkDir, currentInputFileName, musicInfo, progress, selections, !options.KeepConfiguredFps, wamoDeltaRecords, movieChartStates);
                    if (options.CreateMp4)
                    {
                        // The MP4 is encoded from the render folder first. Frames are copied
                        // afterwards, and only if they are to be kept somewhere else.
                        RaDecMovieFrameExporter.EncodeMp4(renderWorkDir, export.Fps, movieSettings.MovieCompressionCrf, musicPath, mp4Path, progress);
                        if (frameFilesNeeded)
                        {
                            if (stageFramesLocally)
                            {
                                CopyMovieFramesToFinalFolder(renderWorkDir, finalFrameDir, progress);
                            }
                        }
                    }
                    else
                    {
                        if (stageFramesLocally)
                        {
                            CopyMovieFramesToFinalFolder(renderWorkDir, finalFrameDir, progress);
                        }
                        // htmlPath was already set when the FFmpeg fallback happened. Otherwise it
                        // is built here in the final frame folder.
                        if (String.IsNullOrWhiteSpace(htmlPath))
                        {
                            htmlPath = Path.Combine(finalFrameDir, "film_" + ReportBaseName() + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".html");
                        }
                        WriteHtmlMoviePlayer(htmlPath, export.FrameCount, export.Fps, currentInputFileName);
                    }
                    progress.Finish();
                    RuntimeLog.Info("Film erzeugt. Frames=" + export.FrameCount.ToString(CultureInfo.InvariantCulture) + ", RenderOrdner=" + renderWorkDir + ", ZielFrames=" + finalFrameDir + ", MP4=" + mp4Path);
                }
                if (options.CreateMp4)
                {
                    lastMoviePath = mp4Path;
                    UpdateGeneratedFileMenuState();
                    statusText.Text = "Film erzeugt: " + mp4Path;
                    // The manifest sits next to the movie with a .txt extension. When frames were
                    // not kept, its frame-folder entry says so instead of giving a path.
                    WriteMovieManifest(Path.ChangeExtension(mp4Path, ".txt"), records.Count, renderPlan, options, musicInfo, mp4Path, frameFilesNeeded ? finalFrameDir : "PNG-Frames nicht behalten");
                }
                else
                {
                    lastMoviePath = htmlPath;
                    UpdateGeneratedFileMenuState();
                    statusText.Text = "HTML-Film erzeugt: " + htmlPath;
                    WriteMovieManifest(Path.ChangeExtension(htmlPath, ".txt"), records.Count, renderPlan, options, musicInfo, htmlPath, finalFrameDir);
                }
                // Once the frames have been copied or encoded, the staged render folder is no
                // longer needed.
                if (stageFramesLocally)
                {
                    DeleteMovieWorkFolderQuietly(renderWorkDir);
                }
                // When frames were kept, the delete prompt comes first and then offers to open the
                // movie itself. Otherwise the open prompt is shown directly.
                if (frameFilesNeeded)
                {
                    AskDeleteMovieFrames(finalFrameDir, options.CreateMp4, options.KeepPngFrames, options.CreateMp4 ? mp4Path : htmlPath);
                }
                else
                {
                    AskOpenMovie(options.CreateMp4 ? mp4Path : htmlPath);
                }
            }
            catch (OperationCanceledException)
            {
                // The frames written so far are of no use; a staged render folder goes with them.
                if (stageFramesLocally) DeleteMovieWorkFolderQuietly(renderWorkDir);
                statusText.Text = "Filmerzeugung abgebrochen.";
                RuntimeLog.Info("Filmerzeugung vom Anwender abgebrochen.");
            }
            catch (Exception ex)
            {
                // Any failure in rendering, encoding, copying or writing is shown to the user with
                // the exception message and logged with the full exception.
                if (stageFramesLocally) DeleteMovieWorkFolderQuietly(renderWorkDir);
                RuntimeLog.Error("Filmerzeugung fehlgeschlagen", ex);
                MessageBox.Show(this, ex.Message, "Filmerzeugung fehlgeschlagen", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Takes a snapshot of each chart's trims, point size, colour mode and class mask, keyed by
        /// chart kind. Charts that are null are skipped, so the dictionary holds only kinds whose
        /// control exists. The WAMO scatter entry carries LogarithmicY but no sky-map fields.
        /// </summary>
        private Dictionary<MovieChartKind, MovieChartViewState> BuildMovieChartViewStates(bool useCurrent)
        {
            Dictionary<MovieChartKind, MovieChartViewState> states = new Dictionary<MovieChartKind, MovieChartViewState>();
            if (!useCurrent)
            {
                return states;
            }

            AddScatterMovieState(states, MovieChartKind.MagnitudeOverTime, magnitudeChart);
            AddScatterMovieState(states, MovieChartKind.SkyMap, skyChart);
            AddScatterMovieState(states, MovieChartKind.Elongation, elongationChart);
            AddScatterMovieState(states, MovieChartKind.AltAz, altitudeChart);
            AddScatterMovieState(states, MovieChartKind.OppositionOffset, oppositionChart);
            AddScatterMovieState(states, MovieChartKind.MoonOffset, moonOffsetChart);
            AddScatterMovieState(states, MovieChartKind.DecAltitude, decAltitudeChart);

            if (wamoDeltaScatter != null)
            {
                states[MovieChartKind.WamoDeltaScatter] = new MovieChartViewState
                {
                    XLowerTrim = wamoDeltaScatter.XLowerTrim,
                    XUpperTrim = wamoDeltaScatter.XUpperTrim,
                    YLowerTrim = wamoDeltaScatter.YLowerTrim,
                    YUpperTrim = wamoDeltaScatter.YUpperTrim,
                    PointSizePercent = wamoDeltaScatter.PointSizePercent,
                    UseObjectClassColors = wamoDeltaScatter.UseObjectClassColors,
                    ClassMask = wamoDeltaScatter.ClassMask,
                    LogarithmicY = wamoDeltaScatter.LogarithmicY
                };
            }

            return states;
        }

        /// <summary>
        /// Does nothing when the dictionary or chart is null. An existing entry for the same kind
        /// is overwritten rather than causing an error.
        /// </summary>
        private static void AddScatterMovieState(Dictionary<MovieChartKind, MovieChartViewState> states, MovieChartKind kind, ScatterChartControl chart)
        {
            if (states == null || chart == null)
            {
                return;
            }
            states[kind] = new MovieChartViewState
            {
                XLowerTrim = chart.XLowerTrim,
                XUpperTrim = chart.XUpperTrim,
                YLowerTrim = chart.YLowerTrim,
                YUpperTrim = chart.YUpperTrim,
                PointSizePercent = chart.PointSizePercent,
                UseObjectClassColors = chart.UseObjectClassColors,
                ClassMask = chart.ClassMask,
                SkyBackgroundAlphaPercent = chart.SkyBackgroundAlphaPercent,
                SkyStarsVisible = chart.SkyStarsVisible
            };
        }


        /// <summary>
        /// Uses the saved work folder only if it still exists. Otherwise it falls back to
        /// film\frames under the project root. A failed create is swallowed, so the returned path
        /// may not exist yet.
        /// </summary>
        private string PreferredMovieFrameFolder()
        {
            if (!String.IsNullOrWhiteSpace(appSettings.MoviePngWorkFolder) && Directory.Exists(appSettings.MoviePngWorkFolder))
            {
                return appSettings.MoviePngWorkFolder;
            }

            string folder = Path.Combine(ProjectPaths.Root, "film", "frames");
            try
            {
                Directory.CreateDirectory(folder);
            }
            catch { }
            return folder;
        }

        /// <summary>
        /// Each run of characters other than letters, digits, underscore and hyphen becomes one
        /// underscore, so "movie render!" becomes "movie_render_". The millisecond timestamp keeps
        /// folders from calls in the same second apart. Unlike PreferredMovieFrameFolder, a failed
        /// create throws here.
        /// </summary>
        private static string NewMovieWorkFolder(string purpose)
        {
            string safe = String.IsNullOrWhiteSpace(purpose) ? "movie_work" : Regex.Replace(purpose, "[^A-Za-z0-9_\\-]+", "_");
            string folder = Path.Combine(ProjectPaths.Root, "cache", safe, DateTime.Now.ToString("yyyyMMdd_HHmmss_fff", CultureInfo.InvariantCulture));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Comparison uses full paths without trailing separators and ignores case. For example,
        /// "C:\Film\" and "c:\film" are equal. Blank or invalid paths give false, so callers then
        /// treat the folders as different.
        /// </summary>
        private static bool SameDirectory(string left, string right)
        {
            try
            {
                if (String.IsNullOrWhiteSpace(left) || String.IsNullOrWhiteSpace(right)) return false;
                string a = Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string b = Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                return String.Equals(a, b, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A file dialog stands in for a folder picker. With existence and name checks off, the
        /// placeholder file name can be confirmed, and the folder is taken as the directory part of
        /// the returned path. On cancel, or when no directory part remains, false is returned and
        /// folder is left unchanged. The dialog opens in the given folder, or in its parent if the
        /// folder itself is missing.
        /// </summary>
        private bool PickFolderWithExplorer(string title, ref string folder)
        {
            using (OpenFileDialog picker = new OpenFileDialog())
            {
                picker.Title = title;
                picker.CheckFileExists = false;
                picker.CheckPathExists = true;
                picker.ValidateNames = false;
                picker.Filter = "Ordner auswählen|*.folder|Alle Dateien (*.*)|*.*";
                picker.FileName = "Diesen Ordner verwenden";
                if (!String.IsNullOrWhiteSpace(folder))
                {
                    try
                    {
                        string candidate = Directory.Exists(folder) ? folder : Path.GetDirectoryName(folder);
                        if (!String.IsNullOrWhiteSpace(candidate) && Directory.Exists(candidate))
                        {
                            picker.InitialDirectory = candidate;
                        }
                    }
                    catch { }
                }
                if (picker.ShowDialog(this) != DialogResult.OK)
                {
                    return false;
                }
                string selected = Path.GetDirectoryName(picker.FileName);
                if (String.IsNullOrWhiteSpace(selected))
                {
                    return false;
                }
                folder = selected;
                return true;
            }
        }

        /// <summary>
        /// Does nothing if the frame folder is gone. The wording depends on whether an MP4 exists
        /// and whether the user asked to keep the frames. Every path except the early return ends
        /// by offering to open the movie.
        /// </summary>
        private void AskDeleteMovieFrames(string frameDir, bool hasMp4, bool userWantedFrames, string moviePath)
        {
            if (String.IsNullOrWhiteSpace(frameDir) || !Directory.Exists(frameDir))
            {
                return;
            }
            string text = hasMp4
                ? "Der Film ist fertig. Sollen die PNG-Zwischenbilder gelöscht werden?"
                : "Es wurde kein MP4-Film erzeugt. Wenn die PNG-Zwischenbilder gelöscht werden, bleibt kein Filmexport übrig.\r\n\r\nPNG-Zwischenbilder trotzdem löschen?";
            if (userWantedFrames && hasMp4)
            {
                text = "Sie haben die PNG-Zwischenbilder behalten lassen.\r\n\r\nSollen sie jetzt trotzdem gelöscht werden?";
            }
            if (MessageBox.Show(this, text + "\r\n\r\nOrdner: " + frameDir, "PNG-Zwischenbilder", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                AskOpenMovie(moviePath);
                return;
            }
            try
            {
                // Only the film's own frames go; the folder itself only when nothing else is in
                // it, since it may be a chosen folder that holds other files or the MP4.
                foreach (string frame in Directory.GetFiles(frameDir, "frame_*.png")) File.Delete(frame);
                // Without an MP4 the HTML player and its manifest are left without frames and go
                // with them.
                if (!hasMp4) { File.Delete(moviePath); File.Delete(Path.ChangeExtension(moviePath, ".txt")); }
                // Without an MP4 the HTML file has just been deleted, so clearing lastMoviePath
                // keeps the generated-file menu from pointing at it. The AskOpenMovie call below
                // then returns without asking, because the file is gone.
                string pngError;
                // A failed folder delete is turned into an IOException, so the catch below shows
                // its message to the user.
                if (!Directory.EnumerateFileSystemEntries(frameDir).Any() && !TryDeleteDirectoryWithRetries(frameDir, out pngError)) { throw new IOException(pngError); }
                RuntimeLog.Info("PNG-Zwischenbilder gelöscht: " + frameDir);
                if (!hasMp4)
                {
                    lastMoviePath = "";
                }
                UpdateGeneratedFileMenuState();
                AskOpenMovie(moviePath);
            }
            catch (Exception ex)
            {
                RuntimeLog.Error("PNG-Zwischenbilder konnten nicht gelöscht werden", ex);
                MessageBox.Show(this, "Die PNG-Zwischenbilder konnten noch nicht vollständig gelöscht werden.\r\n\r\n" + ex.Message + "\r\n\r\nDer Film bleibt erhalten.", "PNG-Zwischenbilder löschen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                AskOpenMovie(moviePath);
            }
        }

        /// <summary>
        /// Copies only files matching frame_*.png, in ordinal name order, and overwrites existing
        /// targets. Cancellation is checked before each file, and the OperationCanceledException it
        /// throws is handled by the caller's cancel branch. Math.Max keeps the phase total at least
        /// 1 even when there are no frames.
        /// </summary>
        private static void CopyMovieFramesToFinalFolder(string sourceDir, string targetDir, MovieProgressDialog progress)
        {
            if (SameDirectory(sourceDir, targetDir))
            {
                return;
            }
            if (String.IsNullOrWhiteSpace(sourceDir) || String.IsNullOrWhiteSpace(targetDir))
            {
                return;
            }
            Directory.CreateDirectory(targetDir);
            string[] files = Directory.GetFiles(sourceDir, "frame_*.png").OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
            if (progress != null)
            {
                progress.BeginPhase("PNG-Frames in Zielordner kopieren", Math.Max(1, files.Length));
            }
            foreach (string source in files)
            {
                if (progress != null && progress.CancelRequested)
                {
                    throw new OperationCanceledException("Filmexport wurde vom Anwender abgebrochen.");
                }
                string target = Path.Combine(targetDir, Path.GetFileName(source));
                File.Copy(source, target, true);
                if (progress != null)
                {
                    progress.Step();
                }
            }
            RuntimeLog.Info("PNG-Frames kopiert: Quelle=" + sourceDir + ", Ziel=" + targetDir + ", Dateien=" + files.Length.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Never throws: a failed or partial delete is only logged, and the folder is left in
        /// place.
        /// </summary>
        private static void DeleteMovieWorkFolderQuietly(string folder)
        {
            try
            {
                if (String.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) { return; }
                string error;
                if (!TryDeleteDirectoryWithRetries(folder, out error))
                {
                    RuntimeLog.Info("Movie-Arbeitsordner blieb erhalten: " + folder + " | " + error);
                }
            }
            catch (Exception ex)
            {
                RuntimeLog.Error("Movie-Arbeitsordner konnte nicht geloescht werden: " + folder, ex);
            }
        }

        /// <summary>
        /// Makes up to 8 attempts. Each attempt first collects garbage and runs finalizers, then
        /// clears file attributes so read-only files can be removed. A directory that is already
        /// missing counts as success. After a failure it waits 250, 400, 550 ms and so on up to
        /// 1300 ms, including after the last attempt, which is 6.2 s in the worst case. error holds
        /// the message from the last failure.
        /// </summary>
        private static bool TryDeleteDirectoryWithRetries(string path, out string error)
        {
            error = "";
            for (int attempt = 0; attempt < 8; attempt++)
            {
                try
                {
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    if (!Directory.Exists(path)) { return true; }
                    foreach (string file in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
                    {
                        try { File.SetAttributes(file, FileAttributes.Normal); }
                        catch { }
                    }
                    Directory.Delete(path, true);
                    return true;
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    System.Threading.Thread.Sleep(250 + (attempt * 150));
                }
            }
            return false;
        }

        /// <summary>
        /// Returns silently for an empty path or a file that no longer exists, for example an HTML
        /// movie deleted along with its frames.
        /// </summary>
        private void AskOpenMovie(string moviePath)
        {
            if (String.IsNullOrWhiteSpace(moviePath) || !File.Exists(moviePath))
            {
                return;
            }
            DialogResult result = MessageBox.Show(this,
                "Film jetzt ansehen?\r\n\r\n" + moviePath,
                "Film ansehen",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);
            if (result == DialogResult.Yes)
            {
                OpenExistingFile(moviePath, "Der Film ist nicht mehr vorhanden.", "Film ansehen");
            }
        }
    }
}
