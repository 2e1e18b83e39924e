/*
 * A plain data holder with no behaviour: Count is its only number, and every other column,
 * including H, G, the epoch, the angles and the status, is kept as a string ready to show.
 */
namespace MpcObsFilmStudio
{
    /// <summary>
    /// One row of the orbit elements table, already formatted for display.
    /// </summary>
    internal sealed class OrbitElementTableRow
    {
        public int Count;
        public string Designation;
        public string Unpacked;
        public string ClassLabel;
        public string Stations;
        public string Period;
        public string H;
        public string G;
        public string Epoch;
        public string MeanAnomaly;
        public string Perihelion;
        public string Node;
        public string Inclination;
        public string Eccentricity;
        public string SemimajorAxis;
        public string Source;
        public string Status;
    }
}
