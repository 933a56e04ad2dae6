namespace PELMEVEL.Cardio.DcpWrapper
{
    /// <summary>
    /// The native xsd boolean: one int, 0 for false and 1 for true.
    /// </summary>
    public struct XsdBoolean
    {
        public int Value;

        public static explicit operator XsdBoolean(bool value)
        {
            return new XsdBoolean { Value = value ? 1 : 0 };
        }

        public static explicit operator bool(XsdBoolean value)
        {
            return value.Value != 0;
        }
    }
}
