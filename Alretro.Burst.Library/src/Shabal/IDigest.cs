/*
 * Describes an incremental hash: Update feeds one byte, an array or a slice, the Digest variants
 * produce the hash, and Reset, Copy and the length queries manage its state.
 */
namespace Alretro.Burst.Library.Shabal
    {
    // ReSharper disable once InconsistentNaming
    public interface IDigest
        {
        void Update(byte inbuf);

        void Update(byte[] inbuf);

        void Update(byte[] inbuf, int off, int len);

        byte[] Digest();

        byte[] Digest(byte[] inbuf);

        int Digest(byte[] outbuf, int off, int len);

        int GetDigestLength();

        void Reset();

        IDigest Copy();

        int GetBlockLength();

        string ToString();
        }
    }
