/*
 * Validates and stores ECG tests pushed through DCP callbacks, holding tests that arrive as
 * several files in a static in-memory set until their last file is written to the configured
 * target directory. Every handler logs its call and runs the shared Check helpers in a fixed
 * order; on the first failed check it logs the message and throws a DcpCallbackException marked as
 * a receiver error. A single-file test goes through HandleRequestToSendTest, which only validates,
 * and then HandleSendTest, which builds a record, attaches the data and writes it at once. A
 * multi-file test is opened by HandleRequestToSendMultifileTest, whose returned GUID string keys
 * the later per-file calls. Each file must carry the record's CurrSequence number, and
 * HandleSendMultifileTestFile buffers its bytes until the last file triggers writing all buffered
 * files and removing the record, while HandleCancelMultifileTest removes the record without
 * writing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

using PELMEVEL.Cardio.General;
using PELMEVEL.Cardio.DcpWrapper;

using PELMEVEL.Cardio.DCPServerBL;

namespace PELMEVEL.Cardio.DcpSendTestHandler
{
    /// <summary>
    /// Handle the Dcp Send Test.
    /// </summary>
    public static class SendTestHandler
    {
        /// <summary>
        /// Multiple sent tests.
        /// </summary>
        public static HashSet<SentEcgTest> EcgTests
        {
            // Returns the live set rather than a copy, so code outside this class sees and can
            // change the same records the handlers use.
            get { return _ecgTests; }
        }

        /// <summary>
        /// Longest patient ID CheckPatientInfo accepts; for example an ID of 17 characters is
        /// rejected and one of 16 passes.
        /// </summary>
        private static int _maxPatientIdLength = 16; 

        /// <summary>
        /// Holds multi-file tests from their opening request until their last file or a cancel.
        /// SentEcgTest does not override equality, so the set compares by reference and DeleteTest
        /// removes exactly the instance found by lookup.
        /// </summary>
        private static readonly HashSet<SentEcgTest> _ecgTests = new HashSet<SentEcgTest>();

        /// <summary>
        /// Built once when the class is first used, so the copy flags read from configuration at
        /// that moment decide which formats are stored for the rest of the process.
        /// </summary>
        private static readonly List<MimeExtn> _extnList = PopulateExtnList();

        /// <summary>
        /// Populate local list of extensions based on configuration.
        /// </summary>
        private static List<MimeExtn> PopulateExtnList()
        {
            // The XML format always maps to .ecg, whatever the configuration says.
            var extnList = new List<MimeExtn>
            {
                new MimeExtn()
                {
                    Format = DcpMimeFormat.Xml,
                    Extn = ".ecg"
                }
            };
            // When this flag is off Dicom has no entry, so AddMultiTestFile drops DICOM data even
            // though CheckFormatType accepted the format; the PDF flag below works the same way.
            if (ConfigOps.IsCopySapphireSet)
            {
                extnList.Add(new MimeExtn()
                {
                    Format = DcpMimeFormat.Dicom,
                    Extn = ".sap"
                });

            }
            if (ConfigOps.IsCopyPdfSet)
            {
                extnList.Add(new MimeExtn()
                {
                    Format = DcpMimeFormat.Pdf,
                    Extn = ".pdf"
                });
            }
            return extnList;
        }

        #region Incremental Test Handlers

        /// <summary>
        /// Handle request to send a multi-file test.
        /// </summary>
        public static void HandleRequestToSendTest(ushort site,
                                                   uint numTests,
                                                   uint nextTestSize,
                                                   DataFormatType dcpFormatType,
                                                   PatientTestInfo dcpPatientTestInfo)
        {
            // Only validates and stores nothing, so the HandleSendTest call that follows repeats
            // every check against the data it actually receives.
            var sb = new StringBuilder();
            sb.AppendLine("HandleRequestToSendTest invoked");
            sb.Append(dcpPatientTestInfo);
            Logger.DoLog(Logger.EMessageLevel.info, sb.ToString());

            // Checks run in the order space, format, patient, duplicate, and the first one that
            // fails decides the error code the sender gets.
            var handleFileSpaceReply = CheckFileSpace(nextTestSize);
            if (!handleFileSpaceReply.IsSuccess)
            {
                Logger.DoLog(Logger.EMessageLevel.error, handleFileSpaceReply.ErrorMessage);
                throw new DcpCallbackException(DcpErrorOrigin.Receiver,
                                               handleFileSpaceReply.ErrorCode,
                                               handleFileSpaceReply.ErrorMessage);
            }

            var formatReply = CheckFormatType(dcpFormatType);
            if (!formatReply.IsSuccess)
            {
                Logger.DoLog(Logger.EMessageLevel.error, formatReply.ErrorMessage);
                throw new DcpCallbackException(DcpErrorOrigin.Receiver,
                                               formatReply.ErrorCode,
                                               formatReply.ErrorMessage);
            }

            var handlePatientInfoReply = CheckPatientInfo(dcpPatientTestInfo);
            if (!handlePatientInfoReply.IsSuccess)
            {
                Logger.DoLog(Logger.EMessageLevel.error, handlePatientInfoReply.ErrorMessage);
                throw new DcpCallbackException(DcpErrorOrigin.Receiver,
                                               handlePatientInfoReply.ErrorCode,
                                               handlePatientInfoReply.ErrorMessage);
            }

            // Only multi-file tests still held in the set are compared, because single-file tests
            // are never added to it.
            var duplicateReply = CheckForDuplicate(dcpPatientTestInfo);
            if (duplicateReply.IsFound)
            {
                var sbErr = new StringBuilder();
                sbErr.Append("Test already present");
                sbErr.Append(string.Format("Unique Id = {0}", duplicateReply.TestDetl.EcgTestId));
                Logger.DoLog(Logger.EMessageLevel.warn, sbErr.ToString());
                // Duplicates are logged as a warning here but as an error in the other handlers;
                // the thrown code is ClientDuplicateTest in both cases.
                throw new DcpCallbackException(DcpErrorOrigin.Receiver,
                                               DcpErrorCode.ClientDuplicateTest,
                                               sbErr.ToString());
            }

            Logger.DoLog(Logger.EMessageLevel.info, "HandleRequestToSendTest success");
        }

        /// <summary>
        /// Handle actual send of a test.
        /// </summary>
        public static SendTestReply HandleSendTest(ushort site,
                                                   DataFormatType dcpFormatType,
                                                   PatientTestInfo dcpPatientTestInfo,
                                                   string fileName,
                                                   TestPriority testPriority,
                                                   bool ignoreDuplicate,
                                                   byte[] testData)
        {
            var sb = new StringBuilder();
            sb.AppendLine("HandleSendTest invoked");
            sb.Append(dcpPatientTestInfo);
            Logger.DoLog(Logger.EMessageLevel.info, sb.ToString());

            // The size checked is the length of the data actually received, not a size announced
            // earlier.
            var handleFileSpaceReply = CheckFileSpace((uint)testData.Length);
            if (!handleFileSpaceReply.IsSuccess)
            {
                Logger.DoLog(Logger.EMessageLevel.error, handleFileSpaceReply.ErrorMessage);
                throw new DcpCallbackException(DcpErrorOrigin.Receiver,
                                               handleFileSpaceReply.ErrorCode,
                                               handleFileSpaceReply.ErrorMessage);
            }

            var formatReply = CheckFormatType(dcpFormatType);
            if (!formatReply.IsSuccess)
            {
                Logger.DoLog(Logger.EMessageLevel.error, formatReply.ErrorMessage);
                throw new DcpCallbackException(DcpErrorOrigin.Receiver,
                                               formatReply.ErrorCode,
                                               formatReply.ErrorMessage);
            }
            // The mapped format is kept because it picks the file extension in AddMultiTestFile.
            var dcpMimeFormat = formatReply.MimeFormat;

            var handlePatientInfoReply = CheckPatientInfo(dcpPatientTestInfo);
            if (!handlePatientInfoReply.IsSuccess)
            {
                Logger.DoLog(Logger.EMessageLevel.error, handlePatientInfoReply.ErrorMessage);
                throw new DcpCallbackException(DcpErrorOrigin.Receiver,
                                               handlePatientInfoReply.ErrorCode,
                                               handlePatientInfoReply.ErrorMessage);
            }

            // With ignoreDuplicate set the duplicate search is skipped entirely, and the test is
            // stored even when a matching pending multi-file test exists.
            if (!ignoreDuplicate)
            {
                var duplicateReply = CheckForDuplicate(dcpPatientTestInfo);
                if (duplicateReply.IsFound)
                {
                    var sbErr = new StringBuilder();
                    sbErr.Append("Test already present");
                    sbErr.Append(string.Format("Unique Id = {0}", duplicateReply.TestDetl.EcgTestId));
                    Logger.DoLog(Logger.EMessageLevel.error, sbErr.ToString());
                    throw new DcpCallbackException(DcpErrorOrigin.Receiver,
                                                   DcpErrorCode.ClientDuplicateTest,
                                                   sbErr.ToString());
                }
            }

            // The record is built only to name and write the file and is never added to _ecgTests,
            // so later duplicate or presence checks do not find it. AddMultiTestFile raises its
            // CurrSequence to 1, which a single-file test does not use.
            var ecgTest = CreateEcgTestRecord(dcpPatientTestInfo);
            AddMultiTestFile(ecgTest, dcpMimeFormat, testData);
            // Writes before replying. If the format has no configured extension, SendFiles is
            // empty, nothing is written, and the reply still carries a new tracking GUID.
            WriteFiles(ecgTest);

            Logger.DoLog(Logger.EMessageLevel.info, "HandleSendTest success: TestId=" + ecgTest.EcgTestId);
            // The tracking code is the record's GUID in its default text form.
            return new SendTestReply
            {
                TrackingCode = ecgTest.EcgTestId.ToString(),
                TrackingCodeType = TrackingCodeType.TestUid
            };
        }
        #endregion

        #region MultiFile Handlers

        /// <summary>
        /// Opens a multi-file test. It runs the space, patient and optional duplicate checks,
        /// leaving the format check to each file, then adds the new record to _ecgTests and returns
        /// its GUID string, which every later call for this test must pass.
        /// </summary>
        public static string HandleRequestToSendMultifileTest(ushort site,
                                                              uint numTests,
                                                              uint nextTestSize,
                                                              TestPriority testPriority,
                                                              bool ignoreDuplicate,
                                                              PatientTestInfo dcpPatientTestInfo)
        {
            var sb = new StringBuilder();
            sb.Append("HandleRequestToSendMultifileTest invoked: ");
            sb.Append(dcpPatientTestInfo);
            Logger.DoLog(Logger.EMessageLevel.info, sb.ToString());

            // nextTestSize is the announced size, checked against free space now; each file is
            // checked again when its own size is known.
            var handleFileSpaceReply = CheckFileSpace(nextTestSize);
            if (!handleFileSpaceReply.IsSuccess)
            {
                Logger.DoLog(Logger.EMessageLevel.error, handleFileSpaceReply.ErrorMessage);
                throw new DcpCallbackException(DcpErrorOrigin.Receiver,
                                               handleFileSpaceReply.ErrorCode,
                                               handleFileSpaceReply.ErrorMessage);
            }

            var handlePatientInfoReply = CheckPatientInfo(dcpPatientTestInfo);
            if (!handlePatientInfoReply.IsSuccess)
            {
                Logger.DoLog(Logger.EMessageLevel.error, handlePatientInfoReply.ErrorMessage);
                throw new DcpCallbackException(DcpErrorOrigin.Receiver,
                                               handlePatientInfoReply.ErrorCode,
                                               handlePatientInfoReply.ErrorMessage);
            }

            if (!ignoreDuplicate)
            {
                var duplicateReply = CheckForDuplicate(dcpPatientTestInfo);
                if (duplicateReply.IsFound)
                {
                    var sbErr = new StringBuilder();
                    sbErr.Append("Test already present");
                    sbErr.Append(string.Format("Unique Id = {0}", duplicateReply.TestDetl.EcgTestId));
                    Logger.DoLog(Logger.EMessageLevel.error, sbErr.ToString());
                    throw new DcpCallbackException(DcpErrorOrigin.Receiver,
                                                   DcpErrorCode.ClientDuplicateTest,
                                                   sbErr.ToString());
                }
            }

            // CurrSequence starts at 0, the int default, so the first file sent for this test must
            // carry file number 0.
            var ecgTest = CreateEcgTestRecord(dcpPatientTestInfo);
            AddTest(ecgTest);

            Logger.DoLog(Logger.EMessageLevel.info, "HandleRequestToSendMultifileTest success: TestId=" + ecgTest.EcgTestId);
            // Use test identity as "the" unique ID.
            return ecgTest.EcgTestId.ToString();
        }

        /// <summary>
        /// Pre-checks one file of an open multi-file test without changing any state: free space
        /// for the announced size, the format, that the test is still held, and that nextFileNumber
        /// equals the record's CurrSequence. It returns the ID it was given.
        /// </summary>
        public static string HandleRequestToSendMultifileTestFile(ushort site,
                                                               string uniqueId,
                                                               uint nextFileSize,
                                                               uint nextFileNumber,
                                                               DataFormatType dcpFormatType)
        {
            var sb = new StringBuilder();
            sb.Append("HandleRequestToSendMultifileTestFile invoked: ");
            sb.Append("Test Id=" + uniqueId + ", FileType=" + dcpFormatType);
            Logger.DoLog(Logger.EMessageLevel.info, sb.ToString());

            var dbgSb = new StringBuilder();
            dbgSb.Append("Params: ");
            dbgSb.Append("NextFileSize=" + nextFileSize + ", " + "nextFileNumber=" + nextFileNumber);
            Logger.DoLog(Logger.EMessageLevel.debug, dbgSb.ToString());

            var handleFileSpaceReply = CheckFileSpace(nextFileSize);
            if (!handleFileSpaceReply.IsSuccess)
            {
                Logger.DoLog(Logger.EMessageLevel.error, handleFileSpaceReply.ErrorMessage);
                throw new DcpCallbackException(DcpErrorOrigin.Receiver,
                                               handleFileSpaceReply.ErrorCode,
                                               handleFileSpaceReply.ErrorMessage);
            }

            var formatReply = CheckFormatType(dcpFormatType);
            if (!formatReply.IsSuccess)
            {
                Logger.DoLog(Logger.EMessageLevel.error, formatReply.ErrorMessage);
                throw new DcpCallbackException(DcpErrorOrigin.Receiver,
                                               formatReply.ErrorCode,
                                               formatReply.ErrorMessage);
            }

            // The Guid constructor throws a FormatException for text that is not a GUID, so a
            // malformed ID escapes as that exception rather than as a DcpCallbackException.
            Guid testId = new Guid(uniqueId);
            var testDetlReply = CheckTestPresent(testId);
            if (!testDetlReply.IsFound)
            {
                var badSb = new StringBuilder();
                badSb.AppendLine("Test Not Present - unable to add file");
                badSb.Append("UniqueId = " + uniqueId);
                Logger.DoLog(Logger.EMessageLevel.error, badSb.ToString());
                throw new DcpCallbackException(DcpErrorOrigin.Receiver,
                                               DcpErrorCode.ClientInvalidArgument,
                                               badSb.ToString());
            }
            var ecgTest = testDetlReply.TestDetl;

            // CurrSequence moves only when a file is actually received, so calling this pre-check
            // twice with the same file number passes both times.
            var sequenceReply = CheckFileInSequence(ecgTest, nextFileNumber);
            if (!sequenceReply.IsSuccess)
            {
                Logger.DoLog(Logger.EMessageLevel.error, sequenceReply.ErrorMessage);
                throw new DcpCallbackException(DcpErrorOrigin.Receiver,
                                               sequenceReply.ErrorCode,
                                               sequenceReply.ErrorMessage);
            }

            var success = new StringBuilder();
            success.Append("HandleRequestToSendMultifileTestFile success: ");
            success.Append("Test Id=" + testId);
            Logger.DoLog(Logger.EMessageLevel.info, success.ToString());
            return uniqueId;
        }

        /// <summary>
        /// Receives one file of an open multi-file test and buffers it in memory in the record.
        /// When isLastFile is set it writes all buffered files and drops the record, and the reply
        /// carries the test's GUID and whether the test is now complete.
        /// </summary>
        public static SendMultifileTestFileReply HandleSendMultifileTestFile(ushort site,
                                                                             string uniqueId,
                                                                             string fileName,
                                                                             string fileTitle,
                                                                             uint fileNumber,
                                                                             bool isLastFile,
                                                                             DataFormatType dcpFormatType,
                                                                             byte[] data)
        {
            var sb = new StringBuilder();
            sb.Append("HandleSendMultifileTestFile invoked: ");
            sb.Append("Test Id=" + uniqueId + ", FileNo=" + fileNumber + ", FileType=" + dcpFormatType);
            Logger.DoLog(Logger.EMessageLevel.info, sb.ToString());

            var handleFileSpaceReply = CheckFileSpace((uint)data.Length);
            if (!handleFileSpaceReply.IsSuccess)
            {
                Logger.DoLog(Logger.EMessageLevel.error, handleFileSpaceReply.ErrorMessage);
                throw new DcpCallbackException(DcpErrorOrigin.Receiver,
                                               handleFileSpaceReply.ErrorCode,
                                               handleFileSpaceReply.ErrorMessage);
            }

            var formatReply = CheckFormatType(dcpFormatType);
            if (!formatReply.IsSuccess)
            {
                Logger.DoLog(Logger.EMessageLevel.error, formatReply.ErrorMessage);
                throw new DcpCallbackException(DcpErrorOrigin.Receiver,
                                               formatReply.ErrorCode,
                                               formatReply.ErrorMessage);
            }
            var dcpMimeFormat = formatReply.MimeFormat;

            Guid testId = new Guid(uniqueId);
            var testDetlReply = CheckTestPresent(testId);
            if (!testDetlReply.IsFound)
            {
                var badSb = new StringBuilder();
                badSb.AppendLine("Test Not Present - unable to add file");
                badSb.Append("UniqueId = " + uniqueId);
                Logger.DoLog(Logger.EMessageLevel.error, badSb.ToString());
                throw new DcpCallbackException(DcpErrorOrigin.Receiver,
                                               DcpErrorCode.ClientInvalidArgument,
                                               badSb.ToString());
            }
            var ecgTest = testDetlReply.TestDetl;

            // The sequence check runs before AddMultiTestFile increments CurrSequence, so
            // resending the file just accepted fails as ClientMultifileDuplicate. For example,
            // after file 0 is stored CurrSequence is 1, and a second file 0 is rejected.
            var sequenceReply = CheckFileInSequence(ecgTest, fileNumber);
            if (!sequenceReply.IsSuccess)
            {
                Logger.DoLog(Logger.EMessageLevel.error, sequenceReply.ErrorMessage);
                throw new DcpCallbackException(DcpErrorOrigin.Receiver,
                                               sequenceReply.ErrorCode,
                                               sequenceReply.ErrorMessage);
            }

            // Advances CurrSequence even when the format has no extension entry; the bytes are
            // then discarded but the next file number is still expected. Files are named by test
            // GUID plus extension, so two files of the same format in one test share a path, and
            // the later one replaces the earlier on write.
            AddMultiTestFile(ecgTest, dcpMimeFormat, data);

            // Nothing reaches disk before the last file. If a write throws, DeleteTest is not
            // reached, so the record stays in the set with its CurrSequence already past the last
            // file number.
            if (isLastFile)
            {
                WriteFiles(ecgTest);
                // Once the record is removed, any further call with this ID fails as Test Not
                // Present.
                DeleteTest(ecgTest);
            }

            var success = new StringBuilder();
            success.Append("HandleSendMultifileTestFile success: ");
            success.Append("Test Id=" + testId);
            if (isLastFile)
                success.Append(" - Last File.");
            Logger.DoLog(Logger.EMessageLevel.info, success.ToString());

            // ID is the parsed GUID in its default format, which can differ in case or braces from
            // the uniqueId text the sender passed.
            return new SendMultifileTestFileReply
            {
                ID = testId.ToString(),
                TestTrackerIdType = TestTrackerIdType.UniqueTestId,
                TestIsComplete = isLastFile
            };
        }

        /// <summary>
        /// Removes an open multi-file test without writing its buffered files. An unknown ID throws
        /// ClientInvalidArgument, and a malformed one throws from the Guid constructor.
        /// </summary>
        public static string HandleCancelMultifileTest(ushort site,
                                                   string uniqueId)
        {
            var sb = new StringBuilder();
            sb.AppendLine("HandleCancelMultifileTest invoked");
            sb.Append("Test Id=" + uniqueId);
            Logger.DoLog(Logger.EMessageLevel.info, sb.ToString());

            Guid testId = new Guid(uniqueId);
            var testDetlReply = CheckTestPresent(testId);
            if (!testDetlReply.IsFound)
            {
                var badSb = new StringBuilder();
                badSb.AppendLine("Test Not Present - No test to clear");
                badSb.Append("UniqueId = " + uniqueId);
                Logger.DoLog(Logger.EMessageLevel.warn, badSb.ToString());
                throw new DcpCallbackException(DcpErrorOrigin.Receiver,
                                               DcpErrorCode.ClientInvalidArgument,
                                               badSb.ToString());
            }
            
            var ecgTest = testDetlReply.TestDetl;
            DeleteTest(ecgTest);

            Logger.DoLog(Logger.EMessageLevel.info, "HandleCancelMultifileTest success: TestId=" + uniqueId);
            // Use test identity as "the" unique ID.
            return uniqueId;
        }

        #endregion

        #region Handler Helper Methods
        /// <summary>
        /// Result of a validation helper. When IsSuccess is false it carries the error code and
        /// message the handlers put into DcpCallbackException; on success both stay at their
        /// defaults.
        /// </summary>
        public class HandleReply
        {
            public bool IsSuccess { get; set; }

            public string ErrorMessage { get; set; }

            public DcpErrorCode ErrorCode { get; set; }

            /// <summary>
            /// Write-only setter that copies the success flag, code and message from another reply
            /// into this one; a null value throws because its members are read.
            /// </summary>
            public HandleReply Reply
            {
                set
                {
                    IsSuccess = value.IsSuccess;
                    ErrorCode = value.ErrorCode;
                    ErrorMessage = value.ErrorMessage;
                }
            }
        }

        /// <summary>
        /// Adds the mapped MIME format, which is set only when IsSuccess is true.
        /// </summary>
        private class FormatReply : HandleReply
        {
            public DcpMimeFormat MimeFormat { get; set; }
        }

        /// <summary>
        /// Lookup result in which TestDetl is null exactly when IsFound is false.
        /// </summary>
        private class TestDetlReply
        {
            public bool IsFound { get; set; }

            public SentEcgTest TestDetl { get; set; }
        }

        /// <summary>
        /// Pairs a MIME format with the file extension used when naming that format's file.
        /// </summary>
        private class MimeExtn
        {
            public DcpMimeFormat Format;

            public string Extn;
        }

        /// <summary>
        /// Succeeds when the requested size does not exceed the free space EnvironOps reports, so
        /// an equal size passes. For example, 5000 requested against 4000 free fails with
        /// ServerInsufficientSpace, and both numbers go into the message.
        /// </summary>
        private static HandleReply CheckFileSpace(uint nextTestSize)
        {
            var handleReply = new HandleReply();
            var freeSpaceInBytes = EnvironOps.GetFreeDiskSpace();
            if (nextTestSize > freeSpaceInBytes)
            {
                handleReply.IsSuccess = false;
                handleReply.ErrorCode = DcpErrorCode.ServerInsufficientSpace;
                var sbErr = new StringBuilder();
                sbErr.AppendLine("InsufficientSpace");
                sbErr.AppendLine("AvailableSpace = " + freeSpaceInBytes);
                sbErr.AppendLine("RequestedSpace = " + nextTestSize);
                handleReply.ErrorMessage = sbErr.ToString();
            }
            else
            {
                handleReply.IsSuccess = true;
            }

            return handleReply;
        }

        private static FormatReply CheckFormatType(DataFormatType dcpFormatType)
        {
            var handleReply = new FormatReply();

            // The format name is mapped through the wrapper; a null result means the name is not a
            // known MIME format and is reported as ServerUnsupportedFormat. Passing here does not
            // mean _extnList has an extension for the format.
            var mimeFormat = DcpWrapper.DcpWrapper.ToDcpMimeFormat(dcpFormatType.Name);
            if (mimeFormat == null)
            {
                handleReply.IsSuccess = false;
                handleReply.ErrorCode = DcpErrorCode.ServerUnsupportedFormat;
                var sbErr = new StringBuilder();
                sbErr.AppendLine("InvalidFormatType");
                sbErr.AppendLine("Requested = '" + dcpFormatType.Name + "'");
                handleReply.ErrorMessage = sbErr.ToString();
            }
            else
            {
                handleReply.MimeFormat = (DcpMimeFormat) mimeFormat;
                handleReply.IsSuccess = true;
            }

            return handleReply;
        }

        private static HandleReply CheckPatientInfo(PatientTestInfo dcpPatientInfo)
        {
            var handleReply = new HandleReply();

            // Only the length is checked, so an empty ID passes.
            if (dcpPatientInfo.PatientId.ID.Length > _maxPatientIdLength)
            {
                handleReply.IsSuccess = false;
                handleReply.ErrorCode = DcpErrorCode.ClientInvalidArgument;
                var sbErr = new StringBuilder();
                sbErr.AppendLine("InvalidPatientId '" + dcpPatientInfo.PatientId.ID + "'");
                sbErr.AppendLine("MaxLength");
                handleReply.ErrorMessage = sbErr.ToString();
            }
            else
            {
                handleReply.IsSuccess = true;
            }

            return handleReply;
        }

        /// <summary>
        /// For a given patient info look for a duplicate.
        /// </summary>
        private static TestDetlReply CheckForDuplicate(PatientTestInfo dcpPatientInfo)
        {
            // A missing acquisition time is compared as DateTime.MinValue and a missing test type
            // as null, matching how CreateEcgTestRecord stores them, so two tests without them are
            // treated as the same.
            var testDetl = _ecgTests.FirstOrDefault(e =>
                                                (e.TestType == (dcpPatientInfo.TestType.HasValue ? dcpPatientInfo.TestType.ToString() : null))
                                                && (e.PatientId == dcpPatientInfo.PatientId.ID)
                                                && (e.AcquiredDateTime == (dcpPatientInfo.DateTime ?? (DateTime.MinValue))));
            // FirstOrDefault returns the first matching record or null; the set has no defined
            // order, so when several records match, any one of them may be reported.
            return new TestDetlReply {IsFound = (testDetl != null), TestDetl = testDetl};
        }

        /// <summary>
        /// For a given test id search for it and return details.
        /// </summary>
        private static TestDetlReply CheckTestPresent(Guid uniqueId)
        {
            // Linear search over all pending tests by GUID, because the set is not keyed by ID.
            var testDetl = _ecgTests.FirstOrDefault(e => e.EcgTestId == uniqueId);
            return new TestDetlReply {IsFound = (testDetl != null), TestDetl = testDetl};
        }

        /// <summary>
        /// For example, with CurrSequence 2, file number 2 passes, 1 gives ClientMultifileDuplicate and 3
        /// gives ClientMultifileOutOfSequence.
        /// </summary>
        private static HandleReply CheckFileInSequence(SentEcgTest testDetl, uint fileNumber)
        {
            var handleReply = new HandleReply();

            // fileNumber is unsigned and CurrSequence is int; C# compares them as long, so the
            // comparison is exact for all values.
            if (fileNumber == testDetl.CurrSequence)
            {
                handleReply.IsSuccess = true;
            }
            else
            {
                var sb = new StringBuilder();
                sb.Append("File number out of sequence. ");
                sb.Append("Curr Seq = " + testDetl.CurrSequence + ", ");
                sb.Append("Requested = " + fileNumber);

                handleReply.IsSuccess = false;
                // Lower numbers are files already received, and higher numbers mean a gap.
                handleReply.ErrorCode = (fileNumber < testDetl.CurrSequence)
                                         ? DcpErrorCode.ClientMultifileDuplicate
                                         : DcpErrorCode.ClientMultifileOutOfSequence;
                handleReply.ErrorMessage = sb.ToString();
            }

            return handleReply;
        }
        #endregion

        #region Internal Methods
        /// <summary>
        /// Builds a new record with a fresh GUID and the sender's patient details, without adding
        /// it to _ecgTests. A null or whitespace patient ID is stored as empty, and only the first
        /// three given names are kept, with missing ones left at their default: two given names
        /// leave NameGiven3 unset, and a fourth is dropped. ArrivalDateTime uses the local clock.
        /// </summary>
        private static SentEcgTest CreateEcgTestRecord(PatientTestInfo dcpPatientInfo)
        {
            return new SentEcgTest()
            {
                EcgTestId = Guid.NewGuid(),
                PatientId = string.IsNullOrWhiteSpace(dcpPatientInfo.PatientId.ID) ? string.Empty : dcpPatientInfo.PatientId.ID,
                PatientIdAuthority = dcpPatientInfo.PatientId.Authority,
                NamePrefix = dcpPatientInfo.PatientName.Prefix,
                NameGiven1 = dcpPatientInfo.PatientName.GivenNames.FirstOrDefault(),
                NameGiven2 = dcpPatientInfo.PatientName.GivenNames.Skip(1).FirstOrDefault(),
                NameGiven3 = dcpPatientInfo.PatientName.GivenNames.Skip(2).FirstOrDefault(),
                NameFamily = dcpPatientInfo.PatientName.FamilyName,
                NameSuffix = dcpPatientInfo.PatientName.Suffix,
                ArrivalDateTime = DateTime.Now,
                AcquiredDateTime = dcpPatientInfo.DateTime ?? (DateTime.MinValue),  
                TestType = dcpPatientInfo.TestType.HasValue ? dcpPatientInfo.TestType.ToString() : null,
                TestSubType = dcpPatientInfo.SubType,
                PlacersOrderNumber = string.Empty
            };
        }

        /// <summary>
        /// Adds by reference; since SentEcgTest uses reference equality, the fresh GUID and
        /// instance keep records apart.
        /// </summary>
        private static void AddTest(SentEcgTest testDetl)
        {
            _ecgTests.Add(testDetl);
        }

        /// <summary>
        /// Does nothing if the instance is no longer in the set; callers pass the instance returned
        /// by CheckTestPresent.
        /// </summary>
        private static void DeleteTest(SentEcgTest testDetl)
        {
            _ecgTests.Remove(testDetl);
        }

        private static void AddMultiTestFile(SentEcgTest testDetl, DcpMimeFormat mimeFormat, byte[] testData)
        {
            // Incremented first, so the file number advances even when the data is dropped below.
            testDetl.CurrSequence++;

            var extn = _extnList.FirstOrDefault(f => f.Format == mimeFormat);
            if (extn == null)
            {
                return;
            }

            // The file name is the test GUID plus extension, in the directory ConfigOps returns at
            // this moment; the bytes stay in memory until WriteFiles.
            var filename = testDetl.EcgTestId + extn.Extn;
            var filePath = Path.Combine(ConfigOps.GetTargetDir().FullName, filename);
            testDetl.SendFiles.Add(new SendFile(){FilePath = filePath, Data = testData});
        }

        private static void WriteFiles(SentEcgTest ecgTest)
        {
            // Writes in the order the files were received, creating or replacing each one; a
            // failure stops the loop, leaving earlier files on disk and later ones unwritten.
            foreach (var sendFile in ecgTest.SendFiles)
            {
                File.WriteAllBytes(sendFile.FilePath, sendFile.Data);
            }
        }
        #endregion
    }
}
