/*
 * Exposes a read-only window of a base stream as a stream of its own, starting one byte past a
 * given offset. The constructor seeks the base stream to that offset, requires the byte there to
 * be 7, and then limits reads to SizeOfBlock bytes after it. Position and Seek translate between
 * window-relative and absolute base positions, and Read adds the bytes it delivers to
 * ReadBytesChksum. The wrapper has no cursor of its own and shares the base stream's position, so
 * anything else that moves the base stream also moves this window's Position.
 */
#region Using Directives

using System;
using System.IO;

#endregion Using Directives

namespace MobiBackupCE.Engine
{
    /// <summary>
    /// Wrapper class for Stream.
    /// Works like VirtualAlloc. A stream initialized with other stream and position.
    /// Handles all read acesses to stream between start and predefined stop-byte.
    /// </summary>
    class BackupStream : Stream
    {
        /// <summary>
        /// _FromByte is the absolute base position of window byte 0, which lies after the control
        /// byte; _ToByte is the absolute exclusive end.
        /// </summary>
        private long _FromByte;
        private long _ToByte;
        private Stream _Base;
        private long _ReadBytesChksum;

        /// <summary>
        /// Wrapsan existing stream and maps a virtual space.
        /// </summary>
        /// <param name="BaseStream">Underlying stream</param>
        /// <param name="FromByte">Start position</param>
        /// <param name="SizeOfBlock">Length of virtual file</param>
        public BackupStream(Stream BaseStream, long FromByte, long SizeOfBlock)
        {
            _Base = BaseStream;
            _FromByte = FromByte;
            _ReadBytesChksum = 0;

            // Sync streams
            if (_Base.Seek(_FromByte, SeekOrigin.Begin) != _FromByte)
            {
                throw new Exception("BackupStream could not wrap item, because start position was not found in base stream.");
            }

            // Byte Synchronization. Verify default data control char.
            if (_Base.ReadByte() != 7)
            {
                throw new Exception("Examination of control byte in BackupStream failed. Checksum mismatched.");
            }

            // The window starts after the control byte. Example: with FromByte 100 and SizeOfBlock
            // 50, the byte at 100 must be 7, data spans 101 to 150, _ToByte is 151 and Length is
            // 50.
            _FromByte = _FromByte + sizeof(byte);

            _ToByte = _FromByte + SizeOfBlock;
        }

        /// <summary>
        /// How many bytes are read.
        /// </summary>
        public long ReadBytesChksum
        {
            get { return _ReadBytesChksum; }
            set { _ReadBytesChksum = value; }
        }

        public override bool CanRead
        {
            get { return _Base.CanRead; }
        }

        public override bool CanSeek
        {
            get { return _Base.CanSeek; }
        }

        public override bool CanWrite
        {
            // The wrapper is read-only: Flush, SetLength and Write all throw.
            get { return false; }
        }

        public override void Flush()
        {
            throw new Exception("The method or operation is not supported. BackupStream is read-only.");
        }

        public override long Length
        {
            get { return _ToByte - _FromByte; }
        }

        public override long Position
        {
            get 
            {
                // Relative to the window, so it goes negative if the base stream sits before the
                // window start.
                return _Base.Position - _FromByte;
            }

            set
            {
                _Base.Position = _FromByte + value;
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // Clamps count so a read never crosses _ToByte. Example: with _ToByte 151, base
            // position 140 and count 20, count becomes 11.
            if (count + _Base.Position > _ToByte)
            {
                count = Convert.ToInt32(_ToByte - _Base.Position);
            }

            // Only negative when the base position is already past _ToByte; exactly at _ToByte,
            // count becomes 0 and the base read returns 0.
            if (count < 0)
            {
                throw new Exception("End of stream reached; determined by BackupStream.");
            }

            // The base stream may return fewer bytes than requested, so only the actual number is
            // added to the counter.
            int read = _Base.Read(buffer, offset, count);
            _ReadBytesChksum += read;

            return read;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            switch (origin)
            {
                case SeekOrigin.Begin:
                    // Maps a window offset to an absolute base position and converts the result
                    // back; the offset is not checked against the window bounds.
                    return _Base.Seek(_FromByte + offset, SeekOrigin.Begin) - _FromByte;
                default:
                    // Current and End origins are rejected.
                    throw new Exception("not supported.");
            }
        }

        public override void SetLength(long value)
        {
            throw new Exception("The method or operation is not supported. BackupStream is read-only.");
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new Exception("The method or operation is not supported. BackupStream is read-only.");
        }
        
    }

}
