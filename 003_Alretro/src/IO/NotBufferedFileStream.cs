using System;
using System.IO;

namespace Alretro.IO
{
    /// <summary>
    /// Wraps a FileStream opened with the operating system's no-buffering flag, so reads go through
    /// sector-aligned offsets and sizes.
    /// </summary>
    public class NotBufferedFileStream : Stream
    {
        internal const int DefaultBufferSize = 4096;

        private FileStream fileStream;
        private const int FILE_FLAG_NO_BUFFERING = 0x20000000;

        public NotBufferedFileStream(string path, FileMode mode)
            : this(path, mode, (mode == FileMode.Append ? FileAccess.Write : FileAccess.ReadWrite))
        { }

        public NotBufferedFileStream(string path, FileMode mode, FileAccess access)
            : this(path, mode, access, FileShare.Read)
        { }

        public NotBufferedFileStream(string path, FileMode mode, FileAccess access, FileShare share)
            : this(path, mode, access, share, DefaultBufferSize)
        { }

        public NotBufferedFileStream(string path, FileMode mode, FileAccess access, FileShare share, int bufferSize)
            : this(path, mode, access, share, bufferSize, FileOptions.None)
        { }

        private long sectorSize = -1;

        public NotBufferedFileStream(string path, FileMode mode, FileAccess access, FileShare share, int bufferSize, FileOptions options)
        {
            // The flag value is cast straight into FileOptions because that enumeration has no
            // named member for it.
            fileStream = new FileStream(path, mode, access, share, bufferSize, options | (FileOptions)FILE_FLAG_NO_BUFFERING);
            ResolveSectorSize();
        }

        /// <summary>
        /// Guesses the sector size by trying powers of two from 2 up to 0x01000000 as positions;
        /// the first position the file accepts is taken as the sector size.
        /// </summary>
        private void ResolveSectorSize()
        {
            Exception lastException = null;
            for (long i = 0x00000002; i <= 0x01000000; i *= 2)
            {
                try
                {
                    fileStream.Position = i;
                    sectorSize = i;
                    fileStream.Position = 0;
                    return;
                }
                catch (Exception e)
                {
                    lastException = e;
                }

            }
            // Rethrows the last failure if every candidate failed, so the caller sees the
            // underlying I/O error.
            if (lastException != null)
                throw lastException;
            throw new Exception("Could not autoresolve sector size");
        }

        public int Read(byte[] array, int offset, long position, int count)
        {
            long extraFrontBytesToRead;
            // Rounds the start down to a sector boundary, e.g. sector 512 and position 1000 give a
            // read start of 512 with 488 leading bytes to skip.
            if (position % sectorSize != 0)
                extraFrontBytesToRead = (position / sectorSize) * sectorSize;
            else
                extraFrontBytesToRead = position;

            long extraFrontBytes = position - extraFrontBytesToRead;

            long newCount = count + extraFrontBytes;
            // Rounds the length up to whole sectors, e.g. 488 + 100 = 588 becomes 1024.
            if (newCount % sectorSize != 0)
                newCount = ((newCount / sectorSize) + 1) * sectorSize;

            byte[] arrayBuffer = new byte[newCount + 1];
            fileStream.Position = extraFrontBytesToRead;
            int readCount = fileStream.Read(arrayBuffer, 0, (int)newCount);
            // The leading bytes are removed from the count and it is capped at the request, so
            // only the asked-for range is copied out.
            readCount = (int)(readCount - extraFrontBytes);
            if (readCount > count)
                readCount = count;
            // A read that ends before the requested position gives zero or a negative count here,
            // and 0 is returned.
            if (readCount > 0)
            {
                Buffer.BlockCopy(arrayBuffer, (int)extraFrontBytes, array, offset, readCount);
                return readCount;
            }
            else
            {
                return 0;
            }
        }

        public int Read(Stream destination, long position, int count)
        {
            long extraFrontBytesToRead;
            if (position % sectorSize != 0)
                extraFrontBytesToRead = (position / sectorSize) * sectorSize;
            else
                extraFrontBytesToRead = position;

            long extraFrontBytes = position - extraFrontBytesToRead;

            long newCount = count + extraFrontBytes;
            if (newCount % sectorSize != 0)
                newCount = ((newCount / sectorSize) + 1) * sectorSize;

            byte[] arrayBuffer = new byte[newCount + 1];
            fileStream.Position = extraFrontBytesToRead;
            int readCount = fileStream.Read(arrayBuffer, 0, (int)newCount);
            readCount = (int)(readCount - extraFrontBytes);
            if (readCount > count)
                readCount = count;
            if (readCount > 0)
            {
                destination.Write(arrayBuffer, (int)extraFrontBytes, readCount);
                return readCount;
            }
            else
            {
                return 0;
            }
        }

        public void Write(byte[] array, int offset, long position, int count)
        {

        }

        public void Write(Stream source, long position, int count)
        {

        }

        #region Properties

        public override bool CanRead
        {
            get
            {
                return fileStream.CanRead;
            }
        }

        public override bool CanSeek
        {
            get
            {
                return fileStream.CanSeek;
            }
        }

        public override bool CanWrite
        {
            get
            {
                return fileStream.CanWrite;
            }
        }

        public override long Length
        {
            get
            {
                return fileStream.Length;
            }
        }

        public override long Position
        {
            get
            {
                return fileStream.Position;
            }
            set
            {
                fileStream.Position = value;
            }
        }
        #endregion

        #region IDisposable Support
        private bool disposedValue = false;

        protected override void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                base.Dispose(disposing);
                if (disposing)
                {
                    if (fileStream != null)
                    {
                        fileStream.Dispose();
                        fileStream = null;
                    }
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion


        public override void Flush()
        {
            fileStream.Flush();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            return fileStream.Seek(offset, origin);
        }

        public override void SetLength(long value)
        {
            fileStream.SetLength(value);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // Reads at the current file position; the positional Read does not move Position to
            // the end of the data it returned.
            return Read(buffer, offset, Position, count);
        }


        public override void Write(byte[] buffer, int offset, int count)
        {
            Write(buffer, offset, Position, count);
        }
    }
}
