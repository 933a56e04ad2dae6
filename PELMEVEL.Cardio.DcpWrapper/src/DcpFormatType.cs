/*
 * Format descriptor in field order: a name marshaled as a pointer to an ANSI string, then three
 * integer version parts.
 */
using System.Runtime.InteropServices;

namespace PELMEVEL.Cardio.DcpWrapper
{
    /// <summary>
    /// DCP format type.
    /// </summary>
    public struct DcpFormatType
    {
        #region Public Properties

        [MarshalAs(UnmanagedType.LPStr)]
        public string Name;
        public int MajorVersion;
        public int MinorVersion;
        public int SubminorVersion;

        #endregion
    }
}
