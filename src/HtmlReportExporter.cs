/*
 * Assembles the whole observation report as one HTML string. It contains a header with creation
 * time, period and station list text, then a summary table with counts overall, per station and
 * per object class. After that come the supplied chart SVGs in a fixed order, an optional Aladin
 * Lite block and a table of every record. Plain text passes through Encode, while chart SVG is
 * inserted as markup. Record cells come from MainForm.GridValue, so their formats follow the
 * analysis grid.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;

namespace MpcObsFilmStudio
{
    /// <summary>
    /// Builds the self-contained HTML report. It touches no control, so it can run on a worker
    /// thread; the charts arrive as finished SVG strings, an empty string leaves a chart out.
    /// </summary>
    internal static class HtmlReportExporter
    {
        /// <summary>
        /// Report column headers with the analysis grid column whose text MainForm.GridValue gives,
        /// so the report shows the grid's formats.
        /// </summary>
        private static readonly string[][] Columns =
        {
            new[] { "Objekt", "ObjectId" }, new[] { "Klasse", "ObjectClass" }, new[] { "UTC", "Utc" }, new[] { "RA", "RaText" },
            new[] { "DEC", "DecText" }, new[] { "Mag", "Mag" }, new[] { "Obs", "Obs" }, new[] { "Station", "Station" },
            new[] { "Sonne RA h", "SunRa" }, new[] { "Sonne DEC", "SunDec" }, new[] { "Mond RA h", "MoonRa" }, new[] { "Mond DEC", "MoonDec" },
            new[] { "Elong. Sonne", "SunElong" }, new[] { "Elong. Opp.", "OppElong" }, new[] { "Elong. Mond", "MoonElong" },
            new[] { "Mond %", "MoonIllum" }, new[] { "Sonne Az", "SunAz" }, new[] { "Sonne Höhe", "SunAlt" }, new[] { "Mond Az", "MoonAz" },
            new[] { "Mond Höhe", "MoonAlt" }, new[] { "Objekt Az", "ObjAz" }, new[] { "Objekt Höhe", "ObjAlt" }, new[] { "Hinweis", "Note" }
        };

        public static string ToHtml(List<ObservationRecord> records, string period, string obsCodesStatus, AnalysisSettings settings,
            string magnitudeSvg, string skySvg, string elongationSvg, string altAzSvg, string oppositionSvg, string moonOffsetSvg,
            string decAltitudeSvg, string raAzimuthSvg, string objectClassSvg, bool includeAladin)
        {
            // A null list is treated as empty, so the report still renders, with zero counts and
            // an empty observation table.
            records = records ?? new List<ObservationRecord>();
            var sb = new StringBuilder();
            sb.Append("<!DOCTYPE html>\n<html lang=\"de\"><head><meta charset=\"utf-8\"><meta http-equiv=\"X-UA-Compatible\" content=\"IE=edge\"><title>MPC-Beobachtungsbericht</title>\n");
            sb.Append("<style>body{font-family:Segoe UI,Arial,sans-serif;margin:20px;color:#222}table{border-collapse:collapse;font-size:12px}th,td{border:1px solid #ccc;padding:2px 6px;text-align:left}th{background:#eef2f8}pre{background:#f6f6f6;padding:8px}figure{margin:12px 0}svg{max-width:100%;height:auto}.swatch{display:inline-block;width:10px;height:10px;margin-right:4px}</style>\n</head><body>\n");
            // This is the local time of the machine that builds the report, not UTC.
            sb.Append("<h1>MPC-Beobachtungsbericht</h1>\n<p>Erstellt: ").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)).Append("</p>\n");
            sb.Append("<h2>Zeitraum</h2>\n<p>").Append(Encode(period)).Append("</p>\n");
            sb.Append("<h2>Stationsliste</h2>\n<pre>").Append(Encode(obsCodesStatus)).Append("</pre>\n");

            // Station codes are trimmed, blank ones are skipped, and codes are merged
            // case-insensitively and sorted ordinally; e.g. g96 and G96 count once, keeping the
            // first spelling seen.
            var stations = records.Select(r => (r.ObservatoryCode ?? "").Trim()).Where(c => c.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(c => c, StringComparer.Ordinal).ToList();
            sb.Append("<h2>Übersicht</h2>\n<table>\n");
            Row(sb, "Beobachtungen", records.Count.ToString(CultureInfo.InvariantCulture));
            // Object IDs are trimmed but compared case-sensitively, unlike station codes.
            Row(sb, "Objekte", records.Select(r => (r.ObjectId ?? "").Trim()).Where(x => x.Length > 0).Distinct().Count().ToString(CultureInfo.InvariantCulture));
            Row(sb, "Stationen", stations.Count.ToString(CultureInfo.InvariantCulture) + (stations.Count > 0 ? " (" + string.Join(", ", stations) + ")" : ""));
            // Only classes with at least one record get a row; the colour swatch appears when no
            // settings are given or class colours are enabled.
            foreach (var cls in ObjectClassInfo.Classes)
            {
                int count = records.Count(r => r.ObjectClass == cls);
                if (count == 0) continue;
                string swatch = settings == null || settings.UseObjectClassColors ? "<span class=\"swatch\" style=\"background:" + D3CelestialServer.HexColor(cls) + "\"></span>" : "";
                sb.Append("<tr><th>").Append(swatch).Append(Encode("Klasse " + ObjectClassInfo.Label(cls))).Append("</th><td>").Append(count.ToString(CultureInfo.InvariantCulture)).Append("</td></tr>\n");
            }
            // The accuracy row appears only when settings are supplied.
            if (settings != null) Row(sb, "Rechengenauigkeit", settings.AccuracyMode == AstronomyAccuracyMode.Fast ? "schnell" : "präzise Näherung");
            sb.Append("</table>\n");

            // Charts always appear in this order; Chart skips any whose SVG is blank.
            Chart(sb, "Magnitude/Zeit", magnitudeSvg);
            Chart(sb, "RA/DEC-Sternkarte", skySvg);
            Chart(sb, "Elongation", elongationSvg);
            Chart(sb, "Azimut/Höhe", altAzSvg);
            Chart(sb, "Oppositionspunkt", oppositionSvg);
            Chart(sb, "Mondposition", moonOffsetSvg);
            Chart(sb, "Höhe/DEC", decAltitudeSvg);
            Chart(sb, "RA/Azimut", raAzimuthSvg);
            Chart(sb, "Objektklassen", objectClassSvg);

            if (includeAladin)
            {
                sb.Append("<h2>CDS Aladin Lite</h2>\n<p>Die Himmelsbilder und das Aladin-Lite-Skript werden beim Öffnen von CDS geladen (Internetverbindung nötig).</p>\n");
                // Only the records that HasCoordinates accepts are handed to the Aladin block.
                sb.Append(D3CelestialServer.AladinBlock(records.Where(D3CelestialServer.HasCoordinates).ToList(), "P/DSS2/color", "600px"));
            }

            sb.Append("<h2>Beobachtungen</h2>\n<table>\n<tr>");
            foreach (string[] column in Columns) sb.Append("<th>").Append(Encode(column[0])).Append("</th>");
            sb.Append("</tr>\n");
            foreach (var r in records)
            {
                sb.Append("<tr>");
                // Each cell holds the grid's text for its key, HTML-encoded.
                foreach (string[] column in Columns) sb.Append("<td>").Append(Encode(MainForm.GridValue(r, column[1]))).Append("</td>");
                sb.Append("</tr>\n");
            }
            sb.Append("</table>\n</body></html>\n");
            return sb.ToString();
        }

        private static void Row(StringBuilder sb, string label, string value)
        {
            sb.Append("<tr><th>").Append(Encode(label)).Append("</th><td>").Append(Encode(value)).Append("</td></tr>\n");
        }

        /// <summary>
        /// The SVG goes in inline; anything before its svg element (XML declaration, doctype) is
        /// dropped, since it does not belong inside an HTML body.
        /// </summary>
        private static void Chart(StringBuilder sb, string title, string svg)
        {
            if (string.IsNullOrWhiteSpace(svg)) return;
            // Only a positive index cuts a prefix. An SVG that starts at index 0, or text with no
            // svg tag at all, is inserted unchanged; an XML declaration followed by the svg
            // element keeps only the part from the svg tag on.
            int start = svg.IndexOf("<svg", StringComparison.OrdinalIgnoreCase);
            sb.Append("<figure>\n<h2>").Append(Encode(title)).Append("</h2>\n").Append(start > 0 ? svg.Substring(start) : svg).Append("\n</figure>\n");
        }

        private static string Encode(string text)
        {
            // Null becomes an empty string, so callers can pass unset values.
            return WebUtility.HtmlEncode(text ?? "");
        }
    }
}
