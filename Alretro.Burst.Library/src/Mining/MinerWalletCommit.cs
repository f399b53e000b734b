/*
 * Holds one miner result awaiting submission: the round it was found in, the account, the nonce
 * and the deadline the miner computed, all set once in the constructor.
 */
using Alretro.Burst.Library.Nxt;

namespace Alretro.Burst.Library.Mining
    {
    public class MinerWalletCommit
        {
        public MinerWalletCommit(MiningInfo miningInfo, NxtAddressStub account, ulong nonce, ulong deadline)
            {
            this.MiningInfo = miningInfo;
            this.Account = account;
            this.Nonce = nonce;
            this.Deadline = deadline;
            }

        public MiningInfo MiningInfo { get; private set; }

        public NxtAddressStub Account { get; private set; }

        public ulong Nonce { get; private set; }

        public ulong Deadline { get; private set; }
        }
    }
