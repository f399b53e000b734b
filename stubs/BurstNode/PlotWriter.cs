// Stand-in for a Burst plotter: writes PoC1 plot files for the miner to read.
using System;
using System.IO;
using Alretro.Burst.Library.Miner;

namespace BurstNode
    {
    /// <summary>
    /// Generates PoC1 nonces and writes them as plot files named
    /// {accountId}_{startNonce}_{nonceCount}_{staggerSize}, in stagger groups whose scoops of the
    /// same number stand together.
    /// </summary>
    public static class PlotWriter
        {
        public const int NonceSize = 262144;
        public const int ScoopSize = 64;
        private const int HashSize = 32;
        private const int HashCap = 4096;

        /// <summary>
        /// The 262144 bytes of one nonce: a chain of Shabal-256 hashes written backwards from the
        /// account id and nonce, then XORed with the hash of the whole buffer.
        /// </summary>
        public static byte[] GenerateNonce(ulong accountId, ulong nonce)
            {
            byte[] buffer = new byte[NonceSize + 16];
            for (int i = 0; i < 8; i++)
                {
                buffer[NonceSize + 7 - i] = (byte)(accountId >> (8 * i));
                buffer[NonceSize + 15 - i] = (byte)(nonce >> (8 * i));
                }

            MinerShabal hasher = new MinerShabal();
            for (int i = NonceSize; i > 0; i -= HashSize)
                {
                hasher.Update(buffer, i, Math.Min(HashCap, buffer.Length - i));
                hasher.Digest(buffer, i - HashSize, HashSize);
                }

            byte[] finalHash = hasher.Digest(buffer);
            byte[] result = new byte[NonceSize];
            for (int j = 0; j < NonceSize; j++)
                result[j] = (byte)(buffer[j] ^ finalHash[j % HashSize]);
            return result;
            }

        /// <summary>
        /// Writes nonceCount nonces from startNonce into directory and returns the file's path.
        /// nonceCount must be a multiple of staggerSize.
        /// </summary>
        public static string WritePlotFile(string directory, ulong accountId, ulong startNonce, ulong nonceCount, ulong staggerSize)
            {
            if (staggerSize == 0 || nonceCount % staggerSize != 0)
                throw new ArgumentException("nonce count must be a multiple of the stagger size", "nonceCount");

            string path = Path.Combine(directory, string.Format("{0}_{1}_{2}_{3}", accountId, startNonce, nonceCount, staggerSize));
            int stagger = (int)staggerSize;
            byte[] group = new byte[(long)stagger * NonceSize];
            using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write))
                {
                for (ulong groupStart = 0; groupStart < nonceCount; groupStart += staggerSize)
                    {
                    for (int k = 0; k < stagger; k++)
                        {
                        byte[] nonce = GenerateNonce(accountId, startNonce + groupStart + (ulong)k);
                        for (int scoop = 0; scoop < NonceSize / ScoopSize; scoop++)
                            Buffer.BlockCopy(nonce, scoop * ScoopSize, group, (scoop * stagger + k) * ScoopSize, ScoopSize);
                        }
                    stream.Write(group, 0, group.Length);
                    }
                }
            return path;
            }
        }
    }
