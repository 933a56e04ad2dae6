/*
 * Calls SendTestHandler's static handlers directly, without any server, and checks their replies,
 * the files written to the copy folder and the DcpCallbackException each refusal throws. Helpers
 * build a patient with a new id on every call so the duplicate-test rule only triggers where a
 * test reuses a patient on purpose. A multifile test goes from the start request to optional file
 * announcements, then files numbered from 0, and ends with a last file or a cancel. Tests that
 * leave a multifile test open cancel it before returning.
 */
using System;
using System.IO;
using PELMEVEL.Cardio.DcpWrapper;
using Xunit;
using Handler = PELMEVEL.Cardio.DcpSendTestHandler.SendTestHandler;

namespace PELMEVEL.Cardio.Tests
{
    /// <summary>
    /// The send-test rules through SendTestHandler's public handlers, with the test configuration:
    /// pdf files are copied, dicom files are not.
    /// </summary>
    public class SendTestHandlerTests
    {
        /// <summary>
        /// Every sent file carries these three bytes, matching the size 3 passed where a size is
        /// announced.
        /// </summary>
        private static readonly byte[] Data = { 1, 2, 3 };
        /// <summary>
        /// Shared by all tests in the class, so ids run P1, P2 and so on across them; tests run one
        /// at a time.
        /// </summary>
        private static int _patientNumber;

        public SendTestHandlerTests()
        {
            TestEnvironment.EnsureConfigured();
        }

        /// <summary>
        /// A null id takes the next counter value. An explicit id is used for the length checks and
        /// for deliberate duplicates.
        /// </summary>
        private static PatientTestInfo NewPatient(string id = null)
        {
            return new PatientTestInfo
            {
                PatientId = new PatientId(id ?? "P" + ++_patientNumber, ""),
                PatientName = new PersonName("Doe", "Jane"),
                DateTime = new DateTime(2024, 5, 6, 7, 8, 9),
                TestType = TestType.EcgResting
            };
        }

        private static string StoredPath(string id, string extension)
        {
            return Path.Combine(TestEnvironment.CopyLocation, id + extension);
        }

        private static SendTestReply SendTest(DcpMimeFormat format, PatientTestInfo patient = null)
        {
            // The false flag is the one that, when passed as true, lets a send through for a
            // patient with a multifile test still open.
            return Handler.HandleSendTest(1, new DataFormatType(format), patient ?? NewPatient(), "test", TestPriority.Normal, false, Data);
        }

        private static string StartMultifileTest(PatientTestInfo patient = null)
        {
            return Handler.HandleRequestToSendMultifileTest(1, 1, 10, TestPriority.Normal, false, patient ?? NewPatient());
        }

        private static SendMultifileTestFileReply SendFile(string id, uint number, bool isLast, DcpMimeFormat format = DcpMimeFormat.Xml)
        {
            return Handler.HandleSendMultifileTestFile(1, id, "file", "title", number, isLast, new DataFormatType(format), Data);
        }

        private static void AssertRefused(DcpErrorCode code, Action action)
        {
            // Assert.Throws requires exactly DcpCallbackException, not a subtype, and every
            // refusal here is expected from the Receiver side.
            var fault = Assert.Throws<DcpCallbackException>(action);
            Assert.Equal(code, fault.ErrorCode);
            Assert.Equal(DcpErrorOrigin.Receiver, fault.ErrorOrigin);
        }

        [Fact]
        public void SingleFileXmlTestIsStoredAsEcgAndAnsweredWithItsId()
        {
            // The announcement is not required for the send that follows; it only has to be
            // accepted.
            Handler.HandleRequestToSendTest(1, 1, 3, new DataFormatType(DcpMimeFormat.Xml), NewPatient());
            SendTestReply reply = SendTest(DcpMimeFormat.Xml);

            Assert.Equal(TrackingCodeType.TestUid, reply.TrackingCodeType);
            Assert.Equal(Data, File.ReadAllBytes(StoredPath(reply.TrackingCode, ".ecg")));
        }

        [Fact]
        public void PdfAndDicomFilesAreStoredOnlyWhenTheirCopyFlagIsSet()
        {
            string pdfId = SendTest(DcpMimeFormat.Pdf).TrackingCode;
            string dicomId = SendTest(DcpMimeFormat.Dicom).TrackingCode;

            Assert.True(File.Exists(StoredPath(pdfId, ".pdf")));
            // A dicom file would be stored as .sap, but the test configuration leaves its copy
            // flag off.
            Assert.False(File.Exists(StoredPath(dicomId, ".sap")));
        }

        [Fact]
        public void MultifileTestIsWrittenWhenItsLastFileArrives()
        {
            string id = StartMultifileTest();
            Assert.Equal(id, Handler.HandleRequestToSendMultifileTestFile(1, id, 3, 0, new DataFormatType(DcpMimeFormat.Xml)));
            SendMultifileTestFileReply first = SendFile(id, 0, false);

            Assert.False(first.TestIsComplete);
            Assert.False(File.Exists(StoredPath(id, ".ecg")));

            SendMultifileTestFileReply last = SendFile(id, 1, true, DcpMimeFormat.Pdf);
            Assert.True(last.TestIsComplete);
            Assert.Equal(id, last.ID);
            Assert.Equal(TestTrackerIdType.UniqueTestId, last.TestTrackerIdType);
            Assert.True(File.Exists(StoredPath(id, ".ecg")));
            Assert.True(File.Exists(StoredPath(id, ".pdf")));
            // Completion removes the test, so another file for the same id is refused as an
            // invalid argument.
            AssertRefused(DcpErrorCode.ClientInvalidArgument, () => SendFile(id, 2, true));
        }

        [Fact]
        public void CancelDropsTheMultifileTest()
        {
            string id = StartMultifileTest();
            SendFile(id, 0, false);

            Assert.Equal(id, Handler.HandleCancelMultifileTest(1, id));
            AssertRefused(DcpErrorCode.ClientInvalidArgument, () => SendFile(id, 1, true));
            // A second cancel is refused the same way, because the first removed the id.
            AssertRefused(DcpErrorCode.ClientInvalidArgument, () => Handler.HandleCancelMultifileTest(1, id));
            Assert.False(File.Exists(StoredPath(id, ".ecg")));
        }

        [Fact]
        public void TestsAreRefusedForFormatPatientIdAndDuplicates()
        {
            var unsupported = new DataFormatType("text/html");
            AssertRefused(DcpErrorCode.ServerUnsupportedFormat, () => Handler.HandleRequestToSendTest(1, 1, 3, unsupported, NewPatient()));
            AssertRefused(DcpErrorCode.ServerUnsupportedFormat,
                () => Handler.HandleSendTest(1, unsupported, NewPatient(), "test", TestPriority.Normal, false, Data));

            // A 17-character patient id is refused and a 16-character one is accepted, so 16 is
            // the longest allowed.
            var longId = NewPatient(new string('1', 17));
            AssertRefused(DcpErrorCode.ClientInvalidArgument, () => SendTest(DcpMimeFormat.Xml, longId));
            AssertRefused(DcpErrorCode.ClientInvalidArgument, () => StartMultifileTest(longId));
            SendTest(DcpMimeFormat.Xml, NewPatient(new string('1', 16)));

            var patient = NewPatient();
            string id = StartMultifileTest(patient);
            // While this patient's multifile test is open, all three ways of starting a test for
            // the same patient are refused as duplicates.
            AssertRefused(DcpErrorCode.ClientDuplicateTest, () => StartMultifileTest(patient));
            AssertRefused(DcpErrorCode.ClientDuplicateTest, () => SendTest(DcpMimeFormat.Xml, patient));
            AssertRefused(DcpErrorCode.ClientDuplicateTest,
                () => Handler.HandleRequestToSendTest(1, 1, 3, new DataFormatType(DcpMimeFormat.Xml), patient));
            // With the flag set to true the send is accepted and gets a tracking code different
            // from the open test's id.
            Assert.NotEqual(id, Handler.HandleSendTest(1, new DataFormatType(DcpMimeFormat.Xml), patient, "test", TestPriority.Normal, true, Data).TrackingCode);
            Handler.HandleCancelMultifileTest(1, id);

            var untyped = NewPatient();
            // A patient without a test type is still matched as a duplicate of itself.
            untyped.TestType = null;
            string untypedId = StartMultifileTest(untyped);
            AssertRefused(DcpErrorCode.ClientDuplicateTest, () => StartMultifileTest(untyped));
            Handler.HandleCancelMultifileTest(1, untypedId);
        }

        [Fact]
        public void FilesOutOfSequenceOrForAnUnknownTestAreRefused()
        {
            string id = StartMultifileTest();
            var xml = new DataFormatType(DcpMimeFormat.Xml);
            // File numbers start at 0, so announcing file 1 first is out of sequence.
            AssertRefused(DcpErrorCode.ClientMultifileOutOfSequence, () => Handler.HandleRequestToSendMultifileTestFile(1, id, 3, 1, xml));
            SendFile(id, 0, false);

            AssertRefused(DcpErrorCode.ClientMultifileDuplicate, () => Handler.HandleRequestToSendMultifileTestFile(1, id, 3, 0, xml));
            AssertRefused(DcpErrorCode.ClientMultifileDuplicate, () => SendFile(id, 0, false));
            AssertRefused(DcpErrorCode.ClientMultifileOutOfSequence, () => SendFile(id, 2, false));
            // File 1 is the next expected number, so this refusal comes from the unknown format
            // value 99 alone.
            AssertRefused(DcpErrorCode.ServerUnsupportedFormat, () => SendFile(id, 1, true, (DcpMimeFormat)99));

            string unknown = Guid.NewGuid().ToString();
            // An id the handler never issued is refused as an invalid argument, both when
            // announced and when sent.
            AssertRefused(DcpErrorCode.ClientInvalidArgument, () => Handler.HandleRequestToSendMultifileTestFile(1, unknown, 3, 0, xml));
            AssertRefused(DcpErrorCode.ClientInvalidArgument, () => SendFile(unknown, 0, true));
            Handler.HandleCancelMultifileTest(1, id);
        }
    }
}
