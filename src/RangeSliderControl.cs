/*
 * A WinForms control that holds a lower and an upper integer bound within Minimum..Maximum, and
 * lets the user set them with two thumbs on a horizontal or vertical rail. Every change of value
 * goes through SetValues, which clamps, keeps lower at or below upper, repaints and raises
 * ValueChanged. The mouse handlers hit-test the thumbs in pixel space, and MoveThumb turns the
 * pointer position back into a value with PixelToValue, the inverse of ValueToPixel. Both rebuild
 * the rail from TrackRectangle on each call, so they follow resizing. The three thumb fields share
 * one code (0 none, 1 lower, 2 upper), which painting reads to choose pens, radius and halo.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;
namespace MpcObsFilmStudio
{
    internal sealed class RangeSliderControl : Control
    {
        private int lowerValue;
        /// <summary>
        /// Starts at 1000 so that the constructor's LowerValue = 0 call, SetValues(0, 1000), finds
        /// nothing changed and returns without raising the event.
        /// </summary>
        private int upperValue = 1000;
        private int draggingThumb;
        /// <summary>
        /// Stays set after the mouse is released, so a later click on empty rail moves this thumb
        /// rather than the nearest one.
        /// </summary>
        private int selectedThumb;
        private int hoverThumb;
        private readonly ToolTip thumbToolTip;
        public event EventHandler ValueChanged;

        public RangeSliderControl()
        {
            // Minimum and Maximum go first because SetValues clamps against them. Changing them
            // later does not re-clamp the stored values; the next SetValues call does that.
            Minimum = 0;
            Maximum = 1000;
            LowerValue = 0;
            UpperValue = 1000;
            Orientation = Orientation.Horizontal;
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
            BackColor = SystemColors.Control;
            Height = 30;
            Width = 100;
            ThumbToolTipText = "Grenzpfeil anklicken, danach die neue Grenze direkt auf der Skala anklicken. Ziehen ist weiterhin möglich.";
            thumbToolTip = new ToolTip { AutoPopDelay = 10000, InitialDelay = 350, ReshowDelay = 80, ShowAlways = true };
        }

        public Orientation Orientation { get; set; }
        public bool Reverse { get; set; }
        public int Minimum { get; set; }
        public int Maximum { get; set; }
        public string ThumbToolTipText { get; set; }
        public Func<int, string> ValueToolTipFormatter { get; set; }
        public Func<int, string> ValueLabelFormatter { get; set; }

        public int LowerValue
        {
            get { return lowerValue; }
            set { SetValues(value, upperValue); }
        }

        public int UpperValue
        {
            get { return upperValue; }
            set { SetValues(lowerValue, value); }
        }

        /// <summary>
        /// Both inputs are clamped to the range whichever way Minimum and Maximum are ordered. If
        /// they then cross, both collapse to their midpoint: for example, lower 700 and upper 300
        /// both become 500. Unchanged pairs return early, so there is no repaint or event.
        /// </summary>
        public void SetValues(int lower, int upper)
        {
            int min = Math.Min(Minimum, Maximum);
            int max = Math.Max(Minimum, Maximum);
            lower = Math.Max(min, Math.Min(max, lower));
            upper = Math.Max(min, Math.Min(max, upper));
            if (lower > upper)
            {
                int center = (lower + upper) / 2;
                lower = center;
                upper = center;
            }
            if (lower == lowerValue && upper == upperValue)
                return;
            lowerValue = lower;
            upperValue = upper;
            Invalidate();
            if (ValueChanged != null)
                ValueChanged(this, EventArgs.Empty);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The drawing order matters. The rail comes first, then the active segment between the
            // thumbs, then the thumbs, whose filled circles cover the rail beneath them, then the
            // labels.
            Rectangle rail = TrackRectangle();
            using (Pen inactive = new Pen(Color.FromArgb(184, 190, 200), 2.2F))
            using (Pen active = new Pen(Color.FromArgb(0, 120, 215), 3.2F))
            using (Pen thumb = new Pen(Color.FromArgb(0, 120, 215), 2.0F))
            using (Pen selectedThumbPen = new Pen(Color.FromArgb(0, 96, 175), 2.4F))
            using (Pen hoverThumbPen = new Pen(Color.FromArgb(30, 145, 225), 2.4F))
            using (SolidBrush labelBrush = new SolidBrush(Color.FromArgb(60, 60, 60)))
            {
                if (Orientation == Orientation.Horizontal)
                {
                    int railY = rail.Top + rail.Height / 2;
                    e.Graphics.DrawLine(inactive, rail.Left, railY, rail.Right, railY);
                    int lx = ValueToPixel(lowerValue);
                    int ux = ValueToPixel(upperValue);
                    e.Graphics.DrawLine(active, lx, railY, ux, railY);
                    DrawThumb(e.Graphics, ThumbPen(thumb, selectedThumbPen, hoverThumbPen, 1), lx, railY, 1);
                    DrawThumb(e.Graphics, ThumbPen(thumb, selectedThumbPen, hoverThumbPen, 2), ux, railY, 2);
                    // Labels sit 20 px above the rail centre. With the default height of 30 the
                    // centre is at y 22, so the labels start at y 2.
                    DrawHorizontalValueLabel(e.Graphics, labelBrush, ValueLabel(lowerValue), lx, railY - 20);
                    DrawHorizontalValueLabel(e.Graphics, labelBrush, ValueLabel(upperValue), ux, railY - 20);
                }
                else
                {
                    int railX = rail.Left + rail.Width / 2;
                    e.Graphics.DrawLine(inactive, railX, rail.Top, railX, rail.Bottom);
                    int yLower = ValueToPixel(lowerValue);
                    int yUpper = ValueToPixel(upperValue);
                    // In vertical mode, larger values are higher on screen, so the upper thumb's y
                    // is the smaller one.
                    e.Graphics.DrawLine(active, railX, yUpper, railX, yLower);
                    DrawThumb(e.Graphics, ThumbPen(thumb, selectedThumbPen, hoverThumbPen, 1), railX, yLower, 1);
                    DrawThumb(e.Graphics, ThumbPen(thumb, selectedThumbPen, hoverThumbPen, 2), railX, yUpper, 2);
                    DrawVerticalValueLabel(e.Graphics, labelBrush, ValueLabel(upperValue), railX + 22, yUpper);
                    DrawVerticalValueLabel(e.Graphics, labelBrush, ValueLabel(lowerValue), railX + 22, yLower);
                }
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Focus();
            int thumbIndex = HitTestThumb(e.Location);
            int lx = ValueToPixel(lowerValue);
            int ux = ValueToPixel(upperValue);
            int pos = (Orientation == Orientation.Horizontal) ? e.X : e.Y;
            // A click on a thumb only selects it and starts a drag, without moving it. A click
            // elsewhere moves the selected thumb, or, when none is selected, the nearer thumb
            // (ties go to the lower one), straight to the clicked point.
            if (thumbIndex != 0)
            {
                selectedThumb = thumbIndex;
                draggingThumb = thumbIndex;
                Capture = true;
                thumbToolTip.SetToolTip(this, ThumbToolTip(thumbIndex));
                Invalidate();
                return;
            }
            draggingThumb = (selectedThumb != 0) ? selectedThumb : ((Math.Abs(pos - lx) <= Math.Abs(pos - ux)) ? 1 : 2);
            selectedThumb = draggingThumb;
            Capture = true;
            MoveThumb(pos);
            thumbToolTip.SetToolTip(this, ThumbToolTip(draggingThumb));
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (draggingThumb != 0 && e.Button == MouseButtons.Left)
            {
                MoveThumb(Orientation == Orientation.Horizontal ? e.X : e.Y);
                return;
            }
            int newHover = HitTestThumb(e.Location);
            // Cursor, tooltip and repaint are updated only when the hovered thumb changes, not on
            // every mouse move.
            if (newHover != hoverThumb)
            {
                hoverThumb = newHover;
                Cursor = (hoverThumb == 0) ? Cursors.Default : Cursors.Hand;
                thumbToolTip.SetToolTip(this, (hoverThumb == 0) ? "" : ThumbToolTip(hoverThumb));
                Invalidate();
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Only the drag ends here. selectedThumb is kept for the click-to-place behaviour in
            // OnMouseDown.
            draggingThumb = 0;
            Capture = false;
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            hoverThumb = 0;
            Cursor = Cursors.Default;
            thumbToolTip.SetToolTip(this, "");
            Invalidate();
        }

        protected override void Dispose(bool disposing)
        {
            // The tooltip is created and owned by this control, so it is disposed with it.
            if (disposing && thumbToolTip != null)
                thumbToolTip.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// The lower thumb is capped at upperValue and the upper thumb is floored at lowerValue, so
        /// the thumbs cannot pass each other. SetValues still clamps the result to the range.
        /// </summary>
        private void MoveThumb(int pixel)
        {
            int v = PixelToValue(pixel);
            if (draggingThumb == 1)
                SetValues(Math.Min(v, upperValue), upperValue);
            else if (draggingThumb == 2)
                SetValues(lowerValue, Math.Max(v, lowerValue));
            if (draggingThumb != 0)
                thumbToolTip.SetToolTip(this, ThumbToolTip(draggingThumb));
        }

        /// <summary>
        /// Precedence: the value formatter, then the fixed ThumbToolTipText, then the plain number.
        /// Because the constructor sets a non-empty text, the number is shown only when that text
        /// is cleared.
        /// </summary>
        private string ThumbToolTip(int thumb)
        {
            int value = (thumb == 1) ? lowerValue : upperValue;
            if (ValueToolTipFormatter != null)
                return ValueToolTipFormatter(value);
            if (!String.IsNullOrEmpty(ThumbToolTipText))
                return ThumbToolTipText;
            return value.ToString(CultureInfo.InvariantCulture);
        }

        private string ValueLabel(int value)
        {
            string label = null;
            if (ValueLabelFormatter != null)
                label = ValueLabelFormatter(value);
            else if (ValueToolTipFormatter != null)
                label = ValueToolTipFormatter(value);
            // A formatter that returns null or whitespace falls back to the invariant number.
            if (String.IsNullOrWhiteSpace(label))
                label = value.ToString(CultureInfo.InvariantCulture);

            // Der Schieberegler zeigt den Wert selbst. Ein fester Präfix wie
            // „Anfang: 0:03:12“ wird deshalb kompakt auf „0:03:12“ gekürzt.
            int inlinePrefix = label.IndexOf(": ", StringComparison.Ordinal);
            // The prefix is removed only when something follows ": ". A label such as "x: " is
            // left unchanged, since 1 + 2 is not less than its length of 3.
            if (inlinePrefix >= 0 && inlinePrefix + 2 < label.Length)
                label = label.Substring(inlinePrefix + 2);

            // Sehr lange Anzeigen werden auf 16 Zeichen abgeschnitten.
            if (label.Length > 16)
                label = label.Substring(0, 16);
            return label;
        }

        /// <summary>
        /// Horizontal mode uses a 14 px margin on each side and a 12 px band. The band is placed at
        /// least 24 px down, but is pulled up when it would cross the bottom edge. With Height 30,
        /// 24 + 12 &gt; 28, so railY becomes max(8, 16) = 16 and the band is (14, 16, 72, 12) at
        /// Width 100.
        /// </summary>
        private Rectangle TrackRectangle()
        {
            if (Orientation == Orientation.Horizontal)
            {
                int railY = Math.Max(24, Height / 2);
                if (railY + 12 > Height - 2)
                    railY = Math.Max(8, Height - 14);
                return new Rectangle(14, railY, Math.Max(10, Width - 28), 12);
            }
            return new Rectangle(Math.Max(8, Width / 2 - 18), 8, 10, Math.Max(20, Height - 16));
        }

        /// <summary>
        /// The fraction is clamped to 0..1 and the span is at least 1, which guards against Maximum
        /// equal to Minimum. For example, with range 0..1000 and the rail at Left 14, Width 72, the
        /// value 250 maps to 14 + 0.25 × 72 = 32, or to 86 − 18 = 68 when Reverse is set.
        /// </summary>
        private int ValueToPixel(int value)
        {
            Rectangle rail = TrackRectangle();
            int span = Math.Max(1, Maximum - Minimum);
            double fraction = (double)(value - Minimum) / span;
            fraction = Math.Max(0.0, Math.Min(1.0, fraction));
            if (Orientation == Orientation.Horizontal)
                return (int)Math.Round(Reverse ? (rail.Right - fraction * rail.Width) : (rail.Left + fraction * rail.Width));
            return (int)Math.Round(rail.Bottom - fraction * rail.Height);
        }

        /// <summary>
        /// This is the inverse of ValueToPixel, with the same clamping. With the same rail, pixel
        /// 50 gives (50 − 14) / 72 = 0.5, which is 500. Pixels beyond the rail ends give Minimum or
        /// Maximum.
        /// </summary>
        private int PixelToValue(int pixel)
        {
            Rectangle rail = TrackRectangle();
            double fraction;
            if (Orientation == Orientation.Horizontal)
                fraction = Reverse ? ((double)(rail.Right - pixel) / Math.Max(1, rail.Width)) : ((double)(pixel - rail.Left) / Math.Max(1, rail.Width));
            else
                fraction = (double)(rail.Bottom - pixel) / Math.Max(1, rail.Height);
            fraction = Math.Max(0.0, Math.Min(1.0, fraction));
            return (int)Math.Round(Minimum + fraction * (Maximum - Minimum));
        }

        /// <summary>
        /// Hover takes priority over selection when choosing the pen.
        /// </summary>
        private Pen ThumbPen(Pen normal, Pen active, Pen hover, int thumb)
        {
            if (thumb == hoverThumb) return hover;
            if (thumb == selectedThumb) return active;
            return normal;
        }

        /// <summary>
        /// A thumb counts as hit within 9 px along the rail and 14 px across it. When both are in
        /// reach, the closer one wins, and thumbs on the same pixel give the lower one, unless it
        /// stands at Minimum, where only the upper one can widen the range again.
        /// </summary>
        private int HitTestThumb(Point point)
        {
            int lx = ValueToPixel(lowerValue);
            int ux = ValueToPixel(upperValue);
            int pos = (Orientation == Orientation.Horizontal) ? point.X : point.Y;
            int other = (Orientation == Orientation.Horizontal) ? point.Y : point.X;
            Rectangle rail = TrackRectangle();
            // Distance across the rail is measured from the band's centre line, where the thumbs
            // are drawn, and not from its edges.
            int railPos = (Orientation == Orientation.Horizontal) ? (rail.Top + rail.Height / 2) : (rail.Left + rail.Width / 2);
            if (Math.Abs(other - railPos) > 14) return 0;
            int dl = Math.Abs(pos - lx), du = Math.Abs(pos - ux);
            bool lowerHit = dl <= 9, upperHit = du <= 9;
            if (lowerHit && upperHit) return (dl < du || (dl == du && lowerValue > Minimum)) ? 1 : 2;
            if (lowerHit) return 1;
            if (upperHit) return 2;
            return 0;
        }

        private void DrawThumb(Graphics g, Pen pen, int x, int y, int thumb)
        {
            // The selected thumb is drawn 1 px larger and gets an extra ring 2 px outside it.
            int radius = (thumb == selectedThumb) ? 5 : 4;
            // The fill in the background colour hides the rail line inside the thumb circle.
            using (SolidBrush fill = new SolidBrush(BackColor))
                g.FillEllipse(fill, x - radius, y - radius, radius * 2, radius * 2);
            g.DrawEllipse(pen, x - radius, y - radius, radius * 2, radius * 2);
            if (thumb == selectedThumb)
                using (Pen halo = new Pen(Color.FromArgb(255, 186, 60), 1.2F))
                    g.DrawEllipse(halo, x - radius - 2, y - radius - 2, radius * 2 + 4, radius * 2 + 4);
        }

        private void DrawHorizontalValueLabel(Graphics g, Brush brush, string label, int x, int y)
        {
            SizeF size = g.MeasureString(label, Font);
            // The label is centred on the thumb and then kept inside the control. A label wider
            // than the control is pinned to x 0.
            float left = Math.Max(0.0F, Math.Min(Width - size.Width, x - size.Width / 2.0F));
            g.DrawString(label, Font, brush, left, y);
        }

        private void DrawVerticalValueLabel(Graphics g, Brush brush, string label, int x, int y)
        {
            SizeF size = g.MeasureString(label, Font);
            // After the −90° rotation the text runs upward from its origin and its height extends
            // to the right. So x0 is limited to Width minus the text height, and it sits a further
            // Font.Height right of the x passed in.
            float x0 = Math.Max(0f, Math.Min(Width - size.Height - 2f, (float)(x + Math.Max(1, Font.Height))));
            // The text extends size.Width upward from yBase, so yBase is kept between size.Width +
            // 2 and Height − 2. Within those limits, y + size.Width/2 centres the text on the
            // thumb.
            float yBase = Math.Max(size.Width + 2f, Math.Min(Height - 2, y + size.Width / 2.0f));
            // The saved state is restored after drawing so the rotation does not carry over to the
            // next label.
            GraphicsState state = g.Save();
            g.TranslateTransform(x0, yBase);
            g.RotateTransform(-90);
            g.DrawString(label, Font, brush, 0f, 0f);
            g.Restore(state);
        }
    }
}
