/*
 * Maps each ObservationObjectClass value to its display attributes: a German long label, a short
 * label, a flag of ObservationObjectClassMask and a fixed RGB colour. Classes lists the six values
 * in a fixed order for callers that loop over them. Each lookup is a switch whose default branch
 * serves Other as well as any value a switch does not list, so such a value gets the Other result.
 */
using System.Drawing;
using System.Windows.Forms;

namespace MpcObsFilmStudio
{
    internal static class ObjectClassInfo
    {
        /// <summary>
        /// The six classes handled by the switches below, with Other last; callers that iterate
        /// this array see the classes in this order.
        /// </summary>
        public static readonly ObservationObjectClass[] Classes =
        {
            ObservationObjectClass.Numbered,
            ObservationObjectClass.Unnumbered,
            ObservationObjectClass.Itf,
            ObservationObjectClass.PlanetarySatellite,
            ObservationObjectClass.Comet,
            ObservationObjectClass.Other
        };

        public static string Label(ObservationObjectClass cls)
        {
            // Other has no case of its own: it and any unlisted value get the default label.
            switch (cls)
            {
                case ObservationObjectClass.Numbered: return "nummeriert";
                case ObservationObjectClass.Unnumbered: return "unnummeriert";
                case ObservationObjectClass.Itf: return "ITF";
                case ObservationObjectClass.PlanetarySatellite: return "Planetensatellit";
                case ObservationObjectClass.Comet: return "Komet";
                default: return "sonstige";
            }
        }

        public static string ShortLabel(ObservationObjectClass cls)
        {
            // Abbreviated labels with the same fallback as Label.
            switch (cls)
            {
                case ObservationObjectClass.Numbered: return "Num";
                case ObservationObjectClass.Unnumbered: return "Unnum";
                case ObservationObjectClass.Itf: return "ITF";
                case ObservationObjectClass.PlanetarySatellite: return "Sat";
                case ObservationObjectClass.Comet: return "Kom";
                default: return "Sonst";
            }
        }

        /// <summary>
        /// Turns a single class into its mask flag, so it can be combined with or tested against
        /// other ObservationObjectClassMask values; unlisted values map to the Other flag.
        /// </summary>
        public static ObservationObjectClassMask Mask(ObservationObjectClass cls)
        {
            switch (cls)
            {
                case ObservationObjectClass.Numbered: return ObservationObjectClassMask.Numbered;
                case ObservationObjectClass.Unnumbered: return ObservationObjectClassMask.Unnumbered;
                case ObservationObjectClass.Itf: return ObservationObjectClassMask.Itf;
                case ObservationObjectClass.PlanetarySatellite: return ObservationObjectClassMask.PlanetarySatellite;
                case ObservationObjectClass.Comet: return ObservationObjectClassMask.Comet;
                default: return ObservationObjectClassMask.Other;
            }
        }

        /// <summary>
        /// Each class gets one fixed opaque colour, since FromArgb with three arguments sets alpha
        /// to 255. The type is written in full because inside this class the name Color refers to
        /// this method.
        /// </summary>
        public static Color Color(ObservationObjectClass cls)
        {
            switch (cls)
            {
                case ObservationObjectClass.Numbered: return System.Drawing.Color.FromArgb(0x2C, 0x69, 0xB0);
                case ObservationObjectClass.Unnumbered: return System.Drawing.Color.FromArgb(0x2E, 0x91, 0x5C);
                case ObservationObjectClass.Itf: return System.Drawing.Color.FromArgb(0x8E, 0x5B, 0xAA);
                case ObservationObjectClass.PlanetarySatellite: return System.Drawing.Color.FromArgb(0xC4, 0x76, 0x26);
                case ObservationObjectClass.Comet: return System.Drawing.Color.FromArgb(0xCE, 0x42, 0x42);
                default: return System.Drawing.Color.FromArgb(0x64, 0x64, 0x64);
            }
        }
    }
}
