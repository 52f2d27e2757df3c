/*
 * Represents one archived file, either through a FileInfo from the file system or through a URI
 * string read back from an archive. It also carries the file's attributes, timestamp, size, source
 * position and owning directory. GetFileName and ToString prefer the FileInfo and fall back to the
 * URI. GetAttributesAsBinary and SetAttributesFromBinary convert between FileAttributes and a
 * compact 11-bit layout, one bit per attribute in a fixed order. The two methods must remain
 * mirror images so that attributes survive a round trip through the archive.
 */
#region Using Directives

using System;
using System.IO;
using System.Collections.Specialized;

#endregion Using Directives

namespace TORTAZO.Elements
{
    public class ITEM
    {
        /// <summary>
        /// Null when the item was built from a SOURCE, which makes name lookups fall back to _URI.
        /// </summary>
        private FileInfo _File;
        public FileInfo _FileInfo
        {
            get
            {
                return _File;
            }
        }

        private FileAttributes _attributes;
        private DateTime _OriginDateTime;

        private string _URI;

        /// <summary>
        /// Size of item.
        /// </summary>
        public SIZE Size;

        public SOURCE Source;

        private DIRECTORY _Directory;

            /// <param name="afile"></param>
            public ITEM(FileInfo afile)
            {
                // Attributes are read once here; later changes on disk are not seen unless
                // Attributes is set again.
                this._File = afile;
                Source = new SOURCE();
                _attributes = afile.Attributes;
            }


            /// <summary>
            /// Needed for recursive readout.
            /// </summary>
        public ITEM(SOURCE source)
        {
            // Leaves _File null, so the name and ToString come from URI, and attributes start at 0
            // until they are set or decoded.
            Source = source;
        }
        #region Accessors

        public FileAttributes Attributes
        {
            get { return _attributes; }
            set { _attributes = value; }
        }

        public DateTime OriginDateTime
        {
            get { return _OriginDateTime; }
            set { _OriginDateTime = value; }
        }

        /// <summary>
        /// Use method GetFileName()
        /// </summary>
        public string URI
        {
            get { return _URI; }
            set { _URI = value; }
        } 


        /// <summary>
        /// Determines file name from _File(FileInfo) Object or _URI.
        /// </summary>
        /// <returns></returns>
        public string GetFileName()
        {
            // A FileInfo name wins even when URI is also set.
            if (_File != null)
            {
                return this._File.Name;
            }
            else
            {
                return _URI;
            }
        }

        public DIRECTORY Directory
        {
            get { return _Directory; }
            set { _Directory = value; }
        }

        #endregion

        #region Attributes to Bin

        /// <summary>
        /// Gets FileAttributes as Bit-array.
        /// </summary>
        /// <returns></returns>
        public BitVector32 GetAttributesAsBinary()
        {
            BitVector32 vector = new BitVector32();

            // Each section is one bit chained after the previous one, so Archive is bit 0,
            // Compressed bit 1 and so on up to Temporary at bit 10. Example: Hidden plus ReadOnly
            // sets bits 3 and 7, giving 136. The result therefore differs from the raw numeric
            // value of the FileAttributes enum.
            BitVector32.Section Archive = BitVector32.CreateSection(1);
            BitVector32.Section Compressed = BitVector32.CreateSection(1, Archive);
            BitVector32.Section Encrypted = BitVector32.CreateSection(1, Compressed);
            BitVector32.Section Hidden = BitVector32.CreateSection(1, Encrypted);
            BitVector32.Section Normal = BitVector32.CreateSection(1, Hidden);
            BitVector32.Section NotContentIndexed = BitVector32.CreateSection(1, Normal);
            BitVector32.Section Offline = BitVector32.CreateSection(1, NotContentIndexed);
            BitVector32.Section ReadOnly = BitVector32.CreateSection(1, Offline);
            BitVector32.Section ReparsePoint = BitVector32.CreateSection(1, ReadOnly);
            BitVector32.Section System = BitVector32.CreateSection(1, ReparsePoint);
            BitVector32.Section Temporary = BitVector32.CreateSection(1, System);

            // Each test requires the full flag. Flags outside these eleven, such as Directory, are
            // not encoded and are lost on the way back.
            if ((_attributes & FileAttributes.Archive) == FileAttributes.Archive)
            {
                vector[Archive] = 1;
            }
            else
            {
                vector[Archive] = 0;
            }

            if ((_attributes & FileAttributes.Compressed) == FileAttributes.Compressed)
            {
                vector[Compressed] = 1;
            }
            else
            {
                vector[Compressed] = 0;
            }

            if ((_attributes & FileAttributes.Encrypted) == FileAttributes.Encrypted)
            {
                vector[Encrypted] = 1;
            }
            else
            {
                vector[Encrypted] = 0;
            }

            if ((_attributes & FileAttributes.Hidden) == FileAttributes.Hidden)
            {
                vector[Hidden] = 1;
            }
            else
            {
                vector[Hidden] = 0;
            }

            if ((_attributes & FileAttributes.Normal) == FileAttributes.Normal)
            {
                vector[Normal] = 1;
            }
            else
            {
                vector[Normal] = 0;
            }

            if ((_attributes & FileAttributes.NotContentIndexed) == FileAttributes.NotContentIndexed)
            {
                vector[NotContentIndexed] = 1;
            }
            else
            {
                vector[NotContentIndexed] = 0;
            }

            if ((_attributes & FileAttributes.Offline) == FileAttributes.Offline)
            {
                vector[Offline] = 1;
            }
            else
            {
                vector[Offline] = 0;
            }

            if ((_attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
            {
                vector[ReadOnly] = 1;
            }
            else
            {
                vector[ReadOnly] = 0;
            }

            if ((_attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint)
            {
                vector[ReparsePoint] = 1;
            }
            else
            {
                vector[ReparsePoint] = 0;
            }

            if ((_attributes & FileAttributes.System) == FileAttributes.System)
            {
                vector[System] = 1;
            }
            else
            {
                vector[System] = 0;
            }

            if ((_attributes & FileAttributes.Temporary) == FileAttributes.Temporary)
            {
                vector[Temporary] = 1;
            }
            else
            {
                vector[Temporary] = 0;
            }

           
            return vector;
        }

        /// <summary>
        /// Fills FileAttributes with binary information.
        /// </summary>
        /// <param name="attribs"></param>
        public void SetAttributesFromBinary(int attribs)
        {
            // Resetting first ensures only bits present in attribs end up in the result. The
            // section chain must match GetAttributesAsBinary exactly, or bits decode as the wrong
            // attributes.
            _attributes = 0;

            BitVector32 vector = new BitVector32(attribs);

            BitVector32.Section Archive = BitVector32.CreateSection(1);
            BitVector32.Section Compressed = BitVector32.CreateSection(1, Archive);
            BitVector32.Section Encrypted = BitVector32.CreateSection(1, Compressed);
            BitVector32.Section Hidden = BitVector32.CreateSection(1, Encrypted);
            BitVector32.Section Normal = BitVector32.CreateSection(1, Hidden);
            BitVector32.Section NotContentIndexed = BitVector32.CreateSection(1, Normal);
            BitVector32.Section Offline = BitVector32.CreateSection(1, NotContentIndexed);
            BitVector32.Section ReadOnly = BitVector32.CreateSection(1, Offline);
            BitVector32.Section ReparsePoint = BitVector32.CreateSection(1, ReadOnly);
            BitVector32.Section System = BitVector32.CreateSection(1, ReparsePoint);
            BitVector32.Section Temporary = BitVector32.CreateSection(1, System);

            
            // Bits above bit 10 in attribs are ignored because no section covers them.
            if (vector[Archive] == 1)
            {
                _attributes |= FileAttributes.Archive;
            }
            if (vector[Compressed] == 1)
            {
                _attributes |= FileAttributes.Compressed;
            }
            if (vector[Encrypted] == 1)
            {
                _attributes |= FileAttributes.Encrypted;
            }
            if (vector[Hidden] == 1)
            {
                _attributes |= FileAttributes.Hidden;
            }
            if (vector[Normal] == 1)
            {
                _attributes |= FileAttributes.Normal;
            }
            if (vector[NotContentIndexed] == 1)
            {
                _attributes |= FileAttributes.NotContentIndexed;
            }
            if (vector[Offline] == 1)
            {
                _attributes |= FileAttributes.Offline;
            }
            if (vector[ReadOnly] == 1)
            {
                _attributes |= FileAttributes.ReadOnly;
            }
            if (vector[ReparsePoint] == 1)
            {
                _attributes |= FileAttributes.ReparsePoint;
            }
            if (vector[System] == 1)
            {
                _attributes |= FileAttributes.System;
            }
            if (vector[Temporary] == 1)
            {
                _attributes |= FileAttributes.Temporary;
            }
        }

        /// <summary>
        /// File as URI-string.
        /// </summary>
        /// <returns>File as URI</returns>
        public override string ToString()
        {
            // Uses the FileInfo's string form when present, otherwise the stored URI, which may be
            // null.
            return this._File != null ? this._File.ToString() : this._URI;

         }
        #endregion

    }
}
