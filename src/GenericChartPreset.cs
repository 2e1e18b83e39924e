using System.Collections.Generic;
using System.Linq;

namespace MpcObsFilmStudio
{
    /// <summary>
    /// A saved selection of a free 1D-4D chart. Kind is "1D".."4D"; the ids name
    /// ObservationValueCatalog values. A FontPermille of 0 keeps the chart's current font.
    /// </summary>
    internal sealed class GenericChartPreset
    {
        public string Name = "";
        public string Kind = "";
        public string ValueId = "";
        public string XId = "";
        public string YId = "";
        public string ZId = "";
        public string UId = "";
        public int Bins = 12;
        public int PointSizePercent = 100;
        public int FontPermille;
        public bool PieMode;
        public bool LogValue;
        public bool LogX;
        public bool LogY;
        public bool LogZ;
        public bool LogU;
        public bool Mono;
        public ObservationObjectClassMask ClassMask = ObservationObjectClassMask.All;
        public double USpeedSeconds = 10.0;

        public GenericChartPreset Clone() { return (GenericChartPreset)MemberwiseClone(); }

        /// <summary>
        /// The chosen values by their labels, e.g. "2D: Mond Höhe / Sonne Höhe".
        /// </summary>
        public string Description()
        {
            IEnumerable<string> ids = Kind == "1D" ? new[] { ValueId } : new[] { XId, YId, ZId, UId }.Take(Kind == "2D" ? 2 : Kind == "3D" ? 3 : 4);
            return Kind + ": " + string.Join(" / ", ids.Select(ObservationValueCatalog.Label));
        }
    }
}
