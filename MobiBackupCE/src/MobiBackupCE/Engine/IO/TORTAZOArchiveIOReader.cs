/*
 * Reads a TORTAZO archive and restores files from it. The archive holds a chain of directory
 * records, each with a Layer depth and absolute offsets of the next and previous record, and each
 * directory record is followed by the file info records of its files; file data sits at an offset
 * given in each file info record. Select, SelectRoot and SelectAllFilesFromDirectory walk that
 * chain to build lists. RestoreFromDirectory walks the same chain and hands each file to
 * ReadBinary, which rebuilds the path from the directory layers, settles conflicts with existing
 * files and copies or inflates the data. All reads share one archive stream, so each method
 * depends on where the previous read left its position.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using MobiBackupCE.Engine.Core;
using MobiBackupCE.Engine.Threads;
using TORTAZO.Elements;
using MobiBackupCE.Engine.Abstracts;
using OpenNETCF.Compression;


namespace MobiBackupCE.Engine.IO
{
    /// <summary>
    /// This Class provides functionality to read and unpack TORTAZO structured archives
    /// </summary>
    public class TORTAZOArchiveIOReader : MobiBackupCE.Engine.Core.ArchivIOReader
    {

        #region private members

        /// <summary>
        /// Archive whose ResultFile stream and _read reader every read here goes through; it has no
        /// null check, so it must be set before any other call.
        /// </summary>
        private ArchivBaseClass _ArchiveBase;
        /// <summary>
        /// Receives progress, protocol messages and the overwrite dialog; it is used without a null
        /// check, so it must be set as well.
        /// </summary>
        private MobiBackupCE.fsReport _UserReport;
        /// <summary>
        /// Running total of uncompressed bytes restored, reset by RestoreFromDirectory and shown as
        /// progress in kilobytes.
        /// </summary>
        private long _FinishedBytes;

        /// <summary>
        /// Thread handler of the current ReadBinary call, kept so Read_File_UnCompressed can poll
        /// it between chunks.
        /// </summary>
        SuspendableThread _CEThreadHandler;

        #endregion
        #region public properties and methods

        public ArchivBaseClass ArchiveBase
        {
            set { _ArchiveBase = value; }
            get { return _ArchiveBase; }
        }

        public MobiBackupCE.fsReport UserReport
        {
            set { _UserReport = value; }
        }

        /// <summary>
        /// Finds the parent of dir by following PrevDirectoryAddress backwards until a record one
        /// layer up is found. A layer 0 directory has no parent and yields null, as do a failed
        /// read and any exception.
        /// </summary>
        public DIRECTORY GetPrevoiusDirectory(DIRECTORY dir)
        {
            try
            {
                long fileposition = dir.PrevDirectoryAddress;
                DIRECTORY result = null;
                if (dir.Layer > 0)
                {
                    while (fileposition > -1)
                    {
                        // A record at any other layer is passed over by jumping to its own
                        // predecessor.
                        result = this.ReadDirectory(fileposition);
                        if (result != null)
                        {
                            if (result.Layer == dir.Layer - 1) { break; }
                            else { fileposition = result.PrevDirectoryAddress; }
                        }
                        else { return null; }
                    }
                }
                return result;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the record after dir in the chain when it lies deeper than entrypoint_layer,
        /// otherwise null. Callers keep entrypoint_layer fixed while advancing, so with an entry at
        /// layer 1 and following layers 2, 3, 2, 1 they visit the 2, 3, 2 records and stop at the
        /// 1.
        /// </summary>
        public DIRECTORY GetNextSubDirectory(DIRECTORY dir, byte entrypoint_layer)
        {
            try
            {
                long fileposition = dir.NextDirectoryAdress;
                DIRECTORY result = null;

                result = ReadDirectory(fileposition);
                if (result != null)
                {
                    if (result.Layer > entrypoint_layer) { return result; } else { return null; }
                }
                else { return null; };
            }
            catch { return null; }
        }

        /// <summary>
        /// Builds the top view of a section: the root's own files as ITEMs, followed by each
        /// layer-1 directory from Layer1Index that has files somewhere below it.
        /// </summary>
        public System.Collections.ArrayList SelectRoot(fsSection section)
        {
            DIRECTORY tmp = null;
            System.Collections.ArrayList result = new System.Collections.ArrayList();

            //lese das wurzelverzeichnis ein
            tmp = ReadDirectory(section.Address);
            // ReadDirectory leaves the stream right after the root record, which is where
            // SelectFilesFromDirectory expects the file info records.
            if (tmp != null)
            {
                SelectFilesFromDirectory(result, tmp);
            }
            foreach (long address in section.Layer1Index)
            {
                tmp = ReadDirectory(address);
                // IsEmptyDirectory moves the stream, which does not matter here because each index
                // entry is read by absolute address.
                if (tmp != null && !IsEmptyDirectory(tmp))
                {
                    result.Add(tmp);
                }
            }
            return result;
        }

        /// <summary>
        /// Given directory is new root. SelectFilesFromDirectory() is called for it and all its subdirectories with files.
        /// Directory to get the files from must be pointing to
        /// Layer 0 and Cur Directory Address zero
        /// To get this use SelectRoot()
        /// To get files from subdirectory you have to modify CurDirectoryAddress of the given directory and Load
        /// the directory at this address by calling Select()
        /// </summary>
        /// <param name="entrypoint">Directory pointing to Layer=0.</param>
        /// <returns>an ArrayList of directorys(root + all childs) containing ITEMs(files) from source position at archive</returns>
        public ArrayList SelectAllFilesFromDirectory(DIRECTORY entrypoint)
        {
            ArrayList result = new ArrayList();

            //lese das wurzelverzeichnis ein
            if (ReadDirectory(entrypoint.CurDirectoryAddress) != null)
            {
                // The entry point is re-read only to place the stream after its record; the files
                // found are tied to the entrypoint object passed in, and only ITEMs are added to
                // the result.
                SelectFilesFromDirectory(result, entrypoint);

                // The walk compares against the entry point's layer throughout, so it ends at the
                // first record that is not deeper than the entry point.
                DIRECTORY next = GetNextSubDirectory(entrypoint, entrypoint.Layer);
                while (next != null)
                {
                    SelectFilesFromDirectory(result, next);
                    next = GetNextSubDirectory(next, entrypoint.Layer);
                }
            }
            return result;
        }

        /// <summary>
        /// Restores every file of entrypoint and of all directories below it, in chain order.
        /// Returns true when the user cancels partway, and false when the walk finishes or the
        /// entry point cannot be read. Other exceptions are logged and rethrown.
        /// </summary>
        public bool RestoreFromDirectory(DIRECTORY entrypoint, MobiBackupCE.Engine.Core.fsSection sectionProvider, TORTAZO.Elements.DESTINATION destination, MobiBackupCE.Engine.Threads.RestoreThread CEThreadHandler)
        {
            try
            {
                _FinishedBytes = 0;
                // Reading the entry point places the stream at its first file info record for
                // ReadBinaryFromDirectory.
                if (ReadDirectory(entrypoint.CurDirectoryAddress) != null)
                {
                    if (!ReadBinaryFromDirectory(entrypoint, sectionProvider, destination, CEThreadHandler))
                    {
                        return true;
                    }

                    DIRECTORY next = GetNextSubDirectory(entrypoint, entrypoint.Layer);
                    while (next != null)
                    {
                        if (!ReadBinaryFromDirectory(next, sectionProvider , destination, CEThreadHandler))
                        {
                            return true;
                        }
                        next = GetNextSubDirectory(next, entrypoint.Layer);
                    }
                }
                else
                {
                    // A missing entry point is only reported, and the method still returns false.
                    _UserReport.ProtocolMessage("Directory information not found.", null);
                }
            }
            catch (Exception ex)
            {
                _UserReport.ProtocolMessage("", ex);
                throw;
            }
            return false;
        }

        /// <summary>
        /// Restores the files listed after directory tmp. It reads one file info record and
        /// remembers where the stream stood after it. ReadBinary then seeks away to the file data,
        /// and the next record is read back at the remembered address. Returns false only when the
        /// user cancels. A failure on a single file is logged and the walk goes on with the next
        /// record; AbortException always propagates.
        /// </summary>
        private bool ReadBinaryFromDirectory(DIRECTORY tmp, MobiBackupCE.Engine.Core.fsSection sectionProvider, 
            TORTAZO.Elements.DESTINATION destination, MobiBackupCE.Engine.Threads.RestoreThread CEThreadHandler)
        {
            // A directory with Count 0 has no file info records, so nothing is read.
            if (tmp.Count > 0)
            {
                try
                {
                    int item_counter = 0;

                    // Tells the UI which directory is being restored before any of its files.
                    _UserReport.Notify(tmp, 0, 0);

                    ITEM item = this.ReadFileInfoNext();
                    // read boost: remember the address of the next file information
                    long address = this.ArchiveBase.ResultFile.Position;

                    while (item != null)
                    {
                        try
                        {
                            item_counter++;
                            _FinishedBytes += item.Size.UnCompressed;

                            // Progress is given in kilobytes: with a 3 MB section and 1.5 MB done,
                            // the two counts are 3072 and 1536.
                            _UserReport.Notify(item, Convert.ToInt32(sectionProvider.SectionSize / 1024), Convert.ToInt32(_FinishedBytes / 1024));


                            // ResolveDirectoryStructur inside ReadBinary needs the owning
                            // directory to rebuild the target path.
                            item.Directory = tmp;
                            this.ReadBinary(item, sectionProvider, destination , CEThreadHandler);
                            // WaitOne with a zero timeout only polls the cancel event without
                            // blocking; a set event ends this directory and, through the caller,
                            // the whole restore.
                            if (_UserReport.WasCanceled.WaitOne(0, false)) { return false; }
                            // The stream now sits in the file data, so the next record is read at
                            // the remembered address; a non-matching tag there yields null and
                            // ends the loop.
                            item = this.ReadFileInfoNext(address);

                            address = this.ArchiveBase.ResultFile.Position;
                        }
                        catch (Exception ex)
                        {
                            // An abort chosen by the user must end the whole restore, not just
                            // this file.
                            if (ex is AbortException) { throw; }

                            if (item != null)
                            {
                                _UserReport.ProtocolMessage("Unable to read file " + item.GetFileName().ToUpper() + " from directory \"" +
                                    tmp.DirectoryName + "\" though directory has files.", ex);
                            }
                            else
                            {
                                _UserReport.ProtocolMessage("Unable to read following files from directory \"" + tmp.DirectoryName + "\".",
                                    ex);
                            }

                            // After a failure the walk resumes at the remembered address; if that
                            // read fails too, item becomes null and the loop ends.
                            item = this.ReadFileInfoNext(address);
                            address = this.ArchiveBase.ResultFile.Position;

                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors outside the per-file loop end this directory only; the method still
                    // returns true, so the caller moves on to the next directory.
                    if (ex is AbortException) { throw; }
                    _UserReport.ProtocolMessage("Unable to read file from directory \"" + tmp.DirectoryName + "\" though directory has files.",
                        ex);
                }
            }
            return true;
        }
        /// <summary>
        /// This Method Searches for directories and files based on the given Searchpattern provided
        /// by the DIRPATTERN object.
        /// </summary>
        /// <param name="dirpattern">DIRPATTERN Object to control the search process</param>
        /// <param name="Section">Section whose address is the start of the search unless a detail lookup is requested.</param>
        /// <returns>DIRECTORIES Which matches the given Searchpattern</returns>
        public System.Collections.ArrayList Select(DIRPATTERN dirpattern, fsSection Section)
        {

            try
            {
                long fileposition;

                bool entrypoint_is_fine = false; // true: entrypoint of the searched argument was found
                // Marks the directory just read as one whose own files should be added to the
                // result.
                bool selection_switch = false;

                // A detail lookup starts at the entry point chosen by the caller; every other
                // search starts at the section's first directory.
                if (dirpattern.Type.Equals(DIRPATTERN.PatternType.DetailLookup))
                {
                    fileposition = dirpattern.SearchStartPosition;
                }
                else
                {
                    fileposition = Section.Address;
                }

                System.Collections.ArrayList result = new System.Collections.ArrayList();
                // The walk ends at offset 0 or below, when a record cannot be read, or when a
                // detail lookup leaves its subtree.
                while (fileposition > 0)
                {
                    DIRECTORY tmp = this.ReadDirectory(fileposition);
                    if (tmp != null)
                    {
                        // The position advances first, so each case below only decides about tmp,
                        // or overrides the next position to stop.
                        fileposition = tmp.NextDirectoryAdress;

                        switch (dirpattern.Type)
                        {
                            case DIRPATTERN.PatternType.LayerStructurOnly:

                                // Layer 0 means the root: its files are taken below, and the
                                // pattern is then switched to list layer-1 directories.
                                if (dirpattern.Layer == 0)
                                {
                                    selection_switch = true;
                                }

                                else if (dirpattern.Layer == tmp.Layer)
                                {
                                    // Clearing tmp keeps any file selection below from running for
                                    // this directory.
                                    if (!IsEmptyDirectory(tmp))
                                    {
                                        result.Add(tmp);
                                    }
                                    else { tmp = null; }
                                }
                                break;

                            case DIRPATTERN.PatternType.DetailLookup:
                                // The first record of a detail lookup is the entry point itself;
                                // only its own files are selected.
                                if (!entrypoint_is_fine)
                                {
                                    entrypoint_is_fine = true;
                                    selection_switch = true;
                                }
                                else
                                {
                                    selection_switch = false;
                                    // Later records are descendants of the entry point. Those at
                                    // the requested layer are listed if they hold files anywhere
                                    // below them, deeper ones are skipped, and the first record
                                    // above the requested layer ends the walk.
                                    if (tmp.Layer == dirpattern.Layer)
                                    {
                                        if (!IsEmptyDirectory(tmp))
                                        {
                                            result.Add(tmp);
                                        }
                                        else
                                        {
                                            tmp = null;
                                        }
                                    }
                                    else if (tmp.Layer < dirpattern.Layer)
                                    {
                                        fileposition = -1;
                                    }
                                    else
                                    {
                                        tmp = null;
                                    }
                                }
                                break;

                            // AllDirectories adds every directory record, empty or not, and never
                            // selects files, since selection_switch stays false.
                            case DIRPATTERN.PatternType.AllDirectories:
                                result.Add(tmp);
                                break;
                        }
                        if (selection_switch)
                        {
                            // Files are taken only for WithFiles patterns, from the records right
                            // after tmp, where ReadDirectory left the stream.
                            if (dirpattern.ItemType.Equals(DIRPATTERN.ItemTyp.WithFiles) && tmp != null)
                            {
                                this.SelectFilesFromDirectory(result, tmp);
                                // The caller's dirpattern object is changed here. After the root's
                                // files it asks for non-empty layer-1 directories only, so a Layer
                                // 0 WithFiles search returns the root files followed by those
                                // directories.
                                if (dirpattern.Layer == 0)
                                {
                                    dirpattern.Layer = 1;
                                    selection_switch = false;
                                    dirpattern.ItemType = DIRPATTERN.ItemTyp.DirectoryOnly;
                                }
                            }
                        }
                    }
                    else { fileposition = -1; }
                }
                return result;
            }
            catch (Exception ex)
            {
                // Errors are logged and rethrown, unlike the single-record readers, which return
                // null.
                _UserReport.ProtocolMessage("Error 9x / abnormal error", ex);
                throw;
            }
        }

        /// <summary>
        /// This Method is called by the Method Select and stores all files betweend the involved Directories
        /// </summary>
        /// <param name="result">Reference to Arraylist for SelectedDirectories and Files</param>
        /// <param name="tmp">DIRECTORY information object with CurrentFileAddress already set to file section</param>
        private void SelectFilesFromDirectory(ArrayList result, DIRECTORY tmp)
        {
            // Reading stops at the first record whose tag is not the file info tag, which ends
            // this directory's list; Count only decides whether to read at all.
            if (tmp.Count > 0)
            {
                ITEM item = ReadFileInfoNext();
                if (item != null)
                {
                    // Each ITEM is tied to its directory so the restore path can later be rebuilt
                    // from it.
                    item.Directory = tmp;
                    System.Diagnostics.Debug.Assert(item.Directory == tmp, "FileInfoOwn.Parent==null");

                    while (item != null)
                    {
                        result.Add(item);

                        item = ReadFileInfoNext();
                        if (item != null)
                        {
                            item.Directory = tmp;
                            System.Diagnostics.Debug.Assert(item.Directory == tmp, "FileInfoOwn.Parent==null");
                        }
                    }
                }
                else { _UserReport.ProtocolMessage("Unable to retrieve file list from directory \" " +
                                tmp.DirectoryName + "\" though directory addresses files.", null); }
            }
        }

        /// <summary>
        /// Checks if Current Directory is a real directory with files
        /// </summary>
        /// <param name="adir">current DIRECTORY object</param>
        /// <returns>true if empty</returns>
        private bool IsEmptyDirectory(DIRECTORY adir)
        {
            try
            {
                // A directory counts as non-empty if it or any directory below it holds files.
                // Below means the following records in the chain that are deeper than it; the scan
                // stops at the first record at its own layer or above, or at one that cannot be
                // read. Example: a layer-1 directory with Count 0, followed by a layer-2 one with
                // Count 0 and a layer-3 one with Count 4, is not empty. The scan moves the shared
                // stream.
                if (adir.Count > 0) { return false; }
                else if (adir.NextDirectoryAdress > 0)
                {
                    DIRECTORY next = adir;
                    while (next != null)
                    {
                        next = this.ReadDirectory(next.NextDirectoryAdress);
                        if (next != null)
                        {
                            if (next.Layer > adir.Layer)
                            {
                                if (next.Count > 0) { return false; }
                            }
                            else { next = null; }
                        }
                    }
                    return true;
                }
                else if (adir.Count > 0) { return false; }
                else return true;
            }
            finally
            {
            }
        }



        /// <summary>
        /// Reads the DIRECTORY information on the given position in archive without further checks
        /// </summary>
        /// <param name="position">position in archive where directory object exists</param>
        /// <returns>processed DIRECTORY information</returns>
        public DIRECTORY ReadDirectory(long position)
        {
            long seekspace;
            DIRECTORY tmp = null;
            try
            {
                // The seek is relative to the current position, so the distance to the absolute
                // target is computed first; the seek result confirms that the stream landed on
                // position.
                seekspace = position - ArchiveBase.ResultFile.Position;
                if (ArchiveBase.ResultFile.Seek(seekspace, System.IO.SeekOrigin.Current) == position)
                {
                    if (ArchiveBase._read.PeekChar() != 3)
                    {
                        int guard = 0;
                        while (ArchiveBase._read.PeekChar() != 3)
                        {
                            guard++;
                            if (guard > 3)
                            {
                                break;
                            }
                        }
                    }

                    // Record layout: tag 3, Layer as a byte, next and previous record offsets as
                    // Int64, file count as Int32, name length as Int32, then the name bytes in
                    // Encoding.Default. WriteDirectory and UpdateDirectory write the same layout.
                    byte id = this.ArchiveBase._read.ReadByte();
                    if (id == 3)
                    {
                        tmp = new DIRECTORY();
                        tmp.Layer = this.ArchiveBase._read.ReadByte();
                        tmp.NextDirectoryAdress = this.ArchiveBase._read.ReadInt64();
                        tmp.PrevDirectoryAddress = this.ArchiveBase._read.ReadInt64();
                        tmp.Count = this.ArchiveBase._read.ReadInt32();
                        int tmp_length = this.ArchiveBase._read.ReadInt32();
                        byte[] buffer = new byte[tmp_length];
                        this.ArchiveBase._read.Read(buffer, 0, tmp_length);
                        tmp.DirectoryName = Encoding.Default.GetString(buffer, 0, tmp_length);
                        // The record's own offset is kept so callers can return to it later and
                        // reposition on its file info records.
                        tmp.CurDirectoryAddress = position;
                        return tmp;
                    }
                    else
                    {
                        // Any other tag byte gives null, and that byte has been consumed.
                        return tmp;
                    }
                }
                else throw new Exception("Directory information at " + position.ToString() + " is unreachable.");
            }
            catch (Exception ex)
            {
                // Failures are reported and turned into null, so callers stop their walk instead
                // of having to catch exceptions.
                _UserReport.ProtocolMessage("Error 9x", ex);
                return null;
            }
        }

        /// <summary>
        /// Reads one file info record at the current stream position; returns null when the next
        /// byte is not tag 8 or when the read fails, after logging the failure.
        /// </summary>
        public ITEM ReadFileInfoNext()
        {
            try
            {
                if (ArchiveBase._read.PeekChar() != 8)
                {
                    int guard = 0;
                    while (ArchiveBase._read.PeekChar() != 8)
                    {
                        guard++;
                        if (guard > 3)
                        {
                            break;
                        }
                    }
                }

                // The tag byte is consumed even when it does not match.
                if (ArchiveBase._read.ReadByte().Equals((byte)8))
                {
                    SOURCE source = new SOURCE();
                    ITEM LoadFileInfo = new ITEM(source);

                    // filesegment does not uses sourcedescriptor interface...
                    LoadFileInfo.Source.Position = this.ArchiveBase._read.ReadInt64();
                    // After the tag and the data offset, the layout matches WriteFileInfo:
                    // uncompressed size, compressed size, last write time as DateTime ticks,
                    // attributes as Int32, name length as Int32, then the name in
                    // Encoding.Default.
                    LoadFileInfo.Size = new SIZE(this.ArchiveBase._read.ReadInt64());
                    LoadFileInfo.Size.Compressed = this.ArchiveBase._read.ReadInt64();
                    LoadFileInfo.OriginDateTime = new DateTime(this.ArchiveBase._read.ReadInt64());
                    LoadFileInfo.SetAttributesFromBinary(this.ArchiveBase._read.ReadInt32());
                    int tmp_length = this.ArchiveBase._read.ReadInt32();
                    byte[] buffer = new byte[tmp_length];
                    this.ArchiveBase._read.Read(buffer, 0, tmp_length);
                    // URI holds only the stored file name; the folders come from the ITEM's
                    // directory chain.
                    LoadFileInfo.URI = Encoding.Default.GetString(buffer, 0, tmp_length);
                    return LoadFileInfo;
                }
                else
                {
                    return null;
                }
            }
            catch (Exception ex)
            {
                _UserReport.ProtocolMessage("Error 9x", ex);
                return null;
            }
        }

        /// <summary>
        /// Seeks to an absolute address and reads the file info record there; a seek that misses,
        /// or any error, gives null with a protocol message.
        /// </summary>
        public ITEM ReadFileInfoNext(long address)
        {
            try
            {
                long seekspace = address - ArchiveBase.ResultFile.Position;
                if (ArchiveBase.ResultFile.Seek(seekspace, System.IO.SeekOrigin.Current) == address)
                {
                    return ReadFileInfoNext();
                }
                else
                {
                    _UserReport.ProtocolMessage("Could not read file information from archive. Error 9x", null);
                    return null;
                }
            }
            catch (Exception ex)
            {
                _UserReport.ProtocolMessage("Error 9x", ex);
                return null;
            }
        }

        /// <summary>
        /// Currenlty not used!
        /// </summary>
        /// <param name="StartPos"></param>
        /// <returns></returns>
        [Obsolete("Currenlty 0.52 not used.")]
        public ITEM ReadFileInfo(long StartPos)
        {
            // Works like ReadFileInfoNext(long), except that failures are logged and rethrown
            // instead of returning null.
            try
            {
                long seekspace = StartPos - ArchiveBase.ResultFile.Position;
                if (ArchiveBase.ResultFile.Seek(seekspace, System.IO.SeekOrigin.Current) == StartPos)
                {
                    return ReadFileInfoNext();
                }
                else throw new Exception("FileInformation unreachable at address " + seekspace.ToString());
            }
            catch (Exception ex)
            {
                _UserReport.ProtocolMessage("Error 9x", ex);
                throw;
            }
        }

        /// <summary>
        /// Restores one ITEM to disk. It builds the target path from the item's directory chain and
        /// the destination, and refuses paths outside the base directory. It then asks the user
        /// about an existing file, copies or inflates the data found at Source.Position, and checks
        /// its size. Errors other than AbortException are logged and swallowed, so the caller goes
        /// on with the next file.
        /// </summary>
        public void ReadBinary(ITEM ReadItem, MobiBackupCE.Engine.Core.fsSection section, TORTAZO.Elements.DESTINATION destination,
        MobiBackupCE.Engine.Threads.RestoreThread CEThreadHandler)
     {
            string outputfile = string.Empty;
            string partialfile = null;
            // Stored for Read_File_UnCompressed, which polls it between chunks.
            _CEThreadHandler = CEThreadHandler;
            try
            {
                _CEThreadHandler.SuspendIfNeeded();

                // Relative path made of the folders from the directory chain plus the file name:
                // directories a and b with URI x.txt give a\b\x.txt, and a layer-0 file gives just
                // x.txt.
                string result_directory = this.ResolveDirectoryStructur(ReadItem);
                if (result_directory != string.Empty)
                {
                    result_directory = result_directory + System.IO.Path.DirectorySeparatorChar + ReadItem.URI;
                }
                else { result_directory = ReadItem.URI; }

                // ReadItem.URI gives TORTAZO archived fullpath
                // Original: URI relative to the directory of the section's search pattern
                // NewDirectoryBase: URI as Base of the new destination

                string base_directory = string.Empty;
                // Original roots the path at the section's search pattern directory and
                // NewDirectoryBase at the chosen new destination; NewFileName matches neither case
                // and leaves outputfile empty.
                switch (destination.Destination)
                {
                    case TORTAZO.Elements.DESTINATION.Target.Original:
                        base_directory = section.SearchPattern.DirectoryName;
                        outputfile = System.IO.Path.Combine(base_directory, result_directory);
                        break;

                    case TORTAZO.Elements.DESTINATION.Target.NewDirectoryBase:
                        base_directory = destination.NewDestination;
                        outputfile = System.IO.Path.Combine(base_directory, result_directory);
                        break;
                }

                // Path.Combine returns the second part alone when it is rooted, and ..\ segments
                // can climb upward, so the resolved path is checked against the base. For example,
                // base \Backup with a\..\..\Windows\x resolves to \Windows\x and is rejected.
                if (outputfile.Length > 0 && !IsInsideDirectory(base_directory, outputfile))
                {
                    throw new Exception(ReadItem.GetFileName() + " points outside of the restore directory.");
                }

                bool process_file = true;
                FileInfo fileinfo = new FileInfo(outputfile);

                //Prüfen ob verzeichnis existiert
                DirectoryInfo di = new DirectoryInfo(fileinfo.DirectoryName);
                // Missing folders of the target path are created before the file.
                if (!di.Exists)
                {
                    di.Create();
                }
                // Prüfen ob file existiert
                if (fileinfo.Exists)
                {
                    try
                    {
                        // Check LastPermanenCheck
                        // If not set get one out of the dialog
                        // then do depending on user choice
                        UpdateEventErrArgs args;
                        // Without a remembered choice the user is asked; the suggested answer is
                        // Overwrite when the archived copy is newer than the file on disk,
                        // otherwise Skip.
                        if (LastPermanentUpdateErrorChoiche.Equals(UpdateEventErrArgs.Instructions.None))
                        {
                            args = new UpdateEventErrArgs();
                            args.File1Date = fileinfo.LastWriteTime;
                            args.File2Date = ReadItem.OriginDateTime;
                            args.FileName = fileinfo.Name;
                            if (args.File2Date > args.File1Date) { args.Instruction = UpdateEventErrArgs.Instructions.Overwrite; }
                            else { args.Instruction = UpdateEventErrArgs.Instructions.Skip; }

                            _UserReport.SetProcessType(_UserReport.IOErrorDlg);
                            fsGUIInterfaceEventArgs eargs = args;
                            // The user's answer is read back from args after this call.
                            _UserReport.NotifyBidirectionl(ref eargs);

                            _UserReport.EndProcess();


                            // A permanent answer applies to every later conflict until Refresh is
                            // called.
                            if (args.PermanentChoiche)
                            {
                                LastPermanentUpdateErrorChoiche = args.Instruction;
                            }
                        }
                        else
                        {
                            // With a remembered choice no dialog is shown, and that instruction is
                            // applied directly.
                            args = new UpdateEventErrArgs();
                            args.Instruction = LastPermanentUpdateErrorChoiche;
                        }

                        switch (args.Instruction)
                        {
                            // Cancel ends the whole restore; the catch blocks of this reader
                            // rethrow AbortException.
                            case UpdateEventErrArgs.Instructions.Cancel:
                                throw new AbortException();

                            case UpdateEventErrArgs.Instructions.Overwrite:
                                // The old file is deleted because the output is opened with
                                // CreateNew, which fails on an existing file.
                                fileinfo.Delete();
                                process_file = true;
                                break;

                            case UpdateEventErrArgs.Instructions.Skip:
                                process_file = false;
                                break;

                        }
                    }
                    finally
                    {
                        // Switches the UI back to the progress bar even when the dialog step
                        // threw.
                        _UserReport.UpdateProcessType(_UserReport.ProgressBar);
                    }
                }

                if (process_file)
                {
                    // Source.Position is the offset of the data record, which starts with tag 7 as
                    // written by WriteBinary.
                    ArchiveBase.ResultFile.Position = ReadItem.Source.Position;

                    using (FileStream f = new FileStream(outputfile, FileMode.CreateNew))
                    {
                        // Set only after CreateNew has succeeded, so the catch block never deletes
                        // a file this call did not create.
                        partialfile = outputfile;
                        if (ArchiveBase._read.PeekChar() != 7)
                        {
                            int guard = 0;
                            while (ArchiveBase._read.PeekChar() != 7)
                            {
                                guard++;
                                if (guard > 3)
                                {
                                    break;
                                }
                            }
                        }

                        byte id = this.ArchiveBase._read.ReadByte();

                        if (id == 7)
                        {
                            // A nonzero compressed size marks a deflated entry, and the bytes
                            // consumed by inflate must equal that size; a zero size means the data
                            // is stored raw.
                            if (ReadItem.Size.Compressed > 0)
                            {
                                if (!Read_File_Compress(f, ReadItem).Equals(ReadItem.Size.Compressed))
                                    throw new Exception(ReadItem.GetFileName() + " checksum failed. ErrorCode: x107");
                            }
                            else
                            {
                                Read_File_UnCompressed(ReadItem, f);
                            }
                            f.Flush();
                        }
                        else
                        {
                            // read boost unsauber insbesondere dann, wenn jeweils der letzte Eintrag eines Verzeichnisses
                            // gelesen wird. => wird nur im SelectedDir probiert. 
                            throw new Exception(ReadItem.GetFileName() + " is unreachable (pos=" +
                                ReadItem.Source.Position + ";fpos=" + ArchiveBase.ResultFile.Position.ToString() + "). ErrorCode: x100 Chksum(id) failed.");
                        }

                        // A second check for both paths: the written length must equal the
                        // recorded uncompressed size.
                        if (!ReadItem.Size.UnCompressed.Equals(f.Length))
                        {
                            throw new Exception(ReadItem.GetFileName() + " checksum 2 failed. ErrorCode: x108");
                        }
                        f.Close();
                    }
                    // The file is complete, so a later exception, for example while setting
                    // attributes, leaves it in place.
                    partialfile = null;

                    // Attributes are applied after the stream is closed, through a fresh FileInfo
                    // of the finished file.
                    FileInfo write_back = new FileInfo(outputfile);
                    // Write back Attributes
                    write_back.Attributes = ReadItem.Attributes;
                }
            }
            catch (Exception ex)
            {
                // A file that failed its checks is not left behind half written.
                if (partialfile != null)
                    File.Delete(partialfile);

                if (ReadItem != null)
                {
                    _UserReport.ProtocolMessage("Skiped " + ReadItem.URI + ": Restore Error 8x", ex);
                }
                else { _UserReport.ProtocolMessage("Restore Error 8x", ex); }

                // Only an abort propagates; every other failure ends with the message above, and
                // the restore moves on.
                if (ex is AbortException)
                {
                    throw;
                }

            }
        }

        /// <summary>
        /// Both paths are made absolute, and an empty base is taken as the current directory; the
        /// comparison ignores case.
        /// </summary>
        private static bool IsInsideDirectory(string baseDirectory, string path)
        {
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseDirectory) ? "." : baseDirectory);
            // The separator appended to the root keeps a sibling with a longer name from matching:
            // \Backup\ is not a prefix of \BackupOld\x.
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }
            string full = Path.GetFullPath(path);
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds the folder path of an ITEM by climbing from its directory up to layer 1 with
        /// repeated GetPrevoiusDirectory calls, placing each name in front. Layer 0 is the root and
        /// adds nothing. Example: a layer-3 directory c under b under a starts as \c, becomes \b\c,
        /// then a\b\c; the separator is left off only before the layer-1 name.
        /// </summary>
        private string ResolveDirectoryStructur(ITEM afile)
        {
            try
            {
                // An ITEM without a directory cannot be placed; the selection methods set
                // Directory on every ITEM they return.
                if (afile.Directory == null) { throw new Exception("Please use Select() to get ITEMs are compatible with ResolveDirectoryStructure()."); }

                DIRECTORY result = afile.Directory;

                if (result.Layer > 0)
                {
                    string directory_result;
                    if (result.Layer > 1) { directory_result = System.IO.Path.DirectorySeparatorChar + (result.DirectoryName); }
                    else { directory_result = result.DirectoryName; }

                    byte layer = result.Layer;
                    while (layer > 1)
                    {
                        result = GetPrevoiusDirectory(result);
                        // A missing parent means the chain is broken, and the file cannot be
                        // placed.
                        if (result == null) { throw new Exception("Directory structure broken. Error x9"); }
                        else
                        {
                            if (layer > 2) { directory_result = directory_result.Insert(0, System.IO.Path.DirectorySeparatorChar + result.DirectoryName); }
                            else { directory_result = directory_result.Insert(0, result.DirectoryName); }
                            // The loop continues from the parent's actual layer.
                            layer = result.Layer;
                        }
                    }
                    return directory_result;
                }
                else { return string.Empty; }
            }
            catch { throw; }
        }

        /// <summary>
        /// Copies Size.UnCompressed bytes from the current archive position to output in chunks of
        /// at most C_BUFFSIZE; for example, a file 2.5 buffers long is read as two full chunks and
        /// a half one.
        /// </summary>
        private void Read_File_UnCompressed(ITEM load, FileStream output)
        {
            long len = load.Size.UnCompressed;
            int read = 0;
            byte[] filecash = null;
            try
            {
                while (len > 0)
                {
                    // A pass in which SuspendIfNeeded returns true reads nothing, and the loop
                    // asks again.
                    if (!_CEThreadHandler.SuspendIfNeeded())
                    {
                        if (len > ArchivBaseClass.C_BUFFSIZE) { read = ArchivBaseClass.C_BUFFSIZE; }
                        else { read = Convert.ToInt32(len); }

                        filecash = new byte[read];

                        // A short read means the archive ends inside this entry, so the restore of
                        // this file fails instead of writing a short file.
                        if (ArchiveBase._read.Read(filecash, 0, read) < read)
                            throw new Exception(load.GetFileName() + " ends before its size in the archive. ErrorCode: x108");
                        // With a password set, each chunk is decoded with the same XOREnDecode and
                        // key the writer used to encode it.
                        if (!ArchiveBase._Password.Equals(string.Empty))
                            AlgorithmicHelp.XOREnDecode(filecash, this.ArchiveBase._Key);
                        output.Write(filecash, 0, read);
                        filecash = null;
                        len = len - read;
                    }
                }
            }
            catch
            {
                throw;
            }
            finally
            {
                filecash = null;
            }
        }

        /// <summary>
        /// Inflates an entry into output and returns the number of archive bytes the inflater
        /// consumed, which ReadBinary compares with Size.Compressed.
        /// </summary>
        private long Read_File_Compress(FileStream output, TORTAZO.Elements.ITEM toReadItem)
        {
            // Only Compressed Size matters for inflate
            long result = 0;
            try
            {
                long len = toReadItem.Size.Compressed;

                // Inflate reads through a BackupStream built from the entry's offset and
                // compressed length, and ReadBytesChksum reports how much it consumed.
                using (BackupStream bs = new BackupStream(_ArchiveBase.ResultFile, toReadItem.Source.Position, toReadItem.Size.Compressed))
                {

                    // With a password, its last character cast to a byte is passed to Inflate,
                    // otherwise 0; the writer passes the same value to Deflate.
                    byte passwordbase = 0;
                    if (!_ArchiveBase._Password.Equals(string.Empty))
                        passwordbase = (byte)_ArchiveBase._Password[_ArchiveBase._Password.Length - 1];

                    // Call the inflate routine to read from the archive directly
                    ErrorCode ret = OpenNETCF.Compression.zlibCE.Inflate(bs, output, passwordbase);
                    // Throw Unexpected Exception if result is not OK
                    if (ret != ErrorCode.Ok && ret != ErrorCode.StreamEnd)
                        throw new Exception("Unable to inflate data stream (I/O error no " + ret.ToString() + ").");
                    // Store Bytes actually read by inflate function
                    result = bs.ReadBytesChksum;
                    bs.Close();                   
                }
            }
            catch
            {
                throw;
            }
            return result;
        }

        /// <summary>
        /// Remembered overwrite answer for existing files; None means the user is asked at the next
        /// conflict.
        /// </summary>
        private UpdateEventErrArgs.Instructions LastPermanentUpdateErrorChoiche = UpdateEventErrArgs.Instructions.None;
        /// <summary>
        /// Clears the remembered answer, so the next existing file brings up the dialog again.
        /// </summary>
        public void Refresh()
        {
            this.LastPermanentUpdateErrorChoiche = UpdateEventErrArgs.Instructions.None;
        }

    }

    #endregion

}
