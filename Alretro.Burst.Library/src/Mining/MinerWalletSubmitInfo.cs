/*
 * Carries the parsed submitNonce reply: its result text and the deadline the node computed, which
 * is 0 when absent or unparsable.
 */
namespace Alretro.Burst.Library.Mining
    {
    public class MinerWalletSubmitInfo
        {
        public MinerWalletSubmitInfo(string result, ulong deadline)
            {
            Result = result;
            Deadline = deadline;
            }

        public string Result { get; private set; }

        public ulong Deadline { get; private set; }
        }
    }
