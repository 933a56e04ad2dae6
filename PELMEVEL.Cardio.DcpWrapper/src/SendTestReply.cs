using System;
using System.Linq;
using System.Runtime.InteropServices;
using PELMEVEL.Cardio.DcpWrapper.Resources;

namespace PELMEVEL.Cardio.DcpWrapper
{
    /// <summary>
    /// Liason type created to avoid using the GC Marshal versions on the unmanaged memory that can be retrieved from native
    /// SendTest calls.
    /// </summary>
    public class SendTestReply
    {
        public string TrackingCode { get; set; }
        public TrackingCodeType TrackingCodeType { get; set; }

        /// <summary>
        /// Both fields are copied as they are; nothing here allocates unmanaged memory, so there is
        /// nothing to free.
        /// </summary>
        public static explicit operator DcpSendTestReply(SendTestReply sendTestReply)
        {
            return new DcpSendTestReply
            {
                TrackingCode = sendTestReply.TrackingCode,
                TrackingCodeType = sendTestReply.TrackingCodeType
            };
        }

        public static implicit operator SendTestReply(DcpSendTestReply dcpReply)
        {
            return new SendTestReply
            {
                TrackingCode = dcpReply.TrackingCode,
                TrackingCodeType = dcpReply.TrackingCodeType
            };
        }
    }
}
