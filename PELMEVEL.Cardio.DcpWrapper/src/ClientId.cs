/*
 * Holds a client's device number, device ID and technician ID and converts to and from DcpClientId
 * by copying those three fields, explicitly toward DcpClientId and implicitly back.
 */
namespace PELMEVEL.Cardio.DcpWrapper
{
    public class ClientId
    {
        public uint DeviceNumber { get; set; }
        public string DeviceId { get; set; }
        public ushort TechnicianId { get; set; }

        public override string ToString()
        {
            return string.Format("Dev # = {0}; Dev ID = '{1}'; Tech ID = {2}", DeviceNumber, DeviceId, TechnicianId);
        }

        /// <summary>
        /// The argument must be non-null, since its properties are read without a check.
        /// </summary>
        public static explicit operator DcpClientId(ClientId clientId)
        {
            return new DcpClientId { DeviceNumber = clientId.DeviceNumber, DeviceId = clientId.DeviceId, TechnicianId = clientId.TechnicianId };
        }

        public static implicit operator ClientId(DcpClientId dcpClientId)
        {
            return new ClientId { DeviceNumber = dcpClientId.DeviceNumber, DeviceId = dcpClientId.DeviceId, TechnicianId = dcpClientId.TechnicianId };
        }
    }
}
