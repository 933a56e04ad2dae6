/*
 * Checks rules that need no native library: the mime lookup, the INI string parsing, the casts
 * between managed types and native Dcp structs with their unmanaged memory, the HGlobal pointer
 * helpers, the file version read and the creation of an IP address filter from a MAC address.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using PELMEVEL.Cardio.DCPServer.Common;
using PELMEVEL.Cardio.DCPServerBL;
using PELMEVEL.Cardio.DcpWrapper;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PELMEVEL.Cardio.Tests
{
    /// <summary>
    /// Rules that need no native library: the format lookup, the INI value parsing, the
    /// conversions to and from the native structs, the adapter's MAC address and the file version.
    /// </summary>
    public class WrapperRulesTests
    {
        [Theory]
        [InlineData("text/xml", DcpMimeFormat.Xml)]
        [InlineData("application/dicom", DcpMimeFormat.Dicom)]
        [InlineData("application/pdf", DcpMimeFormat.Pdf)]
        [InlineData("text/html", null)]
        [InlineData(null, null)]
        public void ToDcpMimeFormatFindsAFormatByItsMimeName(string mimeName, DcpMimeFormat? expected)
        {
            Assert.Equal(expected, DcpWrapper.DcpWrapper.ToDcpMimeFormat(mimeName));
        }

        /// <summary>
        /// Only the exact texts "Yes", "1" and "True" are true; the match is case-sensitive, so
        /// "yes" and the empty string are false.
        /// </summary>
        [Theory]
        [InlineData("Yes", true)]
        [InlineData("1", true)]
        [InlineData("True", true)]
        [InlineData("No", false)]
        [InlineData("0", false)]
        [InlineData("yes", false)]
        [InlineData("", false)]
        public void GetBoolValueReadsTheFlagSynonyms(string text, bool expected)
        {
            Assert.Equal(expected, text.GetBoolValue());
        }

        /// <summary>
        /// Text that does not parse as an integer, including the empty string, gives 0.
        /// </summary>
        [Theory]
        [InlineData("50100", 50100)]
        [InlineData("abc", 0)]
        [InlineData("", 0)]
        public void GetIntValueFallsBackToTheDefault(string text, int expected)
        {
            Assert.Equal(expected, text.GetIntValue());
        }

        [Fact]
        public void DataFormatTypeMapsMissingVersionPartsToMinusOneAndBack()
        {
            // DcpVersion(2, 1) has no subminor part, so the native struct holds -1 for it: 2, 1,
            // -1.
            var native = (DcpFormatType)new DataFormatType("text/xml", new DcpVersion(2, 1));
            Assert.Equal("text/xml", native.Name);
            Assert.Equal(new[] { 2, 1, -1 }, new[] { native.MajorVersion, native.MinorVersion, native.SubminorVersion });

            // The reverse direction turns a blank name " " into null, a major of -1 into 0, and a
            // minor or subminor of -1 into null, while 3 stays 3.
            DataFormatType managed = new DcpFormatType { Name = " ", MajorVersion = -1, MinorVersion = 3, SubminorVersion = -1 };
            Assert.Null(managed.Name);
            Assert.Equal((ushort)0, managed.Version.Major);
            Assert.Equal((ushort?)3, managed.Version.Minor);
            Assert.Null(managed.Version.Subminor);
        }

        [Fact]
        public void PatientTestInfoKeepsThreeGivenNamesAndTheOptionalFields()
        {
            var info = new PatientTestInfo
            {
                PatientId = new PatientId("P1", "Auth"),
                PatientName = new PersonName("Doe", "A", "B", "C", "D"),
                DateTime = new DateTime(2020, 1, 2, 3, 4, 5),
                TestType = TestType.EcgResting
            };

            // The cast allocates unmanaged memory (the test type is read through a pointer below),
            // so FreeUnmanagedMemory runs in finally.
            var native = (DcpPatientTestInfo)info;
            try
            {
                // Only the first three given names survive the cast; "D" is dropped both ways.
                Assert.Equal(3, native.NumberOfGivenNames);
                Assert.Equal("C", native.GivenName3);
                // A null PersonNameUse becomes a zero pointer, and the cast back reads it as null
                // again.
                Assert.Equal(IntPtr.Zero, native.PersonNameUse);
                Assert.Equal((int)TestType.EcgResting, Marshal.ReadInt32(native.TestType));

                PatientTestInfo back = native;
                Assert.Equal(info.PatientId, back.PatientId);
                Assert.Equal(new[] { "A", "B", "C" }, back.PatientName.GivenNames);
                Assert.Equal(info.DateTime, back.DateTime);
                Assert.Equal(TestType.EcgResting, back.TestType);
                Assert.Null(back.PersonNameUse);
            }
            finally
            {
                native.FreeUnmanagedMemory();
            }

            // A TestDateTime of -1 converts to a null date, and a struct with no test type pointer
            // converts to a null test type.
            PatientTestInfo undated = new DcpPatientTestInfo { PatientId = "P2", TestDateTime = -1 };
            Assert.Null(undated.DateTime);
            Assert.Null(undated.TestType);
        }

        [Fact]
        public void GetFileVersionReadsTheGivenAssembly()
        {
            // Expects the file version attribute of the test assembly itself to be 2.3.4.5.
            Assert.Equal("2.3.4.5", typeof(WrapperRulesTests).Assembly.GetFileVersion());
        }

        [Fact]
        public void ToNullableStructReadsAnEnumFromItsUnderlyingValue()
        {
            // ToHGlobal allocates unmanaged memory holding the int, which is freed in finally.
            IntPtr ptr = ((int)DcpStatus.InvalidArgument).ToHGlobal();
            try
            {
                Assert.Equal(DcpStatus.InvalidArgument, ptr.ToNullableStruct<DcpStatus>());
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }

        [Fact]
        public void PatientInfoWritesTheDateOfBirthInIsoFormatWhateverTheCulture()
        {
            var patient = new PatientInfo { DateOfBirth = new DateTime(1980, 5, 6, 7, 8, 9), DataFormat = new DataFormatType("text/xml", new DcpVersion(1)) };
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // th-TH formats dates with the Thai Buddhist calendar, where 1980 shows as 2523, so
            // the expected text proves the date is written in the invariant ISO form.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("th-TH");
            try
            {
                var native = (DcpPatientInfo)patient;
                Assert.Equal("1980-05-06T07:08:09", native.DateOfBirth);
                Assert.Equal(patient.DateOfBirth, ((PatientInfo)native).DateOfBirth);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void AMacAddressFilterIsCreatedForAnAdapterGivenInLowercase()
        {
            // Takes the first adapter whose MAC text contains a letter, so lowercasing actually
            // changes it; First throws if no adapter qualifies.
            string mac = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .Select(nwIf => nwIf.GetPhysicalAddress().ToString()).First(address => address.Any(char.IsLetter));

            // The test passes if Create accepts the lowercase address without throwing; the filter
            // is disposed at once.
            using (IpAddressFilter.Create(mac.ToLowerInvariant()))
            {
            }
        }
    }
}
