using System;
using System.Collections.Generic;
using System.Linq;

namespace MpcObsFilmStudio
{
    /// <summary>
    /// Distribution of the WAMO delay (submission minus observation) in fixed delay classes from
    /// under an hour to over a year.
    /// </summary>
    internal sealed class WamoDeltaHistogramControl : HistogramChartControl
    {
        /// <summary>Lower class limits in hours; each class runs up to the next limit.</summary>
        private static readonly double[] Limits = { 0, 1, 3, 6, 12, 24, 48, 96, 168, 336, 720, 2160, 8760 };
        private static readonly string[] Labels = { "0-1 h", "1-3 h", "3-6 h", "6-12 h", "12-24 h", "1-2 d", "2-4 d", "4-7 d", "7-14 d", "14-30 d", "30-90 d", "90-365 d", "> 365 d" };

        public WamoDeltaHistogramControl() : base("WAMO Delta-Histogramm") { }
        public void SetRecords(List<WamoDeltaRecord> records) { SetSlices(BuildSlices(records)); }
        public void SetCurrentFileName(string name) { CurrentFileName = name ?? ""; Invalidate(); }

        /// <summary>
        /// Records with a negative or non-finite delay are left out. Empty classes before the
        /// first and after the last filled class are dropped, so the bars cover the data's range;
        /// empty classes in between stay as gaps.
        /// </summary>
        private static List<HistogramSlice> BuildSlices(List<WamoDeltaRecord> records)
        {
            int[] counts = new int[Limits.Length];
            foreach (WamoDeltaRecord rec in records ?? new List<WamoDeltaRecord>())
            {
                if (rec == null || double.IsNaN(rec.DeltaHours) || double.IsInfinity(rec.DeltaHours) || rec.DeltaHours < 0) continue;
                int idx = Limits.Length - 1;
                while (rec.DeltaHours < Limits[idx]) idx--;
                counts[idx]++;
            }
            int first = Array.FindIndex(counts, x => x > 0), last = Array.FindLastIndex(counts, x => x > 0);
            if (first < 0) return new List<HistogramSlice>();
            return Enumerable.Range(first, last - first + 1).Select(i => new HistogramSlice { Label = Labels[i], Count = counts[i], Color = MonoColor }).ToList();
        }
    }
}
