/*
 * Stores an item's uncompressed size in bytes plus a compressed size that the constructor leaves
 * at 0. It can also report the uncompressed size in whole kilobytes.
 */
#region Using Directives


#endregion Using Directives

namespace TORTAZO.Elements
{
    public class SIZE
    {
        // For future use.
        private long _Compressed;

        // Size of file.
        private long _UnCompressed;

        public SIZE(long FileSize)
        {
            _UnCompressed = FileSize;
        }

        #region Accessors

        public long Compressed
        {
            get { return _Compressed; }
            set { _Compressed = value; }
        }

        public long UnCompressed
        {
            get { return _UnCompressed; }
            set { _UnCompressed = value; }
        }

        public long GetUnCompressedKB
        {
            get
            {
                // Integer division rounds down, and any result below 1 is reported as 1. Example:
                // 500 bytes gives 1, 2047 gives 1 and 2048 gives 2.
                long size = _UnCompressed / 1024; // In KB
                if (size > 0)
                {
                    return size;
                }

                return 1;
            }
        }
        #endregion

    }
}
