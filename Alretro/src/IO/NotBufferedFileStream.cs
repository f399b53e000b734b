/*
 * Wraps a FileStream opened with the no-buffering flag added to the caller's FileOptions, and on
 * construction finds the smallest power-of-two step at which the handle accepts a read (or,
 * write-only, a seek), keeping it as the sector size. The position-taking Read and Write methods
 * widen each request to whole sectors. Reads fetch the enclosing sectors into a scratch buffer and
 * copy out the requested slice; writes read those sectors, patch them, write them back and then
 * trim the file length. The Stream overrides either go through these aligned methods or delegate
 * straight to the inner stream, which disposal closes and sets to null.
 */
using System;
using System.IO;
using System.Security.AccessControl;


namespace Alretro.IO
{
    // https://stackoverflow.com/a/2954787
    public class NotBufferedFileStream : Stream
    {
        /// <summary>
        /// Buffer size passed to FileStream by the constructors that take no bufferSize.
        /// </summary>
        internal const int DefaultBufferSize = 4096;

        /// <summary>
        /// Win32 flag value passed through FileOptions by a cast, since FileOptions has no named
        /// member for it; with it the OS bypasses its file cache and expects sector-aligned offsets
        /// and lengths.
        /// </summary>
        private const int FILE_FLAG_NO_BUFFERING = 0x20000000;

        /// <summary>
        /// Inner stream that every read, write and property goes through; null after disposal.
        /// </summary>
        private FileStream fileStream = null;

        /// <summary>
        /// FileStream only accepts FileMode.Append with write access, so Append defaults to Write
        /// and every other mode to ReadWrite.
        /// </summary>
        public NotBufferedFileStream(String path, FileMode mode)
            : this(path, mode, mode == FileMode.Append ? FileAccess.Write : FileAccess.ReadWrite)
        { }

        /// <summary>
        /// Other processes may read the file but not write to it unless the caller passes a wider
        /// share.
        /// </summary>
        public NotBufferedFileStream(String path, FileMode mode, FileAccess access)
            : this(path, mode, access, FileShare.Read)
        { }

        public NotBufferedFileStream(String path, FileMode mode, FileAccess access, FileShare share)
            : this(path, mode, access, share, DefaultBufferSize)
        { }

        public NotBufferedFileStream(String path, FileMode mode, FileAccess access, FileShare share, Int32 bufferSize)
            : this(path, mode, access, share, bufferSize, FileOptions.None)
        { }

		/// <summary>
		/// Each full constructor opens the file and then probes the sector size; if every probe
		/// fails, the file is disposed and the constructor throws.
		/// </summary>
		public NotBufferedFileStream(String path, FileMode mode, FileAccess access, FileShare share, Int32 bufferSize, FileOptions options)
        {
            fileStream = new FileStream(path, mode, access, share, bufferSize, (options | (FileOptions)FILE_FLAG_NO_BUFFERING));

            ResolveSectorSize();
        }

        /// <summary>
        /// Same as the FileAccess form, but access is given as FileSystemRights.
        /// </summary>
        public NotBufferedFileStream(String path, FileMode mode, FileSystemRights rights, FileShare share, Int32 bufferSize, FileOptions options)
        {
            fileStream = new FileStream(path, mode, rights, share, bufferSize, (options| (FileOptions)FILE_FLAG_NO_BUFFERING));

            ResolveSectorSize();
        }

        /// <summary>
        /// Same again, also applying the given FileSecurity to the file.
        /// </summary>
        public NotBufferedFileStream(String path, FileMode mode, FileSystemRights rights, FileShare share, Int32 bufferSize, FileOptions options, FileSecurity fileSecurity)
        {
            fileStream = new FileStream(path, mode, rights, share, bufferSize, (options | (FileOptions)FILE_FLAG_NO_BUFFERING), fileSecurity);

            ResolveSectorSize();
        }

        /// <summary>
        /// Stays -1 only until ResolveSectorSize succeeds, and each constructor calls it, so a
        /// constructed stream always has a positive power of two here.
        /// </summary>
        private long sectorSize = -1;

        /// <summary>
        /// Makes a second Dispose call do nothing.
        /// </summary>
        private bool disposedValue = false;

        /// <summary>
        /// Probes 2, 4, 8 and so on up to 16 MiB past the position the file was opened at (the end
        /// in Append mode); the first one the stream can read from (or, write-only, seek to) is
        /// taken as the sector size, and the position is then set back to where it was opened.
        /// </summary>
        private void ResolveSectorSize()
        {
            // Kept so that, if every size fails, the caller sees the last failure rather than a
            // generic message.
            Exception lastException = null;
            // Every probe is measured from this position, and the position is put back to it once
            // a size is found.
            long openPosition = fileStream.Position;
            long maxSectorSize = 2;
            while(maxSectorSize <= 0x1000000)
            {
                try
                {
                    fileStream.Position = openPosition + maxSectorSize;
                    // An exception from this read or from the seek above counts as a rejected size
                    // and moves on to the next power of two.
                    if (fileStream.CanRead) fileStream.Read(new byte[maxSectorSize], 0, (int)maxSectorSize);

                    this.sectorSize = maxSectorSize;

                    fileStream.Position = openPosition;
                }
                catch (Exception ex)
                {
                    lastException = ex;

                    // Doubling from 2 gives 2, 4, 8 up to 0x1000000, at most 24 probes.
                    maxSectorSize <<= 1;

                    continue;
                }
                return;// ok, resolved
            }
            // If every probe fails, the file is closed and the exception from the last probe is
            // rethrown so the caller sees the underlying cause.
            fileStream.Dispose();
            if (lastException != null) throw lastException;
            throw new Exception("Could not autoresolve sector size");
        }

        /// <summary>
        /// Reads count bytes at any position by reading whole sectors; for example, with sectorSize
        /// 512, position 1000 and count 100, start is 512, diff 488, and newCount 588 rounds up to
        /// 1024, so 1024 bytes are read from 512 and bytes 488 to 587 of the buffer are copied out.
        /// The inner position is left after the sectors read, not after the returned bytes.
        /// </summary>
        public int Read(byte[] array, Int32 offset, long position, int count)
        {
            long start;
            // Rounds position down to the start of its sector.
            if (position % sectorSize != 0)
                start = (position / sectorSize) * sectorSize;
            else start = position;
            long diff = (position - start);
            long newCount = count + diff;

            // Rounds the widened length up to a whole number of sectors.
            if ((newCount) % sectorSize != 0)
                newCount = ((newCount / sectorSize) + 1) * sectorSize;

            byte[] buffer = new byte[newCount + 1];
            fileStream.Position = start;
            var result = fileStream.Read(buffer, 0, (int)newCount);

            // Drops the bytes before position; if the file ends before position, the result is
            // zero or negative and 0 is returned.
            result = (Int32)(result - diff);
            // Rounding up can read past the requested range, so the result is capped at count.
            if (result > count) result = count;

            if (result > 0)
            {
                Buffer.BlockCopy(buffer,(int)diff,array,offset,result);
                return result;
            }
            else return 0;
        }

        /// <summary>
        /// The same aligned read as above, except that the slice is written to destination, whose
        /// position advances by the bytes returned.
        /// </summary>
        public int Read(Stream destination, long position, int count)
        {
            long start;
            if (position % sectorSize != 0)
                start = (position / sectorSize) * sectorSize;
            else start = position;
            long diff = (position - start);
            long newCount = count + diff;
            
            if ((newCount) % sectorSize != 0)
                newCount = ((newCount / sectorSize) + 1) * sectorSize;

            byte[] buffer = new byte[newCount + 1];
            fileStream.Position = start;            
            var result = fileStream.Read(buffer, 0, (int)newCount);

            result = (Int32)(result - diff);
            if (result > count) result = count;

            if (result > 0)
            {
                destination.Write(buffer, (int)diff, result);
                return result;
            }
            else return 0;
        }

        /// <summary>
        /// Reads the whole sectors that the range touches, copies the bytes in and writes those
        /// sectors back, so every other byte keeps its value; a write past the end grows the file to
        /// exactly position + count.
        /// </summary>
		public void Write(byte[] array, Int32 offset, long position, int count)
        {
            if (!fileStream.CanRead)
            {
                // A write-only stream cannot read the sectors back, so only the given bytes are written.
                fileStream.Position = position;
                fileStream.Write(array, offset, count);
                return;
            }
            // With sectorSize 512, position 1000, count 100 and a file 800 bytes long: start 512,
            // end 1536, a 1024-byte buffer, 288 bytes read back and the new bytes copied in at
            // offset 488; after writing 1024 bytes the file is cut to max(800, 1100) = 1100, and
            // bytes 800 to 999 are zeros.
            long start = (position / sectorSize) * sectorSize;
            long end = ((position + count + sectorSize - 1) / sectorSize) * sectorSize;
            // Taken before the write, because writing whole sectors can extend the file past the
            // bytes actually asked for.
            long length = Math.Max(fileStream.Length, position + count);
            byte[] buffer = new byte[end - start];
            // Whatever lies past the current end of file stays zero in buffer.
            Read(buffer, 0, start, buffer.Length);
            Buffer.BlockCopy(array, offset, buffer, (int)(position - start), count);
            fileStream.Position = start;
            fileStream.Write(buffer, 0, buffer.Length);
            // Cuts off the padding of the last sector; a file that was already longer keeps its
            // length.
            if (fileStream.Length > length) fileStream.SetLength(length);
        }

		/// <summary>
		/// Gathers up to count bytes, looping because Read may return fewer than asked; if source
		/// ends early, only the received bytes are written.
		/// </summary>
		public void Write(Stream source, long position, int count)
        {
            byte[] array = new byte[count];
            int result = 0, read;
            while (result < count && (read = source.Read(array, result, count - result)) > 0) result += read;
            Write(array, 0, position, result);
        }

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

        /// <summary>
        /// base.Dispose runs first, and the inner stream is closed only on explicit disposal, not
        /// from a finalizer.
        /// </summary>
        protected override void Dispose(Boolean disposing)
        {
            if(!this.disposedValue)
            {
                base.Dispose(disposing);
                if (disposing)
                {
                    if(fileStream != null)
                    {
                        fileStream.Close();
                        fileStream.Dispose();
                        fileStream = null;
                    }
                }

                this.disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        public override void Flush()
        {
            fileStream.Flush();
        }

        /// <summary>
        /// Moves the inner stream without alignment; the aligned Read and Write accept any
        /// position.
        /// </summary>
        public override long Seek(long offset, SeekOrigin origin)
        {
            return fileStream.Seek(offset, origin);
        }

        public override void SetLength(long value)
        {
            fileStream.SetLength(value);
        }

        /// <summary>
        /// Reads at the current position through the aligned read; the position then ends after
        /// the bytes returned.
        /// </summary>
        public override Int32 Read(byte[] buffer, int offset, int count)
        {
            long position = this.Position;
            int result = Read(buffer, offset, position, count);
            this.Position = position + result;
            return result;
        }

        /// <summary>
        /// Advances by count, not by the sector padding that the aligned write actually wrote.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            long position = Position;
            Write(buffer, offset, position, count);
            Position = position + count;
        }
    }
}
