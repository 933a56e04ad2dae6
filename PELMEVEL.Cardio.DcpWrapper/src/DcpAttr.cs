namespace PELMEVEL.Cardio.DcpWrapper
{
    internal enum DcpAttr
    {
        /// <summary>
        /// The values are native attribute ids and must match the native side exactly, so they are
        /// not sequential and must not be renumbered.
        /// </summary>
        BootSequence    =  3,
        MetadataVersion = 26,   // Added to UPnP v1.0 spec for Dot.Net compatitibility
        
        // Description attributes. These attributes are specified for each device whose device instance
        // hosts one or more services, or hosts one or more embedded devices, or both. 
        ModelName       = 18,
        ModelNumber     = 19,
        ModelUrl        = 20,
        PresentationUrl = 21,
        Manufacturer    = 22,
        ManufacturerUrl = 23,

        DeviceId        = 27,
        FriendlyName    = 29,
        FirmwareVersion = 30,
        SerialNumber    = 31,
        UserData        = 32,
    }
}
