/*
 * Builds a native IP address filter and hands it to dcpInitEx, with the current UI culture's ANSI
 * code page, to initialize a context. Create chooses the constructor from the text: an IP address
 * becomes the only entry in the address list, while a MAC address of an active interface becomes
 * an interface filter with no addresses. The constructors marshal the address strings, and
 * optionally an interface block, into unmanaged memory, and Dispose frees them.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Threading;

namespace PELMEVEL.Cardio.DcpWrapper
{
    public class IpAddressFilter : IDisposable
    {
        bool _isDisposed;
        DcpIpAddressFilter _dcpIpAddressFilter;
        readonly int _numberOfAddresses;

        /// <summary>
        /// IP is tested first, then MAC, and anything else throws. A MAC address that matches no
        /// active interface also throws.
        /// </summary>
        public static IpAddressFilter Create(string ipAddress)
        {
            if (NetworkExtensions.IsIpAddress(ipAddress))
            {
                return new IpAddressFilter(false, IpProtocol.Any, ipAddress);
            }
            if (NetworkExtensions.IsMacAddress(ipAddress))
            {
                if (!NetworkExtensions.IsActiveNetworkInterface(ipAddress))
                {
                    throw new ArgumentException("The specified MAC address does not match the address of an active network interface.", "address");
                }

                return new IpAddressFilter(DcpNetworkInterfaceFilter.MacAddress, ipAddress, false, IpProtocol.Any);
            }

            throw new ArgumentException("Invalid Adapter Address: not an IP address or MAC address.", ipAddress);
        }

        /// <summary>
        /// A null or empty addresses array leaves Addresses unset and _numberOfAddresses at zero,
        /// so Dispose frees no strings. NetworkInterface starts at zero so the overloads below can
        /// replace it.
        /// </summary>
        public IpAddressFilter(bool includeLoopback, IpProtocol ipProtocol, params string[] addresses)
        {
            _dcpIpAddressFilter.NetworkInterface = IntPtr.Zero;
            _dcpIpAddressFilter.IncludeLoopback = includeLoopback;
            _dcpIpAddressFilter.IpProtocol = ipProtocol;
            _dcpIpAddressFilter.AddressesCount = addresses != null ? addresses.Length : 0;
            if (_dcpIpAddressFilter.AddressesCount > 0)
            {
                _dcpIpAddressFilter.Addresses = addresses.ToHGlobalStrings(MarshaledStringFormat.Ansi);
                // Kept so Dispose knows how many string pointers the array holds.
                _numberOfAddresses = addresses.Length;
            }
        }

        /// <summary>
        /// The chained constructor runs first, so the address list is marshaled before the
        /// interface block is attached.
        /// </summary>
        public IpAddressFilter(UInt32 ipv6InterfaceIndex, bool includeLoopback, IpProtocol ipProtocol, params string[] addresses)
            : this(includeLoopback, ipProtocol, addresses)
        {
            _dcpIpAddressFilter.NetworkInterface = NetworkInterface.ToUnmanagedMemory(ipv6InterfaceIndex);
        }

        public IpAddressFilter(DcpNetworkInterfaceFilter filterType, string interfaceAddress, bool includeLoopback, IpProtocol ipProtocol, params string[] addresses)
            : this(includeLoopback, ipProtocol, addresses)
        {
            _dcpIpAddressFilter.NetworkInterface = NetworkInterface.ToUnmanagedMemory(filterType, interfaceAddress);
        }

        [ExcludeFromCodeCoverage]
        ~IpAddressFilter()
        {
            Dispose(false);
        }

        /// <summary>
        /// The filter is passed by ref with its unmanaged pointers, so this must be called before
        /// Dispose frees them.
        /// </summary>
        public DcpStatus InitializeContext(IntPtr pContext)
        {
            return UnsafeNativeMethods.dcpInitEx(pContext, ref _dcpIpAddressFilter, Thread.CurrentThread.CurrentUICulture.TextInfo.ANSICodePage);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        [ExcludeFromCodeCoverage]
        protected virtual void Dispose(bool isDisposing)
        {
            // Frees the interface name or MAC string, the interface block, each address string and
            // the array itself, then zeroes Addresses.
            if (!_isDisposed)
            {
                DcpNetworkInterfaceFilter? filterType = _dcpIpAddressFilter.GetNetworkIfFilterType();
                if (filterType == DcpNetworkInterfaceFilter.Name || filterType == DcpNetworkInterfaceFilter.MacAddress)
                {
                    // The pointer stored one pointer-width into the interface block is the name or
                    // MAC string, and it must be read before the block is freed below.
                    Marshal.FreeHGlobal(Marshal.ReadIntPtr(_dcpIpAddressFilter.NetworkInterface + IntPtr.Size));
                }
                Interop.FreeHGlobal(ref _dcpIpAddressFilter.NetworkInterface);
                _dcpIpAddressFilter.Addresses.FreeArray(_numberOfAddresses, true);
                _dcpIpAddressFilter.Addresses = IntPtr.Zero;

                _isDisposed = true;
            }
        }
    }
}
