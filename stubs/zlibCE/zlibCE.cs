// Stand-in for OpenNETCF.Compression.zlibCE (zlib on the device), which cannot be had here.
// Only the members the engine calls; the zlib data itself is made and read by SharpZipLib.
// passwordbase keys the stored bytes the way the archive's uncompressed path does (XOR, 0 = none).
using System;
using System.IO;
using ICSharpCode.SharpZipLib.Zip.Compression;

namespace OpenNETCF.Compression
{
    public enum ErrorCode
    {
        Ok = 0,
        StreamEnd = 1,
        DataError = -3,
        BufferError = -5
    }

    public static class zlibCE
    {
        const int BufferSize = 64 * 1024;

        static void Key(byte[] buffer, int count, byte passwordbase)
        {
            if (passwordbase == 0) return;
            for (int i = 0; i < count; i++)
                buffer[i] ^= passwordbase;
        }

        /// <summary>Compresses input into output as zlib data; progress gets the bytes read in each step as sender.</summary>
        public static ErrorCode Deflate(Stream input, Stream output, int level, byte passwordbase, EventHandler progress)
        {
            Deflater deflater = new Deflater(level);
            byte[] inBuffer = new byte[BufferSize];
            byte[] outBuffer = new byte[BufferSize];
            int read;
            while ((read = input.Read(inBuffer, 0, inBuffer.Length)) > 0)
            {
                deflater.SetInput(inBuffer, 0, read);
                while (!deflater.IsNeedingInput)
                    WriteDeflated(deflater, output, outBuffer, passwordbase);
                if (progress != null)
                    progress(read, EventArgs.Empty);
            }
            deflater.Finish();
            while (!deflater.IsFinished)
                WriteDeflated(deflater, output, outBuffer, passwordbase);
            return ErrorCode.StreamEnd;
        }

        static void WriteDeflated(Deflater deflater, Stream output, byte[] outBuffer, byte passwordbase)
        {
            int count = deflater.Deflate(outBuffer);
            Key(outBuffer, count, passwordbase);
            output.Write(outBuffer, 0, count);
        }

        /// <summary>Decompresses the zlib data of input into output.</summary>
        public static ErrorCode Inflate(Stream input, Stream output, byte passwordbase)
        {
            Inflater inflater = new Inflater();
            byte[] inBuffer = new byte[BufferSize];
            byte[] outBuffer = new byte[BufferSize];
            try
            {
                while (!inflater.IsFinished)
                {
                    if (inflater.IsNeedingInput)
                    {
                        int read = input.Read(inBuffer, 0, inBuffer.Length);
                        if (read <= 0)
                            return ErrorCode.BufferError;
                        Key(inBuffer, read, passwordbase);
                        inflater.SetInput(inBuffer, 0, read);
                    }
                    int count = inflater.Inflate(outBuffer);
                    output.Write(outBuffer, 0, count);
                    if (count == 0 && inflater.IsNeedingDictionary)
                        return ErrorCode.DataError;
                }
            }
            catch (ICSharpCode.SharpZipLib.SharpZipBaseException)
            {
                return ErrorCode.DataError;
            }
            return ErrorCode.StreamEnd;
        }
    }
}
