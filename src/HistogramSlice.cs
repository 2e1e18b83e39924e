/*
 * Plain data holder for one histogram bar or pie slice: label, count and colour.
 */
using System.Drawing;

namespace MpcObsFilmStudio
{
    internal sealed class HistogramSlice
    {
        public string Label;
        public int Count;
        public Color Color;
    }
}
