using System;
using System.Collections.Generic;

namespace PELMEVEL.Cardio.DcpSendTestHandler
{
    /// <summary>
    /// Status of all files being sent.
    /// </summary>
    public class SentEcgTest
    {
        /// <summary>
        /// Uinque Id of the test.
        /// </summary>
        public Guid EcgTestId { get; set; }

        /// <summary>
        /// Patient Id.
        /// </summary>
        public string PatientId { get; set; }

        /// <summary>
        /// Patient Id Authority.
        /// </summary>
        public string PatientIdAuthority { get; set; }

        /// <summary>
        /// Patient name, Prefix.
        /// </summary>
        public string NamePrefix { get; set; }

        /// <summary>
        /// Patient name, given 1.
        /// </summary>
        public string NameGiven1 { get; set; }

        /// <summary>
        /// Patient name, given 2.
        /// </summary>
        public string NameGiven2 { get; set; }

        /// <summary>
        /// Patient name, given 3.
        /// </summary>
        public string NameGiven3 { get; set; }

        /// <summary>
        /// Patient name, family.
        /// </summary>
        public string NameFamily { get; set; }

        /// <summary>
        /// Patient name, suffix.
        /// </summary>
        public string NameSuffix { get; set; }

        /// <summary>
        /// Test arrival date/time.
        /// </summary>
        public DateTime ArrivalDateTime { get; set; }

        /// <summary>
        /// Test Acquired date/time.
        /// </summary>
        public DateTime AcquiredDateTime { get; set; }

        /// <summary>
        /// Test type.
        /// </summary>
        public string TestType { get; set; }

        /// <summary>
        /// Test subtype.
        /// </summary>
        public string TestSubType { get; set; }

        /// <summary>
        /// Placer's Order Number
        /// </summary>
        public string PlacersOrderNumber { get; set; }

        /// <summary>
        /// Current expected sequence number.
        /// </summary>
        public int CurrSequence { get; set; }

        /// <summary>
        /// The list of multi test files.
        /// </summary>
        public List<SendFile> SendFiles
        {
            // The list instance is created once per test and never replaced, so callers add files
            // to it directly rather than assigning a new list.
            get { return _sendFiles; }
        }
        /// <summary>
        /// Files stay in arrival order here; WriteFiles writes them in this order, so a later file
        /// with the same path overwrites an earlier one.
        /// </summary>
        private readonly List<SendFile> _sendFiles = new List<SendFile>();
    }
}
