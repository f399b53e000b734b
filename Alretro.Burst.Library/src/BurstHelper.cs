using System;
using Alretro.Burst.Library.Miner;

namespace Alretro.Burst.Library
    {
    /// <summary>
    /// Round arithmetic: the generation signature bytes, the scoop a round reads and the deadline
    /// of one scoop, all through Shabal-256.
    /// </summary>
    public static class BurstHelper
        {
        /// <summary>
        /// The hexadecimal signature as bytes, two characters a byte.
        /// </summary>
        public static byte[] CalculateGenSig(string generationSignature)
            {
            byte[] result = new byte[generationSignature.Length / 2];
            for (int i = 0; i < result.Length; i++)
                result[i] = Convert.ToByte(generationSignature.Substring(2 * i, 2), 16);
            return result;
            }

        /// <summary>
        /// Shabal-256 of the signature and the height as 8 big-endian bytes, read as a big-endian
        /// number modulo 4096. The base target does not enter it.
        /// </summary>
        public static int CalculateScoopNumber(byte[] generationSignature, ulong height, ulong baseTarget)
            {
            MinerShabal hasher = new MinerShabal();
            hasher.Update(generationSignature);
            for (int i = 7; i >= 0; i--)
                hasher.Update((byte)(height >> (8 * i)));
            byte[] hash = hasher.Digest();
            return ((hash[30] & 0x0F) << 8) | hash[31];
            }

        /// <summary>
        /// Shabal-256 of the signature and the 64 scoop bytes at offset; its first 8 bytes, read
        /// little-endian, are the hit, and the hit divided by the base target is the deadline in
        /// seconds.
        /// </summary>
        public static ulong CalculateDeadline(ref MinerShabal hasher, byte[] generationSignature, byte[] data, int offset, ulong baseTarget)
            {
            hasher.Update(generationSignature);
            hasher.Update(data, offset, 64);
            byte[] hash = hasher.Digest();
            ulong hit = 0;
            for (int i = 7; i >= 0; i--)
                hit = (hit << 8) | hash[i];
            return hit / baseTarget;
            }

        /// <summary>
        /// Seconds as days and clock time, e.g. 93784 gives "1d 02:03:04".
        /// </summary>
        public static string GetFormatedDeadline(ulong deadline)
            {
            return string.Format("{0}d {1:00}:{2:00}:{3:00}", deadline / 86400, deadline / 3600 % 24, deadline / 60 % 60, deadline % 60);
            }
        }
    }
