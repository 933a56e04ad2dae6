/*
 * Describes the DCP device with three kinds of values: identity strings behind getter-only
 * properties that return fixed constants, culture and version values computed once per process
 * when the type is first used, and per-session values that callers set. The constructor fills
 * DeviceId with the empty Guid string and both timeouts with 5 seconds. BootSequence starts at 0
 * and changes only through its setter or IncrementBootSequence.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Threading;
using PELMEVEL.Cardio.DcpWrapper;
using PELMEVEL.Cardio.DCPServer.Common;

namespace PELMEVEL.Cardio.DCPServerBL
{
    public class DcpMetadata
    {
        #region Constants
        internal const string DefaultIpAddress          = ""; // firewall will block this anyway
        internal const string DefaultCopyLocation       = @"C:\CardioDCP";
        internal const string DefaultFriendlyName       = "Cardiosoft DCP server";
        internal const string DefaultSerialNumber       = "TBD " + "scd" + "87654321" + "pa";
        internal const string DefaultManufacturer       = "Contoso Medical";
        internal const string DefaultManufacturerUrl    = "http://www.contoso-medical.example";
        internal const string DefaultModelName          = "Cardiosoft7";
        internal const string DefaultModelNumber        = "TBD " + "Contoso partnumber";
        internal const string DefaultModelUrl           = ""; // probably unused
        internal const string DefaultPresentationUrl    = ""; // probably unused       
        private const int     _defaultTimeoutSecs       = 5;
        internal const DcpServices DefaultServices      = DcpServices.SendTest;
        internal static readonly string  DefaultDeviceId         = Guid.Empty.ToString();    // Guid{00000000-0000-0000-0000-000000000000}
        /// <summary>
        /// Static readonly, so the code page and language id are captured from the UI culture of
        /// whichever thread first touches the type and do not follow later culture changes.
        /// </summary>
        internal static readonly int     DefaultCodePage         = Thread.CurrentThread.CurrentUICulture.TextInfo.ANSICodePage;   //CodePage  = 1252 is Latin 1                    
        /// <summary>
        /// Read once from the executing assembly, which is the one containing this class.
        /// </summary>
        internal static readonly string  DefaultSoftwareVersion  = Assembly.GetExecutingAssembly().GetFileVersion();

        // Valid ISO 639-1 2 character language identifiers
        // http://www.w3schools.com/tags/ref_language_codes.asp
        //
        internal static readonly string  DefaultLanguageId      = Thread.CurrentThread.CurrentUICulture.TextInfo.CultureName; // en-US
        #endregion

        // The following may change from session to session
        //
        public int BootSequence { get; set; }
        // The following may change from session to session
        //
        public string DeviceId { get; set; }

        public int MetadataVersion { get; set; }

        /// <summary>
        /// AcceptTimeoutSecs and ReceiveTimeoutSecs are settable here, whereas DcpServerConfigDetl
        /// fixes its own copies at 5; MetadataVersion and BootSequence stay 0 until set.
        /// </summary>
        public DcpMetadata()
        {
            DeviceId = DcpMetadata.DefaultDeviceId;
            AcceptTimeoutSecs = _defaultTimeoutSecs;
            ReceiveTimeoutSecs = _defaultTimeoutSecs;
        }

        #region fixed values
        /// <summary>
        /// Every instance returns the same shared values, with no setters to override them per
        /// device.
        /// </summary>
        public int  CodePage { get { return DefaultCodePage; } }
        public string SoftwareVersion { get { return DefaultSoftwareVersion; } }
        public string SerialNumber { get { return DefaultSerialNumber; } }
        public string Manufacturer { get { return DefaultManufacturer; } }
        public string ManufacturerUrl { get { return DefaultManufacturerUrl; } }
        public string ModelName { get { return DefaultModelName; } }
        public string ModelNumber { get { return DefaultModelNumber; } }
        public string ModelUrl { get { return DefaultModelUrl; } }
        public string PresentationUrl { get { return DefaultPresentationUrl; } }
        public string LanguageId { get { return DefaultLanguageId; } }
        #endregion

        public int AcceptTimeoutSecs { get; set; }
        public int ReceiveTimeoutSecs { get; set; }

        // Increment the device's boot sequence to show it has just powered on (or 
        // after a fault).
        //
        public void IncrementBootSequence()
        {
            // Adds one to the current value, so a new instance reads 1 after the first call; each
            // DcpServerConfigDetl creates its own DcpMetadata, so counts are not shared between
            // replies.
            BootSequence += 1;
        }
    }
}
