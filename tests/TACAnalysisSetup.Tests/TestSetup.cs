using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace TACAnalysisSetup.Tests
{
    /// <summary>
    /// Points the settings (and so the library folder and the log) at a temporary folder before any test runs.
    /// </summary>
    internal static class TestSetup
    {
        public static string Folder { get; private set; }

        /// <summary>
        /// Runs before any test in the assembly, so no code can read the settings location before
        /// it is redirected.
        /// </summary>
        [ModuleInitializer]
        internal static void Initialize()
        {
            Folder = Path.Combine(Path.GetTempPath(), "tac-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("TAC_CONFIG_DIR", Folder);
            AppDomain.CurrentDomain.ProcessExit += (s, e) =>
            {
                // Deletion errors, such as files still open, are ignored so that process exit does
                // not throw.
                try { Directory.Delete(Folder, true); } catch { }
            };
        }

        /// <summary>A new empty folder under the test folder.</summary>
        public static string NewFolder()
        {
            // A fresh GUID name per call keeps tests from sharing files.
            string path = Path.Combine(Folder, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
