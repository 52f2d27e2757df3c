/*
 * Archives one source folder tree through an ArchivIOWriter and links the written directory blocks
 * into a chain. Archive stores the root folder, collects every subfolder depth-first into a queue
 * with GatheringDirectoryTree, then stores each queued folder with StoreDirectoryBlock.
 * StoreDirectoryBlock filters the folder's files, writes their data, works out the folder's layer
 * and writes a directory block followed by its file headers. Each new block is linked to the
 * previous one through LastDirectory, the last block gets a forward address of 0, and the first
 * block's address is returned as the entry point. SetArchiveIO and UserReport must be set before
 * Archive runs; GetFirstDirectory and GetNextDirectory are an iterator marked obsolete that shares
 * TopDirectories.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using System.IO;
using MobiBackupCE.Engine.Abstracts;
using MobiBackupCE.Engine.Core;
using TORTAZO.Elements;

namespace MobiBackupCE
{
	#region DirectoryLayerManagement

	/// <summary>
	/// Directory managment
	/// </summary>
    public class DirectoryLayerManagement : fsDirectoryManager
    {
        /// <summary>
        /// Recursively read directory
        /// </summary>
        public bool GatheringDirectoryTree(PATTERN searchbase)
        {

            // Fills the shared queue in depth-first pre-order, so a root with folders A (holding
            // A1 and A2) and B yields A, A1, A2, B. Returns true only when the cancel event was
            // signaled during the walk.
            TopDirectories = GetDirectories(searchbase.DirectoryName);
            SubdirectoriesToProcess = new Queue<string>();

            foreach (string topdir in TopDirectories)
            {
                // Exclusions are compared with the full paths returned by GetDirectories, and only
                // at this top level. An excluded folder is skipped together with its whole
                // subtree, while deeper folders are never checked.
                if (searchbase.Exclusions != null && searchbase.Exclusions.Contains(topdir))
                    continue;

                SubdirectoriesToProcess.Enqueue(topdir);

                string[] subdirs = GetDirectories(topdir);
                if(PushToQueue(subdirs))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Enqueues each folder and then recurses into its subfolders, so the recursion depth
        /// equals the tree depth. The cancel event is polled before every folder, and a true result
        /// unwinds all levels at once.
        /// </summary>
        private bool PushToQueue(string[] newSubDirs)
        {
            foreach(string s in newSubDirs)
            {
                if(this.UserReport.WasCanceled!=null)
                    if (this.UserReport.WasCanceled.WaitOne(0, false))
                        return true;

                if (s != null)
                {

                    SubdirectoriesToProcess.Enqueue(s);
                    if (PushToQueue(GetDirectories(s)))
                        return true;

                }
            }
            return false;
        }

        // A folder that cannot be listed has no subfolders to gather; CheckDirectoryAccess reports and skips it.
        private static string[] GetDirectories(string dirname)
        {
            try { return Directory.GetDirectories(dirname); }
            catch { return new string[0]; }
        }

        /// <summary>
        /// Filled by GatheringDirectoryTree and only enumerated by Archive, never dequeued, so its
        /// Count serves as the progress maximum.
        /// </summary>
        private Queue<string> SubdirectoriesToProcess;
        private int TopDirCounter = 0;
        /// <summary>
        /// Holds the addresses of the layer-one folder blocks and is cleared at the start of each
        /// Archive. It is null until Archive first runs, and LayerIndex returns it as it is.
        /// </summary>
        private ArrayList LayerOneIndex;
        /// <summary>
        /// Set by Archive. WriteBinaryFileList polls it for every file, so that method can only run
        /// after Archive has assigned it.
        /// </summary>
        private SuspendableThread _CEThreadHandler = null;

        /// <summary>
        /// Holt das erste Verzeichnis
        /// </summary>
        /// <param name="searchbase"></param>
        /// <returns></returns>
        [Obsolete("Verwende DM6")]
        public DIRECTORY GetFirstDirectory(PATTERN searchbase)
        {
            try
            {

                // Any failure here, including a missing source folder, is logged and yields null
                // instead of throwing.
                TopDirectories = Directory.GetDirectories(searchbase.DirectoryName);
                CurrentSubDirectories = new ArrayList();

                if (TopDirectories.Length > 0)
                {
                    // Starts one before the first entry because GetNextTopDirectory increments
                    // before it reads.
                    CurrentTopIndex = -1;
                    return GetNextTopDirectory();
                }
                else
                    return null;
            }
            catch (Exception e)
            {
                if (searchbase != null)
                    this._UserReport.ProtocolMessage("Error while read from source directory " + searchbase.DirectoryName, e);
                else
                    this._UserReport.ProtocolMessage("", e);
                return null;
            }
        }
        /// <summary>
        /// Shared by GatheringDirectoryTree and the iterator; each assignment replaces the list the
        /// other one built.
        /// </summary>
        private string[] TopDirectories;
        /// <summary>
        /// Index into TopDirectories; it equals the array length once the root level is exhausted
        /// (see EndOfRoot).
        /// </summary>
        private int CurrentTopIndex;
		/// <summary>
		/// Used as a stack of DIRSTRUCT entries. The last entry is the list currently being walked,
		/// and a folder with subfolders pushes a new entry, which gives a depth-first order.
		/// </summary>
		ArrayList CurrentSubDirectories;

        /// <summary>
        /// Nächstes Top Directory holen
        /// </summary>
        [Obsolete("Verwende DM6")]
        private DIRECTORY GetNextTopDirectory()
        {
            try
            {

                CurrentTopIndex += 1;
                TopDirCounter++;

                //Check wether the directory access exists or it not
                DIRECTORY dir = null;
                // Skips top folders that no longer exist or cannot be listed. If all remaining
                // ones fail, the loop stops at EndOfRoot and null is returned, which marks the end
                // of the tree.
                while (dir == null && !EndOfRoot)
                {
                    dir = CheckDirectoryAccess(TopDirectories[CurrentTopIndex]);
                    if (dir == null)
                        CurrentTopIndex += 1;
                }

                //Yes, read all subdirs from here
                if (dir != null)
                {
                    try
                    {
                        if (dir.SubDirs.Length > 0)
                        {
                            DIRSTRUCT pdir = new DIRSTRUCT(dir.SubDirs);
                            CurrentSubDirectories.Add(pdir);
                            // The subfolder names now live on the stack, so they are dropped from
                            // the returned object.
                            dir.SubDirs = null;
                        }
                    }
                    catch (Exception dirEx)
                    {
                        this._UserReport.ProtocolMessage("", dirEx);
                    }
                }

                return dir;
            }
            catch (Exception e)
            {
                this._UserReport.ProtocolMessage("", e);
                return null;
            }
        }
        private TORTAZO.Elements.DIRECTORY LastDirectory;
        MobiBackupCE.Engine.Core.ArchivIOWriter _Io = null;

		/// <summary>
		/// Holt das nächste Verzeichnis
		/// </summary>
		[Obsolete("Verwende DM6")]
		public DIRECTORY GetNextDirectory()
        {

            // Requires GetFirstDirectory to have created the stack first.
            if (CurrentSubDirectories == null)
                throw new Exception("Please invoke GetFirstDirectory() first!");

            try
            {

                DIRECTORY dir = null;

                //Second Part, now read all other sub directories
                if (CurrentSubDirectories.Count > 0)
                {
                    // Advances through the list on top of the stack until a folder is accessible;
                    // inaccessible entries are consumed without being returned.
                    DIRSTRUCT pdir = (DIRSTRUCT)CurrentSubDirectories[CurrentSubDirectories.Count - 1];
                    while (dir == null && !pdir.EndOfDirList)
                    {
                        dir = CheckDirectoryAccess(pdir.DirList[pdir.CurrentIndex]);
                        pdir.CurrentIndex++;
                    }

                    // The finished list is removed before a child list may be pushed, so the stack
                    // never keeps an exhausted level.
                    if (pdir.EndOfDirList)
                        CurrentSubDirectories.Remove(pdir);

                    // When every remaining entry of that list was inaccessible, the call repeats
                    // on the next stack level or, once the stack is empty, moves on to the next
                    // top folder.
                    if (dir == null)
                        return GetNextDirectory();

                    if (dir.SubDirs.Length > 0)
                    {
                        DIRSTRUCT pNewdir = new DIRSTRUCT(dir.SubDirs);
                        CurrentSubDirectories.Add(pNewdir);
                        dir.SubDirs = null;
                    }
                    return dir;
                }

                //OK, end of first layer of root, start again at next directory of root
                dir = GetNextTopDirectory();
                return dir;
            }
            catch (Exception e)
            {
                this._UserReport.ProtocolMessage("", e);
                return null;
            }
        }

        /// <summary>
        /// Prüft den Zugriff auf ein Verzeichnis und liest dessen Unterverzeichnisse
        /// </summary>
        /// <param name="dirname"></param>
        /// <returns></returns>
        private DIRECTORY CheckDirectoryAccess(string dirname)
        {
            // Returns the full name and the subfolder names, with CountDirs set from them. Returns
            // null when the folder does not exist or listing fails, and a listing failure is
            // logged as access denied. Archive relies on this both as an access test and to learn
            // CountDirs for the empty-folder check.
            try
            {
                DirectoryInfo info = new DirectoryInfo(dirname);
                if (info.Exists)
                {
                    DIRECTORY dir = new DIRECTORY();
                    dir.DirectoryName = info.FullName;
                    dir.SubDirs = Directory.GetDirectories(info.FullName);
                    if (dir.SubDirs != null)
                        dir.CountDirs = dir.SubDirs.Length;
                    return dir;
                }
                return null;
            }
            catch (Exception e)
            {
                this._UserReport.ProtocolMessage("Access denied: " + dirname, null);
                this._UserReport.ProtocolMessage("", e);
                return null;
            }
        }

        /// <summary>
        /// Setzt den relativen Namen und die Ebene eines Verzeichnisses
        /// </summary>
        /// <param name="dir"></param>
        /// <param name="origin"></param>
        private void Relative(ref DIRECTORY dir, string origin)
        {
            // Turns the full path into the leaf name plus a layer, counted as separators below
            // origin. Example: origin \My Documents and folder \My Documents\A\B give \A\B, which
            // has two separators, so layer 2 and name B; the origin itself gives an empty path and
            // layer 0. When origin is \, the full path is counted as it is, so \A is layer 1.
            string relativePath = string.Empty;
            if (!origin.Equals("\\"))
                relativePath = dir.DirectoryName.Replace(origin, "");
            else
                relativePath = dir.DirectoryName;

            if (relativePath.Equals("\\"))
                relativePath = string.Empty;

            byte layer = 0;
            try
            {
                foreach (char c in relativePath)
                {
                    if (c == Path.DirectorySeparatorChar)
                        layer++;
                }

                DirectoryInfo info = new DirectoryInfo(dir.DirectoryName);
                dir.DirectoryName = info.Name;
                dir.Layer = layer;
            }
            catch (Exception e)
            {
                this._UserReport.ProtocolMessage("", e);
                // A path that cannot be handled is replaced by a tick-based name at layer 1, so
                // the block can still be written.
                dir.DirectoryName = "RECOVERY_" + DateTime.Now.Ticks.ToString();
                dir.Layer = 1;
                this._UserReport.ProtocolMessage("Recovery directory: \\" + dir.DirectoryName, null);
            }
        }

		/// <summary>
		///  Holt einen Index über die erste Schicht eines Verzeichnisses
		/// </summary>
		public ArrayList LayerIndex
        {
            get
            {
                return LayerOneIndex;
            }
        }

        /// <summary>
        /// Archiviere die Daten
        /// </summary>
        public long Archive(PATTERN searchbase, ref long OriginalSize, SuspendableThread CEThreadHandler, ref bool wasCanceld)
        {

            // OriginalSize becomes the sum of the uncompressed sizes of all files written, added
            // up folder by folder. Returns the address of the first directory block this instance
            // wrote, or -1 when none was written; failures are logged and rethrown.
            OriginalSize = 0;
            long OriginalSizeDirectory = 0;
            wasCanceld = false;
            _CEThreadHandler = CEThreadHandler;

            try
            {
                if (LayerOneIndex != null)
                    LayerOneIndex.Clear();
                else
                    LayerOneIndex = new ArrayList();

                // A true result from SuspendIfNeeded makes the code skip a step, and the same
                // check recurs before each stage below.
                if (!CEThreadHandler.SuspendIfNeeded())
                    _UserReport.Notify(Elements.Reportselector.EnumReport.processes, 2, 0);

                // The root block is built from the search path itself, while CheckDirectoryAccess
                // only tests that the folder can be listed. Its layer of 0 ensures this block is
                // written even when the folder is empty.
                DIRECTORY directory = new DIRECTORY();
                directory.DirectoryName = searchbase.DirectoryName;

                if (CheckDirectoryAccess(searchbase.DirectoryName)!=null)
                    if(!CEThreadHandler.SuspendIfNeeded())
                        wasCanceld = StoreDirectoryBlock(ref directory, searchbase, ref OriginalSizeDirectory);

                OriginalSize += OriginalSizeDirectory;

                if(this.UserReport.WasCanceled!=null)
                    if (this.UserReport.WasCanceled.WaitOne(0, false))
                        wasCanceld = true;

                if (searchbase.Recursive && !wasCanceld && !CEThreadHandler.SuspendIfNeeded())
                {
                    // The matching notification in the finally block is sent even if gathering
                    // throws.
                    this._UserReport.Notify(false, -1, -1);
                    try
                    {
                        wasCanceld = this.GatheringDirectoryTree(searchbase);
                    }
                    finally
                    {
                        this._UserReport.Notify(true, -1, -1);
                    }

                    IEnumerator dirEnum = this.SubdirectoriesToProcess.GetEnumerator();
                    DIRECTORY subDir = null;
                    int i = 0;
                    _UserReport.Notify(Elements.Reportselector.EnumReport.processes, this.SubdirectoriesToProcess.Count, i);
                    // i counts the queued entries processed so far and is reported against the
                    // queue Count, for example 3 of 40.
                    while (dirEnum.MoveNext() && !wasCanceld)
                    {
                        if (dirEnum.Current is string && !CEThreadHandler.SuspendIfNeeded())
                        {
                            i++;
                            subDir = CheckDirectoryAccess((string)dirEnum.Current);

                            if (subDir != null && !CEThreadHandler.SuspendIfNeeded())
                            {
                                wasCanceld = StoreDirectoryBlock(ref subDir, searchbase, ref OriginalSizeDirectory);
                                OriginalSize += OriginalSizeDirectory;

                                // Records the address WriteDirectory returned for this block.
                                // Later linking overwrites NextDirectoryAdress, but the boxed long
                                // already in the list keeps this value.
                                if (subDir.Layer == 1)
                                   LayerOneIndex.Add(subDir.NextDirectoryAdress);

                                if (this.UserReport.WasCanceled != null)
                                    if (this.UserReport.WasCanceled.WaitOne(0, false))
                                    {
                                        wasCanceld = true;
                                        break;
                                    }

                                _UserReport.Notify(Elements.Reportselector.EnumReport.processes, this.SubdirectoriesToProcess.Count, i);
                                if (wasCanceld)
                                    break;

                            }
                        }
                    }
                }

                // Closes the chain by giving the last block a forward address of 0.
                SetFinallyDirectoryAddress();
                UserReport.Notify(Elements.Reportselector.EnumReport.progress, 100, 100);
                _UserReport.Notify(Elements.Reportselector.EnumReport.processes, 2,2);
                return EntryPointAddress;
            }
            catch (Exception e)
            {
                this._UserReport.ProtocolMessage(e.Message, null);
                throw;
            }
        }

        /// <summary>
        /// Speichert einen Verzeichnisblock mit TORTAZO Header
        /// </summary>
        /// <param name="dir"></param>
        /// <param name="searchpattern"></param>
        /// <param name="OriginalSize"></param>
        private bool StoreDirectoryBlock(ref DIRECTORY dir, PATTERN searchpattern, ref long OriginalSize)
        {
            // Returns true when the cancel event fired while this folder's files were being
            // written.
            bool wasCanceld = false;
            string[] fileNames;

            try
            {

					//Show report
					this.UserReport.Notify(dir, 0, 0);

                    //Get the filenames
                    fileNames = FilterFiles(dir.DirectoryName, searchpattern);

                    //Write files, read from filenames, write them to destination
                    wasCanceld = this.WriteBinaryFileList(fileNames, ref OriginalSize);

                    // Count is the number of filtered names, including files skipped later.
                    // Relative runs only after the files are read because it shortens
                    // DirectoryName to the leaf name, and it must run before the block is written
                    // so that Layer is set.
                    dir.Count = fileNames.Length;
                    Relative(ref dir, searchpattern.DirectoryName);

                    // A non-root folder with no written files and no subfolders gets no block at
                    // all; for example, a layer-2 folder holding only a .tortazo file is left out.
                    if (this.FileInfosToWrite.Count == 0 && dir.CountDirs == 0)
                        if (!dir.Layer.Equals((byte)0))
                            return wasCanceld;

                    // Even after a cancel, the files already written still get their block and
                    // headers here.
                    WriteDirectroyAndFileHeader(ref dir);

            }
            catch
            {
                throw;
            }
            return wasCanceld;
        }

        /// <summary>
        /// Patterns are separated by semicolons and empty ones are ignored, so "*.doc;*.txt;" runs
        /// two searches. A pattern that fails is logged and counts as no match. Any other failure,
        /// such as a null StrPattern, is logged and replaced by an "Invalid search criteria"
        /// exception that ends the whole Archive.
        /// </summary>
        private string[] FilterFiles(string dirname, PATTERN searchpattern)
        {

            try
            {
                string[] patterns = searchpattern.StrPattern.Split(';');
                object[] FilterResults = new object[patterns.Length];
                string[] resultArray = null;
                int i = 0;
                long CountFileEntries = 0;

                foreach (string pattern in patterns)
                {
                    if (!pattern.Equals(string.Empty))
                    {
                        try
                        {
                            resultArray = Directory.GetFiles(dirname, pattern);
                        }
                        catch (Exception e)
                        {
                            resultArray = new string[0];
                            _UserReport.ProtocolMessage("Pattern " + pattern + " skipped in " + dirname, e);
                        }
                        finally
                        {
                            // Results fill the slots in order; the slots left for empty patterns
                            // stay null and are skipped when merging.
                            FilterResults[i] = resultArray;
                            CountFileEntries += resultArray.Length;
                            i += 1;
                        }
                    }
                }
                // Holds the total number of matches across all patterns, duplicates included.
                resultArray = new string[CountFileEntries];

                i = 0;
                foreach (object o in FilterResults)
                {
                    if (o != null)
                    {
                        string[] tmpStr = (String[])o;
                        tmpStr.CopyTo(resultArray, i);
                        i += tmpStr.Length;
                    }
                }

                SortFileName sorting = new SortFileName();
                Array.Sort(resultArray, sorting);

                // A file matched by several patterns is archived once.
                List<string> unique = new List<string>();
                // Keeps the first occurrence in sorted order. The comparison is ordinal and
                // case-sensitive, so names that differ only in case are both kept.
                HashSet<string> seen = new HashSet<string>();
                foreach (string file in resultArray)
                    if (seen.Add(file)) unique.Add(file);
                return unique.ToArray();

            }
            catch (Exception e)
            {
                _UserReport.ProtocolMessage("", e);
                throw new Exception("Invalid search criteria. Could not apply search filter.");
            }

        }

        /// <summary>
        /// True once CurrentTopIndex has moved just past the last top folder.
        /// </summary>
        private bool EndOfRoot
        {
            get
            {
                return CurrentTopIndex == TopDirectories.Length;
            }
        }

        #region Secons level, write files based on directory information

        /// <summary>
        /// Writes each file's data through _Io.WriteBinary and queues its ITEM in FileInfosToWrite
        /// for the header pass. Returns true when canceled, and OriginalSize restarts at 0 on every
        /// call.
        /// </summary>
        private bool WriteBinaryFileList(string[] files, ref long OriginalSize)
        {
            OriginalSize = 0;

            if (files.Length == 0)
                return false;

            long TotalAmout = 0;

            foreach (string s in files)
            {
                TotalAmout += new FileInfo(s).Length;
            }

            // The progress maximum is the total byte length clamped to int.MaxValue, so 3 GB of
            // files reports int.MaxValue.
            UserReport.Notify(Elements.Reportselector.EnumReport.progress, System.Convert.ToInt32(Math.Min(TotalAmout, int.MaxValue)), 0);

            foreach (string filename in files)
            {

                try
                {

                    FileInfo fi = new FileInfo(filename);
                    TORTAZO.Elements.ITEM item = new TORTAZO.Elements.ITEM(fi);
                    try
                    {
                        if (!_CEThreadHandler.SuspendIfNeeded())
                        {
                            UserReport.Notify(item, -1, -1);

                            // Files with the .tortazo extension, compared case-insensitively, are
                            // not packed into the archive.
                            if (!fi.Extension.ToLower().Equals(".tortazo"))
                            {
                                // Size is reset before writing, and the uncompressed size added
                                // below is read back from the item after WriteBinary.
                                item.Size = new SIZE(0);
                                _Io.WriteBinary(ref item);
                                
                                this.FileInfosToWrite.Add(item);

                                OriginalSize += item.Size.UnCompressed;
                            }
                            else
                                UserReport.ProtocolMessage("Skiped archive file " + fi.Name, null);

                            if (this.UserReport.WasCanceled != null)
                                if (this.UserReport.WasCanceled.WaitOne(0, false))
                                    return true;
                        }
                    }
                    catch
                    {
                        // Sets the item's source position to -1 before the error leaves this file.
                        item.Source.Position = -1;
                        throw;
                    }
                }
                catch (Exception e)
                {
                    // An AbortException stops the whole run; any other error skips only this file
                    // after it is logged.
                    if (e is MobiBackupCE.Engine.Core.AbortException)
                        throw;

                    this._UserReport.ProtocolMessage("Filename = " + filename + " , skipped.", null);
                    this._UserReport.ProtocolMessage("", e);
                }
            }
            return false;
        }
        /// <summary>
        /// Set by the first block this instance writes and never reset afterwards.
        /// </summary>
        private long EntryPointAddress = -1;

        /// <summary>
        /// Setzt die Adressierung für eine Directroy
        /// </summary>
        /// <param name="directory"></param>
        /// <param name="CurrentPosition"></param>
        private void SetNextDirectoryAdress(ref TORTAZO.Elements.DIRECTORY directory, long CurrentPosition)
        {

            try
            {
                // Each block's NextDirectoryAdress first holds the address WriteDirectory returned
                // for it. The previous block's old value, which is its own address, is kept; its
                // forward link is set to the new address and it is rewritten in place by
                // UpdateDirectory, and the old value becomes the new block's backward link.
                // Example: blocks at 100 and 250 end up with 100 linking forward to 250, and 250
                // recording 100 as its previous address.
                directory.NextDirectoryAdress = CurrentPosition;

                if (LastDirectory != null)
                {
                    long oldadress = LastDirectory.NextDirectoryAdress;
                    LastDirectory.NextDirectoryAdress = CurrentPosition;
                    _Io.UpdateDirectory(LastDirectory, oldadress);
                    directory.PrevDirectoryAddress = oldadress;
                    LastDirectory = directory;
                }

            }
            catch(Exception ex)
            {
                _UserReport.ProtocolMessage("", ex);
                throw;
            }
        }

        private void SetFinallyDirectoryAddress()
        {
            try
            {
                // No directory block was written when the source directory could not be read.
                if (LastDirectory == null)
                    return;

                // The last block's own address is kept so UpdateDirectory can rewrite the block at
                // that position with a forward link of 0.
                long oldadress = LastDirectory.NextDirectoryAdress;
                LastDirectory.NextDirectoryAdress = 0;
                _Io.UpdateDirectory(LastDirectory, oldadress);
            }
            catch (Exception ex)
            {
                _UserReport.ProtocolMessage("", ex);
                throw;
            }
        }

        /// <summary>
        /// Holds the ITEMs written by WriteBinaryFileList that still need their headers; it is
        /// emptied after each block.
        /// </summary>
        private ArrayList FileInfosToWrite = new ArrayList();

        /// <summary>
        /// The first block becomes LastDirectory without linking, since nothing comes before it,
        /// while later blocks are written and then linked. The file headers always follow directly
        /// after their directory block.
        /// </summary>
        private void WriteDirectroyAndFileHeader(ref TORTAZO.Elements.DIRECTORY currentDirectroy)
        {
            try
            {
                if (LastDirectory != null)
                {
                    currentDirectroy.NextDirectoryAdress = _Io.WriteDirectory(currentDirectroy);
                    SetNextDirectoryAdress(ref currentDirectroy, currentDirectroy.NextDirectoryAdress);
                }
                else
                {
                    LastDirectory = currentDirectroy;
                    currentDirectroy.NextDirectoryAdress = _Io.WriteDirectory(currentDirectroy);

                    if (this.EntryPointAddress == -1)
                        this.EntryPointAddress = currentDirectroy.NextDirectoryAdress;
                }

                foreach (TORTAZO.Elements.ITEM item in this.FileInfosToWrite)
                    _Io.WriteFileInfo(item);
                this.FileInfosToWrite.Clear();

            }
            catch (Exception ex)
            {
                _UserReport.ProtocolMessage("", ex);
                throw;
            }
        }


        #endregion

		#region Set fsReport IO and Subdir for loaded structure

		/// <summary>
		/// Must be called before Archive, because every write and update goes through this writer.
		/// </summary>
		public void SetArchiveIO(ArchivIOWriter io)
		{
			_Io = io;
		}

		/// <summary>
		/// Must be set before any method runs, since progress, protocol messages and the cancel
		/// event all come from it.
		/// </summary>
		fsReport _UserReport;
		public fsReport UserReport
		{
			get
			{
				return _UserReport;
			}
			set
			{
				_UserReport = value;
			}
		}


		#endregion

	}
	#endregion
}
