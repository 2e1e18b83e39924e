using System;

namespace MpcObsFilmStudio
{
    /// <summary>
    /// One OBS80 line as WAMO reported it: when it was observed, when it was submitted and the
    /// delay between the two in hours.
    /// </summary>
    internal sealed class WamoDeltaRecord
    {
        public DateTime ObservationUtc;
        public DateTime SubmissionUtc;
        public double DeltaHours;
        public string ObjectId;
        public string ObservatoryCode;
        public string RawObs80Line;
    }
}
