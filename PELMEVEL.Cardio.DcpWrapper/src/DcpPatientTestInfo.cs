/*
 * Defines a sequential, ANSI-marshaled struct of patient and test data for native calls, and a
 * managed class that converts to and from it. Converting to the struct stores the person-name-use
 * and test-type values behind pointers made by ToHGlobal, which FreeUnmanagedMemory later passes
 * to FreeHGlobal. Converting back reads those pointers as 32-bit ints, with a zero pointer giving
 * null. At most three given names are carried, and the test time travels as Unix seconds.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace PELMEVEL.Cardio.DcpWrapper
{
    /// <summary>
    /// Test information as received from a Treadmill CPU. Contains patient data and
    /// testing instrument parameters.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct DcpPatientTestInfo
    {
        [MarshalAs(UnmanagedType.LPStr)]
        public string PatientId;
        [MarshalAs(UnmanagedType.LPStr)]
        public string Authority;

        /// <summary>
        /// A pointer to a 32-bit value rather than the value itself; IntPtr.Zero means no name use
        /// is given, and the conversion back maps it to null.
        /// </summary>
        public IntPtr PersonNameUse;
        [MarshalAs(UnmanagedType.LPStr)]
        public string Prefix;
        /// <summary>
        /// Number of the GivenName fields in use, at most 3 when set by the conversion from
        /// PatientTestInfo.
        /// </summary>
        public int NumberOfGivenNames;
        [MarshalAs(UnmanagedType.LPStr)]
        public string GivenName1;
        [MarshalAs(UnmanagedType.LPStr)]
        public string GivenName2;
        [MarshalAs(UnmanagedType.LPStr)]
        public string GivenName3;
        [MarshalAs(UnmanagedType.LPStr)]
        public string FamilyName;
        [MarshalAs(UnmanagedType.LPStr)]
        public string Suffix;

        /// <summary>
        /// UTC time of the test as the number of seconds since the Unix epoch (1/1/1970).
        /// </summary>
        public long TestDateTime;
        /// <summary>
        /// Same pointer convention as PersonNameUse: IntPtr.Zero stands for no test type.
        /// </summary>
        public IntPtr TestType;
        [MarshalAs(UnmanagedType.LPStr)]
        public string SubType;

        /// <summary>
        /// Has no MarshalAs attribute, so its marshaling follows the struct's CharSet.Ansi setting
        /// rather than an explicit LPStr.
        /// </summary>
        public string TestId;

        /// <summary>
        /// Cleans up any allocated memory. Callers must invoke this method before removing references to managed copies
        /// of this structure (see usage in DcpGetOrders).
        /// </summary>
        public void FreeUnmanagedMemory()
        {
            // Only the two IntPtr fields are released here; the string fields are managed strings
            // in this copy.
            Interop.FreeHGlobal(ref PersonNameUse);
            Interop.FreeHGlobal(ref TestType);
        }
    }

    /// <summary>
    /// Managed representation of DcpPatientTestInfo. Defines DcpPatientTestInfo PatientTestInfo
    /// conversion operators.
    /// </summary>
    public class PatientTestInfo
    {
        public PatientId PatientId { get; set; }

        public PersonNameUse? PersonNameUse { get; set; }
        public PersonName PatientName { get; set; }

        public DateTime? DateTime { get; set; }
        public TestType? TestType { get; set; }
        public string SubType { get; set; }

        public string TestId { get; set; }

        public static explicit operator DcpPatientTestInfo(PatientTestInfo patientTestInfo)
        {
            // Caps the count at the three fixed given-name slots: four given names give 3 and the
            // fourth is dropped, one gives 1 with GivenName2 and GivenName3 left null. PatientName
            // and its GivenNames must be non-null, or reading Count throws.
            var givenNamesCount = Math.Min(patientTestInfo.PatientName.GivenNames.Count, 3);
            // A null PersonNameUse or TestType becomes IntPtr.Zero and a null DateTime becomes -1.
            // Otherwise the enum is written as an int through ToHGlobal, and the time is written
            // as Unix seconds.
            return new DcpPatientTestInfo
            {
                PatientId = patientTestInfo.PatientId.ID,
                Authority = patientTestInfo.PatientId.Authority,

                PersonNameUse = patientTestInfo.PersonNameUse != null ? InteropExtensions.ToHGlobal((int)patientTestInfo.PersonNameUse.Value) : IntPtr.Zero,
                Prefix = patientTestInfo.PatientName.Prefix,
                FamilyName = patientTestInfo.PatientName.FamilyName,
                NumberOfGivenNames = givenNamesCount,
                GivenName1 = givenNamesCount >= 1 ? patientTestInfo.PatientName.GivenNames[0] : null,
                GivenName2 = givenNamesCount >= 2 ? patientTestInfo.PatientName.GivenNames[1] : null,
                GivenName3 = givenNamesCount >= 3 ? patientTestInfo.PatientName.GivenNames[2] : null,
                Suffix = patientTestInfo.PatientName.Suffix,

                TestDateTime = patientTestInfo.DateTime != null ? patientTestInfo.DateTime.Value.ToUnixTime() : -1,
                TestType = patientTestInfo.TestType != null ? InteropExtensions.ToHGlobal((int)patientTestInfo.TestType.Value) : IntPtr.Zero,
                SubType = patientTestInfo.SubType,

                TestId = patientTestInfo.TestId,
            };
        }

        /// <summary>
        /// Copies values out instead of keeping the pointers, so the resulting object does not
        /// depend on the struct's unmanaged memory afterwards.
        /// </summary>
        public static implicit operator PatientTestInfo(DcpPatientTestInfo dcpInfo)
        {
            return new PatientTestInfo
            {
                PatientId = new PatientId(dcpInfo.PatientId, dcpInfo.Authority),

                PersonNameUse = dcpInfo.PersonNameUse != IntPtr.Zero ? (PersonNameUse?)Marshal.ReadInt32(dcpInfo.PersonNameUse) : null,
                PatientName = new PersonName(dcpInfo.FamilyName, dcpInfo.NumberOfGivenNames, dcpInfo.GivenName1, dcpInfo.GivenName2, dcpInfo.GivenName3,
                                dcpInfo.Prefix, dcpInfo.Suffix),

                DateTime = dcpInfo.TestDateTime.ToDateTimeAfterEpoch(),
                TestType = dcpInfo.TestType != IntPtr.Zero ? (PELMEVEL.Cardio.DcpWrapper.TestType?)Marshal.ReadInt32(dcpInfo.TestType) : null,
                SubType = dcpInfo.SubType,

                TestId = dcpInfo.TestId,
            };
        }

        /// <summary>
        /// Shows only id, name and date. With a blank ID and no date, the text starts "Id=, " and
        /// ends "Date=.", because PatientId.ToString returns an empty string and a null DateTime
        /// concatenates as nothing.
        /// </summary>
        public override string ToString()
        {
            var info = new StringBuilder();

            info.Append("Id=" + PatientId + ", ");
            info.Append("Name=" + PatientName + ", ");
            info.Append("Date=" + DateTime + ".");

            return info.ToString();
        }
    }
}
