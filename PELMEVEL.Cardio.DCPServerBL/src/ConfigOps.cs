/*
 * Answers the configuration request by copying values from one static ConnServIniFile, which reads
 * ca_sys.ini and the ConnSrv config.ini in its constructor the first time ConfigOps is used. Port
 * and the copy flags arrive as strings and are converted by the GetIntValue and GetBoolValue
 * extensions, so malformed entries become 0 or false rather than errors. GetTargetDir supplies the
 * copy location as a directory for free-space checks, and the reply classes group the ca_sys.ini
 * and DCP server values under a StdReply.
 */
using PELMEVEL.Cardio.DCPServer.Common;
using System;
using System.IO;
using System.Linq;
using PELMEVEL.Cardio.DcpWrapper;

namespace PELMEVEL.Cardio.DCPServerBL
{
    // API in support of the GetDcpServerConfig command from the BluetoothServer.
    // It looks for data in the file ca_sys.ini
    //
    public class ConfigOps
    {
        /// <summary>
        /// Created once when the type initializes, and nothing here calls Read again, so every call
        /// returns the values read at that moment and later ini edits are not seen.
        /// </summary>
        private static ConnServIniFile _connServIniFile = new ConnServIniFile();

        // Get the complete set of configuration data, return it in a structure
        //
        public static GetDcpServerConfigReply GetDcpServerConfig()
        {
            // "8080" in Port gives 8080, while an empty or non-numeric value gives 0; unrecognised
            // flag text gives false. The nested DcpServerConfigDetl also builds its own fresh
            // DcpMetadata.
            GetDcpServerConfigReply reply = new GetDcpServerConfigReply
            {
                CaSysConfigDetl = new CaSysConfigDetl
                {
                    AppDataFolder = _connServIniFile.AppDataFolder,
                    LogLevel = _connServIniFile.LogLevel,
                    MaxLogFiles = _connServIniFile.LogMaxFiles,
                    MaxLogFileSize = _connServIniFile.LogMaxFileSize
                },
                DcpServerConfigDetl = new DcpServerConfigDetl
                {
                    CopyLocation = _connServIniFile.CopyLocation,
                    FriendlyName = _connServIniFile.FriendlyName,
                    IpAddress = _connServIniFile.IpAddress,
                    PortNumber = _connServIniFile.Port.GetIntValue(),
                    IsCopySapphireSet = _connServIniFile.CopySapphireFiles.GetBoolValue(),
                    IsCopyPdfSet = _connServIniFile.CopyPdfFiles.GetBoolValue(),
                    ExpiryMinutes = _connServIniFile.ExpiryMinutes
                }
            };

            // Set unconditionally; nothing in this method catches exceptions, so a failure
            // propagates rather than producing a reply with IsSuccess false.
            reply.IsSuccess = true;

            return reply;
        }

        /// <summary>
        /// Calls IOSystem.EnsureDirPresent on the copy location before wrapping it; EnvironOps uses
        /// the result only to find which drive to measure.
        /// </summary>
        public static DirectoryInfo GetTargetDir()
        {
            // Get the name of the copy location so we can see if there is space
            // available to put the logs.
            //
            string copyLocation = _connServIniFile.CopyLocation;

            // Make sure the destination exists
            //
            IOSystem.EnsureDirPresent(copyLocation);

            return new DirectoryInfo(copyLocation);
        }

        // Is the Copy Sapphire Files flag set?
        public static bool IsCopySapphireSet
        {
            get
            {
                return _connServIniFile.CopySapphireFiles.GetBoolValue();
            }
        }

        // Is the Copy PDF Files flag set?
        public static bool IsCopyPdfSet
        {
            get
            {
                return _connServIniFile.CopyPdfFiles.GetBoolValue();
            }
        }
    }

    // These classes carry data back in response to the 
    // GetDcpServerConfig command
    //
    #region Reply structures
    public class CaSysConfigDetl {
        /// <summary>
        /// When a ca_sys.ini key is missing or not an integer, ConnServIniFile substitutes 2, 15
        /// and 1024576 for log level, max files and max file size.
        /// </summary>
        public string AppDataFolder     { get; set; }
        public int    LogLevel          { get; set; }
        public int    MaxLogFiles       { get; set; }
        public int    MaxLogFileSize    { get; set; }
    }

    public class DcpServerConfigDetl {

        /// <summary>
        /// Separate from the constant of the same name in DcpMetadata, so changing one leaves the
        /// other unchanged.
        /// </summary>
        private const int _defaultTimeoutSecs = 5;

        private DcpMetadata _dcpMetadata = new DcpMetadata();
        public DcpServerConfigDetl()
        {
        }
        public DcpMetadata DcpMetadata
        {
            get { return _dcpMetadata; }
        }
        public string          CopyLocation         { get; set; }
        public string          FriendlyName         { get; set; }
        public string          IpAddress            { get; set; }
        public int             PortNumber           { get; set; }
        public bool            IsCopySapphireSet    { get; set; }
        public bool            IsCopyPdfSet         { get; set; }
        public int             AcceptTimeoutSecs
        {
            get { return _defaultTimeoutSecs; }
        }
        public int             ReceiveTimeoutSecs
        {
            get { return _defaultTimeoutSecs; }
        }
        public int             ExpiryMinutes        { get; set; }
    };

    public class GetDcpServerConfigReply : StdReply
    {
        public CaSysConfigDetl        CaSysConfigDetl        { get; set; }
        public DcpServerConfigDetl    DcpServerConfigDetl    { get; set; }
    }

    public static class ExtensionMethods
    {
        // Interpret integer that may be 0
        //
        public static int GetIntValue(this string inValue, int defValue = 0)
        {
            int outValue;
            // TryParse fails on null, empty, non-numeric and out-of-range text such as
            // "99999999999", and each of those yields defValue.
            bool isInt = Int32.TryParse(inValue, out outValue);
            if (!isInt)
            {
                outValue = defValue;
            }
            return outValue;
        }

        // Interpret Boolean string that may be "Yes", "No", "True", "False", "1", or "0"
        //
        public static bool GetBoolValue(this string inValue, bool defValue = false)
        {
            bool outValue;
            // "true" and "false" match in any case; only on failure are synonyms tried, and
            // Contains compares exactly, so "1" gives true but "YES" falls through to defValue.
            bool isBool = Boolean.TryParse(inValue, out outValue);
            if (!isBool)
            {
                string[] trueSynonyms = new[] { "Yes", "1" };
                string[] falseSynonyms = new[] { "No", "0" };
                if (trueSynonyms.Contains(inValue))
                {
                    outValue = true;
                }
                else if (falseSynonyms.Contains(inValue))
                {
                    outValue = false;
                }
                else
                {
                    outValue = defValue;
                }
            }
            return outValue;
        }
    }
    #endregion

}
