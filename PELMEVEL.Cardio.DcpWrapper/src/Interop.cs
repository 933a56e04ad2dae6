/*
 * Frees an HGlobal block and zeroes the caller's pointer, so a second call does nothing.
 */
using System;
using System.Runtime.InteropServices;

namespace PELMEVEL.Cardio.DcpWrapper
{
	public class Interop
	{
		public static void FreeHGlobal(ref IntPtr pointer) {
			if (pointer != IntPtr.Zero) {
				Marshal.FreeHGlobal(pointer);
				pointer = IntPtr.Zero;
			}
		}
	}
}
