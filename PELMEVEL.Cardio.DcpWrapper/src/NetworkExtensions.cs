/*
 * Checks strings that stand for network addresses. An IP address must parse as IPv4 or IPv6. A MAC
 * address must match one of three notations. An active interface is a valid MAC that equals the
 * physical address of one of the machine's interfaces. The MAC regex is built on first use and
 * kept in a static field.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace PELMEVEL.Cardio.DcpWrapper
{
	public static class NetworkExtensions
	{
		private static Regex _macAddressRegex;
		private static readonly Regex MacAddressSeparatorsRegex = new Regex("[-:.]");

		public static Regex MacAddressRegex {
			get {
				// Accepts three forms: six hex pairs joined by one separator, '-' or ':', used
				// throughout (the backreference enforces this); three dot-joined groups of four
				// hex digits; or twelve bare hex digits. Case and pattern whitespace are ignored.
				return _macAddressRegex ?? (_macAddressRegex = new Regex(@"(?:^ (?:[0-9A-F]{2}([-:])) (?:[0-9A-F]{2}\1){4} [0-9A-F]{2} $)|(?:^ (?:[0-9A-F]{4}\.){2} [0-9A-F]{4} $)|(?:^ [0-9A-F]{12} $)", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.IgnorePatternWhitespace));
			}
		}

		public static bool IsIpAddress(this string address) {
			bool result = false;
			IPAddress ipAddress;
			// Null or empty input gives false before parsing.
			if (!string.IsNullOrEmpty(address) && IPAddress.TryParse(address, out ipAddress)) {
				switch (ipAddress.AddressFamily) {
					case AddressFamily.InterNetwork:
					case AddressFamily.InterNetworkV6:
						result = true;
						break;
				}
			}
			return result;
		}

		public static bool IsMacAddress(this string address) {
			return !string.IsNullOrEmpty(address) && MacAddressRegex.IsMatch(address);
		}

		public static bool IsActiveNetworkInterface(this string macAddress) {
			bool result = false;
			if (IsMacAddress(macAddress)) {
				// Separators are stripped and the input upper-cased because PhysicalAddress.ToString
				// gives bare uppercase hex.
				macAddress = MacAddressSeparatorsRegex.Replace(macAddress, string.Empty).ToUpperInvariant();
				// The list of interfaces is queried again on every call.
				var macAddresses = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces().Select(nwIf => nwIf.GetPhysicalAddress().ToString());
                result = macAddresses.Contains(macAddress);
			}
			return result;
		}
	}

}
