/*
 * Exercises the stream classes and extension methods. NotBufferedFileStream is read and written
 * both at explicit file offsets and at its own position. JointStream presents two streams as one,
 * and SubStream exposes a window of a base stream with or without limits. The remaining tests
 * cover long-count copy, read and write helpers. File tests go through OnFile, which creates a
 * temporary file, runs the checks against a stream opened on it and returns the bytes left on disk
 * so writes can be compared. Test data comes from Bytes, whose values follow a formula so expected
 * slices are easy to compute.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Alretro.Extension;
using Alretro.IO;
using Xunit;

namespace Alretro.Tests
{
    public class StreamTests
    {
        /// <summary>
        /// Byte i holds (i * 7 + seed) cut to a byte. For example, index 8 gives 56, and with seed
        /// 100 index 1 gives 107, so neighboring offsets differ and a shifted read is caught.
        /// </summary>
        private static byte[] Bytes(int count, int seed = 0)
        {
            byte[] bytes = new byte[count];
            for (int i = 0; i < count; i++) bytes[i] = (byte)(i * 7 + seed);
            return bytes;
        }

        /// <summary>
        /// Copies count bytes from start into a new array, so Assert.Equal can compare just part of
        /// a buffer.
        /// </summary>
        private static byte[] Slice(byte[] bytes, int start, int count)
        {
            byte[] slice = new byte[count];
            Array.Copy(bytes, start, slice, 0, count);
            return slice;
        }

        /// <summary>
        /// Writes content to a temporary file, hands it to use through a NotBufferedFileStream and
        /// returns the file's bytes afterwards.
        /// </summary>
        private static byte[] OnFile(byte[] content, FileAccess access, Action<NotBufferedFileStream> use, FileMode mode = FileMode.Open)
        {
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, content);
            try
            {
                using (NotBufferedFileStream stream = new NotBufferedFileStream(path, mode, access))
                    use(stream);
                // The using block has already disposed the stream here, so the file is read back
                // only after the stream is closed.
                return File.ReadAllBytes(path);
            }
            finally
            {
                // The temporary file is deleted even when an assertion inside use throws.
                File.Delete(path);
            }
        }

        [Fact]
        public void NotBufferedFileStreamReadsAnyRange()
        {
            byte[] content = Bytes(5000);
            OnFile(content, FileAccess.Read, stream =>
            {
                byte[] buffer = new byte[110];
                // The four-argument Read takes buffer offset 10, file offset 701 and count 100,
                // filling buffer[10] to buffer[109] with file bytes 701 to 800.
                Assert.Equal(100, stream.Read(buffer, 10, 701, 100));
                Assert.Equal(Slice(content, 701, 100), Slice(buffer, 10, 100));

                MemoryStream destination = new MemoryStream();
                // Asking for 50 bytes at 4990 of a 5000-byte file returns only the 10 that exist,
                // and the destination grows by just those 10.
                Assert.Equal(10, stream.Read(destination, 4990, 50));
                Assert.Equal(Slice(content, 4990, 10), Slice(destination.ToArray(), 0, 10));
                Assert.Equal(10, destination.Length);

                // A read starting past the end of the file returns 0 instead of throwing.
                Assert.Equal(0, stream.Read(buffer, 0, 6000, 10));
            });
        }

        [Fact]
        public void NotBufferedFileStreamMovesPastWhatItReadsAndWrites()
        {
            byte[] content = Bytes(10000);
            byte[] written = OnFile(content, FileAccess.ReadWrite, stream =>
            {
                byte[] buffer = new byte[6];
                // The three-argument Read uses and advances the stream's own position. The second
                // call continues at byte 3, and CopyTo then receives the remaining 9994 bytes.
                Assert.Equal(3, stream.Read(buffer, 0, 3));
                Assert.Equal(3, stream.Read(buffer, 3, 3));
                Assert.Equal(Slice(content, 0, 6), buffer);
                MemoryStream rest = new MemoryStream();
                stream.CopyTo(rest);
                Assert.Equal(Slice(content, 6, 9994), rest.ToArray());

                stream.Position = 701;
                // Writing 3 bytes at 701 moves the position to 704, and the byte at 704 on disk
                // keeps its old value.
                stream.Write(new byte[] { 1, 2, 3 }, 0, 3);
                Assert.Equal(704, stream.Position);
            });
            Assert.Equal(new byte[] { 1, 2, 3, content[704] }, Slice(written, 701, 4));
        }

        [Fact]
        public void NotBufferedFileStreamWritesAnyRange()
        {
            byte[] content = Bytes(1000);
            byte[] written = OnFile(content, FileAccess.ReadWrite, stream =>
            {
                // Writes source bytes 1 to 3 (8, 7, 6) at file offset 701.
                stream.Write(new byte[] { 9, 8, 7, 6 }, 1, 701, 3);
                // Writing 2 bytes at offset 1100, past the 1000-byte end, must lengthen the file
                // to 1102. The expected array holds zeros from 1000 to 1099, so the gap must read
                // as zeros.
                stream.Write(new MemoryStream(new byte[] { 5, 4, 3 }), 1100, 2);
            });
            byte[] expected = new byte[1102];
            content.CopyTo(expected, 0);
            new byte[] { 8, 7, 6 }.CopyTo(expected, 701);
            new byte[] { 5, 4 }.CopyTo(expected, 1100);
            Assert.Equal(expected, written);
        }

        [Fact]
        public void NotBufferedFileStreamAppendsAfterExistingData()
        {
            // In Append mode the write lands after the five existing bytes instead of over them.
            byte[] written = OnFile(new byte[] { 1, 2, 3, 4, 5 }, FileAccess.Write, stream => stream.Write(new byte[] { 9, 9 }, 0, 2), FileMode.Append);
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 9, 9 }, written);
        }

        [Fact]
        public void JointStreamReadsAndWritesAcrossParts()
        {
            MemoryStream first = new MemoryStream(Bytes(10));
            MemoryStream second = new MemoryStream(Bytes(5, 100));
            JointStream joint = new JointStream(first, second);
            // The length is the sum of the parts, 10 + 5.
            Assert.Equal(15, joint.Length);

            joint.Position = 8;
            byte[] buffer = new byte[10];
            // From position 8 the read takes bytes 8 and 9 of first (56, 63) and all five of
            // second. It returns 7 even though 10 were asked, because that reaches the end.
            Assert.Equal(7, joint.Read(buffer, 0, 10));
            Assert.Equal(new byte[] { 56, 63, 100, 107, 114, 121, 128 }, Slice(buffer, 0, 7));
            Assert.Equal(15, joint.Position);
            Assert.Equal(0, joint.Read(buffer, 0, 10));

            joint.Position = 9;
            // A write at 9 puts 1 into the last byte of first and carries 2 and 3 into the start
            // of second.
            joint.Write(new byte[] { 1, 2, 3 }, 0, 3);
            Assert.Equal(1, first.ToArray()[9]);
            Assert.Equal(new byte[] { 2, 3 }, Slice(second.ToArray(), 0, 2));
            // Position 15, the end, is allowed, but 16 throws.
            Assert.Throws<ArgumentOutOfRangeException>(() => joint.Position = 16);
        }

        [Fact]
        public void RestrictedSubStreamKeepsToItsWindow()
        {
            MemoryStream baseStream = new MemoryStream(Bytes(100));
            // Windows 10 bytes starting at base offset 20, with the window enforced.
            SubStream sub = new SubStream(baseStream, 20, 10, true);
            byte[] buffer = new byte[20];
            Assert.Equal(10, sub.Read(buffer, 0, 20));
            Assert.Equal(Slice(Bytes(100), 20, 10), Slice(buffer, 0, 10));
            Assert.Equal(10, sub.Position);
            Assert.Equal(-1, sub.ReadByte());

            // Seek clamps its result into 0 to 10: 50 from Begin gives 10, -3 from End gives 7, +2
            // from 7 gives 9, and +5 from 9 gives 10 instead of 14. Setting Position to 11 still
            // throws.
            Assert.Equal(10, sub.Seek(50, SeekOrigin.Begin));
            Assert.Equal(7, sub.Seek(-3, SeekOrigin.End));
            Assert.Equal(9, sub.Seek(2, SeekOrigin.Current));
            Assert.Equal(10, sub.Seek(5, SeekOrigin.Current));
            Assert.Throws<ArgumentOutOfRangeException>(() => sub.Position = 11);

            sub.Position = 8;
            // Only 2 of the 3 bytes fit in the window (base 28 and 29); base 30 keeps its original
            // 30 * 7 = 210.
            sub.Write(new byte[] { 9, 9, 9 }, 0, 3);
            Assert.Equal(new byte[] { 9, 9, (byte)(30 * 7) }, Slice(baseStream.ToArray(), 28, 3));
        }

        [Fact]
        public async Task SubStreamAsyncCallsMoveItsPosition()
        {
            MemoryStream baseStream = new MemoryStream(Bytes(100));
            SubStream sub = new SubStream(baseStream, 20, 30, true);
            byte[] buffer = new byte[4];
            // Async reads and writes advance the window position like the synchronous calls, so
            // the write at position 4 lands at base offset 24.
            Assert.Equal(4, await sub.ReadAsync(buffer, 0, 4));
            Assert.Equal(Slice(Bytes(100), 20, 4), buffer);
            Assert.Equal(4, sub.Position);
            await sub.WriteAsync(new byte[] { 1, 2 }, 0, 2);
            Assert.Equal(6, sub.Position);
            Assert.Equal(new byte[] { 1, 2 }, Slice(baseStream.ToArray(), 24, 2));

            sub.Position = 0;
            MemoryStream copy = new MemoryStream();
            // CopyToAsync from position 0 must copy exactly the 30 window bytes and finish. Racing
            // it against a 5-second delay turns a hang into a failure.
            Task copying = sub.CopyToAsync(copy);
            Assert.Same(copying, await Task.WhenAny(copying, Task.Delay(5000)));
            Assert.Equal(30, copy.Length);
        }

        [Fact]
        public void UnrestrictedSubStreamRunsPastItsWindow()
        {
            MemoryStream baseStream = new MemoryStream(Bytes(100));
            SubStream sub = new SubStream(baseStream, 20, 10, false);
            // Unrestricted, position 15 lies past the 10-byte length, yet the read still returns
            // base bytes 35 to 39.
            sub.Position = 15;
            byte[] buffer = new byte[5];
            Assert.Equal(5, sub.Read(buffer, 0, 5));
            Assert.Equal(Slice(Bytes(100), 35, 5), buffer);
        }

        [Fact]
        public void StreamExtensionsCopyAndMoveLongCounts()
        {
            MemoryStream source = new MemoryStream(Bytes(100));
            MemoryStream destination = new MemoryStream();
            source.Position = 10;
            // The copy starts at source position 10 and must stop after 50 bytes, so destination
            // holds exactly bytes 10 to 59.
            source.CopyTo(destination, 16, 50);
            Assert.Equal(Slice(Bytes(100), 10, 50), destination.ToArray());

            byte[] buffer = new byte[30];
            source.Position = 0;
            // The long-count Read returns a long and fills buffer[5] onward, and the matching
            // Write sends those same 20 bytes back out.
            Assert.Equal(20L, source.Read(buffer, 5, 20L));
            Assert.Equal(Slice(Bytes(100), 0, 20), Slice(buffer, 5, 20));

            MemoryStream written = new MemoryStream();
            written.Write(buffer, 5, 20L);
            Assert.Equal(Slice(Bytes(100), 0, 20), written.ToArray());
        }
    }
}
