using System;
using System.IO;
using System.Runtime.CompilerServices;

// Windows Forms under Mono is not safe with forms created on several test threads at once.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    // net48 lacks the attribute; the compiler only needs one with this name.
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace MpcObsFilmStudio.Tests
{
    internal static class TestEnvironment
    {
        /// <summary>
        /// Before any test runs: the station catalog's cache is seeded from the bundled list, so no
        /// test goes to the network for it, and per-user state (LocalApplicationData, which Mono
        /// takes from XDG_DATA_HOME: the WAMO cache, the NEOCP probe switch) goes to a temp folder.
        /// </summary>
        public static readonly string DataHome = Path.Combine(Path.GetTempPath(), "mofs_tests_" + Guid.NewGuid().ToString("N"));

        [ModuleInitializer]
        internal static void Initialize()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
            string cache = Path.Combine(ProjectPaths.Root, "cache", "ObsCodes.html");
            Directory.CreateDirectory(Path.GetDirectoryName(cache));
            File.Copy(Path.Combine(ProjectPaths.Root, "data", "ObsCodes.html"), cache, true);
        }
    }
}
