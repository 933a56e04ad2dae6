namespace PELMEVEL.Cardio.DcpWrapper
{
    /// <summary>
    /// The underlying values 0–11 are native codes; the Description holds the HTTP subcode returned
    /// by ToSubcode.
    /// </summary>
    public enum DcpErrorCode
    {
        /// <summary>
        /// HTTP Code '200'
        /// </summary>
        [Description("200")]
        OK = 0,

        /// <summary>
        /// HTTP Code '401'
        /// </summary>
        [Description("401")]
        ClientDuplicateTest = 1,

        /// <summary>
        /// HTTP Code '402'
        /// </summary>
        [Description("402")]
        ClientItemNotImplemented = 2,

        /// <summary>
        /// HTTP Code '403'
        /// </summary>
        [Description("403")]
        ClientInvalidArgument = 3,
        
        /// <summary>
        /// HTTP Code '404'
        /// </summary>
        [Description("404")]
        ClientMultifileDuplicate = 4,
        
        /// <summary>
        /// HTTP Code '405'
        /// </summary>
        [Description("405")]
        ClientMultifileOutOfSequence = 5,
        
        /// <summary>
        /// HTTP Code '406'
        /// </summary>
        [Description("406")]
        ClientMultifileUnexpected = 6,
        
        /// <summary>
        /// HTTP Code '501'
        /// </summary>
        [Description("501")]
        ServerInsufficientSpace = 7,

        /// <summary>
        /// HTTP Code '502'
        /// </summary>
        [Description("502")]
        ServerUnsupportedFormat = 8,
        
        /// <summary>
        /// HTTP Code '503'
        /// </summary>
        [Description("503")]
        ServerUnsupportedTestType = 9,

        /// <summary>
        /// HTTP Code '505'
        /// </summary>
        [Description("505")]
        ServerGeneralFailure = 10,

        /// <summary>
        /// HTTP Code '998'
        /// </summary>
        [Description("998")]
        UnknownError = 11
    }
}
