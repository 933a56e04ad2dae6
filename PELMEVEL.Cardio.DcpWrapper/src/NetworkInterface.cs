/*
 * Builds the unmanaged network-interface filter block passed to native code. It chooses a 32-bit
 * or 64-bit layout from IntPtr.Size. The block holds a one-byte filter type followed by a union,
 * which is either an IPv6 interface index or a pointer to an ANSI string naming an interface or a
 * MAC address. Both builders allocate through InteropExtensions.ToUnmanagedMemory, so the caller
 * owns the result. For string filters, the caller also owns the separate string block.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace PELMEVEL.Cardio.DcpWrapper
{
    internal static class NetworkInterface
    {
        #region Types

        /// <summary>
        /// The index and the pointer share offset 4 as a union. Offset 4 aligns the 4-byte pointer
        /// after the one-byte filter type, which makes the struct 8 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        [SuppressMessage("Microsoft.Portability", "CA1900:ValueTypeFieldsShouldBePortable", Justification = "64-bit alternative provided")]
        internal struct DcpNetworkInterface32
        {
            [FieldOffset(0)]
            [MarshalAs(UnmanagedType.U1)]
            internal DcpNetworkInterfaceFilter FilterType;

            [FieldOffset(4)]
            internal uint IPv6InterfaceIndex;

            [FieldOffset(4)]
            internal IntPtr Address;
        }

        /// <summary>
        /// The same union sits at offset 8, so the 8-byte pointer is aligned. The struct is 16
        /// bytes.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        internal struct DcpNetworkInterface64
        {
            [FieldOffset(0)]
            [MarshalAs(UnmanagedType.U1)]
            public DcpNetworkInterfaceFilter FilterType;

            [FieldOffset(8)]
            public uint IPv6InterfaceIndex;

            [FieldOffset(8)]
            public IntPtr Address;
        }

        #endregion


        /// <summary>
        /// Sets the filter type to IPv6Number and fills the index member of the union. Pointer
        /// sizes other than 4 or 8 throw NotSupportedException.
        /// </summary>
        public static IntPtr ToUnmanagedMemory(uint ipv6InterfaceIndex) {
            IntPtr result;
            switch (IntPtr.Size) {
                case 4:
                    result = (new DcpNetworkInterface32 {
						FilterType = DcpNetworkInterfaceFilter.IPv6Number,
                        IPv6InterfaceIndex = ipv6InterfaceIndex
                    }).ToUnmanagedMemory();
                    break;
                case 8:
                    result = (new DcpNetworkInterface64 {
						FilterType = DcpNetworkInterfaceFilter.IPv6Number,
                        IPv6InterfaceIndex = ipv6InterfaceIndex
                    }).ToUnmanagedMemory();
                    break;
                default:
                    throw new NotSupportedException(string.Format("Unsupported pointer size '{0}'.", IntPtr.Size));
            }
            return result;
        }

        /// <summary>
        /// A null or whitespace address throws before anything is allocated. The address is copied
        /// as an ANSI string, and its pointer goes into the union.
        /// </summary>
        public static IntPtr ToUnmanagedMemory(DcpNetworkInterfaceFilter filterType, string interfaceAddress) {
			if (string.IsNullOrWhiteSpace(interfaceAddress)) {
				throw new ArgumentException("interfaceAddress may not be null/empty");
			}

			IntPtr result;
            switch (filterType) {
                case DcpNetworkInterfaceFilter.Name:
                case DcpNetworkInterfaceFilter.MacAddress:
					// A MAC filter must pass IsMacAddress. A name filter only needs to be
					// non-blank.
					if (filterType == DcpNetworkInterfaceFilter.MacAddress && !interfaceAddress.IsMacAddress()) {
						throw new ArgumentException(string.Format("'{0}' is not a valid MAC address.", interfaceAddress), "interfaceAddress");
					}

                    switch (IntPtr.Size) {
                        case 4:
                            // The ANSI string is a separate allocation that is reachable only
                            // through Address; IpAddressFilter.Dispose frees it with the block.
                            result = (new DcpNetworkInterface32 {
                                FilterType = filterType,
                                Address = interfaceAddress.ToHGlobal()
                            }).ToUnmanagedMemory();
                            break;

                        case 8:
                            result = (new DcpNetworkInterface64 {
                                FilterType = filterType,
                                Address = interfaceAddress.ToHGlobal()
                            }).ToUnmanagedMemory();
                            break;
                        default:
                            throw new NotSupportedException(string.Format("Unsupported pointer size '{0}'.", IntPtr.Size));
                    }
                    break;

                // IPv6Number is rejected here; the uint overload builds that kind of filter.
                default:
                    throw new ArgumentException(string.Format("Invalid filter type '{0}'.", filterType), "filterType");
            }

			return result;
        }
    }
}
