using System;
using System.Runtime.InteropServices;

namespace PELMEVEL.Cardio.DcpWrapper
{
    /// <summary>
    /// Contains no-copy, pointers to binary data. 
    /// Is always owned by caller of any function and 
    /// should be either filled or read with BinaryDataReader/Writer. 
    /// Instances should always be deleted with DcpBinaryData_Free() 
    /// (otherwise the behavior is undefined).
    /// </summary>
    public struct DcpBinaryData
    {
        /// <summary>
        /// Shared instance with a zero pointer and zero size; the byte[] conversion maps it to an
        /// empty array without touching memory.
        /// </summary>
        public static DcpBinaryData Empty { get { return _Empty; } }

        /// <summary>
        /// Null or empty input yields Empty, so no allocation happens; otherwise the bytes are
        /// copied into a new HGlobal block that the caller must free.
        /// </summary>
        public static explicit operator DcpBinaryData(byte[] data) {
            return data == null || data.Length == 0 ? Empty : new DcpBinaryData {
                Data = data.ToUnmanagedMemory(),
                DataSize = data.Length
            };
        }

        /// <summary>
        /// Copies out of unmanaged memory; a DataSize of zero skips Marshal.Copy, so a zero Data
        /// pointer is never read.
        /// </summary>
        public static implicit operator byte[](DcpBinaryData dcpData) {
            byte[] data = new byte[dcpData.DataSize];
            if (data.Length > 0) {
                Marshal.Copy(dcpData.Data, data, 0, data.Length);
            }

            return data;
        }


        public IntPtr Data;
        
        public int DataSize;

        private static readonly DcpBinaryData _Empty = new DcpBinaryData {
			Data = IntPtr.Zero,
			DataSize = 0
		};
	}
}
