namespace PELMEVEL.Cardio.DcpWrapper
{
    /// <remarks>Must fit into (uint8_t) 1 byte.</remarks>
    public enum DcpNetworkInterfaceFilter : byte
    {
        /// <summary>
        /// Values 0, 1 and 2 are written as a single byte at offset 0 of the interface struct.
        /// </summary>
        Name,
        MacAddress,
        IPv6Number,
    }
}
