using System;

namespace MpcObsFilmStudio
{
    /// <summary>
    /// The program folder. cache/, reports/, film/ and tools/ live below it.
    /// </summary>
    internal static class ProjectPaths
    {
        public static string Root { get { return AppDomain.CurrentDomain.BaseDirectory; } }
    }
}
