/*
 * Writes TORTAZO archive records, each method except UpdateDirectory first calling
 * ArchiveBase.JumptoEOF. WriteBinary writes a data record: tag 7 followed by the file content,
 * either raw with optional XOR encoding or deflated. It stores the record offset and the sizes in
 * the ITEM, and WriteFileInfo then writes the tag 8 record that points to that data.
 * WriteDirectory writes a tag 3 record and returns its offset, which UpdateDirectory can later
 * overwrite in place. The byte layouts match what TORTAZOArchiveIOReader reads back.
 */
using System;
using System.IO;
using System.Collections;
using System.Text;
using MobiBackupCE.Engine.Core;
using TORTAZO.Elements;
using OpenNETCF.Compression;
using MobiBackupCE.Engine.Abstracts;


namespace MobiBackupCE.Engine.IO
{
    /// <summary>
    /// This Class provides functionality to write TORTAZO structured archives
    /// </summary>
    public class TORTAZOArchiveIOWriter : ArchivIOWriter
    {
        #region private members

        /// <summary>
        /// Archive whose stream and writer every method uses; it must be set before use, as must
        /// _UserReport below, which receives progress, messages and error dialogs.
        /// </summary>
        private ArchivBaseClass _ArchiveBase;
        private MobiBackupCE.fsReport _UserReport;


        /// <summary>
        /// Copies the whole source stream into the archive in chunks of at most C_BUFFSIZE,
        /// XOR-encoding each chunk when a password is set and reporting each chunk's byte count as
        /// progress.
        /// </summary>
        private void Write_File_UnCompressed(FileStream f)
        {
            long len = f.Length;
            int read;
            byte[] filecash = null;

            try
            {
                // One buffer serves all chunks; of the last, shorter chunk only the bytes read are
                // written.
                filecash = new byte[ArchivBaseClass.C_BUFFSIZE];
                while (len > 0)
                {
                    // Wenn <C_BUFFSIZE entsprechend neue Dimension setzen um nicht über Ende des Archives hinauszuschreiben
                    // da Write_File_Uncompressed nicht exakt gelesene Bytes überprüft.
                    if (len > ArchivBaseClass.C_BUFFSIZE) { read = ArchivBaseClass.C_BUFFSIZE; }
                    else { read = Convert.ToInt32(len); }
                    len = len - read;
                    f.Read(filecash, 0, read);
                    if (!_ArchiveBase._Password.Equals(string.Empty))
                        AlgorithmicHelp.XOREnDecode(filecash, this._ArchiveBase._Key);
                    _ArchiveBase._write.Write(filecash, 0, read);
                    _UserReport.Notify(1, -1, read);
                }
                _ArchiveBase._write.Flush();
            }
            finally
            {
                filecash = null;
            }
        }

        /// <summary>
        /// Deflates the source into the archive at the current position and stores the number of
        /// archive bytes this added in current.Size.Compressed.
        /// </summary>
        private void Write_File_Compress(ref TORTAZO.Elements.ITEM current, FileStream f)
        {
            try
            {
                // Level 5 applies to every mode other than Fast (3) and Best
                // (C_BEST_COMPRESS_LEVEL).
                int level = 5;
                switch (_ArchiveBase._Mode)
                {
                    case ArchivBaseClass.Compression.Fast:
                        level = 3;
                        break;
                    case ArchivBaseClass.Compression.Best:
                        level = ArchivBaseClass.C_BEST_COMPRESS_LEVEL;
                        break;
                }

                long pos = _ArchiveBase.ResultFile.Position;

                // This byte must match what Read_File_Compress passes to Inflate: the last
                // password character, or 0 without a password.
                byte passwordbase = 0;
                if (!_ArchiveBase._Password.Equals(string.Empty))
                    passwordbase = (byte)_ArchiveBase._Password[_ArchiveBase._Password.Length - 1];


                    OpenNETCF.Compression.ErrorCode ret = OpenNETCF.Compression.zlibCE.Deflate(
                        f, _ArchiveBase.ResultFile, level, passwordbase, this.DeflateProgressCallBack);

                    // The size is measured after flushing so buffered output counts: position 1000
                    // before and 1600 after gives a Compressed size of 600.
                    _ArchiveBase.ResultFile.Flush();
                    current.Size.Compressed = _ArchiveBase.ResultFile.Position - pos;
                    if (ret != ErrorCode.Ok && ret != ErrorCode.StreamEnd)
                        throw new Exception("Unable to deflate data stream (I/O error no " + ret.ToString() + ").");
                    // UnCompressed was set from the FileInfo length by WriteBinary, and the stream
                    // length must still agree with it.
                    if (current.Size.UnCompressed != f.Length)
                        throw new Exception("WRITE_COMPRESS_1 checksum failed: decompressed size mismatched. ErrorCode: x107");

                }    
            catch (Exception ex)
            {
                // Every error is rethrown as a plain Exception whose message starts with the file
                // name, and WriteBinary then offers it to the user.
                throw new Exception(current.GetFileName() + ":" + ex.Message);
            }
        }

        #endregion


 
        /// <summary>
        /// Deflate reports progress with the byte count boxed in sender; a sender that is not an
        /// int would throw here.
        /// </summary>
        private void DeflateProgressCallBack(object sender, EventArgs e)
        {
            _UserReport.Notify(1, -1, (int)sender);
        }

        #region public methods

        /// <summary>
        /// Writes one file's data record and records where it starts and how large it is; the
        /// archive file itself is never copied into itself. On failure the user chooses Retry,
        /// which repeats the whole attempt including JumptoEOF, Skip, or Abort, which throws
        /// AbortException.
        /// </summary>
        public void WriteBinary(ref TORTAZO.Elements.ITEM towrite)
        {
            // The file's full path is compared case-insensitively with the archive stream's name.
            if (towrite._FileInfo.FullName.ToLower().Equals(this.ArchiveBase.ResultFile.Name.ToLower()))
            {
                _UserReport.ProtocolMessage("Skiped archive file " + ArchiveBase.ResultFile.Name,
                    null);
                return;
            }
            while (true)
            {
                try
                {
                    ArchiveBase.JumptoEOF();

                    using (FileStream f = new FileStream(towrite._FileInfo.FullName, FileMode.Open, FileAccess.Read))
                    {
                        // Source.Position is the offset of the tag byte, where the reader seeks
                        // before checking for tag 7.
                        towrite.Source.Position = ArchiveBase.ResultFile.Position;
                        // The uncompressed size is fixed here, before the copy, and
                        // Write_File_Compress checks it against the open stream.
                        towrite.Size.UnCompressed = towrite._FileInfo.Length;
                        _ArchiveBase._write.Write((byte)7);

                        switch (_ArchiveBase._Mode)
                        {
                            case ArchivBaseClass.Compression.None:
                                Write_File_UnCompressed(f);
                                break;
                            default:
                                    Write_File_Compress(ref towrite, f);
                                break;
                        }
                        f.Close();
                    }
                    break;
                }
                catch (Exception ex)
                {
                    // Need try finally in try to ensure UpdateProcessType is called in case of retry continue
                    try
                    {
                        _UserReport.ProtocolMessage("", ex);

                        EventErrArgs args; // needed after try statement
                        // With no remembered choice, the error dialog asks the user.
                        if (LastPermanentIOErrorChoiche.Equals(EventErrArgs.Instruction.None))
                        {
                            _UserReport.SetProcessType(_UserReport.IOErrorDlg);
                            args = new EventErrArgs(ex);
                            fsGUIInterfaceEventArgs eargs = args;
                            _UserReport.NotifyBidirectionl(ref eargs);
                            _UserReport.EndProcess();

                            // Retry is never remembered, so a permanent choice can't repeat a
                            // failing file over and over without asking.
                            if (args.PermanentChoiche && args.Instr != EventErrArgs.Instruction.Retry)
                            {
                                this.LastPermanentIOErrorChoiche = args.Instr;
                            }
                        }
                        else
                        {
                            // we can have only three cases:_PermantenCheck with Abort, Skip or Try Again
                            args = new EventErrArgs(null);
                            args.Instr = LastPermanentIOErrorChoiche;
                        }

                        switch (args.Instr)
                        {
                            case EventErrArgs.Instruction.Retry:
                                // Force Retry
                                continue;

                            case EventErrArgs.Instruction.Skip:
                                // WriteFileInfo writes a record only when Source.Position is above
                                // 0, so -1 keeps the skipped file out of the archive's file list.
                                towrite.Source.Position = -1; // mark as erroniuse
                                break;

                            case EventErrArgs.Instruction.Abort:
                                _UserReport.ProtocolMessage("Operation canceld by user.", null);
                                throw new AbortException();
                        }
                    }
                    finally
                    {
                      _UserReport.UpdateProcessType(_UserReport.ProgressBar);

                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Writes a directory record in the reader's layout (tag 3, layer, next and previous
        /// offsets, file count, name length, name) and returns the offset where it starts; errors
        /// are logged and rethrown.
        /// </summary>
        public long WriteDirectory(DIRECTORY directory)
        {
            long retval = -1;
            try
            {
                this.ArchiveBase.JumptoEOF();

                retval = _ArchiveBase._write.BaseStream.Position;

                _ArchiveBase._write.Write((Byte)3);
                _ArchiveBase._write.Write(directory.Layer);
                _ArchiveBase._write.Write(directory.NextDirectoryAdress);
                _ArchiveBase._write.Write(directory.PrevDirectoryAddress);
                _ArchiveBase._write.Write(directory.Count);
                _ArchiveBase._write.Write(directory.NameLen);
                // Exactly NameLen bytes of the Encoding.Default name are written, so NameLen must
                // equal that encoded length.
                _ArchiveBase._write.Write(Encoding.Default.GetBytes(directory.DirectoryName), 0, directory.NameLen);
                _ArchiveBase.ResultFile.Flush();
            }
            catch (Exception ex)
            {
                _UserReport.ProtocolMessage("", ex);
                throw;
            }
            return retval;
        }

        /// <summary>
        /// Writes the file info record for an ITEM whose data record WriteBinary already placed; an
        /// ITEM with Source.Position of 0 or below, such as a skipped file, produces no record.
        /// </summary>
        public void WriteFileInfo(ITEM file)
        {
            try
            {
                this.ArchiveBase.JumptoEOF();

                long write_start = this.ArchiveBase.ResultFile.Length;

                if (file.Source.Position > 0)
                {
                    // The length field is the encoded byte count rather than the character count,
                    // so the reader can read the name back exactly.
                    int filenamesize = Encoding.Default.GetByteCount(file._FileInfo.Name);

                    _ArchiveBase._write.Write((Byte)8);
                    _ArchiveBase._write.Write(file.Source.Position);
                    _ArchiveBase._write.Write(file.Size.UnCompressed);
                    _ArchiveBase._write.Write(file.Size.Compressed);
                    // The last write time is stored as DateTime ticks, which the reader turns back
                    // into a DateTime.
                    _ArchiveBase._write.Write(file._FileInfo.LastWriteTime.Ticks);
                    _ArchiveBase._write.Write(file.GetAttributesAsBinary().Data);
                    _ArchiveBase._write.Write(filenamesize);
                    // Only the file name is stored; the reader rebuilds the folders from the
                    // directory chain.
                    _ArchiveBase._write.Write(Encoding.Default.GetBytes(file._FileInfo.Name), 0, filenamesize);
                }
                _ArchiveBase.ResultFile.Flush();
            }
            catch (Exception ex)
            {
                _UserReport.ProtocolMessage("", ex);
                throw;
            }
        }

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
        /// Overwrites the directory record at fileposition in place, in the same layout as
        /// WriteDirectory. The name must keep its encoded length, since a different NameLen would
        /// not fit the space of the old record. If the seek does not land on fileposition, nothing
        /// is written.
        /// </summary>
        public void UpdateDirectory(TORTAZO.Elements.DIRECTORY directory, long fileposition)
        {
            try
            {
                long seekspace = fileposition - this.ArchiveBase.ResultFile.Position;
                if (ArchiveBase.ResultFile.Seek(seekspace, System.IO.SeekOrigin.Current) == fileposition)
                {
                    _ArchiveBase._write.Write((Byte)3);
                    _ArchiveBase._write.Write(directory.Layer);
                    _ArchiveBase._write.Write(directory.NextDirectoryAdress);
                    _ArchiveBase._write.Write(directory.PrevDirectoryAddress);
                    _ArchiveBase._write.Write(directory.Count);
                    _ArchiveBase._write.Write(directory.NameLen);
                    _ArchiveBase._write.Write(Encoding.Default.GetBytes(directory.DirectoryName), 0, directory.NameLen);
                    _ArchiveBase.ResultFile.Flush();
                }
            }
            catch (Exception ex)
            {
                _UserReport.ProtocolMessage("", ex);
                throw;
            }
        }

        /// <summary>
        /// Writes the layer-1 index as tag 7, the entry count as Int32, then every offset as Int64;
        /// each entry must be a boxed long, or the foreach cast throws.
        /// </summary>
        public void WriteLayerIndex(System.Collections.ArrayList LayerOneIndex)
        {
            this.ArchiveBase.JumptoEOF();

            _ArchiveBase._write.Write((byte)7);
            _ArchiveBase._write.Write(LayerOneIndex.Count);
            foreach (long item in LayerOneIndex) { _ArchiveBase._write.Write(item); }

        }
        #endregion

        #region private members


        /// <summary>
        /// Remembered answer to copy errors; None means the user is asked at the next error.
        /// </summary>
        private EventErrArgs.Instruction LastPermanentIOErrorChoiche = EventErrArgs.Instruction.None;
        /// <summary>
        /// Clears the remembered answer, so the next copy error brings up the dialog again.
        /// </summary>
        public void Refresh()
        {
            this.LastPermanentIOErrorChoiche = EventErrArgs.Instruction.None;
        }

        #endregion
    }
}
