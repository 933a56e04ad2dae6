namespace PELMEVEL.Cardio.DcpSendTestHandler
{
    /// <summary>
    /// One file to send, potentially multiple in a send test.
    /// </summary>
    public class SendFile
    {
        /// <summary>
        /// File Path.
        /// </summary>
        public string FilePath { get; set; }

        /// <summary>
        /// File contents.
        /// </summary>
        public byte[] Data { get; set; }
    }
}
