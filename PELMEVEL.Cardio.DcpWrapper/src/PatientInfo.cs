/*
 * Managed form of a patient search record, with explicit conversions to and from the interop
 * struct DcpPatientInfo. Converting to the struct keeps at most three given names and formats the
 * birth date as an invariant string. Converting back parses that string and rebuilds the name from
 * the count and the three name slots.
 */
using System;
using System.Globalization;

namespace PELMEVEL.Cardio.DcpWrapper
{
    public class PatientInfo
    {
        /// <summary>
        /// Has no zone or fractional seconds, so DateTime.Kind and sub-second parts do not survive
        /// a round trip.
        /// </summary>
        private static readonly string DateTimeFormat = "yyyy-MM-ddTHH:mm:ss";
        private PersonName _name = new PersonName();
        
        public PersonName Name {
            get {
                return _name;
            }
            set {
                // Null becomes an empty name, so the conversion can always read Name.GivenNames.
                _name = value ?? new PersonName();
            }
        }
        
        public bool DoClosestMatch { get; set; }
        
        public DateTime DateOfBirth { get; set; }
        
        public string VisitNumber { get; set; }
        
        public string AccountNumber { get; set; }
        
        public int MaxEntriesToReturn { get; set; }

        public int IndexOfFirstEntry { get; set; }

        public DataFormatType DataFormat { get; set; }

        public static explicit operator DcpPatientInfo(PatientInfo patientInfo) {
            // The struct has three slots. Four given names give a count of 3 and drop the fourth;
            // no given names give a count of 0 and three null slots.
            int numberOfGivenNames = Math.Min(patientInfo.Name.GivenNames.Count, 3);
            return new DcpPatientInfo {
                NumberOfGivenNames = numberOfGivenNames,
                GivenName1 = numberOfGivenNames >= 1 ? patientInfo.Name.GivenNames[0] : null,
                GivenName2 = numberOfGivenNames >= 2 ? patientInfo.Name.GivenNames[1] : null,
                GivenName3 = numberOfGivenNames >= 3 ? patientInfo.Name.GivenNames[2] : null,
                FamilyName = patientInfo.Name.FamilyName,
                DoClosestMatch = (XsdBoolean)patientInfo.DoClosestMatch,
                DateOfBirth = patientInfo.DateOfBirth.ToString(DateTimeFormat, CultureInfo.InvariantCulture),
                VisitNumber = patientInfo.VisitNumber,
                AccountNumber = patientInfo.AccountNumber,
                MaxEntriesToReturn = patientInfo.MaxEntriesToReturn,
                IndexOfFirstEntry = patientInfo.IndexOfFirstEntry,
                DataFormat = (DcpFormatType)patientInfo.DataFormat
            };
        }

        public static explicit operator PatientInfo(DcpPatientInfo dcpInfo) {
            DateTime dob;
            // A parse failure is ignored: dob stays DateTime.MinValue, so a null or malformed date
            // becomes MinValue instead of an error.
            DateTime.TryParse(dcpInfo.DateOfBirth, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out dob);
            // The PersonName constructor throws ArgumentOutOfRangeException when
            // NumberOfGivenNames is below 0 or above 3.
            return new PatientInfo {
                Name = new PersonName(dcpInfo.FamilyName,
                    dcpInfo.NumberOfGivenNames,
                    dcpInfo.GivenName1,
                    dcpInfo.GivenName2,
                    dcpInfo.GivenName3),
                DoClosestMatch = (bool)dcpInfo.DoClosestMatch,
                DateOfBirth = dob,
                VisitNumber = dcpInfo.VisitNumber,
                AccountNumber = dcpInfo.AccountNumber,
                MaxEntriesToReturn = dcpInfo.MaxEntriesToReturn,
                IndexOfFirstEntry = dcpInfo.IndexOfFirstEntry,
                DataFormat = (DataFormatType)dcpInfo.DataFormat
            };
        }
    }

}
