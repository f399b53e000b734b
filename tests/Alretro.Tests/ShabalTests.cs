/*
 * Checks the MinerShabal hash against fixed hex digests for ASCII inputs. It also checks that
 * feeding the same bytes in several pieces, with a Copy taken partway through, ends at the same
 * digest as hashing them in one call.
 */
using System.Text;
using Alretro.Burst.Library.Miner;
using Xunit;

namespace Alretro.Tests
{
    public class ShabalTests
    {
        /// <summary>
        /// Renders each byte as two lowercase hex digits, so a 32-byte digest becomes a
        /// 64-character string like the expected values.
        /// </summary>
        private static string Hex(byte[] bytes)
        {
            StringBuilder builder = new StringBuilder();
            foreach (byte b in bytes) builder.Append(b.ToString("x2"));
            return builder.ToString();
        }

        [Theory]
        [InlineData("", "aec750d11feee9f16271922fbaf5a9be142f62019ef8d720f858940070889014")]
        [InlineData("abc", "07225fab83ca48fb480d22219410d5ca008359efbfd315829029afe2cb3f0404")]
        [InlineData("Burstcoin!", "9beec9e237da7542a045b89c709b5d423b22faa99d5f01abab67261e1a9de6b8")]
        [InlineData("There is no reason for any individual to have a computer in their home. -Ken Olsen, 1977", "889f8c9975b20ffc1d3a77d7b7e5cfe69adb5f47728337936bc8435d53903c5d")]
        [InlineData("The fugacity of a constituent in a mixture of gases at a given temperature is proportional to its mole fraction.  Lewis-Randall Rule", "6505cef17c67468b447dbc6da21e0219e83b7ebf882d5fa09a3a239da0932f56")]
        public void DigestGivesKnownAnswers(string input, string expected)
        {
            // Each case hashes with a fresh MinerShabal, so no state from another case can reach
            // the digest.
            Assert.Equal(expected, Hex(new MinerShabal().Digest(Encoding.ASCII.GetBytes(input))));
        }

        [Fact]
        public void PiecesAndCopiesGiveTheSameDigest()
        {
            byte[] input = Encoding.ASCII.GetBytes("The fugacity of a constituent in a mixture of gases at a given temperature is proportional to its mole fraction.  Lewis-Randall Rule");
            string expected = Hex(new MinerShabal().Digest(input));

            MinerShabal pieces = new MinerShabal();
            // Feeds byte 0 alone, then bytes 1 to 70, then bytes 71 to the end, so the digest is
            // built from three calls of different sizes.
            pieces.Update(input[0]);
            pieces.Update(input, 1, 70);
            // The copy is taken after 71 bytes. It must keep that progress on its own, because it
            // is finished with the same remaining bytes and must match the original.
            var copy = pieces.Copy();
            pieces.Update(input, 71, input.Length - 71);
            Assert.Equal(expected, Hex(pieces.Digest()));

            copy.Update(input, 71, input.Length - 71);
            Assert.Equal(expected, Hex(copy.Digest()));
            // After Digest() the copy starts over: hashing the whole input again must give the
            // one-call digest, which it would not if the earlier bytes were still counted.
            Assert.Equal(expected, Hex(copy.Digest(input)));
        }
    }
}
