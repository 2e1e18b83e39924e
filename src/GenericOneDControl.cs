/*
 * Shows how one selected observation value is distributed, as a histogram or a pie chart, with
 * toolbar controls for the value, the bin count, the pie, log and mono toggles, and the font size.
 * Each user change goes through Changed, which stores the setup as the last-used 1D chart and
 * invalidates the nested PlotControl. That control's OnPaint calls BuildSlices to count values
 * into slices, then draws them with the pie renderer or with DrawHistogram. The loading flag holds
 * back Changed while presets, settings or reset write several controls in a row, and keeps the bin
 * box and the slider from feeding each other.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace MpcObsFilmStudio
{
    internal sealed class GenericOneDControl : GenericChartControlBase {
        /// <summary>
        /// binBox and binSlider hold the same bin count and are kept equal by their handlers; the
        /// toggle buttons act as checkable switches.
        /// </summary>
        private readonly ComboBox valueBox; private readonly NumericUpDown binBox; private readonly TrackBar binSlider; private readonly Label binLabel; private readonly CheckBox pieButton, logButton, monoButton;
        /// <summary>
        /// loading is true while code writes controls in bulk; Changed and the mirror handlers do
        /// nothing while it is set.
        /// </summary>
        private readonly TrackBar fontSlider; private readonly Button resetButton, refreshButton, rememberButton, saveButton; private readonly PlotControl plot; private bool loading;
        /// <summary>
        /// Each bin handler sets loading before writing the other control, so the other handler
        /// returns early, and Changed runs only once per user edit; the bin count starts at 12
        /// within the range 1 to 30.
        /// </summary>
        public GenericOneDControl() { Dock = DockStyle.Fill; FlowLayoutPanel toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 64, Padding = new Padding(4,4,4,0), WrapContents = true, AutoScroll = false }; valueBox = new ComboBox { Width = 150, DropDownStyle = ComboBoxStyle.DropDownList, BindingContext = new BindingContext() }; valueBox.DataSource = ObservationValueCatalog.AllDefinitions(); binBox = new NumericUpDown { Width = 54, Minimum = 1, Maximum = 30, Value = 12 }; binSlider = MakeToolbarSlider(1,30,12,"Anzahl der Säulen oder Stücke schnell ändern."); pieButton = MakeToggleButton("Torte","Zwischen Histogramm und Tortendiagramm wechseln."); logButton = MakeToggleButton("Log","Numerische Verteilung logarithmisch klassieren; bei Histogrammen zusätzlich logarithmische y-Achse."); monoButton = MakeToggleButton("mono","Alle Säulen oder Tortensegmente einfarbig zeichnen."); fontSlider = MakeToolbarSlider(8,80,FontPermille,"Schriftgröße dieser 1D-Grafik einstellen. Die Stellung wird gespeichert."); resetButton = MakeCommandButton("Reset","1D-Auswahl, Säulen, Darstellung, Schrift und Farben auf Standard zurücksetzen."); refreshButton = MakeCommandButton("Aktual.","Diese 1D-Grafik mit den aktuellen Daten neu zeichnen."); rememberButton = MakeCommandButton("Merken","Aktuelle 1D-Einstellung als zuletzt genutzte 1D-Grafik merken."); saveButton = MakeCommandButton("Save","Aktuelle 1D-Auswahl unter Grafiken > 1D speichern."); SelectValue(valueBox,"band"); AddGenericClassButtons(toolbar,delegate { Changed(); }); toolbar.Controls.Add(valueBox); binLabel = MakeToolbarLabel("Säulen:","Anzahl der Säulen im Histogramm oder Stücke im Tortendiagramm."); toolbar.Controls.Add(binLabel); toolbar.Controls.Add(binBox); toolbar.Controls.Add(binSlider); toolbar.Controls.Add(pieButton); toolbar.Controls.Add(logButton); toolbar.Controls.Add(saveButton); plot = new PlotControl(this) { Dock = DockStyle.Fill }; Panel right = MakeGenericRightPanel(resetButton,refreshButton,rememberButton,MakeSideLabel("Schrift","Schriftgröße in Promille der Zeichenfläche."),fontSlider,monoButton); Controls.Add(MakeGenericChartShell(toolbar,plot,right)); AttachCompactToolbar(toolbar); Tips.SetToolTip(valueBox,"Wert auswählen, dessen Verteilung als Histogramm oder Torte angezeigt wird."); Tips.SetToolTip(binBox,"Anzahl der Säulen im Histogramm oder Stücke im Tortendiagramm. Der Einstellungsparameter begrenzt das Maximum."); valueBox.SelectedIndexChanged += delegate { Changed(); }; binBox.ValueChanged += delegate { if(!loading){ loading=true; binSlider.Value=(int)binBox.Value; loading=false; Changed();} }; binSlider.ValueChanged += delegate { if(!loading){ loading=true; binBox.Value=binSlider.Value; loading=false; Changed();} }; pieButton.CheckedChanged += delegate { UpdateBinCaption(); UpdateButtonBackColors(); Changed(); }; logButton.CheckedChanged += delegate { UpdateButtonBackColors(); Changed(); }; monoButton.CheckedChanged += delegate { UpdateButtonBackColors(); Changed(); }; fontSlider.ValueChanged += delegate { if(!loading){ FontPermille=fontSlider.Value; UpdateScaledFont(); Changed(); } }; resetButton.Click += delegate { ResetToDefault(); }; refreshButton.Click += delegate { plot.Invalidate(true); }; rememberButton.Click += delegate { SaveLast("1D"); }; saveButton.Click += delegate { RaiseSaveRequested(); }; UpdateBinCaption(); UpdateButtonBackColors(); }
        /// <summary>
        /// The bin cap comes from settings, clamped to 1..30, and is 30 when settings is null, so
        /// 50 becomes 30 and 0 becomes 1; lowering the slider goes through its handler, which syncs
        /// the box and redraws.
        /// </summary>
        public override void ApplySettings(AnalysisSettings settings) { base.ApplySettings(settings); if(fontSlider != null) { loading=true; fontSlider.Value=Math.Max(fontSlider.Minimum,Math.Min(fontSlider.Maximum,FontPermille)); loading=false; } int max=Math.Max(1,Math.Min(30,settings==null?30:settings.Generic1DMaxBins)); binBox.Maximum=max; binSlider.Maximum=max; if(binSlider.Value>max) binSlider.Value=max; }
        /// <summary>
        /// With nothing selected the preset is named "1D Auswahl" and stores the value id "band",
        /// the same default the constructor selects.
        /// </summary>
        public override GenericChartPreset CurrentPreset() { ObservationValueDefinition d=valueBox.SelectedItem as ObservationValueDefinition; return new GenericChartPreset { Name="1D "+(d==null?"Auswahl":d.Label), Kind="1D", ValueId=d==null?"band":d.Id, Bins=(int)binBox.Value, PieMode=pieButton.Checked, LogValue=logButton.Checked, Mono=monoButton.Checked, ClassMask=GenericClassMask, FontPermille=FontPermille }; }
        /// <summary>
        /// Bins are clamped to the current cap, so a preset with 40 bins and a cap of 30 gives 30;
        /// a font value of zero or less keeps the current one, and any font value is clamped to
        /// 8..80. Under loading each toggle handler still updates colours and captions, but Changed
        /// is skipped, so the one SaveLast and redraw at the end stand for the whole preset.
        /// </summary>
        public override void ApplyPreset(GenericChartPreset preset) { if(preset==null) return; loading=true; SelectValue(valueBox,preset.ValueId); int max=(int)binBox.Maximum; int bins=Math.Max(1,Math.Min(max,preset.Bins)); binBox.Value=bins; binSlider.Value=bins; pieButton.Checked=preset.PieMode; logButton.Checked=preset.LogValue; monoButton.Checked=preset.Mono; SetGenericClassMask(preset.ClassMask); FontPermille=Math.Max(8,Math.Min(80,preset.FontPermille<=0?FontPermille:preset.FontPermille)); fontSlider.Value=Math.Max(fontSlider.Minimum,Math.Min(fontSlider.Maximum,FontPermille)); loading=false; UpdateScaledFont(); UpdateButtonBackColors(); SaveLast("1D"); plot.Invalidate(); }
        /// <summary>
        /// Goes back to band, 12 bins (capped by the current maximum), all toggles off, all
        /// classes, and the settings font, or 20 when there are no settings; Changed runs once,
        /// after loading is cleared.
        /// </summary>
        private void ResetToDefault() { loading=true; SelectValue(valueBox,"band"); int bins=Math.Max(1,Math.Min((int)binBox.Maximum,12)); binBox.Value=bins; binSlider.Value=bins; pieButton.Checked=false; logButton.Checked=false; monoButton.Checked=false; SetGenericClassMask(ObservationObjectClassMask.All); FontPermille=Math.Max(8,Math.Min(80,Settings==null?20:Settings.ChartFontPermille)); fontSlider.Value=FontPermille; loading=false; UpdateScaledFont(); UpdateBinCaption(); UpdateButtonBackColors(); Changed(); }
        /// <summary>
        /// The null checks let this run before the label or the pie button exists.
        /// </summary>
        private void UpdateBinCaption() { if(binLabel!=null) binLabel.Text = pieButton!=null && pieButton.Checked ? "Stücke:" : "Säulen:"; }
        /// <summary>
        /// Matches definitions by Id, ignoring case; if no item matches, the current selection
        /// stays as it is.
        /// </summary>
        private static void SelectValue(ComboBox combo,string id) { foreach(object item in combo.Items) { ObservationValueDefinition d=item as ObservationValueDefinition; if(d!=null && string.Equals(d.Id,id,StringComparison.OrdinalIgnoreCase)) { combo.SelectedItem=item; return; } } }
        private void Changed() { if(loading) return; SaveLast("1D"); plot.Invalidate(); }
        /// <summary>
        /// Checked toggles get a light blue background so their state is visible.
        /// </summary>
        private void UpdateButtonBackColors() { pieButton.BackColor = pieButton.Checked ? Color.FromArgb(205,228,255) : SystemColors.Control; logButton.BackColor = logButton.Checked ? Color.FromArgb(205,228,255) : SystemColors.Control; monoButton.BackColor = monoButton.Checked ? Color.FromArgb(205,228,255) : SystemColors.Control; }
        /// <summary>
        /// With no selection the "class" definition is used. For discrete or non-numeric values,
        /// labels are counted and sorted by count, then by name. When there are more labels than
        /// bins, the top bins-1 stay and the rest are summed into "Other": counts 9,7,4,2,1 with 3
        /// bins give 9, 7 and Other=7. Numeric values are log10 values in log mode, which is why
        /// the bin edges are raised to a power of 10 for the labels. Their range is rounded by
        /// NiceStepTenth and widened in 8% steps, up to 24 times, until start+step*bins reaches the
        /// maximum; indices are clamped into the first and last bin.
        /// </summary>
        private List<HistogramSlice> BuildSlices() { ObservationValueDefinition value=valueBox.SelectedItem as ObservationValueDefinition ?? ObservationValueCatalog.Find("class"); int bins=Math.Max(1,(int)binBox.Value); if(value.Discrete || value.Numeric==null) { Dictionary<string,int> counts=new Dictionary<string,int>(StringComparer.OrdinalIgnoreCase); foreach(string text in CachedTextValueMap(value,GenericClassMask).Values) counts[text]=counts.ContainsKey(text)?counts[text]+1:1; List<KeyValuePair<string,int>> ordered=counts.OrderByDescending(x=>x.Value).ThenBy(x=>x.Key,StringComparer.OrdinalIgnoreCase).ToList(); if(ordered.Count>bins){ List<KeyValuePair<string,int>> reduced=ordered.Take(Math.Max(0,bins-1)).ToList(); reduced.Add(new KeyValuePair<string,int>("Other", ordered.Skip(Math.Max(0,bins-1)).Sum(x=>x.Value))); ordered=reduced; } return ordered.Select((x,i)=>new HistogramSlice{Label=x.Key,Count=x.Value,Color=monoButton.Checked?HistogramChartControl.MonoColor:HistogramPieRenderer.PaletteColor(i)}).ToList(); }
 else { List<double> input=CachedNumericValueMap(value,logButton.Checked,GenericClassMask).Values.ToList(); if(input.Count==0) return new List<HistogramSlice>(); double min=input.Min(), max=input.Max(); if(Math.Abs(max-min)<1e-7) max=min+1; int requestedBins=Math.Max(1,bins); double step=NiceStepTenth((max-min)/requestedBins); double start=Math.Floor(min/step)*step; double end=start+step*requestedBins; int guard=0; while(end<max && guard++<24){ step=NiceStepTenth(step*1.08); start=Math.Floor(min/step)*step; end=start+step*requestedBins; } if(end<=start) end=start+Math.Max(1e-9,step)*requestedBins; if(end<max) end=max; bins=requestedBins; int[] counts=new int[bins]; foreach(double d in input) { int idx=(int)Math.Floor((d-start)/Math.Max(1e-9,end-start)*bins); if(idx<0) idx=0; if(idx>=bins) idx=bins-1; counts[idx]++; } double span=end-start; List<HistogramSlice> slices=new List<HistogramSlice>(); for(int i=0;i<bins;i++) { double a=start+span*i/bins,b=start+span*(i+1)/bins; if(logButton.Checked) { a=Math.Pow(10,a); b=Math.Pow(10,b); } slices.Add(new HistogramSlice{Label=FormatValue(value,a,b-a)+"-"+FormatValue(value,b,b-a),Count=counts[i],Color=monoButton.Checked?HistogramChartControl.MonoColor:HistogramPieRenderer.PaletteColor(i)}); } return slices; }
        }
        /// <summary>
        /// Margins and the plot area scale with the font size and shrink in a tight layout when the
        /// bounds are narrower than 420 or lower than 260 pixels.
        /// </summary>
        private void DrawHistogram(Graphics g,Rectangle bounds,string title,List<HistogramSlice> slices,bool logarithmicY)
        {
            int top;
            using(SolidBrush textBrush=new SolidBrush(Color.Black))
            using(Font titleFont=new Font(Font,FontStyle.Bold))
            using(Pen axisPen=new Pen(Color.FromArgb(90,90,90)))
            using(Pen gridPen=new Pen(Color.FromArgb(225,225,225))) {
                // DrawChartHeader draws the title and file name and returns through top the y
                // coordinate below them.
                DrawChartHeader(g,bounds,title,CurrentFileName,titleFont,textBrush,out top);
                bool tight = bounds.Width < 420 || bounds.Height < 260;
                // The plot starts below the header line and leaves room for at least the title
                // font and one or two text lines.
                int plotTop = tight ? Math.Max(top - bounds.Top + 4, titleFont.Height + Font.Height + 8) : Math.Max(top - bounds.Top + 8, titleFont.Height + Font.Height * 2 + 12);
                int bottom=tight?Math.Max(48,Font.Height*3+10):Math.Max(104,Font.Height*5+18);
                int left=tight?Math.Max(42,Font.Height*2+12):Math.Max(58,Font.Height*3+24);
                int right=tight?Math.Max(12,Font.Height):Math.Max(28,Font.Height+12);
                // The plot area is never smaller than 20 by 20 pixels, even in very small bounds.
                Rectangle plot=new Rectangle(bounds.Left+left,bounds.Top+plotTop,Math.Max(20,bounds.Width-left-right),Math.Max(20,bounds.Height-plotTop-bottom));
                g.DrawRectangle(axisPen,plot);
                // An empty or all-zero slice list still yields a maximum of 1, so the scale never
                // divides by zero.
                int observedMax=slices==null||slices.Count==0?1:Math.Max(1,slices.Max(x=>x.Count));
                // The linear axis is rounded up to a nice maximum; the log axis uses the observed
                // maximum as it is.
                int max=logarithmicY?observedMax:NiceMax(observedMax);
                // Six gridlines split the axis into fifths, from 0 to max.
                for(int i=0;i<=5;i++) {
                    float y=plot.Bottom-plot.Height*i/5f; g.DrawLine(gridPen,plot.Left,y,plot.Right,y);
                    // A log label is the count whose log10(v+1) bar reaches this gridline, from 0 up to max.
                    string number=logarithmicY?(Math.Pow(10,Math.Log10(max+1)*i/5)-1).ToString("0",CultureInfo.InvariantCulture):(max*i/5d).ToString("0",CultureInfo.InvariantCulture);
                    // Axis numbers are drawn right-aligned 5 pixels left of the plot and lifted
                    // about half a line to sit on the gridline.
                    DrawRight(g,number,Font,textBrush,plot.Left-5,y-7f);
                }
                // With no slices the frame and axis are still drawn, then a placeholder replaces
                // the bars.
                if(slices==null||slices.Count==0){using(SolidBrush b=new SolidBrush(Color.DimGray))DrawCentered(g,"Keine Werte",Font,b,bounds.Width/2f,bounds.Height/2f);return;}
                // Each slice gets an equal slot and its label may use 80% of it, at least 8
                // pixels: a 400-pixel plot with 10 slices gives a 40-pixel slot and 32-pixel
                // labels.
                double step=(double)plot.Width/slices.Count; float maxWidth=(float)Math.Max(8,step*0.8);
                // One shared font is fitted for all labels so that they share a size.
                using(Font labelFont=FitCommonWrappedLabelFont(g,slices,Font,maxWidth)) {
                    for(int i=0;i<slices.Count;i++) {
                        // In log mode the height is log10(v+1)/log10(max+1), so 0 stays flat and
                        // max reaches the top; with max 99, a count of 9 fills half the height.
                        double v=Math.Max(0,slices[i].Count); double h=logarithmicY?(v<=0?0:plot.Height*Math.Log10(v+1)/Math.Log10(max+1)):plot.Height*v/Math.Max(1,max);
                        double x=plot.Left+i*step+1; float y=(float)(plot.Bottom-h);
                        // Bars are step-2 wide with a 1-pixel gap on each side, and at least 1
                        // pixel wide.
                        using(SolidBrush b=new SolidBrush(slices[i].Color)) g.FillRectangle(b,(float)x,y,Math.Max(1,(float)step-2),(float)h);
                        DrawWrappedCenteredLabel(g,slices[i].Label,labelFont,textBrush,(float)(x+step/2),plot.Bottom+4,maxWidth);
                    }
                }
                using(SolidBrush footerBrush=new SolidBrush(Color.DimGray)) {
                    // The footer text sits inside the bottom-left corner of the plot, inset by
                    // half a line and at least 3 pixels.
                    int inset=Math.Max(3,Font.Height/2);
                    g.DrawString("© Chart Author | author@charts.example | www.charts.example/help",Font,footerBrush,plot.Left+inset,plot.Bottom-Font.Height-inset);
                }
            }
        }
        /// <summary>
        /// Tries sizes from the base size down in 0.5-point steps until every label part fits
        /// maxWidth; if none fits, the loop stops without testing 5 points and 5 points is
        /// returned. The returned font is new and the caller must dispose it.
        /// </summary>
        internal static Font FitCommonWrappedLabelFont(Graphics g,IEnumerable<HistogramSlice> slices,Font baseFont,float maxWidth) {
            float size=Math.Max(5f,baseFont.Size);
            for(;size>5f;size-=0.5f) {
                using(Font f=new Font(baseFont.FontFamily,size,baseFont.Style)) {
                    bool fits=true;
                    foreach(HistogramSlice slice in slices??Enumerable.Empty<HistogramSlice>()) {
                        foreach(string part in SplitHistogramLabel(slice==null?"":slice.Label,maxWidth,g,f)) {
                            if(g.MeasureString(part,f).Width>maxWidth){fits=false;break;}
                        }
                        if(!fits)break;
                    }
                    if(fits)break;
                }
            }
            return new Font(baseFont.FontFamily,Math.Max(5f,size),baseFont.Style);
        }
        /// <summary>
        /// A label is split only when it is too wide and holds a hyphen, and then only at the first
        /// hyphen: a wide "10-20" becomes "10" and "20". A hyphen at index 0, as in a negative
        /// lower bound, or a trailing hyphen leaves a single part.
        /// </summary>
        internal static string[] SplitHistogramLabel(string text,float maxWidth,Graphics g,Font font) {
            text=text??"";
            if(!text.Contains("-")||g.MeasureString(text,font).Width<=maxWidth) return new[]{text};
            int idx=text.IndexOf("-",StringComparison.Ordinal);
            string first=idx<=0?text:text.Substring(0,idx);
            string second=idx<=0||idx>=text.Length-1?"":text.Substring(idx+1);
            if(!string.IsNullOrWhiteSpace(second)) return new[]{first,second};
            return new[]{first};
        }
        /// <summary>
        /// A second part is drawn one font line below the first, centred on the same x.
        /// </summary>
        private static void DrawWrappedCenteredLabel(Graphics g,string text,Font labelFont,Brush brush,float centerX,float y,float maxWidth) {
            string[] parts=SplitHistogramLabel(text,maxWidth,g,labelFont);
            if(parts.Length==1){DrawCentered(g,parts[0],labelFont,brush,centerX,y);return;}
            DrawCentered(g,parts[0],labelFont,brush,centerX,y);
            DrawCentered(g,parts[1],labelFont,brush,centerX,y+labelFont.Height);
        }
        /// <summary>
        /// Double-buffered plot surface that paints white, then reads the owner's controls on every
        /// paint. The pie title includes the file name, while the histogram passes the bare title
        /// because DrawChartHeader draws the file name itself.
        /// </summary>
        private sealed class PlotControl : System.Windows.Forms.Control { private readonly GenericOneDControl owner; public PlotControl(GenericOneDControl owner){this.owner=owner;DoubleBuffered=true;} protected override void OnPaint(PaintEventArgs e) { base.OnPaint(e); e.Graphics.SmoothingMode=SmoothingMode.AntiAlias; using(SolidBrush b=new SolidBrush(Color.White))e.Graphics.FillRectangle(b,ClientRectangle); ObservationValueDefinition value=owner.valueBox.SelectedItem as ObservationValueDefinition ?? ObservationValueCatalog.Find("class"); string title="1D - "+value.Label; List<HistogramSlice> slices=owner.BuildSlices(); if(owner.pieButton.Checked) { string chartTitle=string.IsNullOrWhiteSpace(owner.CurrentFileName)?title:title+" - "+owner.CurrentFileName; HistogramPieRenderer.Draw(e.Graphics,ClientRectangle,chartTitle,slices,owner.Font);} else owner.DrawHistogram(e.Graphics,ClientRectangle,title,slices,owner.logButton.Checked); } }
    }
}
