/*
 * Holds the parts of a person's name, with a given-name list that callers edit in place. Every
 * constructor leads to the first one, which copies the given names into the list. The count-based
 * overload keeps the first N of three fixed slots; PatientInfo uses it when reading the interop
 * struct.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PELMEVEL.Cardio.DcpWrapper
{
    public class PersonName
    {
        /// <summary>
        /// Readonly, so GivenNames always returns the same list. Callers change its contents but
        /// cannot replace it.
        /// </summary>
        private readonly List<string> _givenNames = new List<string>(3);

        public PersonName(string familyName = null, IEnumerable<string> givenNames = null, string prefix = null, string suffix = null) {
            FamilyName = familyName;
            if (givenNames != null) {
                GivenNames.AddRange(givenNames);
            }
            Prefix = prefix;
            Suffix = suffix;
        }

        public PersonName(string familyName, params string[] givenNames)
            : this(familyName, givenNames, null, null) { }

        public PersonName(string familyName, int numberOfGivenNames, 
                        string givenName1, string givenName2, string givenName3, 
                        string prefix = null, string suffix = null)
            : this(familyName, BuildGivenNames(numberOfGivenNames, givenName1, givenName2, givenName3), prefix, suffix) { }

        public string Prefix { get; set; }
        public List<string> GivenNames {
            get {
                return _givenNames;
            }
        }
        public string FamilyName { get; set; }
        public string Suffix { get; set; }

        /// <summary>
        /// Writes each given name followed by a space, then the family name. For example, given
        /// names "Ann" and "Lee" with family name "Ray" give "Ann Lee Ray". A null family name
        /// leaves a trailing space.
        /// </summary>
        public override string ToString() {
            StringBuilder builder = new StringBuilder();
            foreach (string givenName in GivenNames) {
                builder.Append(givenName + " ");
            }
            builder.Append(FamilyName);
            return builder.ToString();
        }

        /// <summary>
        /// The count must be from 0 to the number of slots passed, which is 3 here. A count of 2
        /// keeps only the first two slots, even if the third is set.
        /// </summary>
        private static List<string> BuildGivenNames(int numberOfGivenNames, params string[] givenNames) {
            if (numberOfGivenNames < 0 || numberOfGivenNames > givenNames.Length) {
                throw new ArgumentOutOfRangeException("numberOfGivenNames");
            }

            return givenNames.Take(numberOfGivenNames).ToList();
        }

    }
}
