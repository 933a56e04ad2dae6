using System.Runtime.InteropServices;

namespace PELMEVEL.Cardio.DcpWrapper
{
    public struct DcpPatientInfo
    {
        /// <summary>
        /// Sets how many of GivenName1 to GivenName3 are valid; PersonName throws if it is greater
        /// than 3. Field order must match the native layout.
        /// </summary>
        public int NumberOfGivenNames;//  [4] The number of entries in the
        //  GivenName array. This allows
        //  the query to accommodate clients
        //  written for languages that order
        //  given names differently than
        //  Western languages do.
        [MarshalAs(UnmanagedType.LPStr)]
        public string GivenName1;//  [32] The first, or only, given name
        //  of the patient.
        [MarshalAs(UnmanagedType.LPStr)]
        public string GivenName2;// [32] The second name or middle name
        //  of the patient.
        [MarshalAs(UnmanagedType.LPStr)]
        public string GivenName3;// [32] The third name, or last given name
        //  of the patient.
        [MarshalAs(UnmanagedType.LPStr)]
        public string FamilyName;// [33] The family name of the patient.
        
        /// <summary>
        ///  True enables "close match" feature in
        ///  the search. This feature enables matching dashes, slashes,
        ///  and apostrophes against nothing, matching 'PATRICK O'CONNELL'
        ///  and 'PATRICK OCONNELL', and handling other common variations
        ///  in names. It would use closest match for the PatientID as well. default == false
        /// </summary>
        public XsdBoolean DoClosestMatch;
        /// <summary>
        /// PatientInfo writes this in the form yyyy-MM-ddTHH:mm:ss, 19 characters, which fits the
        /// 20-byte native field with its terminator.
        /// </summary>
        [MarshalAs(UnmanagedType.LPStr)]
        public string DateOfBirth;// [20] Patient's birthdate in ISO 8601 format
        //  £¨YYYY-MM-DDThh:mm:ss£©.
        [MarshalAs(UnmanagedType.LPStr)]
        public string VisitNumber;// [64] The visit number or encounter related
        //  to the patient.
        [MarshalAs(UnmanagedType.LPStr)]
        public string AccountNumber;// [64] The account number for the patient.
        /// <summary>
        /// Copied unchanged in both directions; the conversions do no range checking.
        /// </summary>
        public int MaxEntriesToReturn;// [4] The maximum number of patients for
        //  which data should be provided in
        //  the reply to the function call.
        public int IndexOfFirstEntry;// [4] The index of the array item to use
        //  as the first patient for which to
        //  provide demographic data. The first
        //  patient item has an index of zero.
        public DcpFormatType DataFormat; // [40] The format in which the data should
        //  be provided on success, including
        //  format information.
    }
}
