using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace bralevex.Tests
{
    /// <summary>
    /// Points the per-user folder (ApplicationData, which is XDG_CONFIG_HOME on Linux) at a fresh
    /// temporary folder before any test runs, so no test touches the real user's files. The folder
    /// is created at once, because GetFolderPath answers "" for a folder that does not exist.
    /// </summary>
    internal static class TestEnvironment
    {
        private static readonly string ConfigHome = Path.Combine(Path.GetTempPath(), "bralevex-tests-" + Guid.NewGuid().ToString("N"));

        [ModuleInitializer]
        internal static void PointPerUserFolderAtTemp()
        {
            Directory.CreateDirectory(ConfigHome);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
        }
    }
}
