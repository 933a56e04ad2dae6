using PELMEVEL.Cardio.DCPServer.Common;
using PELMEVEL.Cardio.General;
using System;
using System.IO;

namespace PELMEVEL.Cardio.DCPServerBL
{
    // API in support of the GetFreeDiskSpace command from the BluetoothServer.
    //
    public class EnvironOps
    {
        #region Exported methods

        // Get the space left on the volume where the copy destinations will be located.
        // This tells the caller how much free space the server has.
        //
        public static long GetFreeDiskSpace()
        {
            // A result of 0 means either a full disk or a failure; the caller cannot tell the two
            // apart.
            long space = 0;

            try
            {
                // Make sure there is a copy location
                //
                DirectoryInfo targetDir = ConfigOps.GetTargetDir();

                // Get the disk details. Note that this uses the drive letter, so any 
                // directory info on the drive is ok to pass in
                //
                DriveInfo driveInfo = targetDir.GetDiskDetails();

                // Is there such a drive?
                //
                if (driveInfo == null)
                {
                    // A missing drive is logged and returns 0.
                    Logger.DoLog(Logger.EMessageLevel.error, "Unable to find disk " + targetDir.Root + " in I/O system");
                }
                else
                {
                    // Return free bytes
                    //
                    space = driveInfo.TotalFreeSpace;
                }
            }
            catch (Exception e)
            {
                // Every exception, including a failure to create the directory, is reported and
                // then swallowed.
                new StdReply().ReportException(e);
            }

            return space;
        }

        #endregion

    }
}
