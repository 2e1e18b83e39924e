/*
 * Paints histogram slices as a pie with a legend straight onto a given Graphics: white background,
 * bold title, slices running clockwise from the top, one legend row per slice with count and
 * percent, and a footer line. When the total of non-negative counts is zero, only a centred
 * no-values note is drawn, with no footer. PaletteColor gives callers a fixed colour cycle for
 * building slices; Draw itself uses each slice's own colour.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;

namespace MpcObsFilmStudio
{
    /// <summary>
    /// Draws histogram slices as a pie with a legend, on the same white background and footer as
    /// the bar histograms.
    /// </summary>
    internal static class HistogramPieRenderer
    {
        private static readonly Color[] Palette =
        {
            Color.FromArgb(44, 105, 176), Color.FromArgb(237, 102, 93), Color.FromArgb(173, 139, 201), Color.FromArgb(106, 204, 101),
            Color.FromArgb(255, 158, 74), Color.FromArgb(109, 204, 218), Color.FromArgb(237, 151, 202), Color.FromArgb(168, 120, 110),
            Color.FromArgb(205, 204, 93), Color.FromArgb(162, 162, 162)
        };

        public static Color PaletteColor(int index)
        {
            // Wraps any index, including negative ones, e.g. 23 gives 3 and -1 gives 9, the last
            // entry.
            return Palette[((index % Palette.Length) + Palette.Length) % Palette.Length];
        }

        public static void Draw(Graphics g, Rectangle bounds, string title, List<HistogramSlice> slices, Font font)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (SolidBrush background = new SolidBrush(Color.White)) g.FillRectangle(background, bounds);
            using (SolidBrush textBrush = new SolidBrush(Color.Black))
            using (SolidBrush grayBrush = new SolidBrush(Color.DimGray))
            using (Font titleFont = new Font(font, FontStyle.Bold))
            {
                g.DrawString(title ?? "", titleFont, textBrush, bounds.Left + 8, bounds.Top + 6);
                int top = bounds.Top + titleFont.Height + 14;
                // Negative counts are treated as zero, so the total matches the sweeps; null
                // slices give a total of 0 and lead to the no-values note.
                int total = slices == null ? 0 : slices.Sum(x => Math.Max(0, x.Count));
                if (total <= 0)
                {
                    SizeF s = g.MeasureString("Keine Werte", font);
                    g.DrawString("Keine Werte", font, grayBrush, bounds.Left + (bounds.Width - s.Width) / 2f, bounds.Top + bounds.Height / 2f);
                    return;
                }
                int legendWidth = Math.Min(bounds.Width / 2, 320);
                // The legend takes half the width, at most 320 pixels. The diameter is the smaller
                // of the remaining width and the height left above the footer band, but at least
                // 20.
                int diameter = Math.Max(20, Math.Min(bounds.Width - legendWidth - 32, bounds.Bottom - top - font.Height * 2 - 12));
                Rectangle pie = new Rectangle(bounds.Left + 16, top, diameter, diameter);
                // GDI+ measures angles clockwise from the positive x axis, so -90 starts at the
                // top; e.g. counts 3 and 1 give sweeps of 270 and 90.
                float start = -90f;
                for (int i = 0; i < slices.Count; i++)
                {
                    float sweep = 360f * Math.Max(0, slices[i].Count) / total;
                    using (SolidBrush b = new SolidBrush(slices[i].Color)) g.FillPie(b, pie, start, sweep);
                    // A white outline separates neighbouring slices.
                    using (Pen p = new Pen(Color.White)) g.DrawPie(p, pie, start, sweep);
                    start += sweep;
                }
                float y = top;
                float legendLeft = pie.Right + 16;
                foreach (HistogramSlice slice in slices)
                {
                    // Rows stop once the next one would reach the two-line footer band; slices
                    // after that get no legend row.
                    if (y + font.Height > bounds.Bottom - font.Height * 2) break;
                    using (SolidBrush b = new SolidBrush(slice.Color)) g.FillRectangle(b, legendLeft, y + 2, font.Height - 4, font.Height - 4);
                    // One decimal in invariant culture, e.g. 1 of 3 gives 33.3.
                    string percent = (100.0 * slice.Count / total).ToString("0.0", CultureInfo.InvariantCulture);
                    g.DrawString((slice.Label ?? "") + ": " + slice.Count.ToString(CultureInfo.InvariantCulture) + " (" + percent + " %)", font, textBrush, legendLeft + font.Height, y);
                    y += font.Height + 2;
                }
                g.DrawString("© Chart Author | author@charts.example | www.charts.example/help", font, grayBrush, bounds.Left + 8, bounds.Bottom - font.Height - 6);
            }
        }
    }
}
