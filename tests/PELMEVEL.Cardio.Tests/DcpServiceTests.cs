/*
 * Runs DcpService.RunInConsole with the console redirected. Output goes into a synchronized
 * StringWriter, and input comes from a reader whose ReadLine waits until the server has printed
 * its addresses. Afterwards the test checks the console text and the log file, and checks that the
 * wrapper was shut down once Enter arrived.
 */
using System;
using System.IO;
using System.Threading;
using PELMEVEL.Cardio.DCPServer;
using Xunit;

namespace PELMEVEL.Cardio.Tests
{
    public class DcpServiceTests
    {
        /// <summary>
        /// Console input whose Enter comes once the server has reported its addresses.
        /// </summary>
        private sealed class EnterWhenStarted : TextReader
        {
            private readonly StringWriter _output;
            private readonly TextWriter _syncOutput;

            public EnterWhenStarted(StringWriter output, TextWriter syncOutput)
            {
                _output = output;
                _syncOutput = syncOutput;
            }

            public override string ReadLine()
            {
                // Polls at most 200 times with 50 ms sleeps, about ten seconds, then returns the
                // Enter anyway so a server that never starts cannot hang the test.
                for (int i = 0; i < 200; i++)
                {
                    // Locking the synchronized wrapper keeps the server's writes out while the
                    // underlying buffer is read.
                    lock (_syncOutput)
                        if (_output.ToString().Contains("DCP device addresses"))
                            break;
                    Thread.Sleep(50);
                }
                return "";
            }
        }

        [Fact]
        public void RunInConsoleSetsUpTheLogStartsTheServerAndStopsOnEnter()
        {
            TestEnvironment.EnsureConfigured();
            var output = new StringWriter();
            TextWriter syncOutput = TextWriter.Synchronized(output);
            TextWriter oldOut = Console.Out;
            TextReader oldIn = Console.In;
            Console.SetOut(syncOutput);
            Console.SetIn(new EnterWhenStarted(output, syncOutput));
            try
            {
                DcpService.RunInConsole(new string[0]);
            }
            finally
            {
                // The real console is restored even if RunInConsole throws, so later tests write
                // to it again.
                Console.SetOut(oldOut);
                Console.SetIn(oldIn);
            }

            Assert.Contains("Device Friendly Name: Test DCP", output.ToString());
            Assert.Contains("DCP device addresses", output.ToString());
            Assert.Contains("DCP initialization done", File.ReadAllText(Path.Combine(TestEnvironment.Root, "AppData", "DcpServer.log")));
            // After Enter, RunInConsole has stopped the server and the wrapper is no longer
            // initialized.
            Assert.False(DcpWrapper.DcpWrapper.IsInitialized);
        }
    }
}
