/*
 * Turns observation records into CSV text: one header row, then one row per record, sorted by
 * FrameIndex. Each row writes its fields in a fixed order. Text fields go through AppendCsv, which
 * always quotes them. Nullable numbers go through AppendNumber, which leaves the cell empty when
 * there is no value. Every number is formatted with the invariant culture, so the decimal
 * separator is a period whatever the machine locale.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace MpcObsFilmStudio;

internal static class FilmDataExporter
{
    public static string ToCsv(IEnumerable<ObservationRecord> records)
    {
        var sb = new StringBuilder();
        // The column order here must match the order of the appends below, so adding or moving a
        // field means changing both.
        sb.AppendLine("frame,frame_seconds,object_id,utc,ra_deg,dec_deg,magnitude,band,observatory_code,observatory_name,observer_lat_deg,observer_lon_east_deg,sun_ra_deg,sun_dec_deg,moon_ra_deg,moon_dec_deg,sun_elongation_deg,moon_elongation_deg,moon_illumination_percent,sun_az_deg,sun_alt_deg,moon_az_deg,moon_alt_deg,object_az_deg,object_alt_deg,note,source_format,obs80");
        // LINQ OrderBy is stable, so records that share a FrameIndex keep their input order.
        foreach (var r in records.OrderBy(x => x.FrameIndex))
        {
            sb.Append(r.FrameIndex.ToString(CultureInfo.InvariantCulture)).Append(',');
            // "0.###" rounds to at most three decimals and drops trailing zeros, for example 12.5
            // gives "12.5" and 1.23456 gives "1.235".
            sb.Append(r.FrameTimeSeconds.ToString("0.###", CultureInfo.InvariantCulture)).Append(',');
            AppendCsv(sb, r.ObjectId).Append(',');
            // A missing time is written as a quoted empty string, not an empty cell; a present one
            // uses the "o" round-trip ISO 8601 form.
            AppendCsv(sb, r.TimeUtc.HasValue ? r.TimeUtc.Value.ToString("o", CultureInfo.InvariantCulture) : "").Append(',');
            sb.Append(r.RaDeg.HasValue ? r.RaDeg.Value.ToString("0.########", CultureInfo.InvariantCulture) : "").Append(',');
            sb.Append(r.DecDeg.HasValue ? r.DecDeg.Value.ToString("0.########", CultureInfo.InvariantCulture) : "").Append(',');
            sb.Append(r.Magnitude.HasValue ? r.Magnitude.Value.ToString("0.###", CultureInfo.InvariantCulture) : "").Append(',');
            AppendCsv(sb, r.Band).Append(',');
            AppendCsv(sb, r.ObservatoryCode).Append(',');
            AppendCsv(sb, r.ObservatoryName).Append(',');
            AppendNumber(sb, r.ObserverLatitudeDeg).Append(',');
            AppendNumber(sb, r.ObserverLongitudeDeg).Append(',');
            AppendNumber(sb, r.SunRaDeg).Append(',');
            AppendNumber(sb, r.SunDecDeg).Append(',');
            AppendNumber(sb, r.MoonRaDeg).Append(',');
            AppendNumber(sb, r.MoonDecDeg).Append(',');
            AppendNumber(sb, r.SunElongationDeg).Append(',');
            AppendNumber(sb, r.MoonElongationDeg).Append(',');
            AppendNumber(sb, r.MoonIlluminationPercent).Append(',');
            AppendNumber(sb, r.SunAzDeg).Append(',');
            AppendNumber(sb, r.SunAltDeg).Append(',');
            AppendNumber(sb, r.MoonAzDeg).Append(',');
            AppendNumber(sb, r.MoonAltDeg).Append(',');
            AppendNumber(sb, r.ObjectAzDeg).Append(',');
            AppendNumber(sb, r.ObjectAltDeg).Append(',');
            AppendCsv(sb, r.Note).Append(',');
            AppendCsv(sb, r.SourceFormat).Append(',');
            // The last field ends with AppendLine instead of a comma, so rows have no trailing
            // separator.
            AppendCsv(sb, r.Obs80Line).AppendLine();
        }
        return sb.ToString();
    }

    private static StringBuilder AppendNumber(StringBuilder sb, double? value)
    {
        // A null value appends nothing, giving an empty cell, unlike AppendCsv, which writes two
        // quotes; values keep up to eight decimals.
        if (value.HasValue) sb.Append(value.Value.ToString("0.########", CultureInfo.InvariantCulture));
        return sb;
    }

    private static StringBuilder AppendCsv(StringBuilder sb, string value)
    {
        value ??= "";
        // Quoting every field keeps commas and line breaks inside the note or obs80 text from
        // splitting the row; embedded quotes are doubled, so a"b becomes "a""b".
        sb.Append('"').Append(value.Replace("\"", "\"\"")).Append('"');
        return sb;
    }
}
