using System;

namespace MpcObsFilmStudio
{
    internal static class OaDateGuard
    {
        /// <summary>
        /// The OLE Automation date, or null for null and for dates ToOADate cannot take.
        /// </summary>
        public static double? ToNullable(DateTime? value)
        {
            if (!value.HasValue) return null;
            try { return value.Value.ToOADate(); }
            catch (OverflowException) { return null; }
        }
    }
}
