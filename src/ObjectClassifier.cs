/*
 * Assigns a designation one of the ObservationObjectClass values by testing it against an ordered
 * chain of patterns, the first match winning. The text is normalised first, then checked with
 * ObjectDesignationDecoder and ItfDesignationCatalog, then against satellite, comet, ITF,
 * provisional and numbered shapes. Several shapes overlap, so the order of the checks decides the
 * result.
 */
using System;
using System.Text.RegularExpressions;

namespace MpcObsFilmStudio
{
    internal static class ObjectClassifier
    {
        public static ObservationObjectClass Classify(string designation)
        {
            string raw = (designation ?? "").Trim();
            // Null, empty or blank input is the only path to Other.
            if (raw.Length == 0) return ObservationObjectClass.Other;
            // Whitespace is removed and the markers * ? ! # are stripped from both ends, so "(433)
            // *" becomes "(433)".
            string compact = Regex.Replace(raw, @"\s+", "");
            compact = compact.Trim('*', '?', '!', '#');
            string upper = compact.ToUpperInvariant();

            int packedNumber;
            if (ObjectDesignationDecoder.TryPackedPermanentNumberDesignation(compact, out packedNumber))
                return ObservationObjectClass.Numbered;

            if (ItfDesignationCatalog.Contains(compact)) return ObservationObjectClass.Itf;
            // Any text starting with "S/" and four digits is a satellite, whether or not a letter
            // and number follow.
            if (Regex.IsMatch(upper, @"^S/\d{4}[A-Z][0-9]+$") || Regex.IsMatch(upper, @"^S/\d{4}")) return ObservationObjectClass.PlanetarySatellite;
            if (Regex.IsMatch(upper, @"^\d{4}[CPDX]$")) return ObservationObjectClass.Comet;
            if (Regex.IsMatch(upper, @"^[CPDIAX]/") || Regex.IsMatch(upper, @"^[CPDIAX][IJKL]\d{2}[A-HJ-Z][0-9A-Z]{3,4}$")) return ObservationObjectClass.Comet;
            // Tested on compact, not upper, because a comet fragment letter is lowercase:
            // "K20A01b" matches here, while its upper-cased form would also pass the provisional
            // test below.
            if (Regex.IsMatch(compact, @"^[IJKL]\d{2}[A-HJ-Y][0-9A-Za-z][0-9](?:0|[a-z])$")) return ObservationObjectClass.Comet;
            if (upper.StartsWith("~", StringComparison.Ordinal) || Regex.IsMatch(upper, @"^ITF")) return ObservationObjectClass.Itf;
            if (IsPackedProvisionalMinorPlanet(upper)) return ObservationObjectClass.Unnumbered;
            if (Regex.IsMatch(upper, @"^\(?\d+\)?$") || Regex.IsMatch(upper, @"^\d{5,7}$")) return ObservationObjectClass.Numbered;
            if (Regex.IsMatch(upper, @"^[A-Z]\d{4}$")) return ObservationObjectClass.Numbered;
            if (Regex.IsMatch(upper, @"^(18|19|20)\d{2}[A-Z]{1,2}\d{0,4}[A-Z]?$") ||
                Regex.IsMatch(upper, @"^[IJK]\d{2}[A-HJ-Z][0-9A-Z]{3,4}$") ||
                Regex.IsMatch(upper, @"^[A-Z]?[IJK]\d{2}[A-HJ-Z][0-9A-Z]{3,4}$"))
                return ObservationObjectClass.Unnumbered;
            // Both remaining branches return ITF, so every designation reaching this point is
            // classed as ITF.
            if (Regex.IsMatch(upper, @"^[A-Z0-9]{4,12}$") && Regex.IsMatch(upper, @"[A-Z]") && Regex.IsMatch(upper, @"\d")) return ObservationObjectClass.Itf;
            return ObservationObjectClass.Itf;
        }

        /// <summary>
        /// Accepts a packed provisional of seven or eight characters, or the same after dropping
        /// one leading character when the input is longer than seven.
        /// </summary>
        private static bool IsPackedProvisionalMinorPlanet(string upper)
        {
            if (string.IsNullOrWhiteSpace(upper)) return false;
            if (Regex.IsMatch(upper, @"^[IJK]\d{2}[A-HJ-Z][0-9A-Z]{3,4}$")) return true;
            if (upper.Length > 7 && Regex.IsMatch(upper.Substring(1), @"^[IJK]\d{2}[A-HJ-Z][0-9A-Z]{3,4}$")) return true;
            return false;
        }
    }
}
