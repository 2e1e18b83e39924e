using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace MpcObsFilmStudio
{
    /// <summary>
    /// Bar count per object class in ObjectClassInfo.Classes order. Values outside the six classes
    /// count as "sonstige", like ObjectClassInfo.Mask does.
    /// </summary>
    internal sealed class ObjectClassHistogramControl : HistogramChartControl
    {
        private const string ChartTitle = "Objektklassen";
        private List<ObservationRecord> records = new List<ObservationRecord>();
        private bool useClassColors = true;

        public ObjectClassHistogramControl() : base(ChartTitle) { }
        public void SetObjectClassColors(bool enabled) { useClassColors = enabled; SetSlices(BuildSlices(records, useClassColors)); }
        public void SetRecords(List<ObservationRecord> records) { this.records = records ?? new List<ObservationRecord>(); SetSlices(BuildSlices(this.records, useClassColors)); }

        /// <summary>
        /// Builds the same picture as the control without a control or window handle, so the
        /// report can call it on a worker thread.
        /// </summary>
        public static string ToSvg(List<ObservationRecord> records, Size size, bool useClassColors) { return RenderSvg(size, ChartTitle, "", BuildSlices(records, useClassColors)); }

        /// <summary>
        /// All six classes get a bar, also with a count of 0; no records at all give no slices, so
        /// the chart shows "Keine Werte".
        /// </summary>
        private static List<HistogramSlice> BuildSlices(List<ObservationRecord> records, bool useClassColors)
        {
            List<ObservationRecord> list = (records ?? new List<ObservationRecord>()).Where(x => x != null).ToList();
            if (list.Count == 0) return new List<HistogramSlice>();
            return ObjectClassInfo.Classes.Select(cls => new HistogramSlice { Label = ObjectClassInfo.Label(cls), Count = list.Count(r => ObjectClassInfo.Mask(r.ObjectClass) == ObjectClassInfo.Mask(cls)), Color = useClassColors ? ObjectClassInfo.Color(cls) : MonoColor }).ToList();
        }
    }
}
