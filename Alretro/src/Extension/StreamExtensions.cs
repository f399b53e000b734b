/*
 * Adds Read, Write and CopyTo overloads that take a long byte count; when offset plus count does
 * not stay below int.MaxValue, data moves in chunks through an intermediate buffer of at most
 * int.MaxValue / 2 bytes instead of in one call.
 */
using System;
using System.IO;

namespace Alretro.Extension
{
    public static class StreamExtensions
    {
        public static long Read(this Stream stream, byte[] buffer, int offset, long count)
        {
            // A single call to the stream's own Read, which may return fewer bytes than requested.
            if ((offset + count) < int.MaxValue)
                return stream.Read(buffer, offset, (int)count);

            byte[] intermediateBuffer = new byte[(int)Math.Min(int.MaxValue / 2, count)];
            long remaining = count;
            while (remaining > 0)
            {
                int readed = stream.Read(intermediateBuffer, 0, (int)Math.Min(remaining, intermediateBuffer.Length));
                // A zero read means the source has ended; the result then counts only the bytes
                // actually copied.
                if (readed == 0)
                    break;
                Array.Copy(intermediateBuffer, 0, buffer, offset, readed);
                offset += readed;
                remaining -= readed;
            }
            return (count - remaining);
        }

        public static void Write(this Stream stream, byte[] buffer, int offset, long count)
        {
            if ((offset + count) < int.MaxValue)
                stream.Write(buffer, offset, (int)count);
            else
            {
                byte[] intermediateBuffer = new byte[(int)Math.Min(int.MaxValue / 2, count)];
                long remaining = count;
                while (remaining > 0)
                {
                    int currentCount = (int)Math.Min(remaining, intermediateBuffer.Length);
                    Array.Copy(buffer, offset, intermediateBuffer, 0, currentCount);
                    stream.Write(intermediateBuffer, 0, currentCount);
                    offset += currentCount;
                    remaining -= currentCount;
                }
            }
        }

        public static void CopyTo(this Stream stream, Stream destination, int bufferSize = 4096, long count = 0)
        {
            // A count of 0 means copy everything up to the end; this call resolves to the stream's
            // own CopyTo overload, not back to this extension.
            if (count == 0)
                stream.CopyTo(destination, bufferSize);
            else
            {
                byte[] newBuffer = new byte[bufferSize];
                long remaining = count;
                while (remaining > 0)
                {
                    int currentCount = (int)Math.Min(remaining, newBuffer.Length);
                    int readed = stream.Read(newBuffer, 0, currentCount);
                    // Stops early when the source runs out before count bytes have been copied.
                    if (readed == 0)
                        break;
                    destination.Write(newBuffer, 0, readed);
                    remaining -= readed;
                }
            }
        }
    }
}
