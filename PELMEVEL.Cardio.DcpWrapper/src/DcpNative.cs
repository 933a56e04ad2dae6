/*
 * Declares the managed side of a native library loaded from DCP.dll: status and error enums,
 * option and flag enums, a reply struct, public handler delegates for application code, and an
 * internal class of Cdecl entry points with the callback signatures the native side invokes.
 * Nearly every entry point takes the raw context pointer that IDcpContext exposes, so one native
 * context threads through initialisation, configuration, service setup, serving and callbacks.
 * Callbacks are registered by passing a delegate to a dcpSet...CB function, after which native
 * code calls back with that context and a site number. Strings coming out of native code are
 * returned as IntPtr and must be converted by the caller, and the shown code enforces no call
 * order.
 */
#pragma warning disable 1591, 1572
namespace PELMEVEL.Cardio.DcpWrapper
{
    using System;
    using System.Runtime.InteropServices;
    /// <summary>
    /// Default sequential layout makes field order part of the native contract, so reordering or
    /// inserting fields changes the memory layout native code reads.
    /// </summary>
    public struct DcpSendTestReply
    {
        /// <summary>
        /// Marshals as a pointer to a null-terminated ANSI string rather than an inline character
        /// buffer.
        /// </summary>
        [MarshalAs(UnmanagedType.LPStr)]
        public string TrackingCode;
        /// <summary>
        /// Marshals as the enum's underlying int, four bytes, in field order after the string
        /// pointer.
        /// </summary>
        public TrackingCodeType TrackingCodeType;
    }
    /// <summary>
    /// Values run 0 to 7 by position, and each Secure member sits four places after its plain one,
    /// for example SendTest is 0 and SecureSendTest is 4; inserting or reordering members shifts
    /// every later value passed to dcpGetServiceID and dcpGetServicePortHandles.
    /// </summary>
    public enum DcpServiceType
    {
        SendTest,
        Orders,
        Patients,
        Utility,
        SecureSendTest,
        SecureOrders,
        SecurePatients,
        SecureUtility
    }
    /// <summary>
    /// Members are single bits that combine with bitwise OR, and None is the zero value meaning no
    /// bit is set.
    /// </summary>
    [Flags]
    public enum DcpServices
    {
        None,
        SendTest = 0x0001,
        Orders = 0x0002,
        AdtInfo = 0x0004,
        /// <summary>
        /// Equals SendTest | Orders | AdtInfo, that is 1 + 2 + 4 = 7, so a new flag is not covered
        /// by All unless this value is widened as well.
        /// </summary>
        All = 0x0007,
    }
    /// <summary>
    /// Most entry points return this type, and the numbers must match the native codes; 1 and 5
    /// have no member, so a native 1 becomes an unnamed value whose ToString is just "1".
    /// </summary>
    public enum DcpStatus
    {
        OK,
        NoDeviceInstance = 2,
        InvalidArgument = 3,
        DpwsCallFailed = 4,
        DeviceInstanceAlreadyExists = 6,
        ServerStopped = 7,
        NoSuchService = 8,
        InternalError = 9,
        MemoryAllocationFailed = 10,
        BadSoapFault = 11,
        OrderNotReserved = 12,
        ClientIdMismatch = 13,
    }
    /// <summary>
    /// Codes are zero for success and negative otherwise, and dcpGetDPWSError returns them as this
    /// type; -1 has no member and would show as a bare number.
    /// </summary>
    public enum DpwsError
    {
        OK,
        CouldNotRetrieveNetworkInterfaceInfo = -2,
        NoNetworkInterace = -3,
        CouldNotCreateMutex = -4,
        UnsupportedMetadataSection = -5,
        CouldNotMatchDirectedProbe = -6,
        ServerTimeout = -7,
        ServerStopped = -8,
        InternalError = -9,
        IllegalState = -10,
        MemoryAllocationFailed = -11,
        SecureSocketInitFailed = -12,
        SocketInitFailed = -13,
        StackOverflow = -14,
    }
    /// <summary>
    /// Supplies the raw pointer that the extern methods take as their first argument.
    /// </summary>
    public interface IDcpContext
    {
        IntPtr Context
        {
            get;
        }
    }
    /// <summary>
    /// Internet Protocol
    /// </summary>
	public enum IpProtocol
    {
        /// <summary>
        /// Use both IPv4 and IPv6
        /// </summary>
        Any,

        /// <summary>
        /// Use only IPv4
        /// </summary>
        IPv4,

        /// <summary>
        /// Use only IPv6
        /// </summary>
        IPv6,
    }
    /// <summary>
    /// Positional values 0, 1 and 2, so Auto is also the default of an unset field.
    /// </summary>
    public enum MarshaledStringFormat
    {
        Auto,
        Ansi, 
        Unicode,
    }
	/// <summary>
	/// Open is 0, so it is also the value of a default-initialised OrderStatus.
	/// </summary>
	public enum OrderStatus
	{
		Open,
		Cancelled,
	}
	public enum PersonNameUse
	{
		ABC,
		IDE,
		SYL,
	}
    /// <summary>
    /// The public handler delegates take managed types such as PatientTestInfo, bool and byte[]
    /// with no context pointer, while the native callback delegates below take native structs,
    /// XsdBoolean and the context; these handlers only ever see the managed forms.
    /// </summary>
    public delegate string RequestToSendMultifileTestFileHandler(ushort site, string nextTestUniqueId, uint nextFileSize, uint nextTestFileNumber, DataFormatType dataFormatType);
    public delegate string RequestToSendMultifileTestHandler(ushort site, uint numberOfTests, uint nextTestSize, TestPriority nextTestPriority, bool acceptDuplicate, PatientTestInfo patientTestInfo);
    public delegate void RequestToSendTestsHandler(ushort site, uint numberOfTests, uint nextTestSize, DataFormatType dataFormatType, PatientTestInfo patientTestInfo);
    /// <summary>
    /// Receives one file of a multifile test as a byte array, with fileNumber and isLastFile
    /// marking its place in the sequence.
    /// </summary>
    public delegate SendMultifileTestFileReply SendMultifileTestFileHandler(ushort site, string testUniqueId, string fileName, string fileTitle, uint fileNumber, bool isLastFile, DataFormatType dataFormatType, byte[] testData);
    public delegate SendTestReply SendTestHandler(ushort site, DataFormatType dataFormatType, PatientTestInfo testInfo, string fileName, TestPriority testPriority, bool acceptDuplicate, byte[] testData);
    public enum TestPriority
    {
        Normal,
        PreOp,
        Stat,
    }
    /// <summary>
    /// Numbering starts at 1, so default(TestTrackerIdType), which is 0, matches no member.
    /// </summary>
    public enum TestTrackerIdType
    {
        FileName = 1,
        PreProcessId = 2,
        UniqueTestId = 3,
    }
    public enum TestType
    {
        EcgHolter,
        EcgResting,
        WaveformSnapshot,
        EcgStress,
        EcgHiRes,
        NbpAmbulatory,
        RespSpirometry,
        ErgoSpirometry,
        EcgDefibrillator,
        EcgEcho,
    }
    /// <summary>
    /// Each flag is 1 shifted by a TestType value, so the bits depend on TestType declaration
    /// order: Holter 1, Resting 2, WaveSnapshot 4, Stress 8, HiRes 16.
    /// </summary>
    [Flags]
    public enum TestTypes : ushort
    {
        /// <summary>
        /// Only the first five TestType members have a flag here; with a ushort base, any TestType
        /// above 15 used in a shift would fall outside the 16 available bits.
        /// </summary>
        Holter = (1 << (int)TestType.EcgHolter),
        Resting = (1 << (int)TestType.EcgResting),
        WaveSnapshot = (1 << (int)TestType.WaveformSnapshot),
        Stress = (1 << (int)TestType.EcgStress),
        HiRes = (1 << (int)TestType.EcgHiRes),
    }
    public enum TrackingCodeType
    {
        FileName,
        QueueID,
        TestUid,
    }
    /// <summary>
    /// The class is internal, so its public members are reachable only from inside this assembly.
    /// </summary>
    internal static class UnsafeNativeMethods
    {
        /// <summary>
        /// Every import refers to this constant, so the library file name is resolved in one place.
        /// </summary>
        internal const string DcpDllName = "DCP.dll";
        [DllImport(DcpDllName, CallingConvention=CallingConvention.Cdecl)]
        public static extern DcpStatus dcpGetVersion(out int major, out int minor, out int subminor);
        [DllImport(DcpDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern DcpStatus dcpInit(IntPtr dcpContext, int codePage);
        /// <summary>
        /// Passing the filter by ref hands native code a pointer to the caller's struct instead of
        /// a copy on the stack.
        /// </summary>
        [DllImport(DcpDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern DcpStatus dcpInitEx(IntPtr dcpContext, ref DcpIpAddressFilter addrFilter, int codePage);
        [DllImport(DcpDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern DcpStatus dcpReset(IntPtr dcpContext);
        /// <summary>
        /// Takes no context argument, so unlike the other entry points it cannot be aimed at a
        /// single context.
        /// </summary>
        [DllImport(DcpDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern DcpStatus dcpShutdown();
        [DllImport(DcpDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern DcpStatus dcpSetInt(IntPtr dcpContext, DcpAttributeObject objectCode, DcpAttr propertyCode, int value);
        /// <summary>
        /// Returns the property value itself rather than a DcpStatus, unlike dcpSetInt.
        /// </summary>
        [DllImport(DcpDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int dcpGetInt(IntPtr dcpContext, DcpAttributeObject objectCode, DcpAttr propertyCode);
        [DllImport(DcpDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern DcpStatus dcpSetPtr(IntPtr dcpContext, DcpAttributeObject objectCode, DcpAttr propertyCode, IntPtr value);
        [DllImport(DcpDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr dcpGetPtr(IntPtr dcpContext, DcpAttributeObject objectCode, DcpAttr propertyCode);
        /// <summary>
        /// Without a CharSet on the import, the string is marshaled as ANSI into a temporary native
        /// buffer for the duration of the call.
        /// </summary>
        [DllImport(DcpDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern DcpStatus dcpSetStr(IntPtr dcpContext, DcpAttributeObject objectCode, DcpAttr propertyCode, string value);
        /// <summary>
        /// Declaring the return as IntPtr keeps the marshaller from taking ownership of the native
        /// string and freeing it; the caller converts the pointer, for example with
        /// Marshal.PtrToStringAnsi.
        /// </summary>
        [DllImport(DcpDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr dcpGetStr(IntPtr dcpContext, DcpAttributeObject objectCode, DcpAttr propertyCode);
        [DllImport(DcpDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int dcpStructSize();
        /// <summary>
        /// UIntPtr matches the width of a native size_t on both 32-bit and 64-bit processes.
        /// </summary>
        [DllImport(DcpDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr dcpMalloc(IntPtr dcpContext, UIntPtr size);
        /// <summary>
        /// Takes only the buffer pointer and no context.
        /// </summary>
        [DllImport(DcpDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void dcpFree(IntPtr buffer);
        [DllImport(DcpDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern DcpStatus dcpGetError(IntPtr dcpContext);
        [DllImport(DcpDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr dcpGetErrorMsg(IntPtr dcpContext);
        [DllImport(DcpDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern DpwsError dcpGetDPWSError(IntPtr dcpContext);
        [DllImport(DcpDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr dcpGetDPWSErrorMsg(IntPtr dcpContext);
        [DllImport(DcpDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern DcpStatus dcpFault(IntPtr dcpContext, DcpErrorOrigin faultValue, string faultReason, string subcode, string faultDetail);
        /// <summary>
        /// The three text outputs arrive as IntPtr for the same ownership reason as dcpGetStr, and
        /// the caller converts each pointer.
        /// </summary>
        [DllImport(DcpDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern DcpStatus dcpGetFault(IntPtr dcpContext, out DcpErrorOrigin faultValue, out IntPtr faultReason, out IntPtr subcode, out IntPtr faultDetail);
        /// <summary>
        /// The three timeout setters return void, so a rejected value cannot show up as a status
        /// here.
        /// </summary>
        [DllImport(DcpDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void dcpSetAcceptTimeout(IntPtr dcpContext, int timeout);
        [DllImport(DcpDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int dcpGetAcceptTimeout(IntPtr dcpContext);
        [DllImport(DcpDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void dcpSetReceiveTimeout(IntPtr dcpContext, int timeout);
        [DllImport(DcpDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int dcpGetReceiveTimeout(IntPtr dcpContext);
        [DllImport(DcpDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void dcpSetConnectTimeout(IntPtr dcpContext, int timeout);
        [DllImport(DcpDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int dcpGetConnectTimeout(IntPtr dcpContext);
        [DllImport(DcpDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern DcpStatus dcpAddSendTestService(IntPtr dcpContext);
        [DllImport(DcpDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern DcpStatus dcpAddOrdersService(IntPtr dcpContext);
        [DllImport(DcpDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern DcpStatus dcpAddPatientsService(IntPtr dcpContext);
        [DllImport(DcpDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr dcpGetServiceID(IntPtr dcpContext, DcpServiceType serviceType);
        [DllImport(DcpDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern DcpStatus dcpCreateDevice(IntPtr dcpContext, int port);
        [DllImport(DcpDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern DcpStatus dcpStartServer(IntPtr dcpContext);
        /// <summary>
        /// Takes a delay in milliseconds, whereas dcpStopServerNoWait takes none.
        /// </summary>
        [DllImport(DcpDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern DcpStatus dcpStopServer(IntPtr dcpContext, int delayMs);
        [DllImport(DcpDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern DcpStatus dcpStopServerNoWait(IntPtr dcpContext);
        [DllImport(DcpDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern DcpStatus dcpAccept(IntPtr dcpContext);
        /// <summary>
        /// Takes a second context pointer alongside the main one.
        /// </summary>
        [DllImport(DcpDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern DcpStatus dcpAcceptThreaded(IntPtr dcpContext, IntPtr dcpThreadContext);
        [DllImport(DcpDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern DcpStatus dcpServe(IntPtr dcpContext);
        /// <summary>
        /// The caller allocates handleReferences; [Out] copies what native code writes back into
        /// that managed array, and length is passed by reference so native code can both read it
        /// and change it, so the array should hold at least the length passed in.
        /// </summary>
        [DllImport(DcpDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern DcpStatus dcpGetServicePortHandles(IntPtr dcpContext, DcpServiceType serviceType, [Out] short[] handleReferences, ref int length);
        /// <summary>
        /// Returns a native pointer and reports the element count through numberOfAddresses, and
        /// the caller reads that many entries from the pointer.
        /// </summary>
        [DllImport(DcpDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr dcpGetTransportAddresses(IntPtr dcpContext, short servicePortHandle, out int numberOfAddresses);
        /// <summary>
        /// A bool parameter is marshaled by default as a four-byte Win32 BOOL.
        /// </summary>
        [DllImport(DcpDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void dcpKeepAlive(IntPtr dcpContext, bool enable, uint maxRequests);
        [DllImport(DcpDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern short dcpGetDefaultServicePort(IntPtr dcpContext);
        /// <summary>
        /// Pinning and releasing both name the proxy by the same short handle.
        /// </summary>
        [DllImport(DcpDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern DcpStatus dcpPinProxy(IntPtr dcpContext, short proxyHandle);
        [DllImport(DcpDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern DcpStatus dcpReleaseProxy(IntPtr dcpContext, short proxyHandle);
        /// <summary>
        /// The marshaller turns the delegate into a native function pointer, and the delegate must
        /// stay referenced from managed code as long as native code may call it, because a
        /// collected delegate leaves a dangling pointer; the same rule applies to every dcpSet...CB
        /// below.
        /// </summary>
        [DllImport(DcpDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void dcpSetRequestToSendTestsCB(IntPtr dcpContext, [MarshalAs(UnmanagedType.FunctionPtr)] RequestToSendTestDcpCB requestToSendTestHandler);
        [DllImport(DcpDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void dcpSetSendTestCB(IntPtr dcpContext, [MarshalAs(UnmanagedType.FunctionPtr)] SendTestDcpCB sendTestHandler);
        [DllImport(DcpDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void dcpSetRequestToSendMultifileTestCB(IntPtr dcpContext, [MarshalAs(UnmanagedType.FunctionPtr)] RequestToSendMultifileTestDcpCB requestToSendMultifileTestHandler);
        [DllImport(DcpDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void dcpSetRequestToSendMultifileTestFileCB(IntPtr dcpContext, [MarshalAs(UnmanagedType.FunctionPtr)] RequestToSendMultifileTestFileDcpCB requestToSendMultifileTestFileHandler);
        [DllImport(DcpDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void dcpSetSendMultifileTestFileCB(IntPtr dcpContext, [MarshalAs(UnmanagedType.FunctionPtr)] SendMultifileTestFileDcpCB sendMultifileTestFileHandler);
        [DllImport(DcpDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void dcpSetCancelSendMultifileTestCB(IntPtr dcpContext, [MarshalAs(UnmanagedType.FunctionPtr)] CancelSendMultifileTestDcpCB cancelSendMultifileTestHandler);
        [DllImport(DcpDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void dcpSetQueryForPatientsByPIDCB(IntPtr dcpContext, [MarshalAs(UnmanagedType.FunctionPtr)] QueryForPatientsByPidDcpCB queryForPatientsByPidHandler);
        [DllImport(DcpDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void dcpSetQueryForPatientsByPatientInfoCB(IntPtr dcpContext, [MarshalAs(UnmanagedType.FunctionPtr)] QueryForPatientsByPatInfoDcpCB queryForPatientsByPatInfoHandler);
        [DllImport(DcpDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void dcpSetRequestOrdersListByPIDCB(IntPtr dcpContext, [MarshalAs(UnmanagedType.FunctionPtr)] RequestOrderListByPidDcpCB requestOrderListByPidCB);
        [DllImport(DcpDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void dcpSetRequestOrdersListByNameCB(IntPtr dcpContext, [MarshalAs(UnmanagedType.FunctionPtr)] RequestOrderListByNameDcpCB requestOrderListByNameCB);
        [DllImport(DcpDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void dcpSetRequestOrdersListByLocationCB(IntPtr dcpContext, [MarshalAs(UnmanagedType.FunctionPtr)] RequestOrderListByLocationDcpCB requestOrderListByLocationCB);
        [DllImport(DcpDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void dcpSetRequestOrdersListByVisitCB(IntPtr dcpContext, [MarshalAs(UnmanagedType.FunctionPtr)] RequestOrderListByVisitDcpCB requestOrderListByVisitCB);
        [DllImport(DcpDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void dcpSetGetOrdersCB(IntPtr dcpContext, [MarshalAs(UnmanagedType.FunctionPtr)] GetOrdersDcpCB getOrdersCB);
        [DllImport(DcpDllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void dcpSetChangeOrderStatusCB(IntPtr dcpContext, [MarshalAs(UnmanagedType.FunctionPtr)] ChangeOrderStatusDcpCB changeOrderStatus);
        /// <summary>
        /// Each native callback returns an int and receives the context pointer and the site first;
        /// out parameters carry reply data back to native code.
        /// </summary>
        public delegate int CancelSendMultifileTestDcpCB(IntPtr dcpContext, ushort site, string testUniqueId, out string serverTestUniqueId);
        /// <summary>
        /// [In] ref passes a pointer to a native struct that is read but not copied back, while the
        /// out struct is filled by the handler on return.
        /// </summary>
        public delegate int ChangeOrderStatusDcpCB(IntPtr dcpContext, ushort site, [In] ref DcpOrdersChange ordersToChange, out DcpOrdersChange ordersChanged);
        public delegate int GetOrdersDcpCB(IntPtr dcpContext, ushort site, [In] ref DcpGetOrdersQuery getOrdersQuery, out DcpOrders ordersReply);
        public delegate int QueryForPatientsByPatInfoDcpCB(IntPtr dcpContext, ushort site, [In] ref DcpPatientInfo patInfo, out DcpPatients patientList);
        public delegate int QueryForPatientsByPidDcpCB(IntPtr dcpContext, ushort site, string patientId, string issuingAuthority, [In] ref DcpFormatType formatType, out DcpPatients patientList);
        public delegate int RequestOrderListByLocationDcpCB(IntPtr dcpContext, ushort site, [In] ref DcpOrderListCommon orderListCommon, string locationList, out DcpOrderListReply orderListReply);
        public delegate int RequestOrderListByNameDcpCB(IntPtr dcpContext, ushort site, [In] ref DcpOrderListCommon orderListCommon, string familyName, string firstName, XsdBoolean doClosest, out DcpOrderListReply orderListReply);
        public delegate int RequestOrderListByPidDcpCB(IntPtr dcpContext, ushort site, [In] ref DcpOrderListCommon orderListCommon, string patientId, string authority, out DcpOrderListReply orderListReply);
        public delegate int RequestOrderListByVisitDcpCB(IntPtr dcpContext, ushort site, [In] ref DcpOrderListCommon orderListCommon, string visit, out DcpOrderListReply orderListReply);
        public delegate int RequestToSendMultifileTestDcpCB(IntPtr dcpContext, ushort site, uint numberOfTests, uint nextTestTotalSize, TestPriority nextTestPriority, XsdBoolean nextTestIgnoreDuplicate, [In] ref DcpPatientTestInfo testInfo, out string testUniqueId);
        public delegate int RequestToSendMultifileTestFileDcpCB(IntPtr dcpContext, ushort site, string nextTestUniqueId, uint nextFileSize, uint nextFileNumber, [In] ref DcpFormatType nextTestFormatType, out string testUniqueId);
        public delegate int RequestToSendTestDcpCB(IntPtr dcpContext, ushort site, uint numberOfTests, uint testSize, [In] ref DcpFormatType formatType, [In] ref DcpPatientTestInfo testInfo);
        /// <summary>
        /// The strings are marked LPStr explicitly, so they arrive as ANSI; the file bytes come in
        /// a DcpBinaryData struct by reference, not as a managed array.
        /// </summary>
        public delegate int SendMultifileTestFileDcpCB(IntPtr dcpContext, ushort site, [MarshalAs(UnmanagedType.LPStr)] string testUniqueId, [MarshalAs(UnmanagedType.LPStr)] string fileName, [MarshalAs(UnmanagedType.LPStr)] string fileTitle, uint fileNumber, XsdBoolean isLastFile, [In] ref DcpFormatType formatType, [In] ref DcpBinaryData testData, out DcpSendMultifileTestFileReply sendMultifileTestFileReply);
        /// <summary>
        /// Carries the whole test in one call, with the reply returned through the out
        /// DcpSendTestReply whose layout is declared at the top of this file.
        /// </summary>
        public delegate int SendTestDcpCB(IntPtr dcpContext, ushort site, [In] ref DcpFormatType formatType, [In] ref DcpPatientTestInfo testInfo, [MarshalAs(UnmanagedType.LPStr)] string fileName, TestPriority priority, XsdBoolean ignoreDuplicate, [In] ref DcpBinaryData testData, out DcpSendTestReply sendTestReply);
    }
}
