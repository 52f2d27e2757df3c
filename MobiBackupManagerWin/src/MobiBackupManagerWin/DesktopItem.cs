/*
 * Pairs a desktop backup file name with its archive header. ToString returns the file name, so a
 * control that shows objects by ToString displays the name. FileInfoSort orders these items by the
 * header's creation time.
 */
namespace MobiBackupManagerWin
{
    using TORTAZO.IO;
    public class DesktopItem
    {
        private ARCHIVE_HEADER _Header;
        private string _FileName;

        public DesktopItem(ARCHIVE_HEADER header, string filename)
        {
            this._Header = header;
            this._FileName = filename;
        }

        public ARCHIVE_HEADER Header
        {
            get { return _Header; }
            set { _Header = value; }
        }
        public string FileName
        {
            get { return _FileName; }
            set { _FileName = value; }
        }

        public override string ToString()
        {
            return this._FileName;
        }
    }
}
