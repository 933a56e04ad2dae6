/*
 * Internal enumeration of two attribute objects, each with a fixed value.
 */
namespace PELMEVEL.Cardio.DcpWrapper
{
    internal enum DcpAttributeObject
    {
        Root = -1,
        DeviceInstance = 2,
    }
}
