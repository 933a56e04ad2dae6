using System.Runtime.InteropServices;

namespace PELMEVEL.Cardio.DcpWrapper
{
    /// <summary>
    /// DcpOrderListReply contains the reply to a patient demographic record
    /// query. The structure contains a list of as many patient demographic
    /// records as were matched by the search criteria that was used
    /// in the function call, but not more than the number specified by
    /// the MaxEntries property, up to the maximim
    /// permissible number of one thousand (1000) list items.
    /// The structure can be used with any of these protocols:
    /// - Extensible Markup Language (XML)
    /// - Comma separated value (CSV)
    /// - Binary Large OBject (BLOB)
    /// - Comma-delimited text
    /// The description of protocol-specific DcpOrderListReply properties
    /// is provided with the description of the property.
    /// Sending Application
    /// The client uses the structure to store data retrieved with the information
    /// from a call to the DcpService_OrderBrowse() or DcpService_OrderFilter() function.
    /// Receiving Application
    /// The client uses the structure to browse the retrieved list items.
    /// The structure contains a list of HealthPatient objects or CSV records
    /// for patient demographic data requested with a DcpService_OrderBrowse()
    /// function call. Each CSV record contains the data for one HealthPatient
    /// object. Each YCG record contains data for one SampleGroup.
    /// </summary>
    public struct DcpOrderListReply
    {
        #region Public Properties

        /// <summary>
        /// The number of patient demographic records that are
        /// provided in the reply. This value can be determined by
        /// calling a DcpList_GetCount() function. The value must not
        /// be greater than the MaxEntries value in the query. The
        /// value can be zero.
        /// </summary>
        public int ReturnedItemsCount;

        /// <summary>
        /// The total number of patient demographic records matching
        /// the search criteria that was specified in the function call.
        /// The data returned can be up to but cannot exceed the number
        /// defined by the MaxEntries value. This
        /// value is the total number of records matching the specification.
        /// The value can be zero. This value cannot be greater than
        /// 1000. This value provides information about the total number
        /// of orders that were available to be viewed.
        /// </summary>
        public int TotalMatchingItemsCount;
        
        /// <summary>
        /// The format name, and version information for the data format
        /// that the service is providing the data in. Use the same format
        /// that you specify in the query, or specify the default format
        /// version for a type of file. In the current release PCDP Wrapper
        /// does not accept types other than "application/x-sapphire-orders+xml".
        /// </summary>
        public DcpFormatType DataFormat;

        /// <summary>
        /// The DcpBinaryData type contains no-copy pointers to
        /// binary data. It is always owned by the caller of any
        /// function and should be either filled or read with
        /// BinaryDataReader/Writer. See the description of the
        /// type for requirements and important restrictions on
        /// the use of instances of this Type.
        /// </summary>
        public DcpBinaryData ItemsData;

        #endregion
    }
}
