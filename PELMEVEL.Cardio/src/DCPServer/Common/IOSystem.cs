/*
 * Helpers for file-system paths: finding the drive that holds a directory, picking a file name not
 * yet taken, and creating a directory when it is missing.
 */
using System.IO;
using System.Linq;

namespace PELMEVEL.Cardio.DCPServer.Common
{
    public static class IOSystem
    {
        public static DriveInfo GetDiskDetails(this DirectoryInfo directoryInfo)
        {
            // The drive is found by comparing root directory names; if none matches,
            // FirstOrDefault gives null.
            string rootDir = directoryInfo.Root.Name;
            return
                DriveInfo.GetDrives().Where(d => d.RootDirectory.Name == rootDir).FirstOrDefault();
        }

        public static string GetAvailableFileName(string root)
        {
            int suffixPos = root.LastIndexOf('.');

            // A dot at index 0, as in ".log", counts as no extension, so the whole name becomes
            // the root.
            string fileRoot = suffixPos > 0 ? root.Substring(0, suffixPos) : root;
            string fileScheme = suffixPos > 0 ? root.Substring(suffixPos) : string.Empty;

            string tryName = root;
            int suffix = 0;
            FileInfo fileInfo;
            while (true)
            {
                fileInfo = new FileInfo(tryName);
                if (!fileInfo.Exists)
                {
                    break;
                }
                else
                {
                    // Numbers go before the extension: if "data.txt" and "data1.txt" exist, the
                    // result is the full path of "data2.txt".
                    tryName = fileRoot + ++suffix + fileScheme;
                }
            }

            return fileInfo.FullName;
        }

        public static void EnsureDirPresent(string dirPath)
        {
            DirectoryInfo dirInfo = new DirectoryInfo(dirPath);
            if (dirInfo.Exists)
            {
                return;
            }

            dirInfo.Create();
        }
    }
}
