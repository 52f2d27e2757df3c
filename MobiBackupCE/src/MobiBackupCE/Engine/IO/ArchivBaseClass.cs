/*
 * Opens the archive file as one FileStream and attaches a binary reader and writer according to
 * the requested operation. Derived engines read and write through these shared fields and the
 * ResultFile property. The class also offers a seek-to-end helper for appending and closes the
 * stream on Dispose. Construction failures for CreateNew and Open surface as ArchiveException,
 * with the inner exception kept.
 */
using System;
using System.IO;
using MobiBackupCE.Engine.Core;

namespace MobiBackupCE.Engine.IO
{
    public class ArchivBaseClass: ARCHIV_HANDLER,IDisposable
    {
        public const Int32 C_BUFFSIZE = 1003520;
        public const byte C_FAST_COMPRESS_LEVEL = 5;
        public const byte C_BEST_COMPRESS_LEVEL = 9;

        #region VAR
        protected FileInfo _ArchiveFile;
        private FileStream _Fs;
        public BinaryWriter _write;
        public BinaryReader _read;
        public Compression _Mode;
        public Operation _Operation;

        #endregion

        #region Public Security
        public string _Password = string.Empty;
        public byte _Key = 2;
        #endregion

        #region Konstruktoren
        public ArchivBaseClass(string filename, Operation op,Compression Mode)
        {
            try
            {
                _Mode = Mode;
                _Operation = op;
                _ArchiveFile = new FileInfo(filename);
                // Open requires the file to exist. CreateNew uses OpenOrCreate, which keeps an
                // existing file's contents, so BackupEngine.ReOpenOrCreate can reopen a non-empty
                // archive instead of overwriting it.
                _Fs = new FileStream(filename, _Operation == Operation.Open ? FileMode.Open : FileMode.OpenOrCreate);

                // Operationen
                switch (_Operation)
                {
                    case Operation.CreateNew:
                        {
                            _write = new BinaryWriter(_Fs);
                            _read = new BinaryReader(_Fs);
                            break;
                        }
                    case Operation.Open:
                        {
                            // Under Open only a reader is attached and _write stays null, so
                            // writing is available only for CreateNew.
                            _read = new BinaryReader(_Fs);
                            break;
                        }
                    default:
                        {
                            break;
                        }
                }
            }
            catch (Exception e)
            {
                // The exception message is prefixed with the operation that failed.
                switch (_Operation)
                {
                    case Operation.CreateNew:
                        {
                            throw new ArchiveException("Create archive:" + e.Message, e);
                        }
                    case Operation.Open:
                        {
                            throw new ArchiveException("Open archive:" + e.Message, e);
                        }
                    default:
                        {
                            break;
                        }
                }
            }
        }
        #endregion

        #region Propertys
        public FileStream ResultFile
        {
            get { return _Fs; }
            set { _Fs = value; }
        }
        #endregion

        #region Methoden
        public void JumptoEOF()
        {
            // Seeks to the end and confirms the position equals the stream length.
            // BackupEngine.WriteDataSectionIndex relies on this so each section index is appended
            // after all existing data.
            if (_Fs.Seek(0, SeekOrigin.End) != _Fs.Length)
            {
                throw new Exception("End of file was unreachable. ErrorCode: x109 EOF unreachable.");
            }
        }
        #endregion

        #region IO Operations Enums
        public enum Compression
        {
            None = 0,
            Fast = 1,
            Best = 2
        }
        public enum Operation
        {
            CreateNew = 0,
            Open = 1
        }
        #endregion

        #region IDisposable Member
        /// <summary>
        /// Closes the FileStream that both the reader and the writer sit on.
        /// </summary>
        public void Dispose()
        {
            if (_Fs != null)
                _Fs.Close();
        }

        #endregion
    }
}
