/*
 * Presents several seekable streams as one continuous stream, mapping a global position onto one
 * inner stream and a local offset in it. Each inner stream's start offset and the total length are
 * computed once in the constructor from the inner lengths at that moment. Every read or write
 * first realigns the current inner stream through SetInternalStreamToPosition, then advances the
 * global position by how far that inner stream actually moved. Public reads, writes, Position
 * changes and Flush lock on SyncRoot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Alretro.IO
{
    public class JointStream : Stream
    {
        private object syncRoot = new object();
        /// <summary>
        /// Exposed so callers can hold the same lock across several calls, such as setting Position
        /// and then reading.
        /// </summary>
        public object SyncRoot { get { return syncRoot; } }

        private StreamData[] compoundStreams;

        public IEnumerable<Stream> CompoundStreams { get { return compoundStreams.Select(s => s.Stream); } }

        /// <summary>
        /// Global position across all inner streams; inner stream positions are reset from it
        /// before each operation, since the streams are also reachable through CompoundStreams.
        /// </summary>
        private long position;
        private long length;

        private Stream currentStream = null;

        public JointStream(params Stream[] streams)
        {
            compoundStreams = new StreamData[streams.Length];
            // Indexes streams[0] directly, so at least one stream is required; inner lengths 10
            // and 5 give start offsets 0 and 10 and a total length of 15.
            compoundStreams[0] = new StreamData() { Stream = streams[0], GlobalStartPosition = 0 };
            for (int i = 1; i < streams.Length; i++)
                compoundStreams[i] = new StreamData() { Stream = streams[i], GlobalStartPosition = compoundStreams[i - 1].GlobalStartPosition + compoundStreams[i - 1].Stream.Length };
            if (compoundStreams.Any(f => !f.Stream.CanSeek))
                throw new ArgumentException("All streams must support seeking!", "streams");
            length = streams.Sum(f => f.Length);
            position = 0;
        }

        public override long Position
        {
            get
            {
                return position;
            }
            set
            {
                lock (syncRoot)
                {
                    if (value < 0)
                        throw new ArgumentOutOfRangeException("Position", "Position value must be greater or equal to 0!");
                    if (value > Length)
                        throw new ArgumentOutOfRangeException("Position", String.Format("Position value must be less or equal to stream length ({0})!", Length));
                    position = value;
                    SetInternalStreamToPosition();
                }
            }
        }

        #region Properties
        public override bool CanRead
        {
            get
            {
                // True only when every inner stream can read; CanWrite and CanTimeout follow the
                // same rule.
                return compoundStreams.All(f => f.Stream.CanRead);
            }
        }

        public override bool CanSeek
        {
            get
            {
                // Always true; repositioning goes through the Position setter, since Seek throws.
                return true;
            }
        }

        public override bool CanWrite
        {
            get
            {
                return compoundStreams.All(f => f.Stream.CanWrite);
            }
        }

        public override long Length
        {
            get
            {
                return length;
            }
        }

        public override bool CanTimeout
        {
            get
            {
                return compoundStreams.All(f => f.Stream.CanTimeout);
            }
        }
        #endregion

        private void SetInternalStreamToPosition()
        {
            for (int i = 0; i < compoundStreams.Length; i++)
            {
                StreamData sf = compoundStreams[i];
                // Picks the first stream whose range contains the position, so zero-length streams
                // are skipped; with lengths 10 and 5, position 12 selects the second stream at
                // local offset 2.
                if (position < sf.GlobalStartPosition + sf.Stream.Length)
                {
                    currentStream = sf.Stream;
                    currentStream.Position = position - sf.GlobalStartPosition;
                    return;
                }
            }
            // Positions at or beyond the end map to the end of the last stream, where later reads
            // find nothing left.
            currentStream = compoundStreams.Last().Stream;
            currentStream.Position = currentStream.Length;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException("Seek method is not supported, please use Position parameter.");
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException("SetLength is not supported for JointStreams!");
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            lock (syncRoot)
            {
                // Clamps the request so reads never pass the joint length; at the end count
                // becomes 0 and 0 is returned.
                long newPosition = Position + count;
                if (newPosition > Length)
                    count = (int)(Length - Position);
                if (count == 0)
                    return 0;

                int totalRead = 0;

                while (count > 0)
                {
                    SetInternalStreamToPosition();
                    int currentReadCount = count;
                    // Limits each pass to what the current inner stream holds: reading 8 bytes at
                    // position 7 over lengths 10 and 5 takes 3 bytes, then 5 from the next stream.
                    long remaining = currentStream.Length - currentStream.Position;
                    if (remaining < count)
                    {
                        currentReadCount = (int)Math.Min(count, remaining);
                    }

                    long startPosition = currentStream.Position;
                    int currentRead = currentStream.Read(buffer, offset, currentReadCount);
                    totalRead += currentRead;
                    position += (currentStream.Position - startPosition);

                    offset += currentRead;
                    count -= currentRead;
                    // Stops when an inner stream returns nothing, so a short inner stream cannot
                    // keep the loop spinning.
                    if (currentRead == 0)
                        break;
                };

                return totalRead;
            }
        }

        public override int ReadByte()
        {
            lock (syncRoot)
            {
                // Throws EndOfStreamException at the end instead of returning -1.
                if (Position >= Length)
                    throw new EndOfStreamException();

                SetInternalStreamToPosition();
                long startPosition = currentStream.Position;
                int ret = currentStream.ReadByte();
                position += (currentStream.Position - startPosition);
                return ret;
            }
        }

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            lock (syncRoot)
            {
                // The lock is held only while the task is queued; Read takes the lock again itself
                // on the pool thread.
                return Task.Run(() => Read(buffer, offset, count));
            }
        }


        public override void Write(byte[] buffer, int offset, int count)
        {
            lock (syncRoot)
            {
                long newPosition = Position + count;
                // Writes never extend the joint stream: bytes past Length are dropped, since start
                // offsets and the total length are fixed.
                if (newPosition > Length)
                    count = (int)(Length - Position);
                if (count == 0)
                    return;
                while (count > 0)
                {
                    SetInternalStreamToPosition();
                    int currentWriteCount = count;
                    long remaining = currentStream.Length - currentStream.Position;
                    if (remaining < count)
                    {
                        currentWriteCount = (int)Math.Min(count, remaining);
                    }

                    long startPosition = currentStream.Position;
                    currentStream.Write(buffer, offset, currentWriteCount);
                    position += (currentStream.Position - startPosition);

                    offset += currentWriteCount;
                    count -= currentWriteCount;
                }
            }
        }

        public override void WriteByte(byte value)
        {
            lock (syncRoot)
            {
                if (Position >= Length)
                    throw new EndOfStreamException();

                SetInternalStreamToPosition();
                long startPosition = currentStream.Position;
                currentStream.WriteByte(value);
                position += (currentStream.Position - startPosition);
            }
        }

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            lock (syncRoot)
            {
                return Task.Run(() => Write(buffer, offset, count));
            }
        }

        public override void Flush()
        {
            lock (syncRoot)
            {
                foreach (var fs in compoundStreams)
                {
                    fs.Stream.Flush();
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            lock (syncRoot)
            {
                // Only the base class is disposed; inner streams stay open and remain the
                // responsibility of whoever created them.
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Pairs an inner stream with its start offset in the joint stream.
        /// </summary>
        private class StreamData
        {
            public Stream Stream { get; set; }
            public long GlobalStartPosition { get; set; }
        }
    }
}
