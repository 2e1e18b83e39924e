using System;
using System.Collections.Generic;
using System.Linq;

namespace MpcObsFilmStudio
{
    /// <summary>
    /// WAMO delay in hours (optionally logarithmic) over the observation time. The records carry
    /// no class, so it is taken from the designation for colours and the class filter.
    /// </summary>
    internal sealed class WamoDeltaScatterControl : ScatterChartBase
    {
        private List<WamoDeltaRecord> records = new List<WamoDeltaRecord>();
        private bool logarithmicY;

        public bool LogarithmicY { get { return logarithmicY; } }
        public override bool UsesUtcAxis { get { return true; } }

        public void SetRecords(List<WamoDeltaRecord> list) { records = list ?? new List<WamoDeltaRecord>(); DataChanged(); }
        /// <summary>
        /// A copy of the shown records, never null.
        /// </summary>
        public List<WamoDeltaRecord> GetRecords() { return records.ToList(); }
        /// <summary>
        /// On the log axis delays of zero or less have no place and are left out.
        /// </summary>
        public void SetLogarithmicY(bool enabled)
        {
            if (logarithmicY == enabled) return;
            logarithmicY = enabled;
            DataChanged();
        }

        protected override string ChartTitle { get { return "WAMO Delta/Zeit"; } }

        protected override List<PlotPoint> BuildPoints()
        {
            List<PlotPoint> points = new List<PlotPoint>(records.Count);
            foreach (WamoDeltaRecord rec in records)
            {
                if (rec == null || double.IsNaN(rec.DeltaHours) || double.IsInfinity(rec.DeltaHours)) continue;
                if (logarithmicY && rec.DeltaHours <= 0) continue;
                double? time = OaDateGuard.ToNullable(rec.ObservationUtc);
                if (!time.HasValue) continue;
                points.Add(new PlotPoint
                {
                    X = time.Value,
                    Y = logarithmicY ? Math.Log10(rec.DeltaHours) : rec.DeltaHours,
                    Time = time.Value,
                    Class = ObjectClassifier.Classify(rec.ObjectId)
                });
            }
            return points;
        }

        protected override void BuildAxes(List<PlotPoint> points, out AxisSpec x, out AxisSpec y)
        {
            x = DataAxis("Beobachtung (UTC)", points.Select(p => p.X), false, true, false);
            y = DataAxis(logarithmicY ? "Delta (h, log)" : "Delta (h)", points.Select(p => p.Y), false, false, logarithmicY);
        }
    }
}
