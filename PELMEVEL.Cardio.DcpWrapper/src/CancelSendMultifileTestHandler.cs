/*
 * Delegate that takes a site number and a test unique ID, and returns a string.
 */
namespace PELMEVEL.Cardio.DcpWrapper
{
    public delegate string CancelSendMultifileTestHandler(ushort site, string testUniqueId);
}
