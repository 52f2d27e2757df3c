/*
 * Compares DesktopItem objects by their header's creation time, newest first, with the arguments
 * swapped for descending order. Both items need non-null headers.
 */
using System;
using System.Collections.Generic;

namespace MobiBackupManagerWin
{
    using System.Collections;

    internal class FileInfoSort: IComparer
    {

        #region IComparer Member

        public int Compare(object x, object y)
        {
            DesktopItem info1, info2;

            info1 = (DesktopItem)x;
            info2 = (DesktopItem)y;

            return DateTime.Compare(info2.Header.TimeStamp.Created, info1.Header.TimeStamp.Created);
        }

        #endregion
    }
}
