/*
 * Internal class that declares no members.
 */
namespace PELMEVEL.Cardio.DcpWrapper
{
    internal class General
    {
    }
}
