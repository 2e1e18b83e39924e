using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Text;
using System.Windows.Forms;

namespace MpcObsFilmStudio
{
    /// <summary>
    /// Shared core of the scatter charts: range trims in 0..1000 units per axis, mouse zoom and
    /// pan, point sizes from magnitude, class colours and filter, density mode, time build and one
    /// drawing path (Compose) that paints either through GDI+ (screen, DrawToBitmap) or into SVG.
    /// </summary>
    internal abstract class ScatterChartBase : Control
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private const int ThinLimit = 65000;
        private int xLo, xHi = 1000, yLo, yHi = 1000;
        private int[] rememberedView;
        private int pointSizePercent = 100;
        private int fontPermille = 20;
        private double basePointScale = 1;
        private bool useClassColors = true;
        private ObservationObjectClassMask classMask = ObservationObjectClassMask.All;
        private bool densityMode;
        private int densityThreshold = 10000;
        private double magMin = 18, magMax = 23, pixelMin = 2, pixelMax = 8;
        private bool pixelLog, pixelsEqual;
        private string currentFileName = "";
        private int dataVersion;
        private int cachedPointsVersion = -1;
        private List<PlotPoint> cachedPoints;
        private AxisSpec cachedX, cachedY;
        private Timer timeBuildTimer;
        private int timeBuildStart;
        private int timeBuildSeconds = 5;
        private double timeBuildFraction = 1;
        private bool timeBuildActive;
        private Bitmap cachedBitmap;
        private string cachedKey = "";
        private Rectangle lastPlot;
        private Point dragStart;
        private int[] dragTrims;
        /// <summary>
        /// Drawn in place of the points when not empty (e.g. AltAz with several stations).
        /// </summary>
        protected string DisabledMessage = "";

        public event EventHandler RangeTrimChanged;
        public event EventHandler TimeBuildStateChanged;

        protected ScatterChartBase()
        {
            DoubleBuffered = true;
            SetStyle(ControlStyles.ResizeRedraw, true);
            BackColor = Color.White;
        }

        public int XLowerTrim { get { return xLo; } }
        public int XUpperTrim { get { return xHi; } }
        public int YLowerTrim { get { return yLo; } }
        public int YUpperTrim { get { return yHi; } }
        public int PointSizePercent { get { return pointSizePercent; } }
        public bool UseObjectClassColors { get { return useClassColors; } }
        public ObservationObjectClassMask ClassMask { get { return classMask; } }
        public bool TimeBuildActive { get { return timeBuildActive; } }
        /// <summary>
        /// True when UTC lies on an axis; the time build is then off.
        /// </summary>
        public abstract bool UsesUtcAxis { get; }
        public int PlotLeftMargin { get { return CurrentMargins().Left; } }
        public int PlotRightMargin { get { return CurrentMargins().Right; } }
        public int PlotTopMargin { get { return CurrentMargins().Top; } }
        public int PlotBottomReserve { get { return CurrentMargins().Bottom; } }

        protected abstract string ChartTitle { get; }
        protected abstract List<PlotPoint> BuildPoints();
        protected abstract void BuildAxes(List<PlotPoint> points, out AxisSpec x, out AxisSpec y);
        /// <summary>
        /// Everything a subclass draws beyond the base inputs, for the bitmap cache key.
        /// </summary>
        protected virtual string StyleKey { get { return ""; } }
        protected virtual Color GridColor { get { return Color.FromArgb(225, 225, 225); } }
        protected virtual void DrawPlotBackground(IChartCanvas canvas, PlotFrame frame) { }

        public void SetCurrentFileName(string name) { currentFileName = name ?? ""; Invalidate(); }
        public void SetPointSizePercent(int percent) { pointSizePercent = Math.Max(100, Math.Min(700, percent)); Invalidate(); }
        public void SetObjectClassColors(bool enabled) { useClassColors = enabled; Invalidate(); }
        public void SetClassMask(ObservationObjectClassMask mask) { classMask = mask & ObservationObjectClassMask.All; Invalidate(); }
        public void SetClassVisibility(ObservationObjectClass cls, bool visible)
        {
            ObservationObjectClassMask bit = ObjectClassInfo.Mask(cls);
            SetClassMask(visible ? classMask | bit : classMask & ~bit);
        }
        public void SetPointDensityMode(bool enabled, int threshold) { densityMode = enabled; densityThreshold = Math.Max(1, threshold); Invalidate(); }
        public void SetPointMagnitudeScale(double brightMag, double faintMag) { magMin = brightMag; magMax = faintMag; Invalidate(); }
        public void SetPointPixelScale(double pxMin, double pxMax, bool logarithmic, bool equalSize)
        {
            pixelMin = Math.Max(0.5, pxMin);
            pixelMax = Math.Max(pixelMin, pxMax);
            pixelLog = logarithmic;
            pixelsEqual = equalSize;
            Invalidate();
        }
        /// <summary>
        /// Font size in permille of the chart height (8..80, as GenericChartControlBase), and the
        /// base point factor (1 = the pixel sizes from the settings).
        /// </summary>
        public void SetGuiScale(int fontPermilleValue, double movieBasePointPermille)
        {
            fontPermille = Math.Max(8, Math.Min(80, fontPermilleValue));
            basePointScale = movieBasePointPermille > 0 && !double.IsInfinity(movieBasePointPermille) ? Math.Max(0.1, Math.Min(10, movieBasePointPermille)) : 1;
            Invalidate();
        }

        /// <summary>
        /// Set by the range sliders; no RangeTrimChanged, the caller already knows.
        /// </summary>
        public void SetRangeTrim(int xLower, int xUpper, int yLower, int yUpper)
        {
            NormalizeTrim(xLower, xUpper, out xLo, out xHi);
            NormalizeTrim(yLower, yUpper, out yLo, out yHi);
            Invalidate();
        }
        public void RememberView() { rememberedView = new[] { xLo, xHi, yLo, yHi }; }
        public void ResetView() { SetTrimsFromChart(0, 1000, 0, 1000); }

        /// <summary>
        /// Turns a trim position into axis text: the tooltip form names the axis.
        /// </summary>
        public string FormatRangeSliderValue(bool isX, int value)
        {
            AxisSpec axis = Axis(isX);
            double span = axis.Max - axis.Min;
            return axis.Title + ": " + FormatAxisValue(axis, TrimToValue(axis, value), span / 100.0, true);
        }
        public string FormatRangeSliderLabel(bool isX, int value)
        {
            AxisSpec axis = Axis(isX);
            return FormatAxisValue(axis, TrimToValue(axis, value), (axis.Max - axis.Min) / 10.0, false);
        }

        public void SetTimeBuildDurationSeconds(int seconds) { timeBuildSeconds = Math.Max(1, Math.Min(600, seconds)); }
        /// <summary>
        /// Starts or stops the animation that shows the points in the order they were observed.
        /// </summary>
        public void ToggleTimeBuild()
        {
            if (timeBuildActive) { StopTimeBuild(); return; }
            if (UsesUtcAxis) return;
            if (timeBuildTimer == null)
            {
                timeBuildTimer = new Timer { Interval = 40 };
                timeBuildTimer.Tick += delegate
                {
                    double fraction = (Environment.TickCount - timeBuildStart) / (timeBuildSeconds * 1000.0);
                    if (fraction >= 1) StopTimeBuild();
                    else { timeBuildFraction = Math.Max(0, fraction); Invalidate(); }
                };
            }
            timeBuildActive = true;
            timeBuildFraction = 0;
            timeBuildStart = Environment.TickCount;
            timeBuildTimer.Start();
            Invalidate();
            if (TimeBuildStateChanged != null) TimeBuildStateChanged(this, EventArgs.Empty);
        }
        private void StopTimeBuild()
        {
            if (timeBuildTimer != null) timeBuildTimer.Stop();
            timeBuildActive = false;
            timeBuildFraction = 1;
            Invalidate();
            if (TimeBuildStateChanged != null) TimeBuildStateChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// The chart as SVG at the control size (1000 x 720 while it has none). Needs no window
        /// handle, so it runs off screen on a worker thread.
        /// </summary>
        public string ToSvg()
        {
            int w = Width > 0 ? Width : 1000;
            int h = Height > 0 ? Height : 720;
            using (SvgCanvas svg = new SvgCanvas(w, h))
            {
                Compose(svg, new Rectangle(0, 0, w, h));
                return svg.ToString();
            }
        }

        /// <summary>
        /// Subclasses call this when their records or anything that changes the point values
        /// changes; points and axes are rebuilt on the next use.
        /// </summary>
        protected void DataChanged() { dataVersion++; Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Rectangle r = ClientRectangle;
            if (r.Width <= 0 || r.Height <= 0) return;
            string key = CacheKey(r.Size);
            if (cachedBitmap == null || cachedKey != key)
            {
                Bitmap bitmap = new Bitmap(r.Width, r.Height);
                using (Graphics g = Graphics.FromImage(bitmap))
                using (GdiCanvas canvas = new GdiCanvas(g))
                {
                    Compose(canvas, new Rectangle(0, 0, r.Width, r.Height));
                }
                Bitmap old = cachedBitmap;
                cachedBitmap = bitmap;
                cachedKey = key;
                if (old != null) old.Dispose();
            }
            e.Graphics.DrawImageUnscaled(cachedBitmap, 0, 0);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (CanFocus) Focus();
            if (e.Button == MouseButtons.Right)
            {
                if (rememberedView != null) SetTrimsFromChart(rememberedView[0], rememberedView[1], rememberedView[2], rememberedView[3]);
                return;
            }
            if (e.Button == MouseButtons.Left && lastPlot.Contains(e.Location))
            {
                dragStart = e.Location;
                dragTrims = new[] { xLo, xHi, yLo, yHi };
            }
        }

        /// <summary>
        /// Dragging moves the visible window inside the full range without changing its width.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (dragTrims == null || (e.Button & MouseButtons.Left) == 0 || lastPlot.Width <= 0 || lastPlot.Height <= 0) return;
            double dx = (e.X - dragStart.X) / (double)lastPlot.Width * (dragTrims[1] - dragTrims[0]);
            double dy = (e.Y - dragStart.Y) / (double)lastPlot.Height * (dragTrims[3] - dragTrims[2]);
            if (!Axis(true).Reversed) dx = -dx;
            int nx = ShiftWindow(dragTrims[0], dragTrims[1], dx);
            int ny = ShiftWindow(dragTrims[2], dragTrims[3], dy);
            if (nx != xLo || ny != yLo) SetTrimsFromChart(nx, nx + dragTrims[1] - dragTrims[0], ny, ny + dragTrims[3] - dragTrims[2]);
        }

        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); dragTrims = null; }

        /// <summary>
        /// One wheel notch zooms both axes by 0.8 (in) or 1.25 (out) around the mouse position.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            if (!lastPlot.Contains(e.Location) || e.Delta == 0) return;
            double factor = e.Delta > 0 ? 0.8 : 1.25;
            double fx = (e.X - lastPlot.Left) / (double)Math.Max(1, lastPlot.Width);
            if (Axis(true).Reversed) fx = 1 - fx;
            double fy = (lastPlot.Bottom - e.Y) / (double)Math.Max(1, lastPlot.Height);
            int nxLo, nxHi, nyLo, nyHi;
            ZoomWindow(xLo, xHi, fx, factor, out nxLo, out nxHi);
            ZoomWindow(yLo, yHi, fy, factor, out nyLo, out nyHi);
            SetTrimsFromChart(nxLo, nxHi, nyLo, nyHi);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (timeBuildTimer != null) { timeBuildTimer.Stop(); timeBuildTimer.Dispose(); timeBuildTimer = null; }
                if (cachedBitmap != null) { cachedBitmap.Dispose(); cachedBitmap = null; }
            }
            base.Dispose(disposing);
        }

        private void SetTrimsFromChart(int xLower, int xUpper, int yLower, int yUpper)
        {
            SetRangeTrim(xLower, xUpper, yLower, yUpper);
            if (RangeTrimChanged != null) RangeTrimChanged(this, EventArgs.Empty);
        }

        private static void NormalizeTrim(int lower, int upper, out int lo, out int hi)
        {
            lo = Math.Max(0, Math.Min(999, Math.Min(lower, upper)));
            hi = Math.Max(lo + 1, Math.Min(1000, Math.Max(lower, upper)));
        }

        private static int ShiftWindow(int lo, int hi, double delta)
        {
            return (int)Math.Round(Math.Max(0, Math.Min(1000 - (hi - lo), lo + delta)));
        }

        /// <summary>
        /// The point under the mouse (fraction f of the window) stays in place; the window is at
        /// least 10 units wide and stays inside 0..1000.
        /// </summary>
        private static void ZoomWindow(int lo, int hi, double f, double factor, out int newLo, out int newHi)
        {
            double anchor = lo + f * (hi - lo);
            double width = Math.Max(10, Math.Min(1000, (hi - lo) * factor));
            double start = Math.Max(0, Math.Min(1000 - width, anchor - f * width));
            newLo = (int)Math.Round(start);
            newHi = (int)Math.Round(start + width);
        }

        private AxisSpec Axis(bool isX)
        {
            EnsurePoints();
            return isX ? cachedX : cachedY;
        }

        private List<PlotPoint> EnsurePoints()
        {
            if (cachedPoints == null || cachedPointsVersion != dataVersion)
            {
                List<PlotPoint> points = BuildPoints() ?? new List<PlotPoint>();
                AxisSpec x, y;
                BuildAxes(points, out x, out y);
                cachedPoints = points;
                cachedX = x;
                cachedY = y;
                cachedPointsVersion = dataVersion;
            }
            return cachedPoints;
        }

        private static double TrimToValue(AxisSpec axis, int trim) { return axis.Min + (axis.Max - axis.Min) * trim / 1000.0; }

        private string CacheKey(Size size)
        {
            return string.Join("|", new string[]
            {
                dataVersion.ToString(Inv), size.Width.ToString(Inv), size.Height.ToString(Inv),
                xLo.ToString(Inv), xHi.ToString(Inv), yLo.ToString(Inv), yHi.ToString(Inv),
                pointSizePercent.ToString(Inv), fontPermille.ToString(Inv), basePointScale.ToString("R", Inv),
                useClassColors ? "c" : "m", ((int)classMask).ToString(Inv), densityMode ? densityThreshold.ToString(Inv) : "-",
                magMin.ToString("R", Inv), magMax.ToString("R", Inv), pixelMin.ToString("R", Inv), pixelMax.ToString("R", Inv),
                pixelLog ? "l" : "n", pixelsEqual ? "e" : "v", currentFileName, DisabledMessage ?? "",
                timeBuildActive ? timeBuildFraction.ToString("0.0000", Inv) : "-", StyleKey
            });
        }

        /// <summary>
        /// Font size like GenericChartControlBase.UpdateScaledFont: height (at least 160) times the
        /// permille, clamped to 6..16 points.
        /// </summary>
        private Font ChartFont(int height)
        {
            return new Font("Segoe UI", Math.Max(6f, Math.Min(16f, Math.Max(160, height) * fontPermille / 1000f)));
        }

        private Padding CurrentMargins()
        {
            using (Font font = ChartFont(Height))
            using (Font titleFont = new Font(font, FontStyle.Bold))
            {
                return PlotMargins(font, titleFont);
            }
        }

        /// <summary>
        /// The top always reserves the file name line, so the Y slider stays aligned when a file
        /// is loaded later.
        /// </summary>
        private static Padding PlotMargins(Font font, Font titleFont)
        {
            int top = 8 + titleFont.Height + 2 + font.Height + 4 + 6;
            return new Padding(Math.Max(60, font.Height * 4 + 8), top, 34, Math.Max(70, font.Height * 3 + 24));
        }

        /// <summary>
        /// psize as in the RA/DEC film: t = (magMax - mag) / (magMax - magMin) in 0..1 gives the
        /// diameter between the small and large pixel size, linear or logarithmic; equal size or a
        /// missing magnitude gives the small size.
        /// </summary>
        private double PointDiameter(double? mag)
        {
            double min = pixelMin;
            double max = pixelsEqual ? pixelMin : pixelMax;
            if (pixelsEqual || !mag.HasValue) return min;
            double t = (magMax - mag.Value) / Math.Max(0.000001, magMax - magMin);
            t = Math.Max(0, Math.Min(1, t));
            return pixelLog && max > min ? min * Math.Pow(max / min, t) : min + t * (max - min);
        }

        private Color PointColor(ObservationObjectClass cls) { return useClassColors ? ObjectClassInfo.Color(cls) : Color.FromArgb(30, 95, 170); }

        /// <summary>
        /// The single drawing path of screen, DrawToBitmap and SVG: background, header, plot
        /// background, grid, frame, points (or the message), axis titles and footer.
        /// </summary>
        private void Compose(IChartCanvas c, Rectangle bounds)
        {
            List<PlotPoint> points = EnsurePoints();
            AxisSpec ax = cachedX, ay = cachedY;
            using (Font font = ChartFont(bounds.Height))
            using (Font titleFont = new Font(font, FontStyle.Bold))
            {
                c.Fill(Color.White, bounds.Left, bounds.Top, bounds.Width, bounds.Height, null);
                c.Text(ChartTitle, titleFont, Color.Black, bounds.Left + 8, bounds.Top + 8, 0, false);
                if (!string.IsNullOrWhiteSpace(currentFileName)) c.Text(currentFileName, font, Color.Black, bounds.Left + bounds.Width / 2f, bounds.Top + 8 + titleFont.Height + 2, 1, false);
                Padding m = PlotMargins(font, titleFont);
                Rectangle plot = new Rectangle(bounds.Left + m.Left, bounds.Top + m.Top, Math.Max(20, bounds.Width - m.Left - m.Right), Math.Max(20, bounds.Height - m.Top - m.Bottom));
                lastPlot = plot;
                PlotFrame frame = new PlotFrame(plot, TrimToValue(ax, xLo), TrimToValue(ax, xHi), TrimToValue(ay, yLo), TrimToValue(ay, yHi), ax.Reversed);
                DrawPlotBackground(c, frame);
                float tickWidth = DrawGrid(c, frame, font, ax, ay);
                c.Frame(Color.FromArgb(90, 90, 90), plot, "plot");

                string message = !string.IsNullOrEmpty(DisabledMessage) ? DisabledMessage : points.Count == 0 ? "Keine auswertbaren Punkte" : "";
                if (message.Length > 0) c.Text(message, font, Color.DimGray, plot.Left + plot.Width / 2f, plot.Top + plot.Height / 2f - font.Height / 2f, 1, false);
                else DrawPoints(c, frame, points, font);

                c.Text(ax.Title, font, Color.Black, plot.Left + plot.Width / 2f, plot.Bottom + font.Height + 10, 1, false);
                c.Text(ay.Title, font, Color.Black, Math.Max(font.Height / 2f + 6, plot.Left - tickWidth - 5 - font.Height / 2f - 6), plot.Top + plot.Height / 2f, 1, true);
                c.Text("© Sample Maker | info@sample-maker.example | www.sample-maker.example/app", font, Color.DimGray, plot.Left + 4, plot.Bottom - 18, 0, false);
            }
        }

        /// <summary>
        /// Grid lines and tick labels, X with about seven intervals (five for dates) and Y with
        /// about six, fewer where the labels would not fit. Returns the widest Y label for placing
        /// the rotated Y title.
        /// </summary>
        private float DrawGrid(IChartCanvas c, PlotFrame f, Font font, AxisSpec ax, AxisSpec ay)
        {
            Color grid = GridColor;
            double spanX = f.X1 - f.X0, spanY = f.Y1 - f.Y0;
            double fitX = f.Plot.Width / (c.Measure(FormatAxisValue(ax, f.X1, spanX, false), font).Width + 10);
            double stepX = AxisStep(ax, spanX / Math.Max(1.0, Math.Min(ax.Utc ? 5.0 : 7.0, fitX)));
            for (double t = Math.Ceiling(f.X0 / stepX) * stepX; t <= f.X1 + stepX * 0.001; t += stepX)
            {
                float x = f.MapX(t);
                c.Line(grid, x, f.Plot.Top, x, f.Plot.Bottom);
                c.Text(FormatAxisValue(ax, t, spanX, false), font, Color.Black, x, f.Plot.Bottom + 4, 1, false);
            }
            float widest = 0;
            double stepY = AxisStep(ay, spanY / Math.Max(1.0, Math.Min(6.0, f.Plot.Height / (font.Height * 1.5))));
            for (double t = Math.Ceiling(f.Y0 / stepY) * stepY; t <= f.Y1 + stepY * 0.001; t += stepY)
            {
                float y = f.MapY(t);
                string label = FormatAxisValue(ay, t, spanY, false);
                c.Line(grid, f.Plot.Left, y, f.Plot.Right, y);
                c.Text(label, font, Color.Black, f.Plot.Left - 5, y - font.Height / 2f, 2, false);
                widest = Math.Max(widest, c.Measure(label, font).Width);
            }
            return widest;
        }

        /// <summary>
        /// Visible points are those of a shown class, inside the trimmed ranges and, during the
        /// time build, observed up to the current cut. Above the density threshold they become
        /// small density squares, otherwise dots thinned to about 65000.
        /// </summary>
        private void DrawPoints(IChartCanvas c, PlotFrame f, List<PlotPoint> points, Font font)
        {
            double cut = double.PositiveInfinity;
            if (timeBuildActive)
            {
                double tMin = double.PositiveInfinity, tMax = double.NegativeInfinity;
                foreach (PlotPoint p in points) if (!double.IsNaN(p.Time)) { tMin = Math.Min(tMin, p.Time); tMax = Math.Max(tMax, p.Time); }
                cut = tMin <= tMax ? tMin + (tMax - tMin) * timeBuildFraction : double.NegativeInfinity;
                if (cut > double.NegativeInfinity)
                {
                    string text = "Zeitaufbau bis " + DateTime.FromOADate(cut).ToString("dd.MM.yyyy HH:mm", Inv) + " UTC";
                    c.Text(text, font, Color.DimGray, f.Plot.Right - 4, f.Plot.Top + 4, 2, false);
                }
            }
            ObservationObjectClassMask mask = classMask;
            List<PlotPoint> shown = new List<PlotPoint>();
            foreach (PlotPoint p in points)
            {
                if ((mask & ObjectClassInfo.Mask(p.Class)) == 0 || !f.Contains(p.X, p.Y)) continue;
                if (timeBuildActive && !(p.Time <= cut)) continue;
                shown.Add(p);
            }
            if (densityMode && shown.Count > densityThreshold)
            {
                DrawDensity(c, f, shown);
                return;
            }
            int step = Math.Max(1, (int)Math.Ceiling(shown.Count / (double)ThinLimit));
            double scale = pointSizePercent / 100.0 * basePointScale;
            for (int i = 0; i < shown.Count; i += step)
            {
                PlotPoint p = shown[i];
                c.Dot(PointColor(p.Class), f.MapX(p.X), f.MapY(p.Y), (float)Math.Max(0.5, PointDiameter(p.Mag) * scale / 2), "pt");
            }
        }

        /// <summary>
        /// 3 px cells; each filled cell takes the colour of its most frequent class and an opacity
        /// growing with the logarithm of its count, so overlaps show without shadows.
        /// </summary>
        private void DrawDensity(IChartCanvas c, PlotFrame f, List<PlotPoint> shown)
        {
            const int cell = 3;
            Dictionary<long, int[]> cells = new Dictionary<long, int[]>();
            foreach (PlotPoint p in shown)
            {
                long key = ((long)((f.MapX(p.X) - f.Plot.Left) / cell) << 32) | (uint)(int)((f.MapY(p.Y) - f.Plot.Top) / cell);
                int[] counts;
                if (!cells.TryGetValue(key, out counts)) cells[key] = counts = new int[ObjectClassInfo.Classes.Length + 1];
                counts[0]++;
                counts[1 + Array.IndexOf(ObjectClassInfo.Classes, p.Class)]++;
            }
            double maxLog = Math.Log(1 + cells.Values.Max(x => x[0]));
            foreach (KeyValuePair<long, int[]> pair in cells)
            {
                int best = 1;
                for (int i = 2; i < pair.Value.Length; i++) if (pair.Value[i] > pair.Value[best]) best = i;
                Color color = PointColor(ObjectClassInfo.Classes[best - 1]);
                int alpha = (int)(110 + 145 * Math.Log(1 + pair.Value[0]) / Math.Max(0.0001, maxLog));
                c.Fill(Color.FromArgb(Math.Min(255, alpha), color), f.Plot.Left + (int)(pair.Key >> 32) * cell, f.Plot.Top + (int)(pair.Key & 0xffffffff) * cell, cell, cell, "dens");
            }
        }

        /// <summary>
        /// Steps of 1, 2, 5 times a power of ten; hour axes prefer 2, 3, 6, 12 h and degree axes
        /// 15, 30, 45, 90, 180 degrees once the raw step is large.
        /// </summary>
        private static double AxisStep(AxisSpec axis, double raw)
        {
            double[] preferred = axis.Steps == AxisSteps.Hours && raw > 1 ? new double[] { 2, 3, 6, 12 } : axis.Steps == AxisSteps.Degrees && raw > 10 ? new double[] { 15, 30, 45, 90, 180 } : null;
            if (preferred != null) foreach (double p in preferred) if (p >= raw) return p;
            // Log axes step whole decades once the range spans about two of them.
            if (axis.Log && raw > 0.3) raw = Math.Max(1, raw);
            return GenericChartControlBase.NiceStep(raw);
        }

        /// <summary>
        /// Dates by span as the generic charts show them (year, date, or day and time; the precise
        /// form for slider tooltips), log axes as 10^value, numbers with decimals by span.
        /// </summary>
        private static string FormatAxisValue(AxisSpec axis, double value, double span, bool precise)
        {
            if (axis.Utc)
            {
                try
                {
                    DateTime dt = DateTime.FromOADate(value);
                    if (precise) return dt.ToString("dd.MM.yyyy HH:mm", Inv);
                    return dt.ToString(span > 370 ? "yyyy" : span > 32 ? "dd.MM.yy" : "dd.MM HH:mm", Inv);
                }
                catch (ArgumentException) { }
            }
            if (axis.Log)
            {
                double v = Math.Pow(10, value);
                return v.ToString(v < 1 ? "0.###" : v < 10 ? "0.#" : "0", Inv);
            }
            double abs = Math.Abs(span);
            int decimals = abs <= 0 || double.IsNaN(abs) || double.IsInfinity(abs) ? 2 : abs < 0.01 ? 5 : abs < 0.1 ? 4 : abs < 1 ? 3 : abs < 10 ? 2 : abs < 100 ? 1 : 0;
            if (Math.Abs(value) < span * 1e-9) value = 0;
            return value.ToString(decimals <= 0 ? "0" : "0." + new string('#', decimals), Inv);
        }

        /// <summary>
        /// Full axis range from the data with 5 % padding (a flat range widens by 0.5 each side),
        /// or symmetric around zero for offsets; 0..1 without data.
        /// </summary>
        protected static AxisSpec DataAxis(string title, IEnumerable<double> values, bool symmetric, bool utc, bool log)
        {
            double min = double.PositiveInfinity, max = double.NegativeInfinity;
            foreach (double v in values) { min = Math.Min(min, v); max = Math.Max(max, v); }
            if (min > max) { min = 0; max = 1; }
            else if (symmetric) { double a = Math.Max(Math.Max(Math.Abs(min), Math.Abs(max)) * 1.05, 1); min = -a; max = a; }
            else if (max - min < 0.0000001) { min -= 0.5; max += 0.5; }
            else { double pad = (max - min) * 0.05; min -= pad; max += pad; }
            return new AxisSpec { Title = title, Min = min, Max = max, Utc = utc, Log = log, Steps = symmetric ? AxisSteps.Degrees : AxisSteps.Plain };
        }

        protected static AxisSpec FixedAxis(string title, double min, double max, AxisSteps steps, bool reversed)
        {
            return new AxisSpec { Title = title, Min = min, Max = max, Steps = steps, Reversed = reversed };
        }

        protected enum AxisSteps { Plain, Hours, Degrees }

        /// <summary>
        /// Full (untrimmed) range and style of one axis; Reversed runs the X axis right to left.
        /// </summary>
        protected sealed class AxisSpec
        {
            public string Title;
            public double Min;
            public double Max;
            public bool Utc;
            public bool Log;
            public bool Reversed;
            public AxisSteps Steps;
        }

        /// <summary>
        /// One record in axis units; Time is the OLE date of the observation or NaN.
        /// </summary>
        protected struct PlotPoint
        {
            public double X;
            public double Y;
            public double Time;
            public double? Mag;
            public ObservationObjectClass Class;
        }

        /// <summary>
        /// The plot rectangle with the visible (trimmed) value ranges and the value-to-pixel maps.
        /// </summary>
        protected sealed class PlotFrame
        {
            public readonly Rectangle Plot;
            public readonly double X0, X1, Y0, Y1;
            private readonly bool reverseX;
            public PlotFrame(Rectangle plot, double x0, double x1, double y0, double y1, bool reverseX)
            {
                Plot = plot; X0 = x0; X1 = x1; Y0 = y0; Y1 = y1; this.reverseX = reverseX;
            }
            public bool Contains(double x, double y) { return x >= X0 && x <= X1 && y >= Y0 && y <= Y1; }
            public float MapX(double v)
            {
                float f = (float)((v - X0) / (X1 - X0) * Plot.Width);
                return reverseX ? Plot.Right - f : Plot.Left + f;
            }
            public float MapY(double v) { return Plot.Bottom - (float)((v - Y0) / (Y1 - Y0) * Plot.Height); }
        }

        /// <summary>
        /// Drawing target of Compose. Text is placed like Graphics.DrawString (y is the top of the
        /// line); align 0 left, 1 centre, 2 right; vertical text is turned -90 degrees and centred
        /// on (x, y). role names the SVG class of the element ("pt" for data points).
        /// </summary>
        protected interface IChartCanvas
        {
            SizeF Measure(string text, Font font);
            void Fill(Color color, float x, float y, float w, float h, string role);
            void Frame(Color color, Rectangle r, string role);
            void Line(Color color, float x1, float y1, float x2, float y2);
            void Dot(Color color, float cx, float cy, float r, string role);
            void Text(string text, Font font, Color color, float x, float y, int align, bool vertical);
        }

        private sealed class GdiCanvas : IChartCanvas, IDisposable
        {
            private readonly Graphics g;
            private readonly Dictionary<int, SolidBrush> brushes = new Dictionary<int, SolidBrush>();
            public GdiCanvas(Graphics g) { this.g = g; g.SmoothingMode = SmoothingMode.AntiAlias; }
            private SolidBrush Brush(Color color)
            {
                SolidBrush b;
                if (!brushes.TryGetValue(color.ToArgb(), out b)) brushes[color.ToArgb()] = b = new SolidBrush(color);
                return b;
            }
            public SizeF Measure(string text, Font font) { return g.MeasureString(text ?? "", font); }
            public void Fill(Color color, float x, float y, float w, float h, string role) { g.FillRectangle(Brush(color), x, y, w, h); }
            public void Frame(Color color, Rectangle r, string role) { using (Pen p = new Pen(color)) g.DrawRectangle(p, r); }
            public void Line(Color color, float x1, float y1, float x2, float y2) { using (Pen p = new Pen(color)) g.DrawLine(p, x1, y1, x2, y2); }
            public void Dot(Color color, float cx, float cy, float r, string role) { g.FillEllipse(Brush(color), cx - r, cy - r, r * 2, r * 2); }
            public void Text(string text, Font font, Color color, float x, float y, int align, bool vertical)
            {
                SizeF s = Measure(text, font);
                if (!vertical)
                {
                    g.DrawString(text ?? "", font, Brush(color), align == 1 ? x - s.Width / 2f : align == 2 ? x - s.Width : x, y);
                    return;
                }
                Matrix saved = g.Transform;
                try
                {
                    g.TranslateTransform(x, y);
                    g.RotateTransform(-90);
                    g.DrawString(text ?? "", font, Brush(color), -s.Width / 2f, -s.Height / 2f);
                }
                finally
                {
                    g.Transform = saved;
                }
            }
            public void Dispose() { foreach (SolidBrush b in brushes.Values) b.Dispose(); brushes.Clear(); }
        }

        /// <summary>
        /// Writes SVG elements; text is measured on its own 1x1 bitmap, so no screen or window
        /// handle is needed. Numbers use the invariant culture.
        /// </summary>
        private sealed class SvgCanvas : IChartCanvas, IDisposable
        {
            private readonly StringBuilder sb = new StringBuilder();
            private readonly Bitmap measureBitmap = new Bitmap(1, 1);
            private readonly Graphics mg;
            public SvgCanvas(int width, int height)
            {
                mg = Graphics.FromImage(measureBitmap);
                sb.Append("<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"").Append(width.ToString(Inv)).Append("\" height=\"").Append(height.ToString(Inv))
                  .Append("\" viewBox=\"0 0 ").Append(width.ToString(Inv)).Append(' ').Append(height.ToString(Inv)).Append("\" font-family=\"Segoe UI, Arial, sans-serif\">\n");
            }
            private static string N(double v) { return v.ToString("0.##", Inv); }
            private static string Paint(string attribute, Color c)
            {
                string s = attribute + "=\"#" + c.R.ToString("x2") + c.G.ToString("x2") + c.B.ToString("x2") + "\"";
                return c.A < 255 ? s + " " + attribute + "-opacity=\"" + (c.A / 255.0).ToString("0.###", Inv) + "\"" : s;
            }
            private static string Role(string role) { return string.IsNullOrEmpty(role) ? "" : " class=\"" + role + "\""; }
            public SizeF Measure(string text, Font font) { return mg.MeasureString(text ?? "", font); }
            public void Fill(Color color, float x, float y, float w, float h, string role)
            {
                sb.Append("<rect").Append(Role(role)).Append(" x=\"").Append(N(x)).Append("\" y=\"").Append(N(y)).Append("\" width=\"").Append(N(w)).Append("\" height=\"").Append(N(h)).Append("\" ").Append(Paint("fill", color)).Append("/>\n");
            }
            public void Frame(Color color, Rectangle r, string role)
            {
                sb.Append("<rect").Append(Role(role)).Append(" x=\"").Append(N(r.X)).Append("\" y=\"").Append(N(r.Y)).Append("\" width=\"").Append(N(r.Width)).Append("\" height=\"").Append(N(r.Height)).Append("\" fill=\"none\" ").Append(Paint("stroke", color)).Append("/>\n");
            }
            public void Line(Color color, float x1, float y1, float x2, float y2)
            {
                sb.Append("<line x1=\"").Append(N(x1)).Append("\" y1=\"").Append(N(y1)).Append("\" x2=\"").Append(N(x2)).Append("\" y2=\"").Append(N(y2)).Append("\" ").Append(Paint("stroke", color)).Append("/>\n");
            }
            public void Dot(Color color, float cx, float cy, float r, string role)
            {
                sb.Append("<circle").Append(Role(role)).Append(" cx=\"").Append(N(cx)).Append("\" cy=\"").Append(N(cy)).Append("\" r=\"").Append(N(r)).Append("\" ").Append(Paint("fill", color)).Append("/>\n");
            }
            /// <summary>
            /// The baseline sits one cell ascent below the line top; GDI's side padding of about a
            /// sixth of the size is kept for left and right aligned text.
            /// </summary>
            public void Text(string text, Font font, Color color, float x, float y, int align, bool vertical)
            {
                float px = font.SizeInPoints * mg.DpiY / 72f;
                float ascent = px * font.FontFamily.GetCellAscent(font.Style) / font.FontFamily.GetEmHeight(font.Style);
                float pad = px / 6f;
                string anchor = vertical || align == 1 ? "middle" : align == 2 ? "end" : "start";
                float tx = vertical || align == 1 ? x : align == 2 ? x - pad : x + pad;
                float ty = vertical ? y - font.GetHeight(mg) / 2f + ascent : y + ascent;
                sb.Append("<text x=\"").Append(N(tx)).Append("\" y=\"").Append(N(ty)).Append("\" font-size=\"").Append(N(px)).Append('"');
                if (font.Bold) sb.Append(" font-weight=\"bold\"");
                if (anchor != "start") sb.Append(" text-anchor=\"").Append(anchor).Append('"');
                if (vertical) sb.Append(" transform=\"rotate(-90 ").Append(N(x)).Append(' ').Append(N(y)).Append(")\"");
                sb.Append(' ').Append(Paint("fill", color)).Append('>').Append(SecurityElement.Escape(text)).Append("</text>\n");
            }
            public override string ToString() { return sb.ToString() + "</svg>\n"; }
            public void Dispose() { mg.Dispose(); measureBitmap.Dispose(); }
        }
    }
}
