/*
 * Declares the callback shapes for mining events. The wallet and the manager use
 * MiningInfoRetrieved for new rounds and MiningResultCommitted for confirmed nonces. The others
 * pass a miner with a plot file name and, for progress or abort, the read and total nonce counts.
 */
namespace Alretro.Burst.Library.Mining
    {
    public delegate void MiningInfoRetrieved(MinerWallet wallet, MiningInfo info);

    public delegate void MinerRoundCompleted(Miner miner, MiningInfo info);

    public delegate void MiningResultCommitted(MinerWallet wallet, MinerWalletCommitInfo commit);

    public delegate void MiningWorkerTaskPerformed(Miner miner, string plotFile);

    public delegate void MiningWorkerTaskAborted(Miner miner, string plotFile, ulong readNonces, ulong totalNonces);

    public delegate void MiningWorkerTaskProgress(Miner miner, string plotFile, ulong readNonces, ulong totalNonces);
    }
