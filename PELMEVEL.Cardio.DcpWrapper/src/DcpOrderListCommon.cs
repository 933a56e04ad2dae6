using System.Runtime.InteropServices;

namespace PELMEVEL.Cardio.DcpWrapper
{
    /// <summary>
    /// The OrderFilter structure contains search parameters for
    /// determining which orders to provide in the reply to a
    /// DcpService_OrderFilter() function call.
    /// </summary>
    internal struct DcpOrderListCommon
    {
        #region Public Properties
                        
        /// <summary>
        /// Not required for a function call, but its default value is zero.
        /// The index of the array item to use as the first order for which
        /// to provide demographic data. The first order item has an index of zero.
        /// </summary>
        public int IndexOfFirstEntry;

        /// <summary>
        /// Not required for a function call, but its default value is two hundred (200).
        /// The maximum number of orders for which data should be provided in
        /// the reply to the function call. You cannot specify that there
        /// should be an unlimited number of demographic entries included
        /// in the reply to the function call.
        /// </summary>
        public int MaxEntries;

        /// <summary>
        /// Required for a function call. Indicates the name of the format
        /// in which the data should be provided on success, and other
        /// format information. For the list of the possible values
        /// for this property, see the DcpFormatType type. The current version
        /// of the DCP Wrapper requires use of the "application/x-sapphire-orderlist+xml"
        /// format.
        /// </summary>
        public DcpFormatType DataFormat;

        /// <summary>
        /// Not required for a function call, but its default value is
        /// DeviceNumber_EmptyValue.
        /// The results of the demographic query must be limited to orders
        /// that were created for tests of this type. This is simply another
        /// filtering criterion that is used to access the desired patient
        /// demographic records. Permissable values are ECG, SPIRO and U/S.
        /// </summary>
        [MarshalAs(UnmanagedType.U2)]
        public TestTypes TestTypes;

        /// <summary>
        /// Default = Jan 01, 1970 00:00:00 UTC = 0
        /// When this value is greater than EndDateTime, this filter is ignored.
        /// </summary>
        public long StartDateTime;

        /// <summary>
        /// Default = Jan 01, 1970 00:00:00 UTC = 0
        /// When this value is less than StartDateTime, this filter is ignored.
        /// </summary>
        public long EndDateTime;

        #endregion
    }
}
