namespace PELMEVEL.Cardio.DcpWrapper
{
    /// <summary>
    /// Sender is 0 and Receiver is 1 by declaration order.
    /// </summary>
    public enum DcpErrorOrigin
    {
        /// <summary>
        /// Error originated at the sender. Returns HTTP error code 200.
        /// </summary>
        Sender,
        /// <summary>
        /// Error originated at the receiver. Returns HTTP error code 500.
        /// </summary>
        Receiver
    }
}
