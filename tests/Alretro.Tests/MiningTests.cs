/*
 * Runs the miner, wallet and wallet manager end to end against a local node server and a plot
 * written once into a temporary folder. PlotFolder is a class fixture, so its plot file and
 * unparsable file are shared by every test and removed after the last; BestDeadline recomputes the
 * expected best deadline straight from the file bytes. Most tests go through Mine, which starts a
 * node on a free loopback port, joins one wallet and one miner and collects committed results in a
 * blocking queue. Waits are bounded by Patience, and short timed waits show that something does
 * not happen.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Alretro.Burst.Library;
using Alretro.Burst.Library.Miner;
using Alretro.Burst.Library.Mining;
using Alretro.Burst.Library.Nxt;
using BurstNode;
using Xunit;

namespace Alretro.Tests
{
    /// <summary>
    /// A plot of 12 nonces in stagger groups of 4, written once for the mining tests, beside a file
    /// whose name does not parse.
    /// </summary>
    public class PlotFolder : IDisposable
    {
        public const ulong AccountId = 7955621360090688183;
        public const ulong StaggerSize = 4;
        public readonly string Directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        public readonly string PlotFile;
        public readonly string BadFile;

        public PlotFolder()
        {
            System.IO.Directory.CreateDirectory(Directory);
            // The returned path is the one file the tests expect the miner to process.
            PlotFile = PlotWriter.WritePlotFile(Directory, AccountId, 100, 12, StaggerSize);
            BadFile = Path.Combine(Directory, "account_100_12_4");
            // This file's name does not parse, so it sits beside the plot to show that only
            // PlotFile gets mined.
            File.WriteAllBytes(BadFile, new byte[64]);
        }

        /// <summary>
        /// The smallest deadline over the file's nonces, read from the file's layout.
        /// </summary>
        public ulong BestDeadline(MiningInfo info)
        {
            byte[] plot = File.ReadAllBytes(PlotFile);
            MinerShabal hasher = new MinerShabal();
            ulong best = ulong.MaxValue;
            for (int n = 0; n < 12; n++)
            {
                // Each stagger group of 4 nonces takes 4 * NonceSize bytes, and within a group
                // each scoop holds the 64-byte scoops of all 4 nonces in a row. For nonce 5 and
                // scoop 10: group 1 starts at 4 * NonceSize, scoop 10 adds 10 * 256 = 2560 and
                // place 1 in the group adds 64.
                long position = (n / 4) * 4L * PlotWriter.NonceSize + info.ScoopNumber * 64L * 4 + (n % 4) * 64L;
                // One hasher is passed by ref and reused for every nonce; the minimum over all 12
                // is the deadline the miner should end up committing.
                best = Math.Min(best, BurstHelper.CalculateDeadline(ref hasher, info.GenerationSignature, plot, (int)position, info.BaseTarget));
            }
            return best;
        }

        public void Dispose()
        {
            System.IO.Directory.Delete(Directory, true);
        }
    }

    public class MiningTests : IClassFixture<PlotFolder>
    {
        private const string Signature = "f53f4fc1c959fee2a59e6ba0caf8de945301b6119e77d86f0581b4013f056935";
        private const ulong Height = 637359;
        private const ulong BaseTarget = 45037;
        private static readonly TimeSpan Patience = TimeSpan.FromSeconds(60);

        private readonly PlotFolder plots;

        public MiningTests(PlotFolder plots)
        {
            this.plots = plots;
        }

        /// <summary>
        /// Binding port 0 lets the system pick an unused loopback port; the listener is stopped
        /// right away so the node or wallet can take that port.
        /// </summary>
        private static string FreeAddress()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return "127.0.0.1:" + port;
        }

        private static MiningInfo Round(ulong height, string signature, ulong targetDeadline = 0)
        {
            return new MiningInfo(DateTime.UtcNow, BaseTarget, height, signature, targetDeadline);
        }

        /// <summary>
        /// Waits until a committed deadline for the height reaches best, and returns every commit.
        /// </summary>
        private static MinerWalletCommitInfo[] WaitForBest(BlockingCollection<MinerWalletCommitInfo> commits, ulong height, ulong best)
        {
            var seen = new System.Collections.Generic.List<MinerWalletCommitInfo>();
            MinerWalletCommitInfo commit;
            // Patience bounds each take, not the whole wait, so a steady stream of commits keeps
            // the loop going; the first timeout throws, and the returned array ends with the
            // matching commit.
            while (commits.TryTake(out commit, Patience))
            {
                seen.Add(commit);
                if (commit.CommitInfo.MiningInfo.Height == height && commit.SubmitInfo.Deadline == best)
                    return seen.ToArray();
            }
            throw new TimeoutException("best deadline not committed");
        }

        private MinerWallet Wallet(string address, BlockingCollection<MinerWalletCommitInfo> commits)
        {
            MinerWallet wallet = new MinerWallet(address) { MinimumCycleDuration = 200 };
            // With commits null, as in the tests that only watch rounds or raw requests, no commit
            // handler is attached.
            if (commits != null)
                wallet.MinerResultCommitted += (w, commit) => commits.Add(commit);
            return wallet;
        }

        /// <summary>
        /// Starts a node and one wallet with one miner over the plot folder, as the example joins
        /// them, runs check and stops them.
        /// </summary>
        private void Mine(ulong targetDeadline, Action<Miner> configure, Action<NodeServer, Miner, BlockingCollection<MinerWalletCommitInfo>> check)
        {
            string address = FreeAddress();
            using (NodeServer node = new NodeServer(address, Height, BaseTarget, Signature, targetDeadline, 0))
            {
                BlockingCollection<MinerWalletCommitInfo> commits = new BlockingCollection<MinerWalletCommitInfo>();
                MinerWallet wallet = Wallet(address, commits);
                Miner miner = new Miner(wallet, new[] { plots.Directory });
                // configure runs before AddMiner so handlers and settings are in place before the
                // miner joins the wallet; the wallet starts before mining does, and the finally
                // block stops mining, then the wallet, before the using block disposes the node.
                configure(miner);
                wallet.AddMiner(miner);
                wallet.Start();
                wallet.StartMining();
                try
                {
                    check(node, miner, commits);
                }
                finally
                {
                    wallet.StopMining();
                    wallet.Stop();
                }
            }
        }

        [Fact]
        public void WalletAndMinerMineARound()
        {
            ConcurrentQueue<string> performed = new ConcurrentQueue<string>();
            ConcurrentQueue<string> finalProgress = new ConcurrentQueue<string>();
            ManualResetEventSlim completed = new ManualResetEventSlim();
            Mine(0, miner =>
            {
                miner.MinerTaskPerformed += (m, file) => performed.Enqueue(file);
                // A report where read equals total marks a file read to its end; only the plot
                // file should get one.
                miner.MinerTaskProgress += (m, file, read, total) => { if (read == total) finalProgress.Enqueue(file); };
                miner.MinerRoundCompleted += (m, info) => completed.Set();
            }, (node, miner, commits) =>
            {
                MinerWalletCommitInfo[] seen = WaitForBest(commits, Height, plots.BestDeadline(Round(Height, Signature)));
                // Every commit on the way to the best must carry the same deadline in its commit
                // and its submit reply.
                Assert.All(seen, commit => Assert.Equal(commit.CommitInfo.Deadline, commit.SubmitInfo.Deadline));
                Assert.Equal(PlotFolder.AccountId, seen.Last().CommitInfo.Account.AddressId);
                Assert.True(completed.Wait(Patience));
                Assert.Equal(new[] { plots.PlotFile }, performed.ToArray());
                Assert.Equal(new[] { plots.PlotFile }, finalProgress.ToArray());
            });
        }

        [Fact]
        public void ChunkedMinerFindsTheSameBestDeadline()
        {
            ConcurrentQueue<string> performed = new ConcurrentQueue<string>();
            ManualResetEventSlim completed = new ManualResetEventSlim();
            Mine(0, miner =>
            {
                // With a minimum chunk size of 5 and one worker thread the test expects two
                // performed events, yet the same best deadline that BestDeadline computes over the
                // whole file.
                miner.MinimumWorkerChunkSize = 5;
                miner.MaxWorkerThreads = 1;
                miner.MinerTaskPerformed += (m, file) => performed.Enqueue(file);
                miner.MinerRoundCompleted += (m, info) => completed.Set();
            }, (node, miner, commits) =>
            {
                MinerWalletCommitInfo[] seen = WaitForBest(commits, Height, plots.BestDeadline(Round(Height, Signature)));
                Assert.All(seen, commit => Assert.Equal(commit.CommitInfo.Deadline, commit.SubmitInfo.Deadline));
                Assert.True(completed.Wait(Patience));
                Assert.Equal(2, performed.Count);
            });
        }

        [Fact]
        public void RoundGivenUpRaisesNoCompletion()
        {
            // The miner is started directly and its wallet points at a free port with nothing
            // listening, so no node and no commits take part.
            Miner miner = new Miner(new MinerWallet(FreeAddress()), new[] { plots.Directory });
            BlockingCollection<ulong> rounds = new BlockingCollection<ulong>();
            ManualResetEventSlim gate = new ManualResetEventSlim();
            ManualResetEventSlim aborted = new ManualResetEventSlim();
            int progress = 0;
            // Only the first progress report blocks on gate, parking the first round's task
            // mid-file; Interlocked keeps later reports, such as the next round's, from blocking.
            miner.MinerTaskProgress += (m, file, read, total) => { if (Interlocked.Increment(ref progress) == 1) gate.Wait(Patience); };
            miner.MinerTaskAborted += (m, file, read, total) => aborted.Set();
            miner.MinerRoundCompleted += (m, info) => rounds.Add(info.Height);

            miner.Start(Round(Height, Signature));
            Assert.True(SpinWait.SpinUntil(() => progress == 1, Patience));
            // Starting the next height while the first task is parked must complete that round on
            // its own, before the parked task is released.
            miner.Start(Round(Height + 1, Signature));
            ulong height;
            Assert.True(rounds.TryTake(out height, Patience));
            Assert.Equal(Height + 1, height);
            // Released, the stale task must report an abort and add no completion within the
            // following second.
            gate.Set();
            Assert.True(aborted.Wait(Patience));
            Assert.False(rounds.TryTake(out height, 1000));
        }

        [Fact]
        public void NextRoundIsMinedWithItsHeight()
        {
            Mine(0, miner => { }, (node, miner, commits) =>
            {
                WaitForBest(commits, Height, plots.BestDeadline(Round(Height, Signature)));
                node.NextRound();
                // BitConverter writes dash-separated hex, so removing the dashes gives the
                // signature string the next round's expected deadline is computed with.
                string next = BitConverter.ToString(new MinerShabal().Digest(BurstHelper.CalculateGenSig(Signature))).Replace("-", "");
                MinerWalletCommitInfo[] seen = WaitForBest(commits, Height + 1, plots.BestDeadline(Round(Height + 1, next)));
                Assert.Equal(Height + 1, seen.Last().CommitInfo.MiningInfo.Height);
                Assert.Equal(seen.Last().CommitInfo.Deadline, seen.Last().SubmitInfo.Deadline);
            });
        }

        [Fact]
        public void DeadlineAboveTheTargetIsNotSubmitted()
        {
            ManualResetEventSlim completed = new ManualResetEventSlim();
            Mine(1, miner => miner.MinerRoundCompleted += (m, info) => completed.Set(), (node, miner, commits) =>
            {
                // With a target deadline of 1 this precondition means no nonce qualifies, so the
                // round completes but nothing may be committed within 1500 ms.
                Assert.True(plots.BestDeadline(Round(Height, Signature)) > 1);
                Assert.True(completed.Wait(Patience));
                MinerWalletCommitInfo commit;
                Assert.False(commits.TryTake(out commit, 1500));
            });
        }

        [Fact]
        public async Task EmptyRepliesArePolledAgainWhileCommitsWait()
        {
            string address = FreeAddress();
            // The listener on the free port takes the wallet's requests and answers each by
            // closing an empty response.
            HttpListener node = new HttpListener();
            node.Prefixes.Add("http://" + address + "/");
            node.Start();
            MinerWallet wallet = Wallet(address, null);
            try
            {
                // The commit is queued before Start, so the wallet has something waiting to submit
                // while it gets only empty replies.
                wallet.PushCommit(new MinerWalletCommit(Round(Height, Signature), new NxtAddressStub(PlotFolder.AccountId.ToString()), 100, 1));
                wallet.Start();
                for (int poll = 0; poll < 3; poll++)
                {
                    Task<HttpListenerContext> request = node.GetContextAsync();
                    // WhenAny returns the request task only if a request arrived before Patience
                    // ran out; three arrivals show the wallet keeps polling and stays working.
                    Assert.Same(request, await Task.WhenAny(request, Task.Delay(Patience)));
                    (await request).Response.Close();
                }
                Assert.True(wallet.IsWorking);
            }
            finally
            {
                wallet.Stop();
                node.Close();
            }
        }

        [Fact]
        public void StoppedWalletsPollAndMineWhenStartedAgain()
        {
            string address = FreeAddress();
            using (NodeServer node = new NodeServer(address, Height, BaseTarget, Signature, 0, 0))
            {
                MinerWalletManager manager = new MinerWalletManager();
                MinerWallet wallet = Wallet(address, null);
                Miner miner = new Miner(wallet, new[] { plots.Directory });
                BlockingCollection<ulong> rounds = new BlockingCollection<ulong>();
                miner.MinerRoundCompleted += (m, info) => rounds.Add(info.Height);
                wallet.AddMiner(miner);
                manager.AddWallet(wallet);
                manager.Start();
                manager.StartMining();
                try
                {
                    ulong height;
                    Assert.True(rounds.TryTake(out height, Patience));

                    // Stopping and restarting both mining and the wallets must leave the wallet
                    // mining and working, and still able to pick up the node's next round.
                    manager.StopMining();
                    manager.StartMining();
                    manager.Stop();
                    manager.Start();
                    Assert.True(wallet.IsMining && wallet.IsWorking);
                    node.NextRound();
                    // Rounds at the first height may still arrive and are drained; a timed-out
                    // TryTake sets height to 0, so the next assertion fails instead of hanging.
                    while (rounds.TryTake(out height, Patience) && height == Height) { }
                    Assert.Equal(Height + 1, height);
                }
                finally
                {
                    manager.StopMining();
                    manager.Stop();
                }
            }
        }

        [Fact]
        public void ManagerSharesRoundsBetweenWallets()
        {
            string address = FreeAddress();
            using (NodeServer node = new NodeServer(address, Height, BaseTarget, Signature, 0, 0))
            {
                MinerWalletManager manager = new MinerWalletManager();
                MinerWallet live = Wallet(address, null);
                // Nothing listens at this wallet's address, so its miner can only get a round
                // through the manager, from the live wallet.
                MinerWallet unreachable = Wallet(FreeAddress(), null);
                Miner miner = new Miner(unreachable, new[] { plots.Directory });
                BlockingCollection<ulong> rounds = new BlockingCollection<ulong>();
                miner.MinerRoundCompleted += (m, info) => rounds.Add(info.Height);
                unreachable.AddMiner(miner);
                manager.AddWallet(live);
                manager.AddWallet(unreachable);
                manager.Start();
                manager.StartMining();
                try
                {
                    ulong height;
                    Assert.True(rounds.TryTake(out height, Patience));
                    Assert.Equal(Height, height);

                    // After removal the manager still follows the node to the next height, but the
                    // removed wallet's miner must get no new round within a second.
                    manager.RemoveWallet(unreachable);
                    node.NextRound();
                    SpinWait.SpinUntil(() => manager.BestMiningInfo.Height == Height + 1, Patience);
                    Assert.Equal(Height + 1, manager.BestMiningInfo.Height);
                    Assert.False(rounds.TryTake(out height, 1000));
                }
                finally
                {
                    manager.StopMining();
                    manager.Stop();
                    // Removed from the manager, this wallet is stopped here on its own.
                    unreachable.StopMining();
                    unreachable.Stop();
                }
            }
        }
    }
}
