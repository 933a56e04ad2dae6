using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using PELMEVEL.Cardio.DCPServer.Common;

namespace PELMEVEL.Cardio.DCPServerBL
{
    // Generic class to read ini file data
    //
    public class IniFile
    {
        public     string _iniFilePath;

        public IniFile(string iniFilePath)
        {
            _iniFilePath = iniFilePath;
        }

        // Set a value in the .ini file.
        //
        public void WriteValue(string section, string key, string value)
        {
            UnsafeNativeMethods.WritePrivateProfileString(section, key, value, _iniFilePath);
        }

        // Return a string value from the .ini file.
        //
        public string ReadValue(string section, string key)
        {
            // Values longer than 254 characters are silently truncated, because the buffer also
            // holds the terminating null.
            StringBuilder sb = new StringBuilder(255);
            // A missing key, section or file gives an empty string, never null.
            UnsafeNativeMethods.GetPrivateProfileString(section, key, "", sb, 255, _iniFilePath);
            return sb.ToString();
        }

        // Return an integer value from the .ini file.
        //
        public int ReadIntValue(string section, string key, int defaultValue)
        {
            int value = defaultValue;

            string stringValue = ReadValue(section, key);

            int intValue;
            // An empty or missing value, or one outside the int range, leaves defaultValue in
            // place, so an explicit "0" in the file is kept but garbage is not.
            bool isInt = Int32.TryParse(stringValue, out intValue);
            if (isInt)
            {
                value = intValue;
            }

            return value;
        }
    }

    public class ConnServIniFile
    {
        // The file path and section/keys for the list of files and paths that
        // the admin must create in the CAM_DATA folder
        //
        private const string _keyCardioAppDataPath  = "CardioAppDataPath";

        // This section is used to implement the GetProfileString in Kernel32.dll
        // which returns the _keyCardioAppDataPath value. See the diagram of Cardio
        // ini files to see why this is a speical case.
        //
        private const string _appNameKey            = "CARDIO";

        // Hence this section (in this case the same) for ca_sys.ini
        //
        private const string _caSysIniName          = "ca_sys.ini";
        /// <summary>
        /// The section name matches _appNameKey, but the two are used separately: one for the
        /// win.ini-style lookup and one for ca_sys.ini.
        /// </summary>
        private const string _sectionCardio         = "CARDIO";
        private const string _keyLogLevel           = "LOG_TOOL_LOG_LEVEL";
        private const string _keyLogMaxFiles        = "LOG_TOOL_MAX_FILES";
        private const string _keyLogMaxFileSize     = "LOG_TOOL_MAX_FILE_SIZE";
        private const int    _defaultLogLevel       = 2;
        private const int    _defaultLogMaxFiles    = 15;
        /// <summary>
        /// 1024576 is not a power of two; 1 MiB would be 1048576.
        /// </summary>
        private const int    _defaultLogMaxFileSize = 1024576; // 1MB

        // The file path and section/keys for the list of files and paths that
        // the admin must create in the CardioAppData folder
        //
        private const string _connServFolder    = "ConnSrv";
        private const string _connServIniName   = "config.ini";
        private const string _sectionDCPServer  = "DCPServer";
        private const string _keyCopyLocation   = "CopyLocation";
        private const string _keyFriendlyName   = "FriendlyName";
        private const string _keyIpAddress      = "IpAddress";
        private const string _keyPort           = "Port";
        private const string _keyCopySapphireFiles = "CopySapphireFiles";
        private const string _keyCopyPdfFiles = "CopyPdfFiles";
        private const string _keyExpiryMinutes = "ExpiryMinutes";

        /// <summary>
        /// Used only when ExpiryMinutes is missing or not an integer; 0 or a negative number in the
        /// file is kept as written.
        /// </summary>
        private const int    _defaultExpiryMinutes = 10;

        // The following variables contain the current values in the ini file
        //
        private  string _appDataFolder;
        private  int    _logLevel;
        private  int    _logMaxFiles;
        private  int    _logMaxFileSize;
        private  string _copyLocation;       
        private  string _friendlyName;
        private  string _ipAddress;
        private  string _port;
        private  string _copySapphireFiles;
        private  string _copyPdfFiles;
        private  int    _expiryMinutes;

        #region Properties

        public string   AppDataFolder   
        {
            get { return _appDataFolder; }
        }

        public int      LogLevel        
        {
            get { return _logLevel; }
        }

        public int      LogMaxFiles     
        {
            get { return _logMaxFiles; }
        }

        public int      LogMaxFileSize  
        {
            get { return _logMaxFileSize; }
        }

        public string CopyLocation
        {
            get { return _copyLocation; }
        }
        public string FriendlyName
        {
            get { return _friendlyName; }
        }
        public string IpAddress
        {
            get { return _ipAddress; }
        }
        public string Port
        {
            get { return _port; }
        }
        public string CopySapphireFiles
        {
            get { return _copySapphireFiles; }
        }
        public string CopyPdfFiles
        {
            get { return _copyPdfFiles; }
        }
        public int ExpiryMinutes
        {
            get { return _expiryMinutes; }
        }
        #endregion

        #region Construction

        // Create a ConnServIniFile instance
        //
        public ConnServIniFile()
        {
            // Do an initial read of the ini files so that data is available as soon
            // as the constructor completes.
            //
            Read();
        }
        #endregion

        #region Exported methods

        // Read in all the files values
        //
        public StdReply Read()
        {
            // Nothing ever sets an error on this reply, so callers always get an empty reply.
            StdReply reply = new StdReply();

            // If the lookup finds nothing, this is empty and both ini paths below become relative
            // to the current directory.
            _appDataFolder = this.GetAppDataFolder();

            // We always know about CA_SYS.ini, if nothing else exists in CAM_DATA.
            //
            string pathIniCaSys = Path.Combine(_appDataFolder, _caSysIniName);
            IniFile caSysIniFile = new IniFile(pathIniCaSys);

            // Read the ca_sys.ini file. If the Log configuration entries don't exist,
            // used default values
            //
            _logLevel    = caSysIniFile.ReadIntValue(_sectionCardio, _keyLogLevel,    _defaultLogLevel);
            _logMaxFiles = caSysIniFile.ReadIntValue(_sectionCardio, _keyLogMaxFiles, _defaultLogMaxFiles);
            // The log values are read before config.ini, but neither file depends on the other;
            // only the app data folder has to come first.
            _logMaxFileSize = caSysIniFile.ReadIntValue(_sectionCardio, _keyLogMaxFileSize, _defaultLogMaxFileSize);

            // Next, read CONFIG.INI
            //
            string pathIniConnServ = Path.Combine(_appDataFolder, _connServFolder, _connServIniName);
            IniFile connServIniFile = new IniFile(pathIniConnServ);

            // Each value comes back as the raw string, or as an empty string when the key is
            // absent; the values are not checked here.
            _copyLocation   = connServIniFile.ReadValue(_sectionDCPServer, _keyCopyLocation);
            _friendlyName   = connServIniFile.ReadValue(_sectionDCPServer, _keyFriendlyName);
            _ipAddress      = connServIniFile.ReadValue(_sectionDCPServer, _keyIpAddress);
            _port           = connServIniFile.ReadValue(_sectionDCPServer, _keyPort);

            _copySapphireFiles = connServIniFile.ReadValue(_sectionDCPServer, _keyCopySapphireFiles);
            _copyPdfFiles      = connServIniFile.ReadValue(_sectionDCPServer, _keyCopyPdfFiles);

            _expiryMinutes = connServIniFile.ReadIntValue(_sectionDCPServer, _keyExpiryMinutes, _defaultExpiryMinutes);

            return reply;
        }

        #endregion

        #region Helper methods

        // Get the string value of the registered CA_SYS database location
        //
        private string GetAppDataFolder()
        {
            // Get the name of the CAM_DATA folder. This gets the name from the registry.
            // See this MS page for details of GetProfileString
            // http://msdn.microsoft.com/en-us/library/windows/desktop/ms724345%28v=vs.85%29.aspx
            //
            StringBuilder sb = new StringBuilder(255);
            // GetProfileString reads the user's profile mapping (win.ini or its registry
            // redirect), not a named file.
            UnsafeNativeMethods.GetProfileString(_appNameKey, _keyCardioAppDataPath, "", sb, 255);
            return sb.ToString();
        }

        #endregion
    }

    // Class that holds references to DLLs needed by the above API
    //
    #region DLL imports

    internal static class UnsafeNativeMethods
    {
        /// <summary>
        /// The default ANSI marshalling applies to the two read calls, so non-ANSI characters in
        /// paths or values may not survive.
        /// </summary>
        [DllImport("kernel32")]
        public static extern int GetProfileString
        (
          string appName,
          string keyName,
          string defaultValue,
          StringBuilder returnedString,
          int size
        );

        [DllImport("kernel32")]
        public static extern int GetPrivateProfileString
        (
          string section,
          string key,
          string def,
          StringBuilder retVal,
          int size,
          string filePath
        );

        /// <summary>
        /// On Windows the native function returns a BOOL, which is 32 bits, so only the low part of
        /// this long return value is meaningful.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Ansi)]
        public static extern long WritePrivateProfileString
        (
          string section, 
          string key, 
          string val, 
          string filePath
        );
    }

    #endregion
}
