/*
 * Shows one summary row per observed object designation, with orbital elements looked up from a
 * catalog, in a read-only grid that runs in virtual mode. SetRecords calls BuildRows, which groups
 * the observations and matches each group to the catalog, then stores the rows in currentRows and
 * sets RowCount. The grid then fetches each visible cell through OrbitCellValueNeeded and
 * CellValue, keyed by column Name. Clicking a column header sorts currentRows in place with
 * CompareRows and repaints. OnPaint draws a hint text while the grid has no rows.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace MpcObsFilmStudio
{
    internal sealed class OrbitElementsGridControl : DataGridView
    {
        /// <summary>
        /// Row source for virtual mode: row index i in the grid is currentRows[i], so sorting this
        /// list reorders the display without touching the grid's rows.
        /// </summary>
        private List<OrbitElementTableRow> currentRows = new List<OrbitElementTableRow>();
        /// <summary>
        /// Used only by OnPaint to choose the empty-grid message; an empty value means nothing has
        /// been loaded yet.
        /// </summary>
        private string currentFileName = "";
        /// <summary>
        /// Column of the last header-click sort, or -1 when the rows are still in BuildRows order;
        /// used with sortOrder to toggle the direction.
        /// </summary>
        private int sortColumnIndex = -1;
        private SortOrder sortOrder = SortOrder.None;

        public OrbitElementsGridControl()
        {
            Dock = DockStyle.Fill;
            ReadOnly = true;
            AllowUserToAddRows = false;
            AllowUserToDeleteRows = false;
            AllowUserToOrderColumns = true;
            AllowUserToResizeColumns = true;
            AutoGenerateColumns = false;
            BackgroundColor = SystemColors.Window;
            BorderStyle = BorderStyle.Fixed3D;
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            EnableHeadersVisualStyles = false;
            ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(226, 232, 242);
            ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            DefaultCellStyle.Font = new Font("Segoe UI", 8.5f);
            GridColor = Color.FromArgb(226, 226, 226);
            RowHeadersVisible = false;
            SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            MultiSelect = true;
            // In virtual mode the grid stores no cell values; every cell is requested through
            // CellValueNeeded from currentRows.
            VirtualMode = true;
            AddColumns();
            CellValueNeeded += OrbitCellValueNeeded;
            ColumnHeaderMouseClick += OrbitColumnHeaderMouseClick;
        }

        public void SetCurrentFileName(string fileName)
        {
            currentFileName = fileName ?? "";
        }

        /// <summary>
        /// Replaces the grid content, and any earlier sort is dropped because the new rows come in
        /// BuildRows order (most observations first).
        /// </summary>
        public void SetRecords(IEnumerable<ObservationRecord> records, int maxDesignations)
        {
            var rows = BuildRows(records, maxDesignations);
            SuspendLayout();
            try
            {
                // Clearing RowCount before currentRows is swapped keeps the grid from asking for
                // old row indices against the new list.
                RowCount = 0;
                currentRows = rows;
                sortColumnIndex = -1;
                sortOrder = SortOrder.None;
                foreach (DataGridViewColumn column in Columns) column.HeaderCell.SortGlyphDirection = SortOrder.None;
                RowCount = currentRows.Count;
            }
            finally
            {
                ResumeLayout();
            }
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Any existing row suppresses the hint text, so it only appears over an empty grid.
            if (Rows.Count > 0) return;
            using (var text = new SolidBrush(Color.DimGray))
            using (var font = new Font(Font.FontFamily, 9f))
            {
                string msg = string.IsNullOrWhiteSpace(currentFileName) ? "Noch keine Beobachtungen geladen." : currentFileName + ": keine Bahnelemente für die aktuelle Auswahl.";
                SizeF size = e.Graphics.MeasureString(msg, font);
                // Centers the text horizontally, but never closer than 6 px to the left edge, and
                // places it at half the height or 20 px below the headers, whichever is lower.
                e.Graphics.DrawString(msg, font, text, Math.Max(6f, (Width - size.Width) / 2f), Math.Max(ColumnHeadersHeight + 20, Height / 2f));
            }
        }

        private void AddColumns()
        {
            // Each first argument is the column Name that CellValue switches on, so the two lists
            // must stay in step; the last argument marks the column for numeric sorting.
            AddColumn("Designation", "Bezeichnung", 145, "Objektbezeichnung aus OBS80 nach Normalisierung. Packed permanente Nummern werden auf die Nummer reduziert.", false);
            AddColumn("Unpacked", "unpacked", 165, "Entpackte MPC-Bezeichnung, soweit aus packed designation ableitbar.", false);
            AddColumn("ClassLabel", "Klasse", 95, "Objektklasse aus der Bezeichnung: nummeriert, unnummeriert, ITF, Planetensatellit, Komet oder sonstige.", false);
            AddColumn("Count", "Anzahl", 75, "Anzahl der Beobachtungszeilen dieser Bezeichnung im aktuellen Datensatz.", true);
            AddColumn("Stations", "Stationen", 155, "Beispielhafte MPC-Observatoriumscodes im aktuellen Datensatz.", false);
            AddColumn("Period", "Zeitraum", 150, "Erste und letzte Beobachtungszeit dieser Bezeichnung im aktuellen Datensatz.", false);
            AddColumn("H", "H0", 70, "Absolute Helligkeit H aus MPCORB beziehungsweise CometEls, wenn verfügbar.", true);
            AddColumn("G", "Slope", 70, "Slope-Parameter G aus MPCORB, wenn verfügbar.", true);
            AddColumn("Epoch", "Epoch", 95, "Epoche der Bahnelemente. MPCORB-Packed-Datum wird als yyyy-MM-dd angezeigt.", false);
            AddColumn("MeanAnomaly", "M", 70, "Mittlere Anomalie M in Grad, wenn verfügbar.", true);
            AddColumn("Perihelion", "Peri", 70, "Argument des Perihels in Grad, wenn verfügbar.", true);
            AddColumn("Node", "Node", 70, "Länge des aufsteigenden Knotens in Grad, wenn verfügbar.", true);
            AddColumn("Inclination", "i", 70, "Bahnneigung i in Grad, wenn verfügbar.", true);
            AddColumn("Eccentricity", "e", 70, "Exzentrizität e, wenn verfügbar.", true);
            AddColumn("SemimajorAxis", "a", 70, "Große Halbachse a in AE, wenn verfügbar.", true);
            AddColumn("Source", "Quelle", 85, "Katalogquelle der Bahnelemente: MPCORB oder CometEls.", false);
            AddColumn("Status", "Status", 170, "Hinweis, warum Bahnelemente leer sein können, zum Beispiel ITF oder kein Katalogtreffer.", false);
        }

        private void AddColumn(string propertyName, string header, int width, string tooltip, bool numeric)
        {
            var col = new DataGridViewTextBoxColumn();
            col.Name = propertyName;
            col.HeaderText = header;
            col.Width = width;
            // Programmatic sort mode stops the grid from sorting by itself, which virtual mode
            // cannot do; OrbitColumnHeaderMouseClick sorts and sets the glyph instead.
            col.SortMode = DataGridViewColumnSortMode.Programmatic;
            col.ToolTipText = tooltip;
            // The Tag string is read back by CompareRows to decide between numeric and text
            // comparison.
            col.Tag = numeric ? "num" : "text";
            col.HeaderCell.Style.Alignment = numeric ? DataGridViewContentAlignment.MiddleRight : DataGridViewContentAlignment.MiddleLeft;
            col.DefaultCellStyle.Alignment = numeric ? DataGridViewContentAlignment.MiddleRight : DataGridViewContentAlignment.MiddleLeft;
            Columns.Add(col);
        }

        private void OrbitCellValueNeeded(object sender, DataGridViewCellValueEventArgs e)
        {
            // Requests outside the current rows or columns get an empty string, for example while
            // RowCount and currentRows are being changed.
            if (e.RowIndex < 0 || e.RowIndex >= currentRows.Count || e.ColumnIndex < 0 || e.ColumnIndex >= Columns.Count)
            {
                e.Value = "";
                return;
            }
            e.Value = CellValue(currentRows[e.RowIndex], Columns[e.ColumnIndex].Name);
        }

        private void OrbitColumnHeaderMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            // With zero or one row there is nothing to reorder, so the click is ignored and the
            // glyph stays unchanged.
            if (e.ColumnIndex < 0 || e.ColumnIndex >= Columns.Count || currentRows.Count <= 1) return;
            // A second click on the column sorted ascending switches it to descending; any other
            // click, including a third click on a descending column, sorts ascending.
            SortOrder newOrder = sortColumnIndex == e.ColumnIndex && sortOrder == SortOrder.Ascending ? SortOrder.Descending : SortOrder.Ascending;
            var column = Columns[e.ColumnIndex];
            currentRows.Sort((a, b) => CompareRows(a, b, column, newOrder));
            foreach (DataGridViewColumn c in Columns) c.HeaderCell.SortGlyphDirection = SortOrder.None;
            column.HeaderCell.SortGlyphDirection = newOrder;
            sortColumnIndex = e.ColumnIndex;
            sortOrder = newOrder;
            Invalidate();
        }

        /// <summary>
        /// int.MinValue serves as a "not decided" marker: numeric columns try CompareNumeric first,
        /// and text comparison in the current culture is the fallback. Equal values are ordered by
        /// Designation so the order is repeatable, and descending order negates the final result,
        /// tie-break included.
        /// </summary>
        private static int CompareRows(OrbitElementTableRow left, OrbitElementTableRow right, DataGridViewColumn column, SortOrder order)
        {
            object a = CellValue(left, column.Name);
            object b = CellValue(right, column.Name);
            int result = int.MinValue;
            bool numeric = column.Tag != null && string.Equals(column.Tag.ToString(), "num", StringComparison.OrdinalIgnoreCase);
            if (numeric) result = CompareNumeric(a, b);
            if (result == int.MinValue) result = string.Compare(Convert.ToString(a, CultureInfo.CurrentCulture), Convert.ToString(b, CultureInfo.CurrentCulture), StringComparison.CurrentCultureIgnoreCase);
            if (result == 0) result = string.Compare(left == null ? "" : left.Designation, right == null ? "" : right.Designation, StringComparison.CurrentCultureIgnoreCase);
            return order == SortOrder.Descending ? -result : result;
        }

        /// <summary>
        /// Maps a column Name to a row property; an unknown name or a null row yields an empty
        /// string, which then sorts as empty text.
        /// </summary>
        private static object CellValue(OrbitElementTableRow row, string columnName)
        {
            if (row == null) return "";
            switch (columnName)
            {
                case "Designation": return row.Designation;
                case "Unpacked": return row.Unpacked;
                case "ClassLabel": return row.ClassLabel;
                case "Count": return row.Count;
                case "Stations": return row.Stations;
                case "Period": return row.Period;
                case "H": return row.H;
                case "G": return row.G;
                case "Epoch": return row.Epoch;
                case "MeanAnomaly": return row.MeanAnomaly;
                case "Perihelion": return row.Perihelion;
                case "Node": return row.Node;
                case "Inclination": return row.Inclination;
                case "Eccentricity": return row.Eccentricity;
                case "SemimajorAxis": return row.SemimajorAxis;
                case "Source": return row.Source;
                case "Status": return row.Status;
                default: return "";
            }
        }

        private static List<OrbitElementTableRow> BuildRows(IEnumerable<ObservationRecord> records, int maxDesignations)
        {
            // Null records, ITF records and records without an ObjectId are dropped before
            // grouping.
            var valid = (records ?? new List<ObservationRecord>()).Where(x => x != null && x.ObjectClass != ObservationObjectClass.Itf && !string.IsNullOrWhiteSpace(x.ObjectId)).ToList();
            // maxDesignations 0 or below means 20000; any value under 100 is raised to 100, so 50
            // gives 100, while 5000 stays 5000.
            int limit = Math.Max(100, maxDesignations <= 0 ? 20000 : maxDesignations);
            var rows = new List<OrbitElementTableRow>();
            // The group key is the normalized designation plus class, joined by a tab, so one
            // designation seen in two classes gives two rows. Groups with the most observations
            // come first, ties are ordered by key ignoring case, and only the first limit groups
            // are kept.
            foreach (var group in valid.GroupBy(x => ObjectDesignationDecoder.NormalizeForClass(x.ObjectId ?? "") + "\t" + x.ObjectClass.ToString()).OrderByDescending(x => x.Count()).ThenBy(x => x.Key, StringComparer.OrdinalIgnoreCase).Take(limit))
            {
                var first = group.First();
                // Normalizing again yields the same text as the group key's first part, and that
                // is the form passed to the catalog lookup.
                string designation = ObjectDesignationDecoder.NormalizeForClass(first.ObjectId ?? "");
                var objectClass = first.ObjectClass;
                var timeValues = group.Where(x => x.TimeUtc.HasValue).Select(x => x.TimeUtc.Value).ToList();
                // Shows dates only, for example "2021-03-04 .. 2022-01-10"; records without
                // TimeUtc are ignored, and if none have a time the period stays empty.
                string period = timeValues.Count == 0 ? "" : timeValues.Min().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + " .. " + timeValues.Max().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                // At most 8 distinct non-blank codes are listed, in first-seen order; codes that
                // differ only in case count once.
                string stations = string.Join(", ", group.Select(x => x.ObservatoryCode ?? "").Where(x => x.Trim().Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Take(8).ToArray());
                var orbit = MpcOrbitCatalog.Find(designation, objectClass);
                string status = "";
                if (objectClass == ObservationObjectClass.Itf) status = "ITF: keine stabilen Bahnelemente";
                else if (orbit == null) status = "kein Katalogtreffer";
                // Without a catalog match every orbital field is empty and Status explains why; a
                // blank normalized designation is shown as "(leer)".
                rows.Add(new OrbitElementTableRow { Designation = string.IsNullOrWhiteSpace(designation) ? "(leer)" : designation, Unpacked = ObjectDesignationDecoder.Unpack(designation), ClassLabel = ObjectClassInfo.Label(objectClass), Count = group.Count(), Stations = stations, Period = period, H = orbit == null ? "" : orbit.H, G = orbit == null ? "" : orbit.G, Epoch = orbit == null ? "" : orbit.Epoch, MeanAnomaly = orbit == null ? "" : orbit.MeanAnomaly, Perihelion = orbit == null ? "" : orbit.Perihelion, Node = orbit == null ? "" : orbit.Node, Inclination = orbit == null ? "" : orbit.Inclination, Eccentricity = orbit == null ? "" : orbit.Eccentricity, SemimajorAxis = orbit == null ? "" : orbit.SemimajorAxis, Source = orbit == null ? "" : orbit.Source, Status = status });
            }
            return rows;
        }

        /// <summary>
        /// Both values are turned into invariant text and their commas are removed before parsing,
        /// so "1,234.5" is read as 1234.5. A parsable value sorts before one that cannot be parsed,
        /// such as an empty orbital field. If neither parses, int.MinValue sends CompareRows to
        /// text comparison.
        /// </summary>
        private static int CompareNumeric(object a, object b)
        {
            string sa = Convert.ToString(a, CultureInfo.InvariantCulture) ?? "";
            string sb = Convert.ToString(b, CultureInfo.InvariantCulture) ?? "";
            double na;
            double nb;
            bool da = double.TryParse(sa.Replace(",", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out na);
            bool db = double.TryParse(sb.Replace(",", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out nb);
            if (da && db) return na.CompareTo(nb);
            if (da) return -1;
            if (db) return 1;
            return int.MinValue;
        }
    }
}
