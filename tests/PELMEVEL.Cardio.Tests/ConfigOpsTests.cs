/*
 * Reads the server configuration through ConfigOps after TestEnvironment has prepared the test INI
 * files, and checks that the reply succeeds and that its system section and DCP section hold the
 * expected values, including those that come from defaults rather than from the files.
 */
using PELMEVEL.Cardio.DCPServerBL;
using Xunit;

namespace PELMEVEL.Cardio.Tests
{
    public class ConfigOpsTests
    {
        public ConfigOpsTests()
        {
            TestEnvironment.EnsureConfigured();
        }

        [Fact]
        public void GetDcpServerConfigReadsTheIniFilesWithDefaultsForMissingKeys()
        {
            GetDcpServerConfigReply reply = ConfigOps.GetDcpServerConfig();

            Assert.True(reply.IsSuccess);
            CaSysConfigDetl caSys = reply.CaSysConfigDetl;
            Assert.EndsWith("AppData", caSys.AppDataFolder);
            Assert.Equal(1, caSys.LogLevel);
            Assert.Equal(15, caSys.MaxLogFiles);
            Assert.Equal(1024576, caSys.MaxLogFileSize);

            DcpServerConfigDetl dcp = reply.DcpServerConfigDetl;
            // CopyLocation must equal the folder TestEnvironment prepared, because the other tests
            // look for stored .ecg and .pdf files in that same folder.
            Assert.Equal(TestEnvironment.CopyLocation, dcp.CopyLocation);
            Assert.Equal("Test DCP", dcp.FriendlyName);
            Assert.Equal("127.0.0.1", dcp.IpAddress);
            Assert.Equal(0, dcp.PortNumber);
            Assert.False(dcp.IsCopySapphireSet);
            Assert.True(dcp.IsCopyPdfSet);
            Assert.Equal(10, dcp.ExpiryMinutes);
        }
    }
}
