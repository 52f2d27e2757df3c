/*
 * Builds file names for backup archives ending in .tortazo. One name comes from a device file's name
 * plus the current local time, the other from an archive header's creation time.
 */
using System;

namespace MobiBackupManagerWin
{
    using System.IO;
    using TORTAZO.IO;

    public class BackupRepository
    {
        public static string GetPath(FileInfo name)
        {
            // Keeps only the text before the first dot. The time parts are not zero-padded. A name
            // with no dot makes IndexOf return -1, and Substring then throws.
            return name.Name.Substring(0,name.Name.IndexOf(".")) + "_" + DateTime.Now.Day.ToString() + "-" + DateTime.Now.Month.ToString() + "-" + DateTime.Now.Year.ToString() + "-" + DateTime.Now.Hour.ToString() + "-" + DateTime.Now.Minute.ToString() +  "-" + DateTime.Now.Second.ToString() + "-" + DateTime.Now.Millisecond.ToString() + ".tortazo";
        }

        public static string GetPath(ARCHIVE_HEADER header)
        {
            return "Backup" + header.TimeStamp.Created.Day.ToString() + "-" + header.TimeStamp.Created.Month.ToString() + "-" + header.TimeStamp.Created.Year.ToString() + "-" + header.TimeStamp.Created.Hour.ToString() + "-" + header.TimeStamp.Created.Minute.ToString()  + "-" + header.TimeStamp.Created.Second.ToString() +  "-" + header.TimeStamp.Created.Millisecond.ToString() + ".tortazo";
        }
        
    }
}
