using System;
using System.Collections.Generic;
using System.Linq;

namespace MpcObsFilmStudio
{
    /// <summary>
    /// Bar count per value of one OBS80 field (discovery mark, note 1, note 2 or magnitude band).
    /// Values are grouped ignoring case, like the film wizard does when it checks whether a
    /// histogram would have more than one bar.
    /// </summary>
    internal sealed class Obs80FieldHistogramControl : HistogramChartControl
    {
        private readonly Obs80HistogramKind kind;

        public Obs80FieldHistogramControl(Obs80HistogramKind kind) : base(TitleOf(kind)) { this.kind = kind; }
        public void SetRecords(List<ObservationRecord> records) { SetSlices(BuildSlices(records, kind)); }

        private static string TitleOf(Obs80HistogramKind kind)
        {
            switch (kind)
            {
                case Obs80HistogramKind.DiscoveryMark: return "Entdeckungsstern";
                case Obs80HistogramKind.Note1: return "OBS80 Note1";
                case Obs80HistogramKind.Note2: return "OBS80 Note2";
                default: return "MagBand";
            }
        }

        /// <summary>
        /// The discovery mark has two buckets, "*" and "(leer)"; the other fields keep their value,
        /// blanks go to "(leer)". A bucket is labelled with the first spelling met. Bars are ordered
        /// by count descending, then by label, so ties keep a fixed order.
        /// </summary>
        private static List<HistogramSlice> BuildSlices(List<ObservationRecord> records, Obs80HistogramKind kind)
        {
            return (records ?? new List<ObservationRecord>()).Where(x => x != null).Select(x => Bucket(x, kind))
                .GroupBy(x => x, StringComparer.OrdinalIgnoreCase).Select(x => new { Label = x.First(), Count = x.Count() })
                .OrderByDescending(x => x.Count).ThenBy(x => x.Label, StringComparer.OrdinalIgnoreCase)
                .Select((x, i) => new HistogramSlice { Label = x.Label, Count = x.Count, Color = HistogramPieRenderer.PaletteColor(i) }).ToList();
        }

        private static string Bucket(ObservationRecord rec, Obs80HistogramKind kind)
        {
            if (kind == Obs80HistogramKind.DiscoveryMark) return string.IsNullOrWhiteSpace(rec.DiscoveryMark) ? "(leer)" : "*";
            string value = kind == Obs80HistogramKind.Note1 ? rec.Note1 : kind == Obs80HistogramKind.Note2 ? rec.Note2 : rec.Band;
            return string.IsNullOrWhiteSpace(value) ? "(leer)" : value;
        }
    }
}
