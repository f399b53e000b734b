using System;
using Alretro.Burst.Library.Shabal;

namespace Alretro.Burst.Library.Miner
    {
    /// <summary>
    /// Shabal-256, written from the Shabal specification: a state of A (12 words), B and C (16 words
    /// each) and a 64-bit block counter W, 64-byte blocks read as little-endian words, and a digest
    /// taken from the last eight words of C after three final rounds.
    /// </summary>
    public class MinerShabal : IDigest
        {
        private const int BlockLength = 64;
        private const int DigestLength = 32;

        private static readonly uint[] InitialA = new uint[12];
        private static readonly uint[] InitialB = new uint[16];
        private static readonly uint[] InitialC = new uint[16];

        private uint[] a = new uint[12];
        private uint[] b = new uint[16];
        private uint[] c = new uint[16];
        private readonly uint[] m = new uint[16];
        private ulong w;

        private byte[] buffer = new byte[BlockLength];
        private int bufferLength;

        /// <summary>
        /// The initial state is the zero state after two prefix blocks holding the words 256 to 287,
        /// processed with the counter at -1 and 0, as the specification defines it.
        /// </summary>
        static MinerShabal()
            {
            MinerShabal prefix = new MinerShabal(false);
            prefix.w = ulong.MaxValue;
            for (uint block = 0; block < 2; block++)
                {
                for (uint i = 0; i < 16; i++)
                    prefix.m[i] = 256 + 16 * block + i;
                prefix.Round();
                prefix.w++;
                }
            Array.Copy(prefix.a, InitialA, 12);
            Array.Copy(prefix.b, InitialB, 16);
            Array.Copy(prefix.c, InitialC, 16);
            }

        private MinerShabal(bool reset)
            {
            if (reset) Reset();
            }

        public MinerShabal()
            : this(true)
            {
            }

        public void Reset()
            {
            Array.Copy(InitialA, a, 12);
            Array.Copy(InitialB, b, 16);
            Array.Copy(InitialC, c, 16);
            w = 1;
            bufferLength = 0;
            }

        public void Update(byte inbuf)
            {
            buffer[bufferLength++] = inbuf;
            if (bufferLength == BlockLength)
                {
                ProcessBlock(buffer, 0);
                bufferLength = 0;
                }
            }

        public void Update(byte[] inbuf)
            {
            Update(inbuf, 0, inbuf.Length);
            }

        public void Update(byte[] inbuf, int off, int len)
            {
            if (bufferLength > 0)
                {
                int take = Math.Min(len, BlockLength - bufferLength);
                Buffer.BlockCopy(inbuf, off, buffer, bufferLength, take);
                bufferLength += take;
                off += take;
                len -= take;
                if (bufferLength < BlockLength) return;
                ProcessBlock(buffer, 0);
                bufferLength = 0;
                }
            while (len >= BlockLength)
                {
                ProcessBlock(inbuf, off);
                off += BlockLength;
                len -= BlockLength;
                }
            Buffer.BlockCopy(inbuf, off, buffer, 0, len);
            bufferLength = len;
            }

        public byte[] Digest()
            {
            byte[] result = new byte[DigestLength];
            Digest(result, 0, DigestLength);
            return result;
            }

        public byte[] Digest(byte[] inbuf)
            {
            Update(inbuf);
            return Digest();
            }

        /// <summary>
        /// Pads the last block with a 1 bit and zeros, runs it and three final rounds with the same
        /// block and counter, writes up to len digest bytes and resets.
        /// </summary>
        public int Digest(byte[] outbuf, int off, int len)
            {
            buffer[bufferLength] = 0x80;
            Array.Clear(buffer, bufferLength + 1, BlockLength - bufferLength - 1);
            ReadBlock(buffer, 0);
            for (int i = 0; i < 4; i++)
                Round();

            int count = Math.Min(len, DigestLength);
            for (int i = 0; i < count; i++)
                outbuf[off + i] = (byte)(c[8 + i / 4] >> (8 * (i % 4)));
            Reset();
            return count;
            }

        public int GetDigestLength()
            {
            return DigestLength;
            }

        public int GetBlockLength()
            {
            return BlockLength;
            }

        public IDigest Copy()
            {
            MinerShabal copy = new MinerShabal(false);
            copy.a = (uint[])a.Clone();
            copy.b = (uint[])b.Clone();
            copy.c = (uint[])c.Clone();
            copy.buffer = (byte[])buffer.Clone();
            copy.bufferLength = bufferLength;
            copy.w = w;
            return copy;
            }

        public override string ToString()
            {
            return "Shabal-256";
            }

        private void ProcessBlock(byte[] data, int off)
            {
            ReadBlock(data, off);
            Round();
            w++;
            }

        private void ReadBlock(byte[] data, int off)
            {
            for (int i = 0; i < 16; i++, off += 4)
                m[i] = (uint)(data[off] | (data[off + 1] << 8) | (data[off + 2] << 16) | (data[off + 3] << 24));
            }

        /// <summary>
        /// One round on the block in m: B += M, W into A[0] and A[1], the keyed permutation,
        /// C -= M, then B and C swap.
        /// </summary>
        private void Round()
            {
            for (int i = 0; i < 16; i++)
                {
                uint x = b[i] + m[i];
                b[i] = (x << 17) | (x >> 15);
                }
            a[0] ^= (uint)w;
            a[1] ^= (uint)(w >> 32);

            for (int j = 0; j < 3; j++)
                for (int i = 0; i < 16; i++)
                    {
                    int k = (i + 16 * j) % 12;
                    uint previous = a[(k + 11) % 12];
                    uint v = ((previous << 15) | (previous >> 17)) * 5;
                    uint u = (a[k] ^ v ^ c[(24 - i) % 16]) * 3;
                    a[k] = u ^ b[(i + 13) % 16] ^ (b[(i + 9) % 16] & ~b[(i + 6) % 16]) ^ m[i];
                    b[i] = ~(((b[i] << 1) | (b[i] >> 31)) ^ a[k]);
                    }
            for (int j = 0; j < 36; j++)
                a[j % 12] += c[(j + 3) % 16];

            for (int i = 0; i < 16; i++)
                c[i] -= m[i];
            uint[] t = b;
            b = c;
            c = t;
            }
        }
    }
