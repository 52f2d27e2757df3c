using System.Collections;

namespace MobiBackupCE.Engine.IO
{
    /// <summary>
    /// Basisklasse for das MobiBackUp CE - UpDown Archiv Interface.
    /// Diese Basisklasse ist für die korrekte Serialisierung der Archive zuständig.
    /// </summary>
    public class ARCHIV_HANDLER
    {
        private TORTAZO.IO.ABSTRACT_HEADER _Header;

        /// <summary>
        /// Enthält Abstrakt die Archiveigenschaften.
        /// Je nach abgeleiteter Signature Klasse (Interface TORTAZO.IO.ABSTRACT_HEADER)
        /// kann dadurch die Archive in verschiedenen Varianten wie "CreateBak" "DragAndDropExml"
        /// oder auch das "MobiBackupCE.UpDwon" - Archiv verwendet werden.
        /// </summary>
        public TORTAZO.IO.ABSTRACT_HEADER Header
        {
            set { _Header = value; }
            get { return _Header; }
        }

        private ArrayList _sections = new ArrayList();
        /// <summary>
        /// Enthält alle Datensection Objekte des gelesenen Archiv.
        /// </summary>
        public ArrayList Sections
        {
            get { return _sections; }
            set { _sections = value; }
        }

        private ArrayList _SectionPointers = new ArrayList();
        /// <summary>
        /// Enthält alle Datensection Pointer des gelesenen Archiv.
        /// </summary>
        public ArrayList SectionPointers
        {
            get { return _SectionPointers; }
            set { _SectionPointers = value; }
        }
    }
}
