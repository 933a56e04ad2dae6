/*
 * Lists the content formats the wrapper can name and pairs each with a MIME type. Values follow
 * member order, so Hilltop is 0 and Dicom is 15, and inserting a member shifts every later value.
 */
namespace PELMEVEL.Cardio.DcpWrapper
{
    /// <summary>
    /// The Description of each member is its MIME type string; the member order sets the implicit
    /// values.
    /// </summary>
    public enum DcpMimeFormat
    {
        [Description("application/x-hilltop")]
        Hilltop,

        [Description("application/x-sapphire+xml")]
        SapphireXml,

        [Description("application/x-sapphire+binary")]
        SapphireBinary,

        /// <summary>
        /// OrderList, Orders and Patients exist only in XML form, with no binary counterpart.
        /// </summary>
        [Description("application/x-sapphire-orderlist+xml")]
        SapphireOrderList,

        [Description("application/x-sapphire-orders+xml")]
        SapphireOrders,

        [Description("application/x-sapphire-patients+xml")]
        SapphirePatients,

        /// <summary>
        /// Resting, stress and Holter ECG each come as an XML and binary pair, taking values 6 to
        /// 11.
        /// </summary>
        [Description("application/x-sapphire-ecgResting+xml")]
        SapphireRestingXml,

        [Description("application/x-sapphire-ecgResting+binary")]
        SapphireRestingBinary,
        
        [Description("application/x-sapphire-ecgStress+xml")]
        SapphireStressXml,

        [Description("application/x-sapphire-ecgStress+binary")]
        SapphireStressBinary,

        [Description("application/x-sapphire-ecgHolter+xml")]
        SapphireHolterXml,

        [Description("application/x-sapphire-ecgHolter+binary")]
        SapphireHolterBinary,

        [Description("image/jpg")]
        Jpeg,

        [Description("application/pdf")]
        Pdf,

        [Description("text/xml")]
        Xml,

        [Description("application/dicom")]
        Dicom
    }
}
