/*
 * Converts loosely typed objects to a string or a long, returning a caller-supplied fallback
 * instead of throwing when the input is null, blank or unconvertible.
 */
namespace PELMEVEL.Cardio.DCPServer.Common
{
    public static class GenConvert
    {
        public static string TextObjectToString(this object source, string failValue = "")
        {
            // Only actual strings pass here; any other type, such as a boxed int, becomes null and
            // so returns failValue.
            var sourceAsString = source as string;
            if (string.IsNullOrWhiteSpace(sourceAsString))
            {
                return failValue;
            }

            return sourceAsString;
        }

        public static long TextObjectToLong(this object source, long failValue = -1)
        {
            if (source == null)
            {
                return failValue;
            }

            var sourceAsString = source.ToString();
            if (string.IsNullOrWhiteSpace(sourceAsString))
            {
                return failValue;
            }

            long convertedValue;
            if (!long.TryParse(sourceAsString, out convertedValue))
            {
                return failValue;
            }

            return convertedValue;
        }
    }
}
