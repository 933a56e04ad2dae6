/*
 * Managed form of the multifile test file reply. It converts to and from
 * DcpSendMultifileTestFileReply by copying the tracker ID type and ID and casting TestIsComplete
 * between bool and XsdBoolean.
 */
namespace PELMEVEL.Cardio.DcpWrapper
{
    /// <summary>
    /// Non-marshaled data to be managed by the application.
    /// </summary>
    public class SendMultifileTestFileReply
    {
        public TestTrackerIdType TestTrackerIdType { get; set; }
        public string ID { get; set; }
        public bool TestIsComplete { get; set; }

        /// <summary>
        /// The reply must be non-null, since its properties are read directly; the reverse
        /// conversion likewise reads each field of the struct it is given.
        /// </summary>
        public static explicit operator DcpSendMultifileTestFileReply(SendMultifileTestFileReply reply)
        {
            return new DcpSendMultifileTestFileReply
            {
                TestTrackerIdType = reply.TestTrackerIdType,
                ID = reply.ID,
                TestIsComplete = (XsdBoolean)reply.TestIsComplete
            };
        }

        public static implicit operator SendMultifileTestFileReply(DcpSendMultifileTestFileReply dcpReply)
        {
            return new SendMultifileTestFileReply
            {
                TestTrackerIdType = dcpReply.TestTrackerIdType,
                ID = dcpReply.ID,
                TestIsComplete = (bool)dcpReply.TestIsComplete
            };
        }
    }
}
