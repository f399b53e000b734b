/*
 * Checks the Burst round arithmetic against fixed values. The tests cover parsing node replies
 * into mining and submit info, the scoop number for a signature and height, the deadline of one
 * 64-byte scoop, and the deadline text.
 */
using System;
using System.Text;
using Alretro.Burst.Library;
using Alretro.Burst.Library.Miner;
using Alretro.Burst.Library.Mining;
using Xunit;

namespace Alretro.Tests
{
    public class BurstTests
    {
        [Fact]
        public void ParseMiningInfoReadsTheNodeReply()
        {
            MiningInfo info = MinerWallet.ParseMiningInfo("{\"baseTarget\":\"129707\",\"targetDeadline\":\"5000000\",\"generationSignature\":\"aa26478bd9c16b26b265177b38def2329f202b09860a733ccbfe85ed57aa13ce\",\"height\":\"147353\"}");
            Assert.Equal(129707UL, info.BaseTarget);
            Assert.Equal(5000000UL, info.TargetDeadline);
            Assert.Equal(147353UL, info.Height);
            Assert.Equal(0xaa, info.GenerationSignature[0]);
            Assert.Equal(0xce, info.GenerationSignature[31]);
            // The scoop comes from the signature and height alone and always lies between 0 and
            // 4095.
            Assert.Equal(3046, info.ScoopNumber);
        }

        [Fact]
        public void ParseSubmitInfoReadsResultAndDeadline()
        {
            MinerWalletSubmitInfo success = MinerWallet.ParseSubmitInfo("{\"result\":\"success\",\"deadline\":\"5178030\"}");
            Assert.Equal("success", success.Result);
            Assert.Equal(5178030UL, success.Deadline);

            MinerWalletSubmitInfo noDeadline = MinerWallet.ParseSubmitInfo("{\"result\":\"failure\"}");
            Assert.Equal("failure", noDeadline.Result);
            // A reply without a deadline parses to 0 rather than failing.
            Assert.Equal(0UL, noDeadline.Deadline);
        }

        [Theory]
        [InlineData("f53f4fc1c959fee2a59e6ba0caf8de945301b6119e77d86f0581b4013f056935", 637359UL, 1213)]
        [InlineData("5b6dbea6f6c25f039a00b15985ffb767e57814f340299435330a5b2bf70db7c6", 637363UL, 1278)]
        public void MiningInfoComputesTheScoop(string signature, ulong height, int scoop)
        {
            Assert.Equal(scoop, new MiningInfo(DateTime.UtcNow, 45037, height, signature, 0).ScoopNumber);
        }

        [Fact]
        public void DeadlineIsTheHitOverTheBaseTarget()
        {
            MinerShabal hasher = new MinerShabal();
            byte[] signature = BurstHelper.CalculateGenSig("5b6dbea6f6c25f039a00b15985ffb767e57814f340299435330a5b2bf70db7c6");
            byte[] scoop = BurstHelper.CalculateGenSig("fd0b525fcf7bee41d33a4c5b4dae3092b9957b7921497d33fd851be75669219c7d18b3b4dd886a0e65422564f52af27d9f216f1ec0f8f0bdfb347ee0445a96a9");
            // The scoop sits at offset 3 of a larger buffer, so the test fails if
            // CalculateDeadline reads from the start instead of from offset.
            byte[] data = new byte[70];
            Array.Copy(scoop, 0, data, 3, 64);
            Assert.Equal(5178030UL, BurstHelper.CalculateDeadline(ref hasher, signature, data, 3, 45037));

            byte[] other = BurstHelper.CalculateGenSig("6ec823b5fd86c4aee9f7c3453cacaf4a43296f48ede77e70060ca8225c2855d0");
            byte[] twice = new byte[64];
            Array.Copy(other, 0, twice, 0, 32);
            Array.Copy(other, 0, twice, 32, 32);
            // The same hasher is reused for a second deadline. This works because Digest resets it
            // after each digest, leaving no state from the first call.
            Assert.Equal(229589710498478UL, BurstHelper.CalculateDeadline(ref hasher, other, twice, 0, 70312));
        }

        [Fact]
        public void FormattedDeadlineShowsDaysAndClockTime()
        {
            Assert.Equal("1d 02:03:04", BurstHelper.GetFormatedDeadline(93784));
            // ulong.MaxValue is 18446744073709551615 seconds. That is 213503982334601 days with
            // 25215 seconds left over, which is 7 hours and 15 seconds, and no overflow occurs.
            Assert.Equal("213503982334601d 07:00:15", BurstHelper.GetFormatedDeadline(ulong.MaxValue));
        }
    }
}
