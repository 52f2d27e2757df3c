/*
 * Wraps an array of directory paths with a cursor index that callers advance themselves, and
 * EndOfDirList reports when that cursor has reached the array length. A separate non-generic
 * comparer orders names with String.Compare, which is culture-sensitive.
 */
#region Using Directives

using System;
using System.Collections.Generic;

using System.IO;

using MobiBackupCE.Engine.Core;

#endregion Using Directives

namespace MobiBackupCE
{
    public class DIRSTRUCT
    {
        private string[] _DirList;
        private int _CurrentIndex;

        /// <summary>
        /// Lists only the immediate subdirectories of dirname, not nested ones, and throws from
        /// Directory.GetDirectories if the path cannot be listed.
        /// </summary>
        public DIRSTRUCT(string dirname)
        {
            _DirList = Directory.GetDirectories(dirname);
        }

        public DIRSTRUCT(string[] dirlist)
        {
            _DirList = dirlist;
        }


        #region Accessors

        public string[] DirList
        {
            get { return _DirList; }
            set { _DirList = value; }
        }

        public int CurrentIndex
        {
            get { return _CurrentIndex; }
            set { _CurrentIndex = value; }
        }

        #endregion

        ~DIRSTRUCT()
        {
            _DirList = null;
        }

        public bool EndOfDirList
        {
            // True only when CurrentIndex equals the length exactly, so an index pushed past the
            // end reads as false. Throws if DirList is null.
            get { return this.DirList.Length == this.CurrentIndex; }
        }
    }

    // Requires no public access.

    class SortFileName : System.Collections.IComparer
    {
        /// <summary>
        /// Both arguments must be strings or null; any other type makes the cast throw
        /// InvalidCastException.
        /// </summary>
        public int Compare(object x, object y)
        {
            return String.Compare((string)x, (string)y);
        }
    }

}
