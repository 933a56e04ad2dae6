/*
 * Drives the DCP server end to end with raw HTTP over loopback. RunningServer is one xUnit class
 * fixture shared by every DcpServerTests test. It loads the test configuration once, takes a free
 * port and runs DcpWorker on a background thread, and Send and Field let each test post a request
 * and read single header values from the answer. Tests that restart the server must call Stop
 * before Start and leave it running for the others. DcpWrapperErrorTests calls the wrapper without
 * the fixture and always ends with StopDcp so that the next Initialize starts from an
 * uninitialized wrapper.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading;
using PELMEVEL.Cardio.DCPServer;
using PELMEVEL.Cardio.DCPServer.Common;
using PELMEVEL.Cardio.DCPServerBL;
using PELMEVEL.Cardio.DcpWrapper;
using Xunit;

namespace PELMEVEL.Cardio.Tests
{
    /// <summary>
    /// Runs DcpWorker as the service does: Initialize, then RunInstance on a worker thread until
    /// cancelled, then StopDcp.
    /// </summary>
    public sealed class RunningServer : IDisposable
    {
        /// <summary>
        /// Cancelling this ends RunInstance; Start creates a new source each time, so Stop only
        /// reaches the most recent run.
        /// </summary>
        private CancellationTokenSource _cancel;
        /// <summary>
        /// A background thread cannot keep the test process alive if a run is never stopped.
        /// </summary>
        private Thread _worker;

        public DcpServerConfigDetl Config { get; private set; }

        public RunningServer()
        {
            TestEnvironment.EnsureConfigured();
            // The configuration is loaded once and then changed in place by Start (port) and by
            // tests (IP address), so each later Initialize sees those changes.
            Config = ConfigOps.GetDcpServerConfig().DcpServerConfigDetl;
            Start();
        }

        /// <summary>
        /// Binding port 0 lets the operating system choose an unused port. The listener is stopped
        /// before the number is returned so the server can bind it, and nothing reserves the port
        /// in between.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Start()
        {
            // Each start takes a fresh port, so a restart never depends on the previous port
            // having been released yet.
            Config.PortNumber = FreePort();
            StdReply reply = DcpWorker.Initialize(Config);
            // A refused Initialize fails the fixture or the calling test with the server's own
            // error text.
            Assert.True(reply.IsSuccess, reply.ErrorMessage);
            _cancel = new CancellationTokenSource();
            // The token is copied to a local so the thread's lambda keeps this run's token even
            // after a later Start replaces _cancel.
            CancellationToken token = _cancel.Token;
            _worker = new Thread(() => DcpWorker.RunInstance(token)) { IsBackground = true };
            _worker.Start();
        }

        public void Stop()
        {
            // Cancel, then Join so that RunInstance has returned, and only then StopDcp, so the
            // device is never torn down under a running loop.
            _cancel.Cancel();
            _worker.Join();
            DcpWorker.StopDcp();
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// One HTTP request over loopback; returns the whole answer, status line included.
        /// </summary>
        public string Send(string request, string body = "")
        {
            using (var client = new TcpClient("127.0.0.1", Config.PortNumber))
            using (NetworkStream stream = client.GetStream())
            {
                // Content-Length counts characters, which equals the ASCII byte count sent.
                // Example: Send("GET / HTTP/1.1") writes "GET / HTTP/1.1\r\nContent-Length:
                // 0\r\n\r\n", and the blank line ends the headers.
                byte[] bytes = Encoding.ASCII.GetBytes(request + "\r\nContent-Length: " + body.Length + "\r\n\r\n" + body);
                stream.Write(bytes, 0, bytes.Length);
                // ReadToEnd returns only when the server closes the connection, so each call
                // carries exactly one request and one answer.
                return new StreamReader(stream, Encoding.ASCII).ReadToEnd();
            }
        }

        /// <summary>
        /// Returns the text after "name: " on the first matching line, with the trailing CR
        /// removed, or null when no line matches. Matching is case-sensitive. Example: the line
        /// "TrackingCodeType: TestUid\r" gives "TestUid" for the name "TrackingCodeType".
        /// </summary>
        public static string Field(string answer, string name)
        {
            foreach (string line in answer.Split('\n'))
                if (line.StartsWith(name + ": "))
                    return line.Substring(name.Length + 2).TrimEnd('\r');
            return null;
        }
    }

    /// <summary>
    /// Every test here shares one server, one port and one configuration object, and they run one
    /// at a time because parallel runs are disabled for the assembly.
    /// </summary>
    public class DcpServerTests : IClassFixture<RunningServer>
    {
        /// <summary>
        /// Patient headers appended after the request line. {0} takes the patient id. Each test
        /// passes its own id (NET1 to NET5) so an open test from one case is not taken as a
        /// duplicate in another.
        /// </summary>
        private const string Patient = "\r\nPatient-Id: {0}\r\nFamily-Name: Doe\r\nGiven-Names: Jane,Ann\r\nTest-Date-Time: 1700000000\r\nTest-Type: 1";
        private readonly RunningServer _server;

        public DcpServerTests(RunningServer server)
        {
            _server = server;
        }

        private static string Stored(string id, string extension)
        {
            // A stored file is named by the tracking code or test id plus the format's extension.
            return Path.Combine(TestEnvironment.CopyLocation, id + extension);
        }

        private string StartMultifileTest(string patientId)
        {
            // Returns null when the answer has no TestUniqueId, which the multifile test asserts
            // against.
            string answer = _server.Send("POST /RequestToSendMultifileTest HTTP/1.1\r\nSize: 10" + string.Format(Patient, patientId));
            return RunningServer.Field(answer, "TestUniqueId");
        }

        private string SendFile(string id, int number, bool isLast, string format = "text/xml")
        {
            // Every file carries the same "<ecg/>" body. Only the number, the last-file flag and
            // the format change between calls.
            return _server.Send("POST /SendMultifileTestFile HTTP/1.1\r\nTest-Unique-Id: " + id + "\r\nFile-Number: " + number +
                                "\r\nLast-File: " + (isLast ? "true" : "false") + "\r\nFormat: " + format, "<ecg/>");
        }

        [Fact]
        public void SingleFileTestIsStoredAndAnsweredWithItsTrackingCode()
        {
            string answer = _server.Send("POST /SendTest HTTP/1.1\r\nFormat: text/xml" + string.Format(Patient, "NET1"), "<ecg>1</ecg>");

            Assert.StartsWith("HTTP/1.1 200", answer);
            Assert.Equal("TestUid", RunningServer.Field(answer, "TrackingCodeType"));
            // The stored .ecg holds the request body unchanged, under the name given by the
            // returned tracking code.
            Assert.Equal("<ecg>1</ecg>", File.ReadAllText(Stored(RunningServer.Field(answer, "TrackingCode"), ".ecg")));
        }

        [Fact]
        public void MultifileTestIsStoredOnItsLastFile()
        {
            string id = StartMultifileTest("NET2");
            Assert.NotNull(id);
            // Announcing file 0 before sending it is answered with the same test id.
            Assert.Equal(id, RunningServer.Field(_server.Send("POST /RequestToSendMultifileTestFile HTTP/1.1\r\nTest-Unique-Id: " + id +
                                                              "\r\nFile-Number: 0\r\nSize: 6\r\nFormat: text/xml"), "TestUniqueId"));
            Assert.Equal("false", RunningServer.Field(SendFile(id, 0, false), "TestIsComplete"));
            // Nothing is written while the test is incomplete; the files appear only with the last
            // one.
            Assert.False(File.Exists(Stored(id, ".ecg")));

            // The last file is a pdf. It is stored as .pdf beside the .ecg because the test
            // configuration sets the pdf copy flag.
            string last = SendFile(id, 1, true, "application/pdf");
            Assert.Equal("true", RunningServer.Field(last, "TestIsComplete"));
            Assert.Equal("UniqueTestId", RunningServer.Field(last, "TestTrackerIdType"));
            Assert.True(File.Exists(Stored(id, ".ecg")));
            Assert.True(File.Exists(Stored(id, ".pdf")));
        }

        [Fact]
        public void CancelEndsTheMultifileTest()
        {
            string id = StartMultifileTest("NET3");
            string answer = _server.Send("POST /CancelSendMultifileTest HTTP/1.1\r\nTest-Unique-Id: " + id);

            Assert.Equal(id, RunningServer.Field(answer, "TestUniqueId"));
            // Once the test is cancelled its id is unknown, so a later file is refused with
            // subcode 403.
            Assert.Equal("403", RunningServer.Field(SendFile(id, 0, true), "Subcode"));
        }

        [Fact]
        public void RefusalIsAnsweredWithItsFaultSubcode()
        {
            // text/html is not a supported format. That refusal becomes a 500 answer with a
            // Receiver fault and subcode 502, while an unparsable request line gets 400.
            string answer = _server.Send("POST /SendTest HTTP/1.1\r\nFormat: text/html" + string.Format(Patient, "NET4"), "<html/>");

            Assert.StartsWith("HTTP/1.1 500", answer);
            Assert.Equal("Receiver", RunningServer.Field(answer, "Fault"));
            Assert.Equal("502", RunningServer.Field(answer, "Subcode"));
            Assert.StartsWith("HTTP/1.1 400", _server.Send("nonsense"));
        }

        [Fact]
        public void MetadataAndTransportAddressesArePublished()
        {
            string answer = _server.Send("GET / HTTP/1.1");

            Assert.Equal("Test DCP", RunningServer.Field(answer, "FriendlyName"));
            Assert.Equal(_server.Config.DcpMetadata.Manufacturer, RunningServer.Field(answer, "Manufacturer"));
            Assert.Equal(_server.Config.DcpMetadata.SerialNumber, RunningServer.Field(answer, "SerialNumber"));
            Assert.Equal(_server.Config.DcpMetadata.SoftwareVersion, RunningServer.Field(answer, "FirmwareVersion"));
            Assert.Equal(_server.Config.DcpMetadata.DeviceId, RunningServer.Field(answer, "DeviceId"));
            // The published address is built from the configured IP and the port the current run
            // took.
            Assert.Equal("http://127.0.0.1:" + _server.Config.PortNumber + "/", RunningServer.Field(answer, "TransportAddress"));
        }

        [Fact]
        public void InitializeWithoutAnAddressListensOnAllAdapters()
        {
            // The server must be stopped first because the address is read only by the next
            // Initialize.
            _server.Stop();
            // With an empty address the server is expected to listen on all adapters, so a
            // loopback connection must still reach it.
            _server.Config.IpAddress = "";
            try
            {
                _server.Start();
                Assert.Equal("Test DCP", RunningServer.Field(_server.Send("GET / HTTP/1.1"), "FriendlyName"));
            }
            finally
            {
                // Restores the loopback server in finally so the other tests sharing the fixture
                // find it running even when the assertion fails.
                _server.Stop();
                _server.Config.IpAddress = "127.0.0.1";
                _server.Start();
            }
        }

        [Fact]
        public void StopDcpFreesThePortAndASecondInitializeServesAgain()
        {
            int port = _server.Config.PortNumber;
            _server.Stop();
            // Binding the old port succeeds only if StopDcp released it; otherwise Start throws
            // and fails the test.
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            listener.Stop();

            // Start takes another free port, so this part checks that a second Initialize in the
            // same process serves requests again.
            _server.Start();
            string answer = _server.Send("POST /SendTest HTTP/1.1\r\nFormat: text/xml" + string.Format(Patient, "NET5"), "<ecg/>");
            Assert.NotNull(RunningServer.Field(answer, "TrackingCode"));
        }
    }
}

namespace PELMEVEL.Cardio.Tests
{
    public class DcpWrapperErrorTests
    {
        [Fact]
        public void CreateDeviceOnABusyPortFailsAndGetErrorMessageGivesTheResourceText()
        {
            // A listener left holding a port makes CreateDevice on that same port fail.
            var busy = new TcpListener(IPAddress.Loopback, 0);
            busy.Start();
            try
            {
                Assert.True(DcpWrapper.DcpWrapper.Initialize("127.0.0.1").IsSuccess);
                Assert.False(DcpWrapper.DcpWrapper.CreateDevice(((IPEndPoint)busy.LocalEndpoint).Port).IsSuccess);
                Assert.Equal("DC Function call failed.", DcpWrapper.DcpWrapper.GetErrorMessage());
            }
            finally
            {
                busy.Stop();
                // StopDcp undoes the wrapper Initialize so the following tests can initialize
                // again.
                DcpWorker.StopDcp();
            }
        }

        [Fact]
        public void AStatusExceptionWithoutADpwsErrorCrossesSerialization()
        {
            try
            {
                Assert.True(DcpWrapper.DcpWrapper.Initialize("127.0.0.1").IsSuccess);
                var formatter = new BinaryFormatter();
                var stream = new MemoryStream();
                // The status exception is built with a null DPWS error. The round trip through
                // BinaryFormatter must keep the status and leave the error null.
                formatter.Serialize(stream, new DcpStatusException(null, DcpStatus.InvalidArgument, "dcpCreateDevice"));
                stream.Position = 0;

                var copy = (DcpStatusException)formatter.Deserialize(stream);
                Assert.Equal(DcpStatus.InvalidArgument, copy.Status);
                Assert.Null(copy.DpwsError);
            }
            finally
            {
                DcpWorker.StopDcp();
            }
        }

        [Fact]
        public void InitializeFailsWhenAStepAfterTheServiceIsAddedThrows()
        {
            TestEnvironment.EnsureConfigured();
            DcpServerConfigDetl config = ConfigOps.GetDcpServerConfig().DcpServerConfigDetl;
            config.PortNumber = RunningServer.FreePort();
            // The handler throws only for the message sent once the service has been added, so a
            // late step of Initialize fails rather than an early one.
            ReportMessageDelegate failingLog = (level, msg) =>
            {
                if (msg.StartsWith("DCP initialization done"))
                    throw new IOException("the log cannot be written");
            };
            DcpWorker.Instance.OnReportMessage += failingLog;
            try
            {
                StdReply reply = DcpWorker.Initialize(config);
                Assert.False(reply.IsSuccess);
                // Initialize reports the failure in its reply with the exception text instead of
                // letting the exception escape.
                Assert.Contains("the log cannot be written", reply.ErrorMessage);
            }
            finally
            {
                // The throwing handler is removed before StopDcp so later tests using the same
                // DcpWorker.Instance do not hit it.
                DcpWorker.Instance.OnReportMessage -= failingLog;
                DcpWorker.StopDcp();
            }
        }
    }
}
