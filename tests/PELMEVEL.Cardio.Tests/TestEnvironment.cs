using System;
using System.IO;

namespace PELMEVEL.Cardio.Tests
{
    /// <summary>
    /// ConfigOps and SendTestHandler read the configuration once per process, so the INI files
    /// and WINDIR are laid out once, before their first use, for the whole test assembly.
    /// </summary>
    internal static class TestEnvironment
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "dcp-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string CopyLocation = Path.Combine(Root, "received");

        static TestEnvironment()
        {
            string appData = Path.Combine(Root, "AppData");
            Directory.CreateDirectory(Path.Combine(appData, "ConnSrv"));
            File.WriteAllText(Path.Combine(Root, "win.ini"), "[Cardio]\ncardioAppDataPath = " + appData + "\n");
            File.WriteAllText(Path.Combine(appData, "ca_sys.ini"), "[CARDIO]\nLOG_TOOL_LOG_LEVEL=1\n");
            File.WriteAllText(Path.Combine(appData, "ConnSrv", "config.ini"),
                "[Other]\nCopyLocation=elsewhere\n" +
                "[DCPServer]\nCopyLocation=" + CopyLocation + "\nFriendlyName=  Test DCP  \nIpAddress=127.0.0.1\n" +
                "Port=port\nCopySapphireFiles=No\nCopyPdfFiles=1\n");
            Environment.SetEnvironmentVariable("WINDIR", Root);
        }

        /// <summary>
        /// Call before the first use of ConfigOps or SendTestHandler.
        /// </summary>
        public static void EnsureConfigured()
        {
        }
    }
}
