namespace PELMEVEL.Cardio.DcpWrapper
{
    /// <summary>
    /// DcpOrders contains the order list sent by the sending application. 
    /// The structure contains a list of patient demographic orders. 
    /// Each order provides data related to a particular order container with all
    /// protocol-specific data, encapsulated inside an area of memory. 
    /// The structure contains a list of HealthPatient objects or discrete 
    /// data for all reported events. Each YCG record contains data for one event. 
    /// The structure can be used with any of these protocols:
    /// ¡ñ Extensible Markup Language (XML)
    /// ¡ñ Comma separated value (CSV)
    /// ¡ñ Binary Large OBject (BLOB)
    /// ¡ñ Comma-delimited text
    /// The description of protocol-specific DcpOrders properites is provided 
    /// with the description of the property.
    /// Sending Application
    /// The client uses the structure to pass the data retrieved from a call
    /// to the DcpService_OrderBrowse() or DcpService_OrderFilter() function. 
    /// The client uses this structure to pass all orders
    /// to the target receiver. 
    /// Receiving Application
    /// The client uses the structure to browse the data provided in the
    /// DcpService_Orders() function call.
    /// The structure contains a list of HealthPatient objects or CSV records 
    /// for order data requested with a DcpService_OrderBrowse() function call. 
    /// Each CSV record contains the order data for one HealthPatient object. 
    /// Each YCG record contains the order data for one event. 
    /// </summary>
    internal struct DcpOrders
    {
        #region Public Properties

        /// <summary>
        /// The number of orders that are provided in the transfer.
        /// This value can be determined by calling a DcpList_GetCount()
        /// function. The value can be zero.
        /// </summary>
        public int ReturnedItemsCount;

        /// <summary>
        /// The format name, and version information for the data format
        /// that the service is providing the data in. Use the same format
        /// that you specify in the query, or specify the default format
        /// version for a type of file. The DCP Wrapper requires "application/x-xml-orders"
        /// format, and supports version number 2.0.0.
        /// </summary>
        public DcpFormatType DataFormat;

        /// <summary>
        /// The DcpBinaryData type contains no-copy pointers to
        /// binary data. It is always owned by host and
        /// should be either filled or read with
        /// BinaryDataReader/Writer.
        /// </summary>
        public DcpBinaryData ItemsData;

        #endregion
    }
}
