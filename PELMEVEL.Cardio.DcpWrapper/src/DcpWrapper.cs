using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

using PELMEVEL.Cardio.DCPServer.Common;
using PELMEVEL.Cardio.DcpWrapper.Resources;


namespace PELMEVEL.Cardio.DcpWrapper {
  
  public static class DcpWrapper {

    /// <summary>
    /// These delegates are held in static readonly fields so the garbage collector never collects
    /// them while the native library holds function pointers to them. Passing a method group
    /// straight to the native setter would create a temporary delegate that could be collected, and
    /// a later callback would then call freed memory. Each delegate object also doubles as the lock
    /// for its handler pair.
    /// </summary>
    private static readonly UnsafeNativeMethods.RequestToSendTestDcpCB _requestToSendTestDcpCb = DcpRequestToSendTestsHandler;
    private static readonly UnsafeNativeMethods.SendTestDcpCB _sendTestDcpCb = DcpSendTestHandler;
    private static readonly UnsafeNativeMethods.RequestToSendMultifileTestDcpCB _requestToSendMultifileTestDcpCb = DcpRequestToSendMultifileTestHandler;
    private static readonly UnsafeNativeMethods.RequestToSendMultifileTestFileDcpCB _requestToSendMultifileTestFileDcpCb = DcpRequestToSendMultifileTestFileHandler;
    private static readonly UnsafeNativeMethods.SendMultifileTestFileDcpCB _sendMultifileTestFileDcpCb = DcpSendMultifileTestFileHandler;
    private static readonly UnsafeNativeMethods.CancelSendMultifileTestDcpCB _cancelSendMultifileTestDcpCb = DcpCancelSendMultifileTestHandler;

    private static Dictionary<string, DcpMimeFormat> _dcpMimeFormatLookup;
    private static RequestToSendTestsHandler _requestToSendTestsHandler;
    private static SendTestHandler _sendTestHandler;
    private static RequestToSendMultifileTestHandler _requestToSendMultifileTestHandler;
    private static RequestToSendMultifileTestFileHandler _requestToSendMultifileTestFileHandler;
    private static SendMultifileTestFileHandler _sendMultifileTestFileHandler;
    private static CancelSendMultifileTestHandler _cancelSendMultifileTestHandler;
    private static IDcpContext _dcpContext;


    
    #region Root and DeviceObject attribute set/get


    /// <summary>
    /// Sets/Gets DCP Mex request BootSequence for this DPWS service device.
    /// This affects the Discovery BootId that devices start sending soon after start-up.
    /// </summary>
    public static int BootSequence {
      get { return GetRootInt (DcpAttr.BootSequence); }
      set { SetRootInt (DcpAttr.BootSequence, value); }
    }


    /// <summary>
    /// Sets/Gets the device's ID that will be returned in Mex requests for ThisDevice/DeviceID.
    /// This affects the device's DPWS discovery unique ID.
    /// Must be a 12-32 character alphanumeric string or a uuid in the form urn:uuid:
    /// </summary>
    /// <value>
    /// The device id.
    /// </value>
    public static string DeviceId {
      get {
        string rawId = GetString (DcpAttr.DeviceId);
        if (rawId != null) {
          // The prefixes are stripped one after the other, so "urn:uuid:abc" becomes "abc" and
          // "uuid:abc" also becomes "abc". A bare "urn:abc" becomes "abc" as well. The setter
          // stores the value unchanged, so reading back may not equal what was written.
          if (rawId.StartsWith ("urn:")) rawId = rawId.Substring ("urn:".Length);
          if (rawId.StartsWith ("uuid:")) rawId = rawId.Substring ("uuid:".Length);
        }
        return rawId;
      }
      set { SetString (DcpAttr.DeviceId, value); }
    }


    /// <summary>
    /// Sets/Gets metadata version for this DPWS service device.
    /// </summary>
    public static int MetadataVersion {
      get { return GetInt (DcpAttr.MetadataVersion); }
      set { SetInt (DcpAttr.MetadataVersion, value); }
    }


    /// <summary>
    /// Gets/Sets the model name value that will be returned by Geet/Mex requests to the client DPWS stack.
    /// </summary>
    public static string ModelName {
      get { return GetLocalizedString (DcpAttr.ModelName); }
      set { SetLocalizedString (DcpAttr.ModelName, value); }
    }


    /// <summary>
    /// Gets/Sets the manufacturer value that will be returned by Geet/Mex requests to the client DPWS stack.
    /// </summary>
    public static string Manufacturer {
      get { return GetLocalizedString (DcpAttr.Manufacturer); }
      set { SetLocalizedString (DcpAttr.Manufacturer, value); }
    }


    /// <summary>
    /// Gets/Sets the friendly name that will be returned in Mex ThisDevice/FriendlyName requests, and which will appear as
    /// one of the names that are designated for display to the end user.
    /// </summary>
    public static string FriendlyName {
      get { return GetLocalizedString (DcpAttr.FriendlyName); }
      set { SetLocalizedString (DcpAttr.FriendlyName, value); }
    }


    /// <summary>
    /// Gets/Sets the firmware version value that will be returned by Mex requests to the client DPWS stack.
    /// </summary>
    public static string FirmwareVersion {
      get { return GetString (DcpAttr.FirmwareVersion); }
      set { SetString (DcpAttr.FirmwareVersion, value); }
    }


    /// <summary>
    /// Gets/Sets the device's serial number that will be returned in Mex requests for
    /// ThisDevice/SerialNumber values.
    /// </summary>
    public static string SerialNumber {
      get { return GetString (DcpAttr.SerialNumber); }
      set { SetString (DcpAttr.SerialNumber, value); }
    }


    /// <summary>
    /// Gets/Sets the model's number that will be returned in Mex requests for MdelNumber values.
    /// </summary>
    public static string ModelNumber {
      get { return GetString (DcpAttr.ModelNumber); }
      set { SetString (DcpAttr.ModelNumber, value); }
    }


    /// <summary>
    /// Gets/Sets the device's ManufacturerUrl that is returned in Mex requests.
    /// </summary>
    public static string ManufacturerUrl {
      get { return GetString (DcpAttr.ManufacturerUrl); }
      set { SetString (DcpAttr.ManufacturerUrl, value); }
    }


    /// <summary>
    /// Gets/Sets the device's model URL that is returned in Mex requests.
    /// </summary>
    public static string ModelUrl {
      get { return GetString (DcpAttr.ModelUrl); }
      set { SetString (DcpAttr.ModelUrl, value); }
    }


    /// <summary>
    /// Sets/Gets the device's UI presentation url that can be specfic address of a web page or
    /// a relative reference from which the client can concatenate the DPWS device's 
    /// TransportAddress to obtain a specific address of the web page.
    /// </summary>
    public static string PresentationUrl {
      get { return GetString (DcpAttr.PresentationUrl); }
      set { SetString (DcpAttr.PresentationUrl, value); }
    }


    /// <summary>
    /// Gets an int value (default 0) of an attribute of the root dpws object. 
    /// </summary>
    /// <param name="attrCode">The attribute code.</param>
    private static int GetRootInt (DcpAttr attrCode) {
      return UnsafeNativeMethods.dcpGetInt (_dcpContext.Context, DcpAttributeObject.Root, attrCode);
    }


    /// <summary>
    /// Sets an int attribute for the root object.
    /// </summary>
    /// <param name="attrCode">The attribute code.</param>
    /// <param name="value">The value.</param>
    private static void SetRootInt (DcpAttr attrCode, int value) {
      UnsafeNativeMethods.dcpSetInt (_dcpContext.Context, DcpAttributeObject.Root, attrCode, value);
    }


    /// <summary>
    /// Gets an int value (default 0) of an attribute of the device object.
    /// </summary>
    /// <param name="attrCode">The attribute code.</param>
    private static int GetInt (DcpAttr attrCode) {
      return UnsafeNativeMethods.dcpGetInt (_dcpContext.Context, DcpAttributeObject.DeviceInstance, attrCode);
    }


    /// <summary>
    /// Sets the value of an int attribute.
    /// </summary>
    /// <param name="attrCode">The attribute code.</param>
    /// <param name="value">The value.</param>
    private static void SetInt (DcpAttr attrCode, int value) {
      UnsafeNativeMethods.dcpSetInt (_dcpContext.Context, DcpAttributeObject.DeviceInstance, attrCode, value);
    }


    /// <summary>
    /// Gets string data copied from the DCP library or null if no data is set.
    /// </summary>
    /// <param name="attrCode">The attribute code.</param>
    private static string GetString (DcpAttr attrCode) {
      IntPtr textPtr = UnsafeNativeMethods.dcpGetStr (_dcpContext.Context, DcpAttributeObject.DeviceInstance, attrCode);
      // The string is copied out as ANSI. The wrapper does not free the native pointer, because
      // the library keeps ownership of it.
      return textPtr.PtrToString (MarshaledStringFormat.Ansi);
    }


    /// <summary>
    /// Sets a string attribute in the DCP library.
    /// </summary>
    /// <param name="attrCode">The attribute code.</param>
    /// <param name="text">The text.</param>
    private static void SetString (DcpAttr attrCode, string text) {
      UnsafeNativeMethods.dcpSetStr (_dcpContext.Context, DcpAttributeObject.DeviceInstance, attrCode, text);
    }


    /// <summary>
    /// Gets a culture sensitive string from the DCP library. Returns null if peristent
    /// copy of the string was not located.
    /// </summary>
    /// <param name="attrCode">The attribute code.</param>
    private static string GetLocalizedString (DcpAttr attrCode) {
      IntPtr textPtr = UnsafeNativeMethods.dcpGetPtr (_dcpContext.Context, DcpAttributeObject.DeviceInstance, attrCode);
      // The native pointer is wrapped to read the culture-specific value, then disposed right
      // after the read. The returned text is a managed copy, so it stays valid after the dispose.
      var stringObject = new DcpLocalizedString (textPtr);
      string text = stringObject.Value;
      stringObject.Dispose ();
      return text;
    }


    /// <summary>
    /// Sets (copies) a culture sensitive string in the DCP library.
    /// </summary>
    /// <param name="attrCode">The attribute code.</param>
    /// <param name="text">The text.</param>
    private static void SetLocalizedString (DcpAttr attrCode, string text) {
      // The text is tagged with CurrentCultureName, which may be null if it was never set.
      var stringObject = new DcpLocalizedString (text, CurrentCultureName);
      UnsafeNativeMethods.dcpSetPtr (_dcpContext.Context, DcpAttributeObject.DeviceInstance, attrCode, stringObject.ToUnmanagedMemory ());
      // The wrapper is disposed after the native set call. The summary says the library copies the
      // data, so this disposal must not free memory the library still uses.
      stringObject.Dispose ();
    }


    /// <summary>
    /// For test servers or other servers running on this device, 
    /// returns a list of the available transport address on this device.
    /// </summary>
    public static List<string> GetDeviceTransportAddresses () {
      // Addresses are queried for the library's default service port, not the port passed to
      // CreateDevice.
      short devicePortNumber = UnsafeNativeMethods.dcpGetDefaultServicePort (_dcpContext.Context);
      int count;
      IntPtr addressArray = UnsafeNativeMethods.dcpGetTransportAddresses (_dcpContext.Context, devicePortNumber, out count);
      return CopyUnmanagedStringArrayToList (addressArray, count);
    }


    /// <summary>
    /// Copies a string array allocated and owned by the DCP library to a .NET List of strings.
    /// </summary>
    /// <param name="stringArrayPtr">The string array PTR.</param>
    /// <param name="stringCount">The string count.</param>
    private static List<string> CopyUnmanagedStringArrayToList (IntPtr stringArrayPtr, int stringCount) {
      var resultList = new List<string> ();
      // A null array or a count of zero or less gives an empty list rather than null, so callers
      // can enumerate the result without checking.
      if (stringArrayPtr != IntPtr.Zero && stringCount > 0) {
        resultList.AddRange (stringArrayPtr.PtrToStrings (stringCount, MarshaledStringFormat.Ansi));
      }
      return resultList;
    }


    /// <summary>
    /// Gets the MIME type ID string for the specified DCP MIME format.
    /// </summary>
    public static string ToMimeString (this DcpMimeFormat format) {
      return format.GetDescription ();
    }


    /// <summary>
    /// Converts a MIME type ID string into a DCP data format type.
    /// </summary>
    public static DcpMimeFormat? ToDcpMimeFormat (string mimeTypeId) {
      DcpMimeFormat? result;
      // An unknown or null MIME id gives null rather than throwing. The lookup is keyed by each
      // enum value's Description, so two values sharing a description would make ToDictionary
      // throw on first use.
      if (mimeTypeId != null && DcpMimeFormatLookup.ContainsKey (mimeTypeId))
        result = DcpMimeFormatLookup[mimeTypeId];
      else
        result = null;
      return result;
    }


    /// <summary>
    /// Dictionary of DCP MIME format types indexed by MIME type ID string.
    /// Lazy initialized.
    /// </summary>
    [System.Diagnostics.DebuggerBrowsable (System.Diagnostics.DebuggerBrowsableState.Never)]
    private static Dictionary<string, DcpMimeFormat> DcpMimeFormatLookup {
      get {
        // The lookup is built lazily without a lock. If two threads race here, both build
        // identical dictionaries and one is discarded, which is harmless.
        return _dcpMimeFormatLookup ?? (_dcpMimeFormatLookup = ((DcpMimeFormat[])Enum.GetValues (typeof (DcpMimeFormat))).ToDictionary (value => value.GetDescription ()));
      }
    }


    /// <summary>
    /// Sets or gets the service delegate to process DCP Request-to-send-test messages.
    /// </summary>
    public static RequestToSendTestsHandler RequestToSendTestsHandler {
      [System.Diagnostics.DebuggerStepThrough]
      get {
        // The callback delegate instance is the lock object, so the getter, the setter and the
        // native callback for this message type all serialize on the same monitor.
        lock (_requestToSendTestDcpCb) {
          return _requestToSendTestsHandler;
        }
      }
      set {
        lock (_requestToSendTestDcpCb) {
          // The native callback is registered only on the null to non-null change and cleared only
          // on the non-null to null change. Swapping one handler for another leaves the native
          // registration untouched, and setting the same state twice makes no native call.
          if (_requestToSendTestsHandler == null && value != null) {
            UnsafeNativeMethods.dcpSetRequestToSendTestsCB (_dcpContext.Context, _requestToSendTestDcpCb);
          } else if (_requestToSendTestsHandler != null && value == null) {
            UnsafeNativeMethods.dcpSetRequestToSendTestsCB (_dcpContext.Context, null);
          }
          _requestToSendTestsHandler = value;
        }
      }
    }


    /// <summary>
    /// Processes DCP Request-to-send-test message with the projected client-side service delegate. 
    /// </summary>
    /// <param name="dcpContext">The DCP context.</param>
    /// <param name="site">The site.</param>
    /// <param name="numberOfTests">The number of tests.</param>
    /// <param name="sizeOfNextTest">The size of next test.</param>
    /// <param name="nextTestFormatType">Type of the next test format.</param>
    /// <param name="testInfo">The test information.</param>
    private static int DcpRequestToSendTestsHandler (IntPtr dcpContext, ushort site, uint numberOfTests, uint sizeOfNextTest, [In] ref DcpFormatType nextTestFormatType, [In] ref DcpPatientTestInfo testInfo) {
      // The lock is held for the whole handler call, so one Request-to-send-tests message is
      // processed at a time. A setter called from another thread waits until the running handler
      // returns.
      lock (_requestToSendTestDcpCb) {
        var returnCode = DcpStatus.OK;
        // This reads the public property, which takes the same lock again; that works because
        // Monitor locks are re-entrant on the same thread.
        if (RequestToSendTestsHandler != null) {
          try {
            RequestToSendTestsHandler (site, numberOfTests, sizeOfNextTest, nextTestFormatType, testInfo);
          } catch (Exception e) { returnCode = (DcpStatus)e.ReportFault (); }
        } else
          returnCode = SendNotImplementedFault ("RequestToSendTests");
        return (int)returnCode;
      }
    }


    /// <summary>
    /// Sets or gets the service delegate to process DCP Send-Test messages.
    /// </summary>
    public static SendTestHandler SendTestHandler {
      [System.Diagnostics.DebuggerStepThrough]
      get {
        lock (_sendTestDcpCb) {
          return _sendTestHandler;
        }
      }
      set {
        lock (_sendTestDcpCb) {
          if (_sendTestHandler == null && value != null) {
            UnsafeNativeMethods.dcpSetSendTestCB (_dcpContext.Context, _sendTestDcpCb);
          } else if (_sendTestHandler != null && value == null) {
            UnsafeNativeMethods.dcpSetSendTestCB (_dcpContext.Context, null);
          }
          _sendTestHandler = value;
        }
      }
    }


    /// <summary>
    /// Processes DCP Send-Test messages with a projected client-side service delegate.
    /// </summary>
    /// <param name="dcpContext">The DCP context.</param>
    /// <param name="site">The site.</param>
    /// <param name="nextTestFormatType">Type of the next test format.</param>
    /// <param name="testInfo">The test information.</param>
    /// <param name="fileName">Name of the file.</param>
    /// <param name="priority">The priority.</param>
    /// <param name="ignoreDuplicate">if set to <c>true</c> [ignore duplicate].</param>
    /// <param name="testData">The test data.</param>
    /// <param name="sendTestReply">The send test reply.</param>
    private static int DcpSendTestHandler (System.IntPtr dcpContext, ushort site, [In] ref DcpFormatType nextTestFormatType, [In] ref DcpPatientTestInfo testInfo, String fileName, TestPriority priority, XsdBoolean ignoreDuplicate, [In] ref DcpBinaryData testData, out DcpSendTestReply sendTestReply) {
      lock (_sendTestDcpCb) {
        var returnCode = DcpStatus.OK;
        if (SendTestHandler != null) {
          try {
            SendTestReply reply = SendTestHandler (site, nextTestFormatType, testInfo, fileName, priority, (bool)ignoreDuplicate, testData);
            // The managed reply is converted into the native reply struct through an explicit
            // conversion, and the out parameter is assigned on every path, as C# requires before
            // returning to native code.
            sendTestReply = (DcpSendTestReply)reply;
          } catch (Exception e) {
            returnCode = (DcpStatus)e.ReportFault ();
            // On failure an empty default reply is still written, so the native side never reads
            // an unassigned out struct.
            sendTestReply = new DcpSendTestReply ();
          }
        } else {
          returnCode = SendNotImplementedFault ("SendTest");
          sendTestReply = new DcpSendTestReply ();
        }
        return (int)returnCode;
      }
    }


    /// <summary>
    /// Sets or gets the service delegate to process DCP Request-to-send-multifile-test messages.
    /// </summary>
    public static RequestToSendMultifileTestHandler RequestToSendMultifileTestHandler {
      [System.Diagnostics.DebuggerStepThrough]
      get {
        lock (_requestToSendMultifileTestDcpCb) {
          return _requestToSendMultifileTestHandler;
        }
      }
      set {
        lock (_requestToSendMultifileTestDcpCb) {
          if (_requestToSendMultifileTestHandler == null && value != null) {
            UnsafeNativeMethods.dcpSetRequestToSendMultifileTestCB (_dcpContext.Context, _requestToSendMultifileTestDcpCb);
          } else if (_requestToSendMultifileTestHandler != null && value == null) {
            UnsafeNativeMethods.dcpSetRequestToSendMultifileTestCB (_dcpContext.Context, null);
          }
          _requestToSendMultifileTestHandler = value;
        }
      }
    }


    /// <summary>
    /// Processes DCP Request-to-send-multifile-test messages with a projected client-side service delegate.
    /// </summary>
    /// <param name="dcpContext">The DCP context.</param>
    /// <param name="site">The site.</param>
    /// <param name="numberOfTests">The number of tests.</param>
    /// <param name="nextTestTotalSize">The next test total size.</param>
    /// <param name="nextTestPriority">The next test priority.</param>
    /// <param name="nextTestIgnoreDuplicate">The next test ignore duplicate.</param>
    /// <param name="testInfo">The test information.</param>
    /// <param name="testUniqueId">The test unique identifier.</param>
    private static int DcpRequestToSendMultifileTestHandler (System.IntPtr dcpContext, ushort site, uint numberOfTests, uint nextTestTotalSize, TestPriority nextTestPriority, XsdBoolean nextTestIgnoreDuplicate, [In] ref DcpPatientTestInfo testInfo, out String testUniqueId) {
      lock (_requestToSendMultifileTestDcpCb) {
        var returnCode = DcpStatus.OK;
        if (RequestToSendMultifileTestHandler != null) {
          try {
            testUniqueId = RequestToSendMultifileTestHandler (site, numberOfTests, nextTestTotalSize, nextTestPriority, (bool)nextTestIgnoreDuplicate, testInfo);
          } catch (Exception e) {
            returnCode = (DcpStatus)e.ReportFault ();
            // A null unique id goes back to the library whenever the handler throws or is missing.
            // The returned status is what marks the request as failed.
            testUniqueId = null;
          }
        } else {
          returnCode = SendNotImplementedFault ("RequestToSendMultifileTest");
          testUniqueId = null;
        }
        return (int)returnCode;
      }
    }


    /// <summary>
    /// Sets or gets the service delegate to process DCP Request-to-send-multifile-test-file messages.
    /// </summary>
    public static RequestToSendMultifileTestFileHandler RequestToSendMultifileTestFileHandler {
      [System.Diagnostics.DebuggerStepThrough]
      get {
        lock (_requestToSendMultifileTestFileDcpCb) {
          return _requestToSendMultifileTestFileHandler;
        }
      }
      set {
        lock (_requestToSendMultifileTestFileDcpCb) {
          if (_requestToSendMultifileTestFileHandler == null && value != null) {
            UnsafeNativeMethods.dcpSetRequestToSendMultifileTestFileCB (_dcpContext.Context, _requestToSendMultifileTestFileDcpCb);
          } else if (_requestToSendMultifileTestFileHandler != null && value == null) {
            UnsafeNativeMethods.dcpSetRequestToSendMultifileTestFileCB (_dcpContext.Context, null);
          }
          _requestToSendMultifileTestFileHandler = value;
        }
      }
    }


    /// <summary>
    /// Processes DCP Request-to-send-test-file messages with a projected client-side service delegate.
    /// </summary>
    /// <param name="dcpContext">The DCP context.</param>
    /// <param name="site">The site.</param>
    /// <param name="nextTestUniqueId">The next test unique identifier.</param>
    /// <param name="nextFileSize">Size of the next file.</param>
    /// <param name="nextFileNumber">The next file number.</param>
    /// <param name="nextTestFormatType">Type of the next test format.</param>
    /// <param name="testUniqueId">The test unique identifier.</param>
    private static int DcpRequestToSendMultifileTestFileHandler (System.IntPtr dcpContext, ushort site, string nextTestUniqueId, uint nextFileSize, uint nextFileNumber, [In] ref DcpFormatType nextTestFormatType, out String testUniqueId) {
      lock (_requestToSendMultifileTestFileDcpCb) {
        var returnCode = DcpStatus.OK;
        if (RequestToSendMultifileTestFileHandler != null) {
          try {
            testUniqueId = RequestToSendMultifileTestFileHandler (site, nextTestUniqueId, nextFileSize, nextFileNumber, nextTestFormatType);
          } catch (Exception e) {
            returnCode = (DcpStatus)e.ReportFault ();
            testUniqueId = null;
          }
        } else {
          returnCode = SendNotImplementedFault ("RequestToSendMultifileTestFile");
          testUniqueId = null;
        }
        return (int)returnCode;
      }
    }


    /// <summary>
    /// Sets or gets the service delegate to process DCP Send-multifile-test-file messages.
    /// </summary>
    public static SendMultifileTestFileHandler SendMultifileTestFileHandler {
      [System.Diagnostics.DebuggerStepThrough]
      get {
        lock (_sendMultifileTestFileDcpCb) {
          return _sendMultifileTestFileHandler;
        }
      }
      set {
        lock (_sendMultifileTestFileDcpCb) {
          if (_sendMultifileTestFileHandler == null && value != null) {
            UnsafeNativeMethods.dcpSetSendMultifileTestFileCB (_dcpContext.Context, _sendMultifileTestFileDcpCb);
          } else if (_sendMultifileTestFileHandler != null && value == null) {
            UnsafeNativeMethods.dcpSetSendMultifileTestFileCB (_dcpContext.Context, null);
          }
          _sendMultifileTestFileHandler = value;
        }
      }
    }


    /// <summary>
    /// Processes DCP Send-multifile-test-file messages with a projected client-side service delegate.
    /// </summary>
    /// <param name="dcpContext">The DCP context.</param>
    /// <param name="site">The site.</param>
    /// <param name="testUniqueId">The test unique identifier.</param>
    /// <param name="fileName">Name of the file.</param>
    /// <param name="fileTitle">The file title.</param>
    /// <param name="fileNumber">The file number.</param>
    /// <param name="isLastFile">if set to <c>true</c> [is last file].</param>
    /// <param name="formatType">Type of the format.</param>
    /// <param name="testData">The test data.</param>
    /// <param name="sendMultifileTestFileReply">The send multifile test file reply.</param>
    private static int DcpSendMultifileTestFileHandler (IntPtr dcpContext, ushort site, string testUniqueId, String fileName, String fileTitle, uint fileNumber, XsdBoolean isLastFile, [In] ref DcpFormatType formatType, [In] ref DcpBinaryData testData, out DcpSendMultifileTestFileReply sendMultifileTestFileReply) {
      lock (_sendMultifileTestFileDcpCb) {
        var returnCode = DcpStatus.OK;
        if (SendMultifileTestFileHandler != null) {
          try {
            var reply = SendMultifileTestFileHandler (site, testUniqueId, fileName, fileTitle, fileNumber, (bool)isLastFile, formatType, testData);
            sendMultifileTestFileReply = (DcpSendMultifileTestFileReply)reply;
          } catch (Exception e) {
            returnCode = (DcpStatus)e.ReportFault ();
            sendMultifileTestFileReply = new DcpSendMultifileTestFileReply ();
          }
        } else {
          returnCode = SendNotImplementedFault ("SendMultifileTestFile");
          sendMultifileTestFileReply = new DcpSendMultifileTestFileReply ();
        }
        return (int)returnCode;
      }
    }


    /// <summary>
    /// Sets or gets the service delegate to process DCP Cancel-send-multifile-test messages.
    /// </summary>
    public static CancelSendMultifileTestHandler CancelSendMultifileTestHandler {
      [System.Diagnostics.DebuggerStepThrough]
      get {
        lock (_cancelSendMultifileTestDcpCb) {
          return _cancelSendMultifileTestHandler;
        }
      }
      set {
        lock (_cancelSendMultifileTestDcpCb) {
          if (_cancelSendMultifileTestHandler == null && value != null) {
            UnsafeNativeMethods.dcpSetCancelSendMultifileTestCB (_dcpContext.Context, _cancelSendMultifileTestDcpCb);
          } else if (_cancelSendMultifileTestHandler != null && value == null) {
            UnsafeNativeMethods.dcpSetCancelSendMultifileTestCB (_dcpContext.Context, null);
          }
          _cancelSendMultifileTestHandler = value;
        }
      }
    }


    /// <summary>
    /// Processes DCP Cancel-send-multifile-test messages with a projected client-side service delegate.
    /// </summary>
    /// <param name="dcpContext">The DCP context.</param>
    /// <param name="site">The site.</param>
    /// <param name="testUniqueId">The test unique identifier.</param>
    /// <param name="serverTestUniqueId">The server's test unique identifier.</param>
    private static int DcpCancelSendMultifileTestHandler (IntPtr dcpContext, ushort site, string testUniqueId, out string serverTestUniqueId) {
      lock (_cancelSendMultifileTestDcpCb) {
        var returnCode = DcpStatus.OK;
        if (CancelSendMultifileTestHandler != null) {
          try {
            serverTestUniqueId = CancelSendMultifileTestHandler (site, testUniqueId);
          } catch (Exception e) {
            returnCode = (DcpStatus)e.ReportFault ();
            serverTestUniqueId = null;
          }
        } else {
          returnCode = SendNotImplementedFault ("CancelSendMultifileTest");
          serverTestUniqueId = null;
        }
        return (int)returnCode;
      }
    }


    #endregion Root and DeviceObject attribute set/get



    /// <summary>
    /// Mainly for testing: cursure culture for DeviceName and other enumerable string attributes.
    /// </summary>
    /// <value>
    /// The culture name.
    /// </value>
    public static String CurrentCultureName { get; set; }



    /// <summary>
    /// True once a DCP context has been created and initialized
    /// </summary>
    public static bool IsInitialized {
      get {
        return _dcpContext != null;
      }
    }


    /// <summary>
    /// Use filtering to restrict the generation of network traffic for all DCP/DPWS events.
    /// </summary>
    public static StdReply Initialize (string ipAddress) {
      var reply = new StdReply ();
      try {
        // A null, blank or "Automatic" address means all interfaces are used. Any other value is
        // treated as a single source address to filter on.
        bool keepAll = string.IsNullOrWhiteSpace (ipAddress) || (ipAddress == "Automatic");

        // A new context is assigned before initialization. If init then fails, IsInitialized still
        // reports true, because it only checks that a context exists.
        _dcpContext = new DcpContext ();
        DcpStatus status = keepAll ? StandardInitialize () : FilteredInitialize (ipAddress);
        if (status != DcpStatus.OK) {
          reply.ErrorMessage = "DCP Library Initialization fails: status = " + status;
          reply.ErrorCode = (int)status;
          return reply;
        }
        reply.IsSuccess = true;

      } catch (Exception e) { reply.ReportException (e); }

      return reply;
    }


    /// <summary>
    /// Initializes the DCP library with all available interfaces.
    /// </summary>
    private static DcpStatus StandardInitialize () {
      // The library is told the ANSI code page of the current thread's UI culture. This should
      // match the code page used when ANSI strings are marshaled back.
      return UnsafeNativeMethods.dcpInit (
                     _dcpContext.Context,
                     System.Threading.Thread.CurrentThread.CurrentUICulture.TextInfo.ANSICodePage);
    }


    /// <summary>
    /// Initializes the DCP library with a single, specific source IP address.
    /// </summary>
    /// <param name="ipAddress">The ip address.</param>
    private static DcpStatus FilteredInitialize (string ipAddress) {
      IpAddressFilter filter = IpAddressFilter.Create (ipAddress);
      return filter.InitializeContext (_dcpContext.Context);
    }



    /// <summary>
    /// Creates and initializes the DCP server.
    /// </summary>
    public static StdReply CreateDevice (Int32 portNumber) {
      var reply = new StdReply ();
      try {
        // This needs a context from Initialize first; calling it before Initialize throws
        // NullReferenceException, which is caught and reported through the reply.
        DcpStatus status = UnsafeNativeMethods.dcpCreateDevice (_dcpContext.Context, portNumber);
        if (status != DcpStatus.OK) {
          reply.ErrorMessage = "Unable to create device on Port " + portNumber;
          return reply;
        }
        reply.IsSuccess = true;

      } catch (Exception e) { reply.ReportException (e); }

      return reply;
    }


    /// <summary>
    /// Adds the send test service.
    /// </summary>
    public static StdReply AddSendTestService () {
      var reply = new StdReply ();
      try {
        DcpStatus status = UnsafeNativeMethods.dcpAddSendTestService (_dcpContext.Context);
        if (status != DcpStatus.OK) {
          reply.ErrorMessage = "Unable to AddSendTestHandler ";
          return reply;
        }
        reply.IsSuccess = true;

      } catch (Exception e) { reply.ReportException (e); }

      return reply;
    }



    /// <summary>
    /// Starts the server asynchronously (returns immediately) After successful startup,
    /// all DCP/DPWS event handling will be processed on a separate thread. To suspend
    /// that processing you must call StopServer.
    /// </summary>
    public static StdReply StartServer () {
      var reply = new StdReply ();
      try {
        DcpStatus status = UnsafeNativeMethods.dcpStartServer (_dcpContext.Context);
        if (status != DcpStatus.OK) {
          reply.ErrorMessage = "Unable to Start Server";
          return reply;
        }
        reply.IsSuccess = true;

      } catch (Exception e) { reply.ReportException (e); }

      return reply;
    }


    /// <summary>
    /// 
    /// Set the amount of time the DCP will wait for a connection 
    /// between when one ends and another begins. 
    /// 
    /// The default value (10 seconds) can be overridden by an xml attribute set in 
    /// a file called PELMEVEL.Hardy.ECG.Server.Settings.DCP.Config, which should be installed 
    /// in the same directory as the application or DLL that contains the service delegates.
    /// The DCP library will only look in that XML file the first time this Routine is called
    /// in any application.
    /// 
    /// <DcpSettings>
    /// <AcceptTimeout sec="10"/>
    /// </DcpSettings>
    /// </summary>
    /// <param name="timeout">Seconds.</param>
    public static void SetAcceptTimeoutSecs (Int32 timeout) {
      UnsafeNativeMethods.dcpSetAcceptTimeout (_dcpContext.Context, timeout);
    }


    /// <summary>
    /// 
    /// Sets the amount of time DCP/DPWS read operations  will wait for a socket  to become readable.  
    /// 
    /// The default value (3 seconds) can be overridden by an xml attribute set in a file called
    /// PELMEVEL.Hardy.ECG.Server.Settings.DCP.Config, which should be installed in the same directory
    /// as the application or DLL that contains the service delegates. The DCP library will  
    /// only in that XML file the first time this Routine is called in any process.
    /// 
    /// <DcpSettings>
    /// <ReceiveTimeout sec="10"/>
    /// </DcpSettings>
    /// </summary>
    /// <param name="timeout">Seconds.</param>
    public static void SetReceiveTimeoutSecs (Int32 timeout) {
      UnsafeNativeMethods.dcpSetReceiveTimeout (_dcpContext.Context, timeout);
    }


    /// <summary>
    /// Accepts the message.
    /// </summary>
    public static StdReply AcceptMessage () {
      var reply = new StdReply ();
      try {
        DcpStatus status = UnsafeNativeMethods.dcpAccept (_dcpContext.Context);
        if (status != DcpStatus.OK) {
          reply.ErrorMessage = "Unable to AcceptMessage, Status: " + status;
          return reply;
        }
        reply.IsSuccess = true;

      } catch (Exception e) { reply.ReportException (e); }

      return reply;
    }


    /// <summary>
    /// Serves the message.
    /// </summary>
    public static StdReply ServeMessage () {
      var reply = new StdReply ();

      try {
        DcpStatus status = UnsafeNativeMethods.dcpServe (_dcpContext.Context);
        if (status != DcpStatus.OK) {
          reply.ErrorMessage = "Unable to ServeMessage, Status: " + status;
          return reply;
        }
        reply.IsSuccess = true;

      } catch (Exception e) { reply.ReportException (e); }

      return reply;
    }


    /// <summary>
    /// Shuts down the DCP subsystem.
    /// </summary>
    public static void ShutDown () {
      UnsafeNativeMethods.dcpShutdown ();
      // After this every member that reads _dcpContext.Context throws until Initialize runs again.
      // Reset becomes a no-op that reports success.
      _dcpContext = null;
    }



    /// <summary>
    /// Resets this DPWS service device object. This destroys the DCP library instance
    /// object and frees all memory that is being used by the DCP library.
    ///  This routine must be called when the application is shut down to
    /// ensure all memory is freed.
    /// </summary>
    public static StdReply Reset () {
      var reply = new StdReply ();
      // When there is no context, Reset reports success without touching the native library.
      if (IsInitialized) {
        DcpStatus status = UnsafeNativeMethods.dcpReset (_dcpContext.Context);
        if (status != DcpStatus.OK) {
          reply.ErrorMessage = "Reset fails " + status;
          return reply;
        }
      }
      reply.IsSuccess = true;

      return reply;
    }

    /// <summary>
    /// Stops the remote access server with a specified number of milliseconds
    /// before network access is blocked.
    /// </summary>
    /// <param name="delayMs">The delay ms before network access is blocked.</param>
    public static void StopServer (int? delayMs = null) {
      // Null calls the no-wait stop. A value, including 0, calls the delayed stop with that many
      // milliseconds.
      if (delayMs.HasValue) {
        UnsafeNativeMethods.dcpStopServer (_dcpContext.Context, delayMs.Value);
      } else {
        UnsafeNativeMethods.dcpStopServerNoWait (_dcpContext.Context);
      }
    }


    /// <summary>
    /// Returns the description string for the last DCP API error number pair.
    /// This routine is useful for displaying diagnostic information to the
    /// user or product technical person.
    /// </summary>
    public static String GetErrorMessage () {
      DcpStatus err = UnsafeNativeMethods.dcpGetError (_dcpContext.Context);

      // Use description in resource file if present
      var errorSpecifier = typeof (DcpStatus).Name + err;
      var descriptionResource = Strings.ResourceManager.GetString (errorSpecifier);
      // Only DpwsCallFailed fills the resource text with the library's DPWS error message, which
      // the resource is expected to hold as placeholder {0}. If no resource matches "DcpStatus"
      // followed by the status name, the method returns null.
      if (err == DcpStatus.DpwsCallFailed && descriptionResource != null) {
        string dpwsError = UnsafeNativeMethods.dcpGetDPWSErrorMsg (_dcpContext.Context).PtrToString (MarshaledStringFormat.Ansi);
        // "???" stands in when the DPWS message pointer gives no string.
        descriptionResource = string.Format (descriptionResource, dpwsError ?? "???");
      }
      return descriptionResource;
    }


    /// <summary>
    /// DCPs the fault.
    /// </summary>
    /// <param name="faultOrigin">The fault origin.</param>
    /// <param name="faultReason">The fault reason.</param>
    /// <param name="errorCode">The error code.</param>
    /// <param name="faultDetail">The fault detail.</param>
    /// <returns></returns>
    public static DcpStatus DcpFault (DcpErrorOrigin faultOrigin, String faultReason, DcpErrorCode errorCode, String faultDetail = null) {
      // The managed error code is mapped to the library's subcode before the fault is raised. The
      // status returned here also becomes the callback return value when sent through
      // SendNotImplementedFault.
      return UnsafeNativeMethods.dcpFault (_dcpContext.Context, faultOrigin, faultReason, errorCode.ToSubcode (), faultDetail);
    }


    /// <summary>
    /// Sends the error fault message with the specified routine name.
    /// </summary>
    /// <param name="routineName">Name of the routine.</param>
    /// <returns></returns>
    private static DcpStatus SendNotImplementedFault (string routineName) {
      // Missing handlers are reported as a receiver-side fault with the ClientItemNotImplemented
      // code. The routine name makes up the fault reason text, for example "SendTest not
      // implemented."
      return DcpFault (DcpErrorOrigin.Receiver, routineName + " not implemented.",
                       DcpErrorCode.ClientItemNotImplemented, null);
    }

  }
}
