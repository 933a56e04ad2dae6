using System;
using System.Linq;
using System.Runtime.InteropServices;
using PELMEVEL.Cardio.DcpWrapper.Resources;

namespace PELMEVEL.Cardio.DcpWrapper
{
    /// <summary>
    /// Internal (native) network interface filter option struct. See <see cref="NetworkInterfaceFilter"/>
    /// and <see cref="DcpNetworkInterfaceFilter"/> externally-facing options.
    /// </summary>
    struct DcpIpAddressFilter
    {
        public IntPtr NetworkInterface;

        public bool IncludeLoopback;

        public IpProtocol IpProtocol;

        public int AddressesCount;

        public IntPtr Addresses;

        /// <summary>
        /// NetworkInterface points to a native block whose first byte is the filter type; the union
        /// value starts one pointer-width after it.
        /// </summary>
        public DcpNetworkInterfaceFilter? GetNetworkIfFilterType()
        {
            return NetworkInterface != IntPtr.Zero
                ? (DcpNetworkInterfaceFilter?)Marshal.ReadByte(NetworkInterface)
                : null;
        }

        /// <summary>
        /// Reads the word after the type as an IPv6 interface index. The same offset holds the
        /// address pointer, so which getter applies depends on the filter type.
        /// </summary>
        public uint? GetNetworkIfIPv6InterfaceIndex()
        {
            return NetworkInterface != IntPtr.Zero
                    ? (uint?)Marshal.ReadInt32(NetworkInterface + IntPtr.Size)
                    : null;
        }

        /// <summary>
        /// The same offset read as a pointer to an ANSI address string.
        /// </summary>
        public string GetNetworkIfAddress()
        {
            return NetworkInterface != IntPtr.Zero
                ? Marshal.ReadIntPtr(NetworkInterface + IntPtr.Size).PtrToString(MarshaledStringFormat.Ansi)
                : null;
        }
    }

    /// <summary>
    /// Managed representation of a DCP version. Defines conversions to and from System.Version.
    /// </summary>
    public class DcpVersion
    {
        /// <summary>
        /// Convenience constructor that allows a Major version only. See also the explicit
        /// conversions to and from System.Version.
        /// </summary>
        /// <param name="major"></param>
        public DcpVersion(ushort major = 0)
            : this(major, null, null)
        {
        }

        public DcpVersion(ushort major, ushort? minor, ushort? subminor = null)
        {
            Major = major;
            Minor = minor;
            // A subminor is kept only when a minor is given, so a version never has a subminor
            // without a minor.
            if (Minor != null)
            {
                Subminor = subminor;
            }
        }

        public ushort Major { get; set; }
        public ushort? Minor { get; set; }
        public ushort? Subminor { get; set; }

        public static explicit operator DcpVersion(Version version)
        {
            // System.Version uses int components, so anything above 65535 is rejected instead of
            // being cut short.
            if( version.Major > ushort.MaxValue || 
                version.Minor > ushort.MaxValue || 
                version.Build > ushort.MaxValue )
            {
                throw new ArgumentOutOfRangeException("version", version, "Version has a component that can't be represented in a DcpVersion object.");
            }

            return new DcpVersion(0)
            {
                Major = (ushort)version.Major,
                Minor = (ushort)version.Minor,
                Subminor = version.Build >= 0 ? (ushort?)version.Build : null
            };
        }

        /// <summary>
        /// A missing minor becomes 0 because System.Version needs at least major and minor.
        /// </summary>
        public static explicit operator Version(DcpVersion dcpVersion)
        {
            return dcpVersion.Subminor == null
                ? new Version(dcpVersion.Major, dcpVersion.Minor ?? 0)
                : new Version(dcpVersion.Major, dcpVersion.Minor ?? 0, dcpVersion.Subminor.Value);
        }
    }

    struct DcpGetOrdersQuery
    {
        public DcpClientId ClientId;
        public DcpFormatType FormatType;
        public int ReferenceNumbersCount;

        /// <summary>
        /// Pointer to the array of reference numbers.
        /// </summary>
        public IntPtr ReferenceNumbers;

        GCHandle PinnedHandle { get; set; }

        /// <summary>
        /// Cleans up the reference handle to the pinned (see CSharp.MarshalCopyUint and DcpWrapper.DcpGetOrders)
        /// memory allocated in native code.
        /// </summary>
        public void Free()
        {
            // The handle is copied into a local because the property getter on a struct returns a
            // copy.
            var pinned = PinnedHandle;
            if (pinned.IsAllocated)
            {
                PinnedHandle.Free();
            }
        }

        private static uint[] MarshalCopyUintArray(DcpGetOrdersQuery dcpQuery)
        {
            // Copies the native ints out, then reads each one's bits back as the unsigned number.
            int[] intReferenceNumberArray = new int[dcpQuery.ReferenceNumbersCount];
            Marshal.Copy(dcpQuery.ReferenceNumbers, intReferenceNumberArray, 0, dcpQuery.ReferenceNumbersCount);

            var uintReferenceNumberArray = new uint[dcpQuery.ReferenceNumbersCount];
            for (int i = 0; i < intReferenceNumberArray.Length; ++i)
            {
                uintReferenceNumberArray[i] = unchecked((uint)intReferenceNumberArray[i]);
            }

            return uintReferenceNumberArray;
        }
    }

    /// <summary>
    /// Defines this unique order, in conjunction with a patient
    /// </summary>
    public struct DcpOrderId
    {
        /// <summary>
        /// Optional order reference number.
        /// </summary>
        public IntPtr ReferenceNumber;

        /// <summary>
        /// The PatientId as recognized by the issuing authority.
        /// Marshaled in the default character encoding of DCP.
        /// </summary>
        public IntPtr PatientId;

        /// <summary>
        /// DCP Authority. Optional. For use when the Patient Id is Authority-specific.
        /// Marshaled in the default character encoding of DCP.
        /// </summary>
        public IntPtr Authority;

        /// <summary>
        /// Caregiver specific ID (only required when two different caregivers share the same Patient. 
        /// For things like "Mom in bay 1" and "Mom in bay 2".
        /// Marshaled in the default character encoding of DCP.
        /// </summary>
        public IntPtr VisitId;

        /// <summary>
        /// Links to external information systems orders tracking, required to 
        /// link tests to external information systems' order workflow.
        /// Marshaled in the default character encoding of DCP.
        /// </summary>
        public IntPtr RequestorOrderId;

        /// <summary>
        /// Cleans up any unmanaged memory held by the fields of this structure.
        /// </summary>
        public void FreeUnmanagedMemory()
        {
            Interop.FreeHGlobal(ref ReferenceNumber);
            Interop.FreeHGlobal(ref PatientId);
            Interop.FreeHGlobal(ref Authority);
            Interop.FreeHGlobal(ref VisitId);
            Interop.FreeHGlobal(ref RequestorOrderId);
        }
    }

    /// <summary>
    /// External representation of the internal DcpOrderId.
    /// </summary>
    public class OrderId
    {
        /// <summary>
        /// Optional order reference number.
        /// </summary>
        public uint? ReferenceNumber { get; set; }

        /// <summary>
        /// Patient ID -- issuing authority, ID -- for this destination order.
        /// </summary>
        public PatientId PatientId { get; set; }

        /// <summary>
        /// Visit ID -- caregiver-specific ID (only required when two different
        /// caregivers share the same Patient. For things like "Mom in bay 1"
        /// and "Mom in bay 2".
        /// </summary>
        public string VisitId { get; set; }

        /// <summary>
        /// Links to external information systems orders tracking, required to 
        /// link tests to external information systems' order workflow.
        /// </summary>
        public string RequestorOrderId { get; set; }

        public static explicit operator DcpOrderId(OrderId orderId)
        {
            // PatientId must be present because its ID and Authority are always marshalled.
            if(orderId == null || orderId.PatientId == null)
            {
                throw new ArgumentException("orderId/.PatientID is null.");
            }

            // Every field is allocated in unmanaged memory, so the result must have
            // FreeUnmanagedMemory called on it.
            return new DcpOrderId
            {
                ReferenceNumber = orderId.ReferenceNumber.ToUnmanagedMemory<uint>(),
                PatientId = orderId.PatientId.ID.ToHGlobal(MarshaledStringFormat.Ansi),
                Authority = orderId.PatientId.Authority.ToHGlobal(MarshaledStringFormat.Ansi),
                VisitId = orderId.VisitId.ToHGlobal(MarshaledStringFormat.Ansi),
                RequestorOrderId = orderId.RequestorOrderId.ToHGlobal(MarshaledStringFormat.Ansi)
            };
        }

        /// <summary>
        /// Copies the values into managed objects without freeing the native pointers.
        /// </summary>
        public static implicit operator OrderId(DcpOrderId dcpOrderId)
        {
            return new OrderId
            {
                ReferenceNumber = dcpOrderId.ReferenceNumber.ToNullableStruct<uint>(), 
                PatientId = new PatientId {
                    ID = dcpOrderId.PatientId.PtrToString(MarshaledStringFormat.Ansi),
                    Authority = dcpOrderId.Authority.PtrToString(MarshaledStringFormat.Ansi)
                },
                VisitId = dcpOrderId.VisitId.PtrToString(MarshaledStringFormat.Ansi),
                RequestorOrderId = dcpOrderId.RequestorOrderId.PtrToString(MarshaledStringFormat.Ansi)
            };
        }
    }

    /// <summary>
    /// A lightweight abstraction on the dual concept of IDs for Patients in DCP.
    /// </summary>
    public class PatientId
    {
        public PatientId(string id = null, string issuingAuthority = null)
        {
            ID = id;
            Authority = issuingAuthority;
        }

        public string ID { get; set; }

        /// <summary>
        /// Notes: DCP requires that this be a zero-length string
        /// if the Authority is unknown/non-specified, per CP-01441
        /// </summary>
        public string Authority { get; set; }

        public override string ToString()
        {
            // Whitespace-only IDs print as empty text.
            return string.IsNullOrWhiteSpace(ID) ? string.Empty : ID;
        }

        public override bool Equals(object obj)
        {
            var other = obj as PatientId;
            return other != null && other.ID == ID && other.Authority == Authority;
        }

        public override int GetHashCode()
        {
            // XOR of the two hashes keeps this consistent with Equals, which compares both ID and
            // Authority.
            return (ID != null ? ID.GetHashCode() : 0) ^ (Authority != null ? Authority.GetHashCode() : 0);
        }
    }

    struct DcpPatients
    {
        public int ReturnedItemsCount { get; set; }
        public int TotalMatchingItemsCount { get; set; }
        public DcpFormatType DataFormat { get; set; }
        public DcpBinaryData ItemsData { get; set; }
    }

    /// <summary>
    /// Convenience class for managing DataFormatType within the .NET world in preparation for marshalling
    /// from C# to DCP and back. Some DcpFormatType fields must be translated form non-negative values
    /// (used in the native DCP code) to nulls to indicate that the optional field is not used.
    /// </summary>
    public class DataFormatType
    {
        public static readonly string VersionSeparator = ", v";

        /// <summary>
        /// Stands in for a missing Version, so ToString and the native conversion always have a
        /// major version, here 0.
        /// </summary>
        static readonly DcpVersion _defaultVersion = new DcpVersion(0) { Major = 0 };

        private string _name = null;
        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                // Rejects empty names, so a DataFormatType with an empty name is never stored; the
                // constructor skips the setter when no name is given, leaving Name null.
                if (string.IsNullOrWhiteSpace(value))
                {
                    throw new ArgumentException("DataFormatType.Name parameter may not be empty");
                }

                _name = value;
            }
        }

        public DcpVersion Version { get; set; }
        
        public DataFormatType(string name = null, DcpVersion version = null)
        {
            if (name != null)
            {
                Name = name;
            }

            Version = version;
        }

        public DataFormatType(DcpMimeFormat mimeFormat, DcpVersion version = null)
            : this(DcpWrapper.ToMimeString(mimeFormat), version)
        {
        }

        public override string ToString()
        {
            // For example, "text/xml" with Major 2 prints as "text/xml, v2"; the minor and
            // subminor parts are not shown.
            return string.Format("{0}{1}{2}", Name, DataFormatType.VersionSeparator, (Version ?? _defaultVersion).Major);
        }

        public static explicit operator DcpFormatType(DataFormatType dataFormatType)
        {
            DcpVersion version = dataFormatType.Version ?? _defaultVersion;
            return new DcpFormatType
            {
                Name = dataFormatType.Name,
                MajorVersion = version.Major,
                MinorVersion = version.Minor ?? -1,
                SubminorVersion = version.Subminor ?? -1,
            };
        }

        public static implicit operator DataFormatType(DcpFormatType dcpFormatType)
        {
            var outFormatType = new DataFormatType
            {
                Version = new DcpVersion
                {
                    Major = (ushort)(dcpFormatType.MajorVersion >= 0 ? dcpFormatType.MajorVersion : 0),
                    Minor = (ushort?)(dcpFormatType.MinorVersion >= 0 ? dcpFormatType.MinorVersion : (int?)null),
                    Subminor = (ushort?)(dcpFormatType.SubminorVersion >= 0 ? dcpFormatType.SubminorVersion : (int?)null)
                }
            };

            // Checked before setting the name because the Name setter throws on blank text, so a
            // blank native name is left null.
            if (!string.IsNullOrWhiteSpace(dcpFormatType.Name))
            {
                outFormatType.Name = dcpFormatType.Name;
            }

            return outFormatType;
        }
    }
}
