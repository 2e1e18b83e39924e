/*
 * Converts minor-planet and comet designations between readable forms and the packed forms of
 * fixed-column observation records, and reads packed dates. Packing runs from PackAdesObjectId
 * through TryPack helpers that share PackYearCode, TryPackTwoDigitBase62Cycle and Base62Digit.
 * Unpacking runs from Unpack and TryPackedPermanentNumberPrefix through Century, PackedYear and
 * PackedBase62Code, which invert those helpers. Failed parses report false or '\0', which callers
 * check before falling through to the next shape or returning the input unchanged.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace MpcObsFilmStudio
{
    /// <summary>Macht den MPC/ADES-Designator-Stand verarbeitbar: 1i-Packed-Asteroiden/Kometen nach FORMAT.html.</summary>
    internal static class ObjectDesignationDecoder
    {
        /// <summary>
        /// Gives decimal text for a packed permanent number, so "00433" becomes "433" and "A0001"
        /// becomes "100001"; any other input comes back trimmed.
        /// </summary>
        public static string NormalizeForClass(string designation)
        {
            string raw = (designation ?? "").Trim();
            int packed;
            if (TryPackedPermanentNumberDesignation(raw, out packed))
                return packed.ToString(CultureInfo.InvariantCulture);
            return raw;
        }

        /// <summary>
        /// Returns the decimal number when the first five columns hold a packed permanent number,
        /// whatever follows them, so "00433  K23A12B" gives "433"; otherwise the field comes back
        /// trimmed.
        /// </summary>
        public static string NormalizeFixedObs80ObjectId(string fixedObjectColumns)
        {
            string raw = (fixedObjectColumns ?? "").Trim();
            int packed;
            if (TryPackedPermanentNumberPrefix(fixedObjectColumns ?? "", out packed))
                return packed.ToString(CultureInfo.InvariantCulture);
            return raw;
        }

        /// <summary>
        /// Shapes are tried in a fixed priority: permId as numbered minor planet, then as numbered
        /// comet, then provId as minor-planet provisional and as comet, and last permId in those
        /// provisional forms. If none packs, the first non-blank of trkSub, provId and permId is
        /// returned in cleaned form, which can be empty.
        /// </summary>
        public static string PackAdesObjectId(string permId, string provId, string trkSub)
        {
            string perm = CleanAdesDesignation(permId);
            string prov = CleanAdesDesignation(provId);
            string track = CleanAdesDesignation(trkSub);

            string packed;
            if (TryPackPermanentMinorPlanet(perm, out packed)) return packed;
            if (TryPackNumberedComet(perm, out packed)) return packed;
            if (TryPackProvisionalMinorPlanet(prov, out packed)) return packed;
            if (TryPackCometDesignation(prov, out packed)) return packed;
            if (TryPackProvisionalMinorPlanet(perm, out packed)) return packed;
            if (TryPackCometDesignation(perm, out packed)) return packed;

            if (!string.IsNullOrWhiteSpace(track)) return track;
            if (!string.IsNullOrWhiteSpace(prov)) return prov;
            return perm;
        }

        /// <summary>
        /// Null becomes empty and inner whitespace runs collapse to one space.
        /// </summary>
        private static string CleanAdesDesignation(string value)
        {
            string raw = (value ?? "").Trim();
            if (raw.Length == 0) return "";
            raw = Regex.Replace(raw, @"\s+", " ");
            return raw.Trim();
        }

        private static bool TryPackPermanentMinorPlanet(string value, out string packed)
        {
            packed = "";
            string raw = CleanAdesDesignation(value);
            if (raw.Length == 0) return false;

            int existingPacked;
            // An id already packed keeps only its first five characters, the number part, so a
            // packed provisional after it is dropped.
            if (TryPackedPermanentNumberDesignation(raw, out existingPacked))
            {
                packed = raw.Substring(0, Math.Min(5, raw.Length));
                return true;
            }

            // Accepts 1 to 8 digits with optional parentheses, as "(433)"; zero is rejected.
            Match numbered = Regex.Match(raw, @"^\(?\s*(\d{1,8})\s*\)?$");
            if (!numbered.Success) return false;
            int number;
            if (!int.TryParse(numbered.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number) || number <= 0) return false;
            return TryPackPermanentMinorPlanetNumber(number, out packed);
        }

        private static bool TryPackPermanentMinorPlanetNumber(int number, out string packed)
        {
            packed = "";
            if (number <= 0) return false;
            // Up to 99999 the number is five zero-padded digits: 433 gives "00433".
            if (number <= 99999)
            {
                packed = number.ToString("00000", CultureInfo.InvariantCulture);
                return true;
            }
            // The ten-thousands become one base-62 digit, a letter here since high runs from 10 to
            // 61: 123456 gives 'C' for 12 and so "C3456".
            if (number <= 619999)
            {
                int high = number / 10000;
                int low = number % 10000;
                char code = Base62Digit(high);
                if (code == 0) return false;
                packed = code + low.ToString("0000", CultureInfo.InvariantCulture);
                return true;
            }
            // Above 619999 the offset from 620000 must fit four base-62 digits, 62^4 = 14776336
            // values; 620061 packs as "~000z".
            int extended = number - 620000;
            if (extended < 0 || extended >= 14776336) return false;
            packed = "~" + PackBase62Fixed(extended, 4);
            return true;
        }

        private static bool TryPackNumberedComet(string value, out string packed)
        {
            packed = "";
            string raw = CleanAdesDesignation(value);
            if (raw.Length == 0) return false;

            // Matches "1P" or "1P/Halley" in any case; text after the slash is dropped and the
            // number padded to four digits, giving "0001P".
            Match match = Regex.Match(raw, @"^(\d{1,4})\s*([CPDX])(?:\s*/.*)?$", RegexOptions.IgnoreCase);
            if (!match.Success) return false;
            int number;
            if (!int.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number) || number <= 0 || number > 9999) return false;
            packed = number.ToString("0000", CultureInfo.InvariantCulture) + char.ToUpperInvariant(match.Groups[2].Value[0]);
            return true;
        }

        private static bool TryPackProvisionalMinorPlanet(string value, out string packed)
        {
            packed = "";
            string raw = CleanAdesDesignation(value);
            if (raw.Length == 0) return false;
            string compact = Regex.Replace(raw, @"\s+", "");

            // An already packed provisional, seven characters ending in an uppercase letter,
            // passes through as given.
            if (Regex.IsMatch(compact, @"^[IJKL]\d{2}[A-HJ-Y][0-9A-Za-z][0-9][A-HJ-Z]$"))
            {
                packed = compact;
                return true;
            }

            // Readable form: four-digit year, half-month letter, second letter and optional cycle
            // count, with or without spaces.
            Match match = Regex.Match(raw, @"^(\d{4})\s*([A-HJ-Y])\s*([A-HJ-Z])\s*(\d*)$", RegexOptions.IgnoreCase);
            if (!match.Success) return false;
            int year;
            if (!int.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out year)) return false;
            char yearCode = PackYearCode(year);
            if (yearCode == 0) return false;
            char halfMonth = char.ToUpperInvariant(match.Groups[2].Value[0]);
            char secondLetter = char.ToUpperInvariant(match.Groups[3].Value[0]);
            string digits = match.Groups[4].Value;
            int second = 0;
            if (digits.Length > 0 && !int.TryParse(digits, NumberStyles.Integer, CultureInfo.InvariantCulture, out second)) return false;
            string packedOrder;
            if (!TryPackTwoDigitBase62Cycle(second, out packedOrder)) return false;
            // Example: "2023 AB12" joins 'K', "23", 'A', "12" and 'B' into "K23A12B"; with no
            // digits the count is 0 and packs as "00".
            packed = yearCode + (year % 100).ToString("00", CultureInfo.InvariantCulture) + halfMonth + packedOrder + secondLetter;
            return true;
        }

        private static bool TryPackCometDesignation(string value, out string packed)
        {
            packed = "";
            string raw = CleanAdesDesignation(value);
            if (raw.Length == 0) return false;
            string compact = Regex.Replace(raw, @"\s+", "");

            // Packed comet with a type letter: only the type is upper-cased, so a lowercase
            // fragment letter survives.
            if (Regex.IsMatch(compact, @"^[CPDXAI][IJKL]\d{2}[A-HJ-Y][0-9A-Za-z][0-9][0A-Za-z]$"))
            {
                packed = compact.Substring(0, 1).ToUpperInvariant() + compact.Substring(1);
                return true;
            }
            // Packed comet body without a type letter, ending in '0' or a letter.
            if (Regex.IsMatch(compact, @"^[IJKL]\d{2}[A-HJ-Y][0-9A-Za-z][0-9][0A-Za-z]$"))
            {
                packed = compact;
                return true;
            }

            // Readable comet: type, optional slash, year, half-month, 1 to 4 order digits and an
            // optional fragment after a hyphen or space, as "C/2020 F3" or "P/2010 A2-B".
            Match match = Regex.Match(raw, @"^([CPDXAI])\s*/?\s*(\d{4})\s*([A-HJ-Y])\s*(\d{1,4})(?:\s*[- ]\s*([A-Za-z]))?$", RegexOptions.IgnoreCase);
            if (match.Success) return TryBuildPackedComet(match.Groups[1].Value[0], match.Groups[2].Value, match.Groups[3].Value[0], match.Groups[4].Value, match.Groups[5].Value, out packed);

            // The same without a type; '\0' tells TryBuildPackedComet to return the body alone.
            match = Regex.Match(raw, @"^(\d{4})\s*([A-HJ-Y])\s*(\d{1,4})(?:\s*[- ]\s*([A-Za-z]))?$", RegexOptions.IgnoreCase);
            if (match.Success) return TryBuildPackedComet('\0', match.Groups[1].Value, match.Groups[2].Value[0], match.Groups[3].Value, match.Groups[4].Value, out packed);
            return false;
        }

        private static bool TryBuildPackedComet(char type, string yearText, char halfMonth, string orderText, string fragmentText, out string packed)
        {
            packed = "";
            int year;
            if (!int.TryParse(yearText, NumberStyles.Integer, CultureInfo.InvariantCulture, out year)) return false;
            char yearCode = PackYearCode(year);
            if (yearCode == 0) return false;
            int order;
            // Order 0 is rejected here, though the minor-planet path accepts it.
            if (!int.TryParse(orderText, NumberStyles.Integer, CultureInfo.InvariantCulture, out order) || order <= 0) return false;
            string packedOrder;
            if (!TryPackTwoDigitBase62Cycle(order, out packedOrder)) return false;
            char fragment = '0';
            if (!string.IsNullOrWhiteSpace(fragmentText)) fragment = char.ToLowerInvariant(fragmentText.Trim()[0]);
            // Example: 'C', "2020", 'F', "3" build "K20F030" and then "CK20F030"; a fragment "b"
            // puts 'b' in place of the final '0'.
            string body = yearCode + (year % 100).ToString("00", CultureInfo.InvariantCulture) + char.ToUpperInvariant(halfMonth) + packedOrder + fragment;
            packed = type == '\0' ? body : char.ToUpperInvariant(type) + body;
            return true;
        }

        /// <summary>
        /// Packs 0 to 619 into two characters: below 100 as two digits, otherwise the tens as a
        /// base-62 digit plus the units digit, so 123 is "C3" and 619 is "z9".
        /// </summary>
        private static bool TryPackTwoDigitBase62Cycle(int value, out string packed)
        {
            packed = "";
            if (value < 0 || value > 619) return false;
            if (value < 100)
            {
                packed = value.ToString("00", CultureInfo.InvariantCulture);
                return true;
            }
            int high = value / 10;
            int low = value % 10;
            char code = Base62Digit(high);
            if (code == 0) return false;
            packed = code + low.ToString(CultureInfo.InvariantCulture);
            return true;
        }

        /// <summary>
        /// Century letter for 1800 to 2199; '\0' for any other year, which callers treat as
        /// failure.
        /// </summary>
        private static char PackYearCode(int year)
        {
            if (year >= 1800 && year <= 1899) return 'I';
            if (year >= 1900 && year <= 1999) return 'J';
            if (year >= 2000 && year <= 2099) return 'K';
            if (year >= 2100 && year <= 2199) return 'L';
            return '\0';
        }

        /// <summary>
        /// Digit for 0 to 61 in the order 0-9, A-Z, a-z; '\0' outside that range.
        /// </summary>
        private static char Base62Digit(int value)
        {
            const string digits = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";
            if (value < 0 || value >= digits.Length) return '\0';
            return digits[value];
        }

        /// <summary>
        /// Writes the lowest digit last and keeps only width digits, so the value must be below
        /// 62^width; with width 4, 3843 gives "00zz".
        /// </summary>
        private static string PackBase62Fixed(int value, int width)
        {
            char[] chars = new char[width];
            for (int i = width - 1; i >= 0; i--)
            {
                chars[i] = Base62Digit(value % 62);
                value = value / 62;
            }
            return new string(chars);
        }

        /// <summary>
        /// Shapes are tested on upper-cased text in this order: packed permanent number, numbered
        /// comet with packed body, typed packed comet, typed packed comet with slash, packed
        /// minor-planet provisional. Anything else is returned trimmed.
        /// </summary>
        public static string Unpack(string designation)
        {
            string raw = (designation ?? "").Trim();
            if (raw.Length == 0) return "";
            int packed;
            if (TryPackedPermanentNumberDesignation(raw, out packed)) return packed.ToString(CultureInfo.InvariantCulture);
            string compact = Regex.Replace(raw, @"\s+", "");
            string upper = compact.ToUpperInvariant();
            // Example: "0001PJ86A010" -> "1P/" + the unpacked body; an all-zero number leaves only
            // the type letter.
            // Comet bodies are passed in their own case, since the order field is base 62.
            if (upper.Length >= 12 && IsCometPrefix(upper[4]) && IsPackedYearHalfMonth(upper.Substring(5, 4))) return (upper.Substring(0, 4).TrimStart('0').Length == 0 ? upper[4].ToString() : upper.Substring(0, 4).TrimStart('0') + upper[4].ToString()) + "/" + UnpackPackedCometBody(compact.Substring(5, 7));
            // Example: "CK20F030" gives "C/" plus "2020 F3".
            if (upper.Length >= 8 && IsCometPrefix(upper[0]) && IsPackedYearHalfMonth(upper.Substring(1, 4))) return upper[0] + "/" + UnpackPackedCometBody(compact.Substring(1, Math.Min(7, upper.Length - 1)));
            if (upper.Length >= 9 && IsCometPrefix(upper[0]) && upper[1] == '/' && IsPackedYearHalfMonth(upper.Substring(2, 4))) return upper[0] + "/" + UnpackPackedCometBody(compact.Substring(2, Math.Min(7, upper.Length - 2)));
            // Example: "K23A12B" gives "2023 AB12".
            if (upper.Length >= 7 && IsPackedYearHalfMonth(upper.Substring(0, 4))) return UnpackPackedMinorBody(upper.Substring(0, 7));
            return raw;
        }

        /// <summary>
        /// True for a packed number that stands alone, exactly five characters after trimming, or
        /// that is followed by a packed year and half-month in characters 6 to 9 of a string of 12
        /// or more; anything else after the number is rejected.
        /// </summary>
        public static bool TryPackedPermanentNumberDesignation(string designation, out int number)
        {
            number = 0;
            string raw = (designation ?? "").Trim();
            if (!TryPackedPermanentNumberPrefix(raw, out number)) return false;
            if (raw.Length == 5) return true;
            if (raw.Length >= 12 && IsPackedYearHalfMonth(raw.Substring(5, 4).ToUpperInvariant())) return true;
            return false;
        }

        public static bool TryPackedPermanentNumberPrefix(string designation, out int number)
        {
            number = 0;
            // Only the end is trimmed: a fixed-column field with blank number columns keeps them,
            // so a designation in columns 6-12 is not read as a number.
            string raw = (designation ?? "").TrimEnd();
            if (raw.Length < 5) return false;
            string h = raw.Substring(0, 5);
            // The '~' form is four base-62 digits offset by 620000, the inverse of the packing
            // above, so "~000z" is 620061.
            if (h[0] == '~')
            {
                int value = 0;
                for (int i = 1; i < 5; i++)
                {
                    int code = PackedBase62Code(h[i]);
                    if (code < 0) return false;
                    value = value * 62 + code;
                }
                number = 620000 + value;
                return true;
            }
            // Otherwise a letter or digit must be followed by four digits.
            if (!char.IsLetterOrDigit(h[0])) return false;
            for (int i = 1; i < 5; i++) if (!char.IsDigit(h[i])) return false;
            if (char.IsDigit(h[0]))
                return int.TryParse(h, NumberStyles.Integer, CultureInfo.InvariantCulture, out number) && number > 0;
            // 'A' to 'Z' give 10 to 35 and 'a' to 'z' give 36 to 61, so "z9999" is 619999; any
            // other letter gives -1 and fails.
            int leading = PackedBase62Code(h[0]);
            if (leading < 10) return false;
            int rest;
            if (!int.TryParse(h.Substring(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out rest)) return false;
            number = leading * 10000 + rest;
            return number > 0;
        }

        /// <summary>
        /// Inverse of Base62Digit; -1 for any other character.
        /// </summary>
        private static int PackedBase62Code(char c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'A' && c <= 'Z') return c - 'A' + 10;
            if (c >= 'a' && c <= 'z') return c - 'a' + 36;
            return -1;
        }

        private static bool IsCometPrefix(char c)
        {
            // Type letters accepted before a packed comet body; the test is case-sensitive, so
            // Unpack passes upper-cased text.
            return c == 'C' || c == 'P' || c == 'D' || c == 'X' || c == 'I' || c == 'A';
        }

        private static bool IsPackedYearHalfMonth(string value)
        {
            // Needs a century letter, two digits and a half-month letter; the century test is
            // case-sensitive.
            if (string.IsNullOrWhiteSpace(value) || value.Length < 4) return false;
            if (Century(value[0]) == 0) return false;
            return char.IsDigit(value[1]) && char.IsDigit(value[2]) && IsHalfMonth(value[3]);
        }

        private static int Century(char c)
        {
            if (c == 'I') return 1800;
            if (c == 'J') return 1900;
            if (c == 'K') return 2000;
            if (c == 'L') return 2100;
            return 0;
        }

        private static bool IsHalfMonth(char c)
        {
            // 'A' to 'Y' without 'I', 24 letters.
            return c >= 'A' && c <= 'Y' && c != 'I';
        }

        private static int PackedYear(string packed)
        {
            int yy;
            // An unknown century letter adds 0 and yields only the two digits, so callers that
            // need a valid century check Century themselves, as UnpackPackedDate does.
            if (!int.TryParse(packed.Substring(1, 2), NumberStyles.Integer, CultureInfo.InvariantCulture, out yy)) return 0;
            return Century(packed[0]) + yy;
        }

        private static string UnpackPackedCometBody(string body)
        {
            // Padding to seven keeps the fixed indexes valid for short input, and a padded blank
            // fragment is ignored. "K20F03b" gives "2020 F3-B"; an order of 0, as in "K20F000",
            // gives "2020 F".
            body = (body ?? "").PadRight(7);
            string head = body.Substring(0, 4).ToUpperInvariant();
            string year = PackedYear(head).ToString(CultureInfo.InvariantCulture);
            string halfMonth = head[3].ToString();
            int order = PackedCometOrder(body[4], body[5]);
            char frag = body[6];
            string number = order <= 0 ? "" : order.ToString(CultureInfo.InvariantCulture);
            if (frag != '0' && !char.IsWhiteSpace(frag)) number += "-" + char.ToUpperInvariant(frag);
            return year + " " + halfMonth + number;
        }

        /// <summary>
        /// Tens come from a base-62 character and units from the second; an invalid character gives
        /// 0, which the caller prints as no number.
        /// </summary>
        private static int PackedCometOrder(char high, char low)
        {
            int highValue = PackedBase62Code(high);
            if (highValue < 0) return 0;
            int lowValue = char.IsDigit(low) ? low - '0' : PackedBase62Code(low);
            if (lowValue < 0) return 0;
            return highValue * 10 + lowValue;
        }

        /// <summary>
        /// Five-character packed date: century letter, two-digit year, month 1-9 or A-C, day 1-9 or
        /// A-V, so "K243V" gives 2024-03-31. A wrong length, unknown century, zero field or
        /// impossible date such as 31 February returns the input unchanged.
        /// </summary>
        public static string UnpackPackedDate(string packedDate)
        {
            string raw = (packedDate ?? "").Trim();
            if (raw.Length != 5) return packedDate ?? "";
            int year = PackedYear(raw);
            if (year <= 0 || Century(raw[0]) == 0) return packedDate ?? "";
            int month = PackedMonth(raw[3]);
            int day = PackedDay(raw[4]);
            if (month <= 0 || day <= 0) return packedDate ?? "";
            DateTime d;
            try { d = new DateTime(year, month, day); }
            catch { return packedDate ?? ""; }
            return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        private static int PackedMonth(char c)
        {
            if (c >= '1' && c <= '9') return c - '0';
            if (c >= 'A' && c <= 'C') return c - 'A' + 10;
            return 0;
        }

        private static int PackedDay(char c)
        {
            if (c >= '1' && c <= '9') return c - '0';
            if (c >= 'A' && c <= 'V') return c - 'A' + 10;
            return 0;
        }

        private static string UnpackPackedMinorBody(string body)
        {
            // Padded to seven so the fixed indexes hold for short input.
            body = (body ?? "").PadRight(7);
            string year = PackedYear(body).ToString(CultureInfo.InvariantCulture);
            string halfMonth = body[3].ToString();
            char suffix = body[6];
            // The cycle count's first character is a base-62 tens digit, so "C3" is 123.
            int tens = PackedBase62Code(body[4]);
            // Normal case: a letter suffix and a numeric units digit; a zero count is left out, so
            // "K23A00B" gives "2023 AB".
            if (char.IsLetter(suffix) && tens >= 0 && char.IsDigit(body[5]))
            {
                int secondNumber = tens * 10 + (body[5] - '0');
                return year + " " + halfMonth + suffix + (secondNumber == 0 ? "" : secondNumber.ToString(CultureInfo.InvariantCulture));
            }

            // Otherwise the characters after the half-month are kept as they are, with leading
            // zeros dropped when they parse as a number.
            string fallback = body.Substring(4).Trim();
            int value;
            if (int.TryParse(fallback, NumberStyles.Integer, CultureInfo.InvariantCulture, out value)) fallback = value.ToString(CultureInfo.InvariantCulture);
            return year + " " + halfMonth + fallback;
        }
    }
}
