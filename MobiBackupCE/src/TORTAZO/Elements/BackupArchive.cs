/*
 * Defines two data holders for directory handling in an archive. DIRPATTERN describes which layer
 * and which kind of directory lookup to perform. DIRECTORY records one directory entry with its
 * layer, name, file count, neighbour addresses and subdirectory names. Each DIRPATTERN constructor
 * fixes its own combination of pattern type and item kind. DIRECTORY keeps NameLen in step with
 * the name whenever DirectoryName is set.
 */
#region Using Directives

using System;
using System.IO.Compression;

using MobiBackupCE.Engine;
using MobiBackupCE.Engine.Abstracts;

#endregion Using Directives

namespace TORTAZO.Elements
{
    public class DIRPATTERN
    {
        public enum ItemTyp
        {
            DirectoryOnly = 0, WithFiles = 1
        }

        public enum PatternType
        {
            LayerStructurOnly = 0,
            DetailLookup = 1,
            AllDirectories = 2
        }

        private int _Layer;
        private PatternType _Type;
        private long _SearchStartPosition;
        private ItemTyp _ItemTyp;

        /// <summary>
        /// Starts at layer 0 with LayerStructurOnly and WithFiles; marked obsolete.
        /// </summary>
        [ObsoleteAttribute("Verwende ab 0.56 die Methode SelectRoot()")]
        public DIRPATTERN()
        {
            _Layer = 0;
            _Type = PatternType.LayerStructurOnly;
            _ItemTyp = ItemTyp.WithFiles;
        }

        /// <summary>
        /// Produces DirectoryOnly items; SearchStartPosition stays 0.
        /// </summary>
        public DIRPATTERN(int layer, PatternType type)
        {
            _Layer = layer;
            _Type = type;
            _ItemTyp = ItemTyp.DirectoryOnly;
        }

        /// <summary>
        /// Detailierte Verzeichnisabfrage.
        /// </summary>
        /// <param name="startPos"></param>
        /// <param name="SelectLayer"></param>
        public DIRPATTERN(long startPos, int SelectLayer)
        {
            // The only constructor that sets a start position; it always uses DetailLookup with
            // WithFiles.
            _Layer = SelectLayer;
            _Type = PatternType.DetailLookup;
            _SearchStartPosition = startPos;
            _ItemTyp = ItemTyp.WithFiles;
        }

        #region Accessors

        public int Layer
        {
            get { return _Layer; }
            set { _Layer = value; }
        }

        public PatternType Type
        {
            get { return _Type; }
            set { _Type = value; }
        }

        public long SearchStartPosition
        {
            get { return _SearchStartPosition; }
            set { _SearchStartPosition = value; }
        }

        public ItemTyp ItemType
        {
            get { return _ItemTyp; }
            set { _ItemTyp = value; }
        }
        #endregion
    }

    /// <summary>
    /// Create directory tree.
    /// </summary>
    public class DIRECTORY
    {
        /// <summary>
        /// Stored as a byte, so it can hold layers from 0 to 255 only.
        /// </summary>
        private byte _Layer;
        
        private int _NameLen;
        private string _DirName;

        private int _Count;
        private long _NextDirectoryAdress;
        private long _CurDirectoryAddress;
        /// <summary>
        /// -1 means no previous directory, while the next and current addresses default to 0.
        /// </summary>
        private long _PrevDirectoryAddress = -1;

        private string[] _SubDirs;
        /// <summary>
        /// Kept separately from SubDirs, and nothing here keeps it equal to that array's length.
        /// </summary>
        private int _CountDirs;

        #region Accessors

        public byte Layer
        {
            get { return _Layer; }
            set { _Layer = value; }
        }

        public int NameLen
        {
            get { return _NameLen; }
            set { _NameLen = value; }
        }

        public string DirectoryName
        {
            get { return _DirName; }
            set
            { _DirName = value;
              // NameLen becomes the byte count in the system default encoding, not the character
              // count. Assigning NameLen directly afterwards breaks that link, and a null name
              // throws.
              _NameLen = System.Text.Encoding.Default.GetByteCount(_DirName);
            }
        }

        /// <summary>
        /// Anzahl geschriebener Dateien im Verzeichnis.
        /// </summary>
        public int Count
        {
            get { return _Count; }
            set { _Count = value; }
        }

        public long NextDirectoryAdress
        {
            get { return _NextDirectoryAdress; }
            set { _NextDirectoryAdress = value; }
        }

        public long CurDirectoryAddress
        {
            get { return _CurDirectoryAddress; }
            set { _CurDirectoryAddress = value; }
        }

        public long PrevDirectoryAddress
        {
            get { return _PrevDirectoryAddress; }
            set { _PrevDirectoryAddress = value; }
        }

        public string[] SubDirs
        {
            get { return _SubDirs; }
            set { _SubDirs = value; }
        }

        public int CountDirs
        {
            get { return _CountDirs; }
            set { _CountDirs = value; }
        }

        #endregion

    }

}
