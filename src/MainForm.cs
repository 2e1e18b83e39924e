/*
 * Holds the state of the main Windows Forms window and nothing else: references to its controls,
 * menu items, timers and status bar, flags, settings, observation record lists, text constants,
 * and string-keyed tables of Form instances with their bounds, titles, labels, menu items,
 * buttons, timers and status strings. Collections start empty and non-null, the sort fields start
 * at "unsorted", and every other reference and flag keeps the language default of null or false
 * until assigned.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace MpcObsFilmStudio
{
    internal sealed partial class MainForm : Form
    {
        
        private TextBox inputBox;
        private TextBox obs80Box;
        private ListView reportList;
        private DataGridView analysisGrid;
        private ScatterChartControl magnitudeChart;
        private ScatterChartControl skyChart;
        private ScatterChartControl elongationChart;
        private ScatterChartControl altitudeChart;
        private ScatterChartControl oppositionChart;
        private ScatterChartControl moonOffsetChart;
        private ScatterChartControl decAltitudeChart;
        private ObjectClassHistogramControl classHistogram;
        private Obs80FieldHistogramControl discoveryHistogram;
        private Obs80FieldHistogramControl note1Histogram;
        private Obs80FieldHistogramControl note2Histogram;
        private Obs80FieldHistogramControl magBandHistogram;
        private WamoDeltaScatterControl wamoDeltaScatter;
        private WamoDeltaHistogramControl wamoDeltaHistogram;
        private OrbitElementsGridControl orbitElementsGrid;
        private GenericOneDControl genericOneDChart;
        private GenericTwoDControl genericTwoDChart;
        private GenericThreeDControl genericThreeDChart;
        private GenericFourDControl genericFourDChart;
        /// <summary>
        /// Two WebBrowser controls and one WebView2 control are declared side by side, so the
        /// window can hold either browser type.
        /// </summary>
        private WebBrowser celestialBrowser;
        /// <summary>
        /// Fully qualified because no using directive imports the WebView2 namespace.
        /// </summary>
        private Microsoft.Web.WebView2.WinForms.WebView2 aladinWebView;
        private WebBrowser aladinFallbackBrowser;
        private D3CelestialServer celestialServer;
        private string aladinSurvey;
        private StatusStrip status;
        private ToolStripStatusLabel statusText;
        private ToolTip toolTip;
        private FlowLayoutPanel minimizedWindowBar;
        /// <summary>
        /// The Windows Forms timer raises Tick on the UI thread, so its handler can touch controls
        /// directly.
        /// </summary>
        private System.Windows.Forms.Timer blinkTimer;
        private ToolStripMenuItem windowMenu;
        private ToolStripMenuItem graphicsMenu;
        /// <summary>
        /// Booleans here start false and strings start null until assigned.
        /// </summary>
        private bool blinkState;
        private string loadedInputFilePath;
        private string currentInputFileName;
        private bool loadedInputIsObs80File;
        private bool currentObs80IsReducedForAnalysis;
        private ToolStripMenuItem oneDMenuItem;
        private ToolStripMenuItem twoDMenuItem;
        private ToolStripMenuItem threeDMenuItem;
        private ToolStripMenuItem fourDMenuItem;
        private ToolStripMenuItem recentWindowConfigurationsMenuItem;
        private ToolStripMenuItem objectClassMenu;
        private ToolStripMenuItem languageMenu;
        private ContextMenuStrip analysisGridColumnMenu;
        private ToolStripMenuItem germanLanguageMenuItem;
        private ToolStripMenuItem englishLanguageMenuItem;
        private ToolStripMenuItem openMovieMenuItem;
        private ToolStripMenuItem openReportMenuItem;
        private ToolStripMenuItem saveSettingsMenuItem;
        private ToolStripMenuItem recentFilesMenuItem;
        private bool appClosing;
        private bool isLoading;
        private bool suppressMdiMinimizeHandling;
        private AnalysisSettings appSettings;
        /// <summary>
        /// These lists start empty rather than null, so they can be counted or enumerated before
        /// any input is loaded.
        /// </summary>
        private List<ObservationRecord> converted = new List<ObservationRecord>();
        private List<ObservationRecord> gridRecords = new List<ObservationRecord>();
        private List<string> lastObs80Lines = new List<string>();
        private string lastBackgroundReportPath;
        private string lastMoviePath;
        /// <summary>
        /// User-visible German text; as const values they are fixed at compile time, so equality
        /// checks against them must use exactly these strings.
        /// </summary>
        private const string WindowStatusCurrent = "aktuell";
        private const string WindowStatusPending = "wartet auf Aktualisierung";
        private const string WindowStatusHidden = "ausgeblendet";
        /// <summary>
        /// Both limits are compile-time constants; a change needs a rebuild, not a settings edit.
        /// </summary>
        private const int TextPreviewLineLimit = 20000;
        private const int ReportListDisplayLimit = 5000;
        private const string Obs80FileMarker = "[OBS80-Datei geladen. Die Eingabe wird nicht angezeigt, weil Ausgabe und Eingabe bereits OBS80 sind.]";
        private const string ReducedObs80MemoryMarker = "[OBS80-Daten wurden auf Nachtmitten reduziert und werden im Speicher gehalten. Die Eingabe wird nicht vollständig angezeigt.]";
        private string multiStationAltAzWarningFile;
        private string settingsFilePath;
        private Font strikeGridFont;
        /// <summary>
        /// The value -1 is not a valid column index and stands for no sorted column; it starts
        /// paired with SortOrder.None, so both fields describe an unsorted grid.
        /// </summary>
        private int gridSortColumn = -1;
        private SortOrder gridSortOrder = SortOrder.None;
        /// <summary>
        /// Readonly fixes only the dictionary reference, so entries can still be added and removed.
        /// The default string comparer is ordinal and case-sensitive, so keys that differ only in
        /// case are separate entries.
        /// </summary>
        private readonly Dictionary<string, Form> mdiWindows = new Dictionary<string, Form>();
        private readonly Dictionary<string, Rectangle> defaultWindowBounds = new Dictionary<string, Rectangle>();
        private readonly Dictionary<string, string> windowBaseTitles = new Dictionary<string, string>();
        private readonly Dictionary<string, Label> windowTitleLabels = new Dictionary<string, Label>();
        private readonly Dictionary<string, ToolStripMenuItem> windowMenuItems = new Dictionary<string, ToolStripMenuItem>();
        private readonly Dictionary<string, ToolStripMenuItem> graphicsWindowMenuItems = new Dictionary<string, ToolStripMenuItem>();
        private readonly Dictionary<string, Button> minimizedWindowButtons = new Dictionary<string, Button>();
        private readonly Dictionary<string, System.Windows.Forms.Timer> layoutSaveTimers = new Dictionary<string, System.Windows.Forms.Timer>();
        private readonly Dictionary<string, string> windowDataStatus = new Dictionary<string, string>();
        /// <summary>
        /// Values are factories: a Form exists only once its delegate is invoked.
        /// </summary>
        private readonly Dictionary<string, Func<Form>> deferredMdiWindows = new Dictionary<string, Func<Form>>();
        /// <summary>
        /// Unlike the tables above it is not readonly, so the whole dictionary can be swapped for a
        /// new instance.
        /// </summary>
        private Dictionary<string, WindowConfigurationState> startupWindowStates = new Dictionary<string, WindowConfigurationState>();
        /// <summary>
        /// A HashSet holds each key once, so adding the same key twice leaves a single entry.
        /// </summary>
        private readonly HashSet<string> pendingWindowRefresh = new HashSet<string>();
    }
}
