/*
 * Exposes a window of a seekable base stream, starting at streamStart and streamLength bytes long,
 * as a separate Stream whose positions are relative to the window start. Each operation locks on
 * the base stream, moves it to streamStart + position, makes the call, and then advances position
 * by however far the base stream actually moved. Because the base position is reset on every call,
 * other code can move the base stream between calls without disturbing this stream, provided it
 * locks on the same object. When the stream is restricted, Position, Seek, reads and writes are
 * capped at the window end. Otherwise only the start offset is applied.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Alretro.IO
{
    /// <summary>
    /// Class allowing to use section of Stream as another, independent Stream.
    /// </summary>
    public class SubStream : Stream
    {
        /// <summary>
        /// streamStart is an absolute offset into baseStream; position is relative to it.
        /// </summary>
        private long streamStart;
        /// <summary>
        /// Window size, always reported as Length; it bounds Position and I/O only when
        /// isRestricted is set.
        /// </summary>
        private long streamLength;
        /// <summary>
        /// Offset within the window, kept separately from the base stream's position, which other
        /// users may change between calls.
        /// </summary>
        private long position;
        /// <summary>
        /// When unrestricted, streamLength limits neither Position nor reads and writes, so access
        /// can run past the window into the rest of the base stream.
        /// </summary>
        private bool isRestricted;
        /// <summary>
        /// Read-only view of the mode chosen in the constructor.
        /// </summary>
        public bool IsRestricted { get { return isRestricted; } }

        public override long Position
        {
            get
            {
                return position;
            }
            set
            {
                // The base stream itself is the lock, so SubStreams sharing a base stream
                // serialise their repositioning and I/O.
                lock (baseStream)
                {
                    if (value < 0)
                        throw new ArgumentOutOfRangeException("Position", "Position value must be greater or equal to 0!");
                    // An unrestricted stream accepts any nonnegative value, e.g. length 100 and
                    // Position = 150 place the base stream at streamStart + 150.
                    if (isRestricted && value > streamLength)
                        throw new ArgumentOutOfRangeException("Position", String.Format("Position value must be less or equal to stream length ({0})!", streamLength));
                    position = value;
                    // The base stream is moved at once, so its position agrees with the new value.
                    SetInternalStreamToPosition();
                }
            }
        }

        #region Properties
        public override bool CanRead
        {
            get
            {
                // Capabilities and timeouts are forwarded from the base stream, so they follow its
                // current state.
                return baseStream.CanRead;
            }
        }

        public override bool CanSeek
        {
            get
            {
                return baseStream.CanSeek;
            }
        }

        public override bool CanWrite
        {
            get
            {
                return baseStream.CanWrite;
            }
        }

        public override long Length
        {
            get
            {
                // Stays streamLength in both modes, even when the base stream ends before the
                // window does.
                return streamLength;
            }
        }

        public override bool CanTimeout
        {
            get
            {
                return baseStream.CanTimeout;
            }
        }

        public override int WriteTimeout
        {
            get
            {
                return baseStream.WriteTimeout;
            }

            set
            {
                // The timeout belongs to the base stream, so setting it here changes it for every
                // user of that stream.
                lock (baseStream)
                {
                    baseStream.WriteTimeout = value;
                }
            }
        }

        public override int ReadTimeout
        {
            get
            {
                return baseStream.ReadTimeout;
            }

            set
            {
                lock (baseStream)
                {
                    baseStream.ReadTimeout = value;
                }
            }
        }
        #endregion


        private Stream baseStream = null;
        public SubStream(Stream baseStream, long streamStart, long streamLength, bool isRestricted)
        {
            // Checked before any field is set, because every operation repositions the base
            // stream.
            if (!baseStream.CanSeek)
                throw new ArgumentException("Stream must support seeking!", "baseStream");
            this.baseStream = baseStream;
            this.streamStart = streamStart;
            this.streamLength = streamLength;
            this.isRestricted = isRestricted;
            // Starts at the base stream's current offset when it falls inside the window,
            // otherwise at 0.
            if (baseStream.Position < streamStart || baseStream.Position > streamStart + streamLength)
                position = 0;
            else
                position = baseStream.Position - streamStart;
        }

        /// <summary>
        /// Every operation re-seeks the base stream first because another user may have moved it
        /// since this stream last used it.
        /// </summary>
        private void SetInternalStreamToPosition()
        {
            // Window offset plus start, e.g. streamStart 100 and position 20 give base offset 120.
            long newInternalPosition = streamStart + position;
            // The assignment is skipped when the base stream is already in place, which avoids a
            // needless seek.
            if (baseStream.Position != newInternalPosition)
            {
                baseStream.Position = newInternalPosition;
            }

        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            lock (baseStream)
            {
                // Aligning first makes SeekOrigin.Current relative to this stream's position
                // rather than to wherever another user left the base stream.
                SetInternalStreamToPosition();
                long startInternalPosition = baseStream.Position;
                long newInternalPosition = startInternalPosition;
                switch (origin)
                {
                    case SeekOrigin.Begin:
                        // Restricted seeks are clamped to the window end, but a negative offset is
                        // passed through to the base stream.
                        if (isRestricted && (offset > streamLength)) offset = streamLength;
                        // e.g. streamStart 100 and offset 30 move the base stream to 130, leaving
                        // position at 30.
                        newInternalPosition = baseStream.Seek(streamStart + offset, SeekOrigin.Begin);
                        break;
                    case SeekOrigin.Current:
                        if (isRestricted)
                        {
                            long newPosition = position + offset;
                            // Only forward overruns are clamped, e.g. length 50, position 40 and
                            // offset 20 cut the offset to 10, ending exactly at 50.
                            if (newPosition > streamLength) offset = streamLength - position;
                        }
                        newInternalPosition = baseStream.Seek(offset, SeekOrigin.Current);
                        break;
                    case SeekOrigin.End:
                        // e.g. streamStart 100, length 50 and offset -10 seek the base stream to
                        // 140, giving position 40.
                        if (isRestricted && offset > 0) offset = 0;
                        // End is measured from the end of the window, not from the end of the base
                        // stream.
                        newInternalPosition = baseStream.Seek(streamStart + streamLength + offset, SeekOrigin.Begin);
                        break;
                }
                // Position is updated from how far the base stream actually moved, so clamping by
                // the base stream carries over.
                position += (newInternalPosition - startInternalPosition);
                // The return value is the new window-relative position, not the base stream's
                // offset.
                return position;
            }
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException("SetLength is not supported for SubStreams!");
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            lock (baseStream)
            {
                if (isRestricted)
                {
                    long newPosition = Position + count;
                    // e.g. length 50, position 45 and count 10 read at most 5 bytes. Unrestricted
                    // reads take up to count bytes and may run past the window.
                    if (newPosition > Length)
                        count = (int)(Length - Position);
                }
                // At the window end the clipped count is 0, so the call returns without touching
                // the base stream.
                if (count == 0)
                    return 0;

                SetInternalStreamToPosition();
                long startPosition = baseStream.Position;
                int ret = baseStream.Read(buffer, offset, count);
                // A short read at the base stream's end advances position only by the bytes
                // actually consumed.
                position += (baseStream.Position - startPosition);
                return ret;
            }
        }

        public override int ReadByte()
        {
            lock (baseStream)
            {
                // At or past the window end this returns -1, as at end of stream, whereas
                // WriteByte throws in the same case.
                if (isRestricted && Position >= Length)
                    return -1;

                SetInternalStreamToPosition();
                long startPosition = baseStream.Position;
                int ret = baseStream.ReadByte();
                position += (baseStream.Position - startPosition);
                return ret;
            }
        }

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            lock (baseStream)
            {
                // The synchronous Read runs on the thread pool and takes the lock again itself.
                // The cancellation token is not used.
                return Task.Run(() => Read(buffer, offset, count));
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            lock (baseStream)
            {
                if (isRestricted)
                {
                    long newPosition = Position + count;
                    // Bytes beyond the window end are not written, and the caller is not told,
                    // since the method returns nothing.
                    if (newPosition > Length)
                        count = (int)(Length - Position);
                }
                if (count == 0)
                    return;
                SetInternalStreamToPosition();
                long startPosition = baseStream.Position;
                baseStream.Write(buffer, offset, count);
                // Advanced by the base stream's actual movement, matching the read path.
                position += (baseStream.Position - startPosition);
            }
        }

        public override void WriteByte(byte value)
        {
            lock (baseStream)
            {
                // A restricted stream rejects a single-byte write at the window end instead of
                // writing past it.
                if (isRestricted && Position >= Length)
                    throw new EndOfStreamException();

                SetInternalStreamToPosition();
                long startPosition = baseStream.Position;
                baseStream.WriteByte(value);
                position += (baseStream.Position - startPosition);
            }
        }

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            lock (baseStream)
            {
                // Runs the synchronous Write on the thread pool and ignores the cancellation
                // token.
                return Task.Run(() => Write(buffer, offset, count));
            }
        }

        public override void Flush()
        {
            lock (baseStream)
            {
                // Flushes the whole base stream, including data written through it by other users.
                baseStream.Flush();
            }
        }

        protected override void Dispose(bool disposing)
        {
            lock (baseStream)
            {
                // base here is the Stream class, not baseStream, so nothing in this method closes
                // or disposes the underlying stream.
                base.Dispose(disposing);
            }
        }
    }
}
