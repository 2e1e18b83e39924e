/*
 * Turns a list of histogram slices into one chart layout and draws it two ways: OnPaint and
 * RenderSvg both call BarModel.Build for the given size. OnPaint then hands the model to Render
 * for GDI+, while RenderSvg writes the same lines, bars and texts as SVG elements. Build fixes
 * every pixel position, margin, grid step and label font size, and the two writers only translate
 * the model, so a layout change belongs in Build alone. Derived controls pass the title to the
 * constructor, set CurrentFileName and supply data through SetSlices, which repaints. Fonts are
 * created per call by ChartFont and BarModel.MakeFonts and disposed by the caller after drawing.
 */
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
    /// Shared base of the fixed histogram charts: a plain double-buffered control that draws its
    /// slices like GenericOneDControl's histogram. The layout is built once as a bar model and
    /// then drawn with GDI+ (screen, DrawToBitmap) or written as SVG, so both show the same.
    /// </summary>
    internal abstract class HistogramChartControl : Control
    {
        /// <summary>
        /// Single shared bar colour, reachable across the assembly; Build itself takes each bar's
        /// colour from its slice.
        /// </summary>
        internal static readonly Color MonoColor = Color.FromArgb(44, 105, 176);
        /// <summary>
        /// Build draws this at the plot's lower left, and only when there are slices.
        /// </summary>
        private const string Footer = "© Chart Author | author@charts.example | www.charts.example/help";
        private readonly string title;
        /// <summary>
        /// Read on every paint and passed to Build, which centres it under the title and moves the
        /// plot down one text line when it is not blank.
        /// </summary>
        protected string CurrentFileName = "";
        /// <summary>
        /// Never null: SetSlices swaps in an empty list for null, so Build and the Slices getter
        /// need no null checks.
        /// </summary>
        private List<HistogramSlice> slices = new List<HistogramSlice>();

        protected HistogramChartControl(string title)
        {
            this.title = title;
            // Double buffering avoids flicker, and ResizeRedraw repaints after every resize,
            // because Build derives the whole layout from the client size.
            DoubleBuffered = true;
            ResizeRedraw = true;
            BackColor = Color.White;
        }

        /// <summary>
        /// Returns the live list, not a copy; changes made through it show only after the next
        /// repaint, since nothing here invalidates.
        /// </summary>
        internal List<HistogramSlice> Slices { get { return slices; } }
        /// <summary>
        /// Replaces the data and requests a repaint; null becomes an empty list, which Build draws
        /// as a bare frame with a no-values note.
        /// </summary>
        protected void SetSlices(List<HistogramSlice> value) { slices = value ?? new List<HistogramSlice>(); Invalidate(); }

        /// <summary>
        /// Draws on ClientRectangle, not on the clip rectangle, so Control.DrawToBitmap gives the
        /// same picture as the screen.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The font is rebuilt from the current height on each paint. For example, a control
            // 500 pixels high gets 500 * 20 / 1000 = 10 points, while a 100 pixel one is first
            // raised to 160 and then clamped from 3.2 up to 6 points.
            using (Font font = ChartFont(ClientSize))
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // Build adds no background shape, so the white fill happens here; RenderSvg writes
                // its own white rect instead.
                using (SolidBrush b = new SolidBrush(Color.White)) g.FillRectangle(b, ClientRectangle);
                // Passing e.Graphics lets Build measure label text with the same device that then
                // draws it.
                Render(g, BarModel.Build(g, ClientRectangle, title, CurrentFileName, slices, font));
            }
        }

        /// <summary>
        /// Same rule as GenericChartControlBase.UpdateScaledFont at 20 permille: height (at least
        /// 160) times 0.02, clamped to 6..16 points.
        /// </summary>
        private static Font ChartFont(Size size) { return new Font("Segoe UI", Math.Max(6f, Math.Min(16f, Math.Max(160, size.Height) * 20 / 1000f))); }

        /// <summary>
        /// Builds the same model as OnPaint for a given size and returns standalone SVG text; it is
        /// static, so no live control is needed.
        /// </summary>
        protected static string RenderSvg(Size size, string title, string fileName, List<HistogramSlice> slices)
        {
            // Sizes below 40 pixels are raised to 40 so the margins and plot keep a usable area,
            // e.g. 0 by 300 becomes 40 by 300.
            size = new Size(Math.Max(40, size.Width), Math.Max(40, size.Height));
            // The 1 by 1 bitmap only supplies a Graphics for text measurement, so label fitting
            // and wrapping in Build use the same GDI+ metrics as on screen.
            using (Bitmap measure = new Bitmap(1, 1))
            using (Graphics g = Graphics.FromImage(measure))
            using (Font font = ChartFont(size))
            {
                // Here slices may be null, unlike in the control, where SetSlices already guards
                // it.
                BarModel m = BarModel.Build(g, new Rectangle(Point.Empty, size), title, fileName, slices ?? new List<HistogramSlice>(), font);
                StringBuilder sb = new StringBuilder();
                // Invariant culture keeps decimal commas out of the numbers, which SVG attributes
                // could not parse.
                string w = size.Width.ToString(CultureInfo.InvariantCulture), h = size.Height.ToString(CultureInfo.InvariantCulture);
                sb.Append("<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"").Append(w).Append("\" height=\"").Append(h).Append("\" viewBox=\"0 0 ").Append(w).Append(' ').Append(h).Append("\" font-family=\"Segoe UI, Arial, sans-serif\">\n");
                sb.Append("<rect x=\"0\" y=\"0\" width=\"").Append(w).Append("\" height=\"").Append(h).Append("\" fill=\"#ffffff\"/>\n");
                // Elements are written in the same order in which Render draws them (lines, then
                // bars, then texts), so later items cover earlier ones the same way in both
                // outputs.
                foreach (BarModel.Line l in m.Lines) sb.Append("<line x1=\"").Append(F(l.X1)).Append("\" y1=\"").Append(F(l.Y1)).Append("\" x2=\"").Append(F(l.X2)).Append("\" y2=\"").Append(F(l.Y2)).Append("\" stroke=\"").Append(Hex(l.Color)).Append("\" stroke-width=\"1\"/>\n");
                // Each bar gets a title child with its label and count, which SVG viewers can show
                // as a tooltip; the label is XML-escaped.
                foreach (BarModel.Bar b in m.Bars) sb.Append("<rect x=\"").Append(F(b.Rect.X)).Append("\" y=\"").Append(F(b.Rect.Y)).Append("\" width=\"").Append(F(b.Rect.Width)).Append("\" height=\"").Append(F(b.Rect.Height)).Append("\" fill=\"").Append(Hex(b.Color)).Append("\"><title>").Append(SecurityElement.Escape(b.Label ?? "")).Append(": ").Append(b.Count.ToString(CultureInfo.InvariantCulture)).Append("</title></rect>\n");
                // The array is indexed by BarModel role, so t.Role picks the matching font; the
                // fonts are disposed after the loop.
                Font[] fonts = m.MakeFonts();
                foreach (BarModel.Text t in m.Texts)
                {
                    // GDI+ places the top of the text box, SVG the baseline: add the ascent.
                    Font f = fonts[t.Role];
                    // Converts points to CSS pixels at 96 per inch, e.g. 10 pt gives 13.33 px.
                    float px = f.SizeInPoints * 96f / 72f;
                    // Scales the family's cell ascent from design units to pixels, which gives the
                    // distance from the GDI+ top-left anchor down to the baseline.
                    float ascent = px * f.FontFamily.GetCellAscent(f.Style) / f.FontFamily.GetEmHeight(f.Style);
                    sb.Append("<text x=\"").Append(F(t.X)).Append("\" y=\"").Append(F(t.Y + ascent)).Append("\" font-size=\"").Append(F(px)).Append("\"");
                    // Only the title role is bold, matching the bold font that MakeFonts creates
                    // at index 1.
                    if (t.Role == BarModel.TitleRole) sb.Append(" font-weight=\"bold\"");
                    // Near needs no attribute because start is the SVG default; Center maps to
                    // middle and Far to end.
                    if (t.Anchor != StringAlignment.Near) sb.Append(" text-anchor=\"").Append(t.Anchor == StringAlignment.Center ? "middle" : "end").Append("\"");
                    sb.Append(" fill=\"").Append(Hex(t.Color)).Append("\">").Append(SecurityElement.Escape(t.Value ?? "")).Append("</text>\n");
                }
                foreach (Font f in fonts) f.Dispose();
                sb.Append("</svg>");
                return sb.ToString();
            }
        }

        /// <summary>
        /// Draws the model in list order: grid and frame lines first, bars over them, then all
        /// texts on top.
        /// </summary>
        private static void Render(Graphics g, BarModel m)
        {
            foreach (BarModel.Line l in m.Lines) using (Pen p = new Pen(l.Color)) g.DrawLine(p, l.X1, l.Y1, l.X2, l.Y2);
            foreach (BarModel.Bar b in m.Bars) using (SolidBrush br = new SolidBrush(b.Color)) g.FillRectangle(br, b.Rect);
            Font[] fonts = m.MakeFonts();
            foreach (BarModel.Text t in m.Texts)
            {
                using (SolidBrush br = new SolidBrush(t.Color))
                {
                    // GDI+ draws text from its left edge, so centred texts move left by half their
                    // measured width and Far texts by the full width; Near texts skip the
                    // measurement.
                    float w = t.Anchor == StringAlignment.Near ? 0 : g.MeasureString(t.Value ?? "", fonts[t.Role]).Width;
                    g.DrawString(t.Value ?? "", fonts[t.Role], br, t.Anchor == StringAlignment.Center ? t.X - w / 2f : t.X - w, t.Y);
                }
            }
            foreach (Font f in fonts) f.Dispose();
        }

        /// <summary>
        /// At most two decimals with trailing zeros dropped, e.g. 12.5f gives 12.5 and 3f gives 3.
        /// </summary>
        private static string F(float v) { return v.ToString("0.##", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Lower-case #rrggbb; alpha is dropped, so a translucent colour is written opaque.
        /// </summary>
        private static string Hex(Color c) { return "#" + c.R.ToString("x2") + c.G.ToString("x2") + c.B.ToString("x2"); }

        /// <summary>
        /// Lines, bars and texts of one histogram in pixel positions. Texts keep GDI+'s top-left
        /// position plus an anchor, so the SVG writer can place them the same way.
        /// </summary>
        private sealed class BarModel
        {
            /// <summary>
            /// Indices into the array that MakeFonts returns: plain base font, bold title font,
            /// fitted label font.
            /// </summary>
            public const int NormalRole = 0, TitleRole = 1, LabelRole = 2;
            public sealed class Line { public float X1, Y1, X2, Y2; public Color Color; }
            public sealed class Bar { public RectangleF Rect; public Color Color; public string Label; public int Count; }
            public sealed class Text { public string Value; public int Role; public float X, Y; public StringAlignment Anchor; public Color Color; }
            public readonly List<Line> Lines = new List<Line>();
            public readonly List<Bar> Bars = new List<Bar>();
            public readonly List<Text> Texts = new List<Text>();
            /// <summary>
            /// The scaled chart font the model was built with; the model does not own it, and
            /// OnPaint and RenderSvg dispose it after drawing.
            /// </summary>
            public Font BaseFont;
            /// <summary>
            /// Stays 0 when there are no slices, and MakeFonts then falls back to the base font
            /// size for the label role.
            /// </summary>
            public float LabelFontSize;

            /// <summary>Fonts indexed by role; the caller disposes them.</summary>
            public Font[] MakeFonts() { return new[] { new Font(BaseFont, BaseFont.Style), new Font(BaseFont, FontStyle.Bold), new Font(BaseFont.FontFamily, LabelFontSize > 0 ? LabelFontSize : BaseFont.Size, BaseFont.Style) }; }
            private void AddText(string value, int role, float x, float y, StringAlignment anchor, Color color) { Texts.Add(new Text { Value = value, Role = role, X = x, Y = y, Anchor = anchor, Color = color }); }
            private void AddLine(float x1, float y1, float x2, float y2, Color color) { Lines.Add(new Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Color = color }); }

            /// <summary>
            /// Margins, grid and labels follow GenericOneDControl.DrawHistogram (linear axis): the
            /// top of the axis is NiceMax of the largest count, labels share one font that fits 80%
            /// of a bar slot, and each bar carries its count above it.
            /// </summary>
            public static BarModel Build(Graphics g, Rectangle bounds, string title, string fileName, List<HistogramSlice> slices, Font font)
            {
                BarModel m = new BarModel { BaseFont = font };
                // Dark gray is used for the plot frame, light gray for the horizontal grid lines.
                Color axis = Color.FromArgb(90, 90, 90), grid = Color.FromArgb(225, 225, 225);
                // This font is only used for its Height, to reserve the title row; the drawn title
                // font comes from MakeFonts.
                using (Font titleFont = new Font(font, FontStyle.Bold))
                {
                    m.AddText(title ?? "", TitleRole, bounds.Left + 8, bounds.Top + 8, StringAlignment.Near, Color.Black);
                    // First free row below the title, e.g. bounds.Top 0 and a bold font 20 pixels
                    // high give 30.
                    int top = bounds.Top + 8 + titleFont.Height + 2;
                    // With a file name, the row moves down by one text line plus 4 pixels; without
                    // one, by 4 pixels only.
                    if (!string.IsNullOrWhiteSpace(fileName)) { m.AddText(fileName, NormalRole, bounds.Left + bounds.Width / 2f, top, StringAlignment.Center, Color.Black); top += font.Height + 4; }
                    else top += 4;
                    // Small charts switch to the tighter margin set below so the plot keeps room.
                    bool tight = bounds.Width < 420 || bounds.Height < 260;
                    // Offset of the plot from bounds.Top: the header rows measured above plus a
                    // gap, but never less than a minimum taken from the font heights.
                    int plotTop = tight ? Math.Max(top - bounds.Top + 4, titleFont.Height + font.Height + 8) : Math.Max(top - bounds.Top + 8, titleFont.Height + font.Height * 2 + 12);
                    // Room below the plot for the wrapped bar labels, e.g. a 15 pixel font in a
                    // normal chart gives max(104, 93) = 104.
                    int bottom = tight ? Math.Max(48, font.Height * 3 + 10) : Math.Max(104, font.Height * 5 + 18);
                    // Width for the right-aligned axis values, e.g. a 15 pixel font gives max(58,
                    // 69) = 69 when the layout is not tight.
                    int left = tight ? Math.Max(42, font.Height * 2 + 12) : Math.Max(58, font.Height * 3 + 24);
                    int right = tight ? Math.Max(12, font.Height) : Math.Max(28, font.Height + 12);
                    // Plot width and height never fall below 20 pixels, even when the margins
                    // exceed the bounds.
                    Rectangle plot = new Rectangle(bounds.Left + left, bounds.Top + plotTop, Math.Max(20, bounds.Width - left - right), Math.Max(20, bounds.Height - plotTop - bottom));
                    // NiceMax rounded up to a multiple of 5 (at least 5), so all five grid steps are whole counts.
                    int max = Math.Max(5, (GenericChartControlBase.NiceMax(slices.Count == 0 ? 1 : slices.Max(x => x.Count)) + 4) / 5 * 5);
                    // Six grid lines make five equal steps, and label i shows max * i / 5 as a
                    // whole number, e.g. max 15 gives 0, 3, 6, 9, 12, 15.
                    for (int i = 0; i <= 5; i++)
                    {
                        float y = plot.Bottom - plot.Height * i / 5f;
                        m.AddLine(plot.Left, y, plot.Right, y, grid);
                        // Right-aligned 5 pixels left of the plot and lifted 7 pixels against its
                        // grid line.
                        m.AddText((max * i / 5d).ToString("0", CultureInfo.InvariantCulture), NormalRole, plot.Left - 5, y - 7f, StringAlignment.Far, Color.Black);
                    }
                    // The frame lines are added after the grid, so they are drawn over the grid's
                    // top and bottom lines.
                    m.AddLine(plot.Left, plot.Top, plot.Right, plot.Top, axis); m.AddLine(plot.Right, plot.Top, plot.Right, plot.Bottom, axis);
                    m.AddLine(plot.Left, plot.Bottom, plot.Right, plot.Bottom, axis); m.AddLine(plot.Left, plot.Top, plot.Left, plot.Bottom, axis);
                    // Without slices, the frame and a 0 to 5 axis still appear, with the no-values
                    // note centred in the bounds; this early return also skips the footer.
                    if (slices.Count == 0) { m.AddText("Keine Werte", NormalRole, bounds.Left + bounds.Width / 2f, bounds.Top + bounds.Height / 2f, StringAlignment.Center, Color.DimGray); return m; }
                    // Each slice gets an equal slot, e.g. a 600 pixel plot with 4 slices gives 150
                    // pixels per slot and a 120 pixel label width; the label width never drops
                    // below 8.
                    double step = (double)plot.Width / slices.Count; float maxWidth = (float)Math.Max(8, step * 0.8);
                    // The fitted font is disposed when this block ends; only its size is kept, so
                    // MakeFonts can rebuild it for drawing.
                    using (Font labelFont = GenericOneDControl.FitCommonWrappedLabelFont(g, slices, font, maxWidth))
                    {
                        m.LabelFontSize = labelFont.Size;
                        for (int i = 0; i < slices.Count; i++)
                        {
                            // Bar height is count divided by max times the plot height, and
                            // negative counts get height 0; e.g. count 6 with max 15 in a 200
                            // pixel plot gives 80 pixels.
                            double h = plot.Height * (double)Math.Max(0, slices[i].Count) / max;
                            // Bars start 1 pixel into their slot and are 2 pixels narrower (at
                            // least 1 wide), which leaves a 2 pixel gap between neighbours; center
                            // is the slot middle plus the same 1 pixel.
                            float x = (float)(plot.Left + i * step + 1), y = (float)(plot.Bottom - h), center = (float)(plot.Left + i * step + 1 + step / 2);
                            m.Bars.Add(new Bar { Rect = new RectangleF(x, y, Math.Max(1, (float)step - 2), (float)h), Color = slices[i].Color, Label = slices[i].Label, Count = slices[i].Count });
                            // The count sits one label line plus 1 pixel above the bar's top edge.
                            m.AddText(slices[i].Count.ToString(CultureInfo.InvariantCulture), LabelRole, center, y - labelFont.Height - 1, StringAlignment.Center, Color.Black);
                            // A label too wide for maxWidth comes back in several parts, which are
                            // stacked one label line apart under the plot.
                            string[] parts = GenericOneDControl.SplitHistogramLabel(slices[i].Label, maxWidth, g, labelFont);
                            for (int p = 0; p < parts.Length; p++) m.AddText(parts[p], LabelRole, center, plot.Bottom + 4 + p * labelFont.Height, StringAlignment.Center, Color.Black);
                        }
                    }
                    // The footer is inset by half a text line, at least 3 pixels, from the plot's
                    // left and bottom edges.
                    int inset = Math.Max(3, font.Height / 2);
                    m.AddText(Footer, NormalRole, plot.Left + inset, plot.Bottom - font.Height - inset, StringAlignment.Near, Color.DimGray);
                }
                return m;
            }
        }
    }
}
