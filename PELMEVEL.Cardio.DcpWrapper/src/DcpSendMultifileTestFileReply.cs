/*
 * Reply struct holding a tracker ID type, an ID marshaled as ANSI, and a completion flag.
 */
using System.Runtime.InteropServices;

namespace PELMEVEL.Cardio.DcpWrapper
{
    public struct DcpSendMultifileTestFileReply
    {
        public TestTrackerIdType TestTrackerIdType;
        [MarshalAs(UnmanagedType.LPStr)]
        public string ID;
        public XsdBoolean TestIsComplete;
    }
}
