using System.Runtime.InteropServices;

namespace PELMEVEL.Cardio.DcpWrapper
{
    /// <summary>
    /// A Client ID is defined as a combination of user and computer name.
    /// </summary>
    public struct DcpClientId
    {
        /// <summary>
        /// Field order must match the native struct layout.
        /// </summary>
        public uint DeviceNumber;
        /// <summary>
        /// The machine name that the client code is running on.
        /// </summary>
        [MarshalAs(UnmanagedType.LPStr)]
        public string DeviceId;

        /// <summary>
        /// The user that reserved the order. Range: 0 - 65535.
        /// </summary>
        public ushort TechnicianId;
    }
}
