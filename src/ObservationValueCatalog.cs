/*
 * Defines a fixed catalog of value definitions, each turning an ObservationRecord into either a
 * nullable number with a unit or a text category, looked up by case-insensitive id. The list is
 * built once, and lookups of unknown ids fall back to its first entry. The two opposition values
 * measure how far the object sits from the point opposite the Sun. A small fixed-size modal dialog
 * asks for one text value with OK and Abbrechen buttons.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace MpcObsFilmStudio
{
    internal static class ObservationValueCatalog
    {
        /// <summary>
        /// Built once on first use of the class. Order matters: Find falls back to index 0, which
        /// is the "utc" entry.
        /// </summary>
        private static readonly List<ObservationValueDefinition> Definitions = BuildDefinitions();

        public static List<ObservationValueDefinition> AllDefinitions()
        {
            // Returns a new list, so callers can reorder or remove entries without changing the
            // catalog; the definition objects themselves are shared.
            return Definitions.ToList();
        }

        public static List<ObservationValueDefinition> NumericDefinitions()
        {
            // Discrete definitions are excluded explicitly, and AddDiscrete never sets Numeric, so
            // only entries from AddNumeric remain.
            return Definitions.Where(x => !x.Discrete && x.Numeric != null).ToList();
        }

        public static ObservationValueDefinition Find(string id)
        {
            // A null or unknown id matches nothing and yields the "utc" definition instead of
            // null, so Label never fails for a bad id.
            return Definitions.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase)) ?? Definitions[0];
        }

        public static string Label(string id)
        {
            return Find(id).Label;
        }

        private static List<ObservationValueDefinition> BuildDefinitions()
        {
            var list = new List<ObservationValueDefinition>();
            AddNumeric(list, "utc", "UTC", "Datum", r => OaDateGuard.ToNullable(r.TimeUtc));
            // Converts degrees to hours by dividing by 15: 90° gives 6 h. A missing RA stays null.
            AddNumeric(list, "ra_h", "RA", "h", r => r.RaDeg.HasValue ? (double?)(r.RaDeg.Value / 15.0) : (double?)null);
            AddNumeric(list, "dec_deg", "DEC", "deg", r => r.DecDeg);
            AddNumeric(list, "mag", "Magnitude", "mag", r => r.Magnitude);
            AddNumeric(list, "sun_ra_h", "Sonne RA", "h", r => r.SunRaDeg.HasValue ? (double?)(r.SunRaDeg.Value / 15.0) : (double?)null);
            AddNumeric(list, "sun_dec_deg", "Sonne DEC", "deg", r => r.SunDecDeg);
            AddNumeric(list, "moon_ra_h", "Mond RA", "h", r => r.MoonRaDeg.HasValue ? (double?)(r.MoonRaDeg.Value / 15.0) : (double?)null);
            AddNumeric(list, "moon_dec_deg", "Mond DEC", "deg", r => r.MoonDecDeg);
            AddNumeric(list, "sun_elon", "Elongation Sonne", "deg", r => r.SunElongationDeg);
            AddNumeric(list, "moon_elon", "Elongation Mond", "deg", r => r.MoonElongationDeg);
            AddNumeric(list, "moon_illum", "Mondbeleuchtung", "%", r => r.MoonIlluminationPercent);
            AddNumeric(list, "sun_az", "Sonne Azimut", "deg", r => r.SunAzDeg);
            AddNumeric(list, "sun_alt", "Sonne Höhe", "deg", r => r.SunAltDeg);
            AddNumeric(list, "moon_az", "Mond Azimut", "deg", r => r.MoonAzDeg);
            AddNumeric(list, "moon_alt", "Mond Höhe", "deg", r => r.MoonAltDeg);
            AddNumeric(list, "obj_az", "Objekt Azimut", "deg", r => r.ObjectAzDeg);
            AddNumeric(list, "obj_alt", "Objekt Höhe", "deg", r => r.ObjectAltDeg);
            AddNumeric(list, "opp_dra", "dRA Opposition", "deg", OppositionDeltaRa);
            AddNumeric(list, "opp_ddec", "dDEC Opposition", "deg", OppositionDeltaDec);
            AddNumeric(list, "opp_elon", "Elongation Opposition", "deg", r => r.OppositionElongationDeg);
            AddNumeric(list, "wamo_submission_utc", "WAMO Einreichung", "Datum", r => OaDateGuard.ToNullable(r.WamoSubmissionUtc));
            AddNumeric(list, "wamo_delta_h", "WAMO Delta", "h", r => r.WamoDeltaHours);
            // Converts hours to days: 36 h gives 1.5 d.
            AddNumeric(list, "wamo_delta_d", "WAMO Delta Tage", "d", r => r.WamoDeltaHours.HasValue ? (double?)(r.WamoDeltaHours.Value / 24.0) : (double?)null);

            // Blank values are grouped under the placeholder "(leer)" so they form one category.
            // Other values are trimmed so that padding does not split a category.
            AddDiscrete(list, "object", "Objekt", r => string.IsNullOrWhiteSpace(r.ObjectId) ? "(leer)" : r.ObjectId.Trim());
            AddDiscrete(list, "class", "Objektklasse", r => ObjectClassInfo.ShortLabel(r.ObjectClass));
            AddDiscrete(list, "station", "Station", r => string.IsNullOrWhiteSpace(r.ObservatoryCode) ? "(leer)" : r.ObservatoryCode.Trim());
            AddDiscrete(list, "band", "MagBand", r => string.IsNullOrWhiteSpace(r.Band) ? "(leer)" : r.Band.Trim());
            // Only presence counts here: any non-blank mark becomes "*".
            AddDiscrete(list, "discover", "Entdeckungsstern", r => string.IsNullOrWhiteSpace(r.DiscoveryMark) ? "(leer)" : "*");
            AddDiscrete(list, "note1", "Note1", r => string.IsNullOrWhiteSpace(r.Note1) ? "(leer)" : r.Note1.Trim());
            AddDiscrete(list, "note2", "Note2", r => string.IsNullOrWhiteSpace(r.Note2) ? "(leer)" : r.Note2.Trim());
            return list;
        }

        private static void AddNumeric(List<ObservationValueDefinition> list, string id, string label, string unit, Func<ObservationRecord, double?> numeric)
        {
            list.Add(new ObservationValueDefinition
            {
                Id = id,
                Label = label,
                Unit = unit,
                Discrete = false,
                Numeric = numeric
            });
        }

        private static void AddDiscrete(List<ObservationValueDefinition> list, string id, string label, Func<ObservationRecord, string> text)
        {
            list.Add(new ObservationValueDefinition
            {
                Id = id,
                Label = label,
                Unit = "",
                Discrete = true,
                Text = text
            });
        }
        private static double? OppositionDeltaRa(ObservationRecord rec)
        {
            // A null record or a missing coordinate gives null rather than a number.
            if (rec == null || !rec.RaDeg.HasValue || !rec.SunRaDeg.HasValue) return null;
            // The antisolar RA is the Sun's RA plus 180°, normalized into [0, 360). The difference
            // is then wrapped into [-180, 180). For example, a Sun RA of 350 gives an antisolar RA
            // of 170, and an object RA of 10 gives -160.
            return SignedAngleDeg(rec.RaDeg.Value - NormalizeDeg(rec.SunRaDeg.Value + 180.0));
        }

        private static double? OppositionDeltaDec(ObservationRecord rec)
        {
            if (rec == null || !rec.DecDeg.HasValue || !rec.SunDecDeg.HasValue) return null;
            // The antisolar declination is the negated solar declination, and the difference is
            // not wrapped. For example, a Dec of 15 with a Sun Dec of -20 gives 15 - 20 = -5.
            return rec.DecDeg.Value - (-rec.SunDecDeg.Value);
        }

        private static double NormalizeDeg(double value)
        {
            // C# % keeps the sign of the dividend, so -30 % 360 is -30, which the next line turns
            // into 330.
            value %= 360.0;
            if (value < 0.0) value += 360.0;
            return value;
        }

        internal static double SignedAngleDeg(double value)
        {
            // Shifting by 180 before the modulo maps the result into [-180, 180). For example, 200
            // becomes 20, then -160; -190 becomes -10, then 350, then 170.
            value = (value + 180.0) % 360.0;
            if (value < 0.0) value += 360.0;
            return value - 180.0;
        }
    }

    internal sealed class InputNameDialog : Form
    {
        private readonly TextBox box;

        /// <summary>
        /// Reads the box at the moment of the call, so callers read it after ShowDialog returns OK.
        /// </summary>
        public string Value { get { return box.Text; } }

        public InputNameDialog(string title, string label, string value)
        {
            Text = title;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(360, 116);
            Font = new Font("Segoe UI", 9f);

            Controls.Add(new Label { Left = 12, Top = 14, Width = 320, Height = 20, Text = label });
            // A null initial value shows as an empty box.
            box = new TextBox { Left = 12, Top = 38, Width = 334, Height = 24, Text = value ?? "" };
            Controls.Add(box);
            // Setting DialogResult on the buttons closes the modal dialog with that result without
            // any click handler.
            Button ok = new Button { Left = 178, Top = 76, Width = 78, Height = 27, Text = "OK", DialogResult = DialogResult.OK, FlatStyle = FlatStyle.System };
            Button cancel = new Button { Left = 268, Top = 76, Width = 78, Height = 27, Text = "Abbrechen", DialogResult = DialogResult.Cancel, FlatStyle = FlatStyle.System };
            Controls.Add(ok);
            Controls.Add(cancel);
            // Enter triggers OK and Escape triggers Abbrechen.
            AcceptButton = ok;
            CancelButton = cancel;
        }
    }

}
