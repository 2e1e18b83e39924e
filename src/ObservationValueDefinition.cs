using System;

namespace MpcObsFilmStudio
{
    /// <summary>
    /// One value the free 1D-4D charts can show: numeric through Numeric, discrete through Text.
    /// Values with Id "utc" are OLE Automation dates.
    /// </summary>
    internal sealed class ObservationValueDefinition
    {
        public string Id;
        public string Label;
        public string Unit;
        public bool Discrete;
        public Func<ObservationRecord, double?> Numeric;
        public Func<ObservationRecord, string> Text;

        // Combo boxes bind without DisplayMember, so the label is what they show.
        public override string ToString() { return Label ?? Id ?? ""; }
    }
}
