/*
 * Turns a DcpErrorCode into its subcode string through GenConvert.GetDescription.
 */
namespace PELMEVEL.Cardio.DcpWrapper
{
    internal static class EnumerationExtensions
    {
        public static string ToSubcode(this DcpErrorCode errorCode)
        {
            return GenConvert.GetDescription(errorCode);
        }
    }
}
