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
            // Keeps only the text before the first dot, or the whole name when it has none. The time
            // parts are not zero-padded; they are all taken from one reading of the clock.
            int dot = name.Name.IndexOf(".");
            DateTime now = DateTime.Now;
            return (dot < 0 ? name.Name : name.Name.Substring(0,dot)) + "_" + now.Day.ToString() + "-" + now.Month.ToString() + "-" + now.Year.ToString() + "-" + now.Hour.ToString() + "-" + now.Minute.ToString() +  "-" + now.Second.ToString() + "-" + now.Millisecond.ToString() + ".tortazo";
        }

        public static string GetPath(ARCHIVE_HEADER header)
        {
            return "Backup" + header.TimeStamp.Created.Day.ToString() + "-" + header.TimeStamp.Created.Month.ToString() + "-" + header.TimeStamp.Created.Year.ToString() + "-" + header.TimeStamp.Created.Hour.ToString() + "-" + header.TimeStamp.Created.Minute.ToString()  + "-" + header.TimeStamp.Created.Second.ToString() +  "-" + header.TimeStamp.Created.Millisecond.ToString() + ".tortazo";
        }
        
    }
}
