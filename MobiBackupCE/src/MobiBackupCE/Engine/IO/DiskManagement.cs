/*
 * Checks whether a restore destination has room. GetFreeSpace maps a destination to a directory
 * and asks the Windows CE API how many bytes are free to the caller. RequireSpace compares a free
 * amount with a required amount plus a margin, and throws with both figures in megabytes when the
 * free amount is too small.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using MobiBackupCE.Engine.Core;

namespace MobiBackupCE.Engine.IO
{
    /// <summary>
    /// stub for .NET: Disk Management routines to 
    /// determine space in a restore destination or
    /// set a new archive destination in the filesystem
    /// DeviceIO.GetDiskFreespace returns not enough memory on .NET CF
    /// </summary>
    public static class DiskManagement
    {
        /// <summary>
        /// Imports GetDiskFreeSpaceEx from coredll.dll, the Windows CE system library; of the three
        /// out values, only the first (bytes available to the caller) is used below.
        /// </summary>
        [DllImport("coredll.dll", EntryPoint="GetDiskFreeSpaceEx")]
        private static extern bool GetDiskFreeSpaceEx(string lpDirectoryName,out long lpFreeBytesAvailableToCaller,out long lpTotalNumberOfBytes,out long lpTotalNumberOfFreeBytes);


        /// <summary>
        /// Throws ArgumentException when dirname is not an existing directory; otherwise returns
        /// the bytes free to the caller.
        /// </summary>
        public static long GetFreeSpace(string dirname)
        {
            long total,result,avsb;
            DirectoryInfo di = new DirectoryInfo(dirname);
            if (!di.Exists) { throw new ArgumentException("Invalid Drive " + di.Root.ToString()); }

            GetDiskFreeSpaceEx(dirname,out avsb ,out total, out result);

            return avsb;
        }

        public static long GetFreeSpace(TORTAZO.Elements.DESTINATION destination, fsSection section)
        {
            switch (destination.Destination)
            {
                case TORTAZO.Elements.DESTINATION.Target.Original:
                    return GetFreeSpace(section.SearchPattern.DirectoryName);

                case TORTAZO.Elements.DESTINATION.Target.NewDirectoryBase:
                    return GetFreeSpace(destination.NewDestination);

                // NewFileName falls through to default and reports 0 bytes free.
                case TORTAZO.Elements.DESTINATION.Target.NewFileName:

                default:
                    // TORTAZO 0.60 NewFileName destinations not handled at the moment
                    return 0;
            }
        }

        public static void RequireSpace(float free_space, float required_space)
        {
            // Adds a 6 percent margin: a required 100 MB becomes 100 / 100 * 6 + 100 = 106 MB
            // before the comparison.
            required_space = (required_space / 100 * 6) + required_space;
            if (free_space < required_space)
            {
                // Byte counts are converted to megabytes only for the message.
                float free_space_mb = free_space / 1024 / 1024;
                float required_space_mb = required_space / 1024 / 1024;
                throw new Exception("Not enough disk space available.\r\n" +
                    "Free space:" + string.Format("{0:0.0}", free_space_mb) + " MB\r\n" +
                    "Required disk space:" + string.Format("{0:0.0}", required_space_mb) + " MB.");
            }
        }

    }
}
