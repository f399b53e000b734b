/*
 * Pairs a submitted commit with the node's parsed reply; MinerWallet passes it to
 * MinerResultCommitted after a successful submission.
 */
namespace Alretro.Burst.Library.Mining
    {
    public class MinerWalletCommitInfo
        {
        public MinerWalletCommitInfo(MinerWalletCommit commit, MinerWalletSubmitInfo submitInfo)
            {
            CommitInfo = commit;
            SubmitInfo = submitInfo;
            }

        public MinerWalletCommit CommitInfo { get; private set; }

        public MinerWalletSubmitInfo SubmitInfo { get; private set; }
        }
    }
