/*
 * Polls one node's HTTP API for mining rounds on a background worker and submits found nonces back
 * to it, while a second worker hands each new round to the registered miners. The info worker
 * parses getMiningInfo replies, stores the newest round in bestMiningInfo under the sync lock and
 * pulses the monitor, which wakes the mining worker waiting on the same lock. Miners hand results
 * in through PushCommit. The info worker drains that stack each cycle, keeps the lowest deadline
 * per account, posts submitNonce and raises MinerResultCommitted. Through MinerWalletManager,
 * rounds seen by other wallets also update bestMiningInfo.
 */
using Alretro.Burst.Library.Nxt;
using Alretro.Threading;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;

namespace Alretro.Burst.Library.Mining
    {
    public class MinerWallet
        {
        /// <summary>
        /// Guards bestMiningInfo, the miners list, the worker references and minimumCycleDuration.
        /// It is also the monitor the mining worker waits on and the info worker pulses.
        /// </summary>
        private object sync = new object();
        public string Address { get; private set; }
        /// <summary>
        /// Latest round this wallet's own node reported; written only by the info worker, and read
        /// without the lock by PushCommit.
        /// </summary>
        private MiningInfo currentMiningInfo;
        // ReSharper disable once PrivateFieldCanBeConvertedToLocalVariable

        private MiningInfo bestMiningInfo;

        /// <summary>
        /// Milliseconds each info cycle lasts at least; with 2000, a cycle that took 700 ms sleeps
        /// the remaining 1300 ms.
        /// </summary>
        private int minimumCycleDuration = 2000;

        public int MinimumCycleDuration
            {
            get
                {
                lock (sync) return minimumCycleDuration;
                }
            set
                {
                lock (sync) minimumCycleDuration = value;
                }
            }


        /// <summary>
        /// LIFO stack that PushCommit fills from miner threads and the info worker drains each
        /// cycle. Commits for a later height, and failed submissions that got no error reply, are
        /// pushed back for the next cycle.
        /// </summary>
        private ConcurrentStack<MinerWalletCommit> awaitingCommits = new ConcurrentStack<MinerWalletCommit>();

        private List<Miner> miners = new List<Miner>();

        /// <summary>
        /// Worker running InfoThread; it is kept after a stop so StartWorker can restart the same
        /// instance.
        /// </summary>
        ThreadWorker infoThread;
        public MinerWallet(String address)
            {
            Address = address;
            }

        /// <summary>
        /// Removing before adding keeps a single handler even if the same manager registers this
        /// wallet twice.
        /// </summary>
        internal void Register(MinerWalletManager manager)
            {
            manager.NewMiningInfo -= manager_NewMiningInfo;
            manager.NewMiningInfo += manager_NewMiningInfo;
            }

        internal void Unregister(MinerWalletManager manager)
            {
            manager.NewMiningInfo -= manager_NewMiningInfo;
            }

        /// <summary>
        /// Receives rounds that other wallets reported through the manager; a wallet's own reports
        /// are skipped because InfoThread has already stored them. Only a greater height replaces
        /// bestMiningInfo, and PulseAll wakes the mining worker waiting in MiningThread.
        /// </summary>
        void manager_NewMiningInfo(MinerWallet wallet, MiningInfo info)
            {
            if (wallet == this) return;

            lock (sync)
                {
                if (bestMiningInfo == null || bestMiningInfo.Height < info.Height)
                    {
                    bestMiningInfo = info;
                    Monitor.PulseAll(sync);
                    }
                }
            }

        public event MiningInfoRetrieved NewMiningInfo;

        /// <summary>
        /// The handler is copied to a local so an unsubscribe between the null check and the call
        /// cannot leave a null delegate to invoke.
        /// </summary>
        void RaiseNewMiningInfo(MiningInfo info)
            {
            var e = NewMiningInfo;
            if (e != null)
                e(this, info);
            }

        public void Start()
            {
            StartWorker(ref infoThread, InfoThread, "Wallet thread");
            }

        /// <summary>
        /// Starts the worker, creating it on first use and reusing it after a stop; a running
        /// worker is left alone. A stop still pending is waited out first, outside the lock, which
        /// the worker's last cycle takes.
        /// </summary>
        private void StartWorker(ref ThreadWorker worker, ThreadWorkerStart work, string name)
            {
            ThreadWorker previousThread;
            lock (sync) previousThread = worker;
            if (previousThread != null && previousThread.IsStopRequested) previousThread.Join();
            lock (sync)
                {
                if (worker != null && worker.IsRunning) return;
                if (worker == null)
                    worker = new ThreadWorker(work);
                worker.Start();
                worker.Name = name;
                }
            }

        /// <summary>
        /// Only requests the stop and returns without waiting; a later Start or StartMining joins
        /// the stopping worker first.
        /// </summary>
        public void Stop()
            {
            lock (sync)
                {
                if (infoThread == null) return;
                infoThread.Stop();
                }
            }

        public bool IsWorking
            {
            get
                {
                lock (sync) return infoThread != null && infoThread.IsRunning;
                }
            }


        /// <summary>
        /// Runs one cycle per loop until a stop is requested: fetch mining info, adopt it if it is
        /// a new round, then process queued commits. Every continue inside the outer try still
        /// passes through the finally, so failed cycles are throttled to MinimumCycleDuration as
        /// well.
        /// </summary>
        private void InfoThread(ThreadWorkerState state)
            {
            // ReSharper disable once TooWideLocalVariableScope
            string response = String.Empty;

            var previousDate = DateTime.MinValue;

            using (var wc = new WebClient())
                {
                // Bypassing the cache makes each poll reach the node, so a cached reply cannot
                // hide a new round.
                wc.CachePolicy = new RequestCachePolicy(RequestCacheLevel.BypassCache);
                wc.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";

                // Cleared on every worker start so the first successful poll always counts as a
                // new round.
                currentMiningInfo = null;

                // Lowest confirmed deadline per account id for the current round. It is local to
                // this worker, printed and emptied whenever the round changes, and used to drop
                // commits that cannot beat a deadline already confirmed.
                Dictionary<ulong, ulong> bestDeadlines = new Dictionary<ulong, ulong>();
                while (!state.IsStopRequested)
                    {
                    try
                        {
                        // Taken before the request so the download time counts toward the minimum
                        // cycle duration.
                        previousDate = DateTime.UtcNow;
                        try
                            {

                            response = wc.DownloadString("http://" + Address + "/burst?requestType=getMiningInfo");
                            }
                        catch (Exception ex)
                            {
                            Console.WriteLine("{0}: Unable to obtain mining info ({1})", Address, ex.Message);
                            // Skips commit processing for this cycle; queued commits stay on the
                            // stack.
                            continue;
                            }

                        if (!String.IsNullOrWhiteSpace(response))
                            {
                            // {"baseTarget":"129707","targetDeadline":"5000000","generationSignature":"aa26478bd9c16b26b265177b38def2329f202b09860a733ccbfe85ed57aa13ce","height":"147353"}
                            try
                                {
                                var miningInfo = ParseMiningInfo(response);
                                if (miningInfo != null)
                                    {
                                    // A new round is a greater height, or the same height with a
                                    // different generation signature byte sequence. A reply
                                    // repeating the current round leaves the state and
                                    // bestDeadlines untouched.
                                    if (currentMiningInfo == null || currentMiningInfo.Height < miningInfo.Height ||
                                        (currentMiningInfo.Height == miningInfo.Height &&
                                         !currentMiningInfo.GenerationSignature
                                             .SequenceEqual(miningInfo.GenerationSignature)))
                                        {
                                        currentMiningInfo = miningInfo;
                                        foreach (var bestDeadline in bestDeadlines)
                                            {
                                            Console.WriteLine("{0}: best deadline: {1}", bestDeadline.Key,
                                                BurstHelper.GetFormatedDeadline(bestDeadline.Value));
                                            }
                                        bestDeadlines.Clear();
                                        }
                                    }
                                else
                                    {
                                    Console.WriteLine("{0}: Unable to parse mining info (null info returned)", Address);
                                    continue;
                                    }
                                }
                            catch (Exception ex)
                                {
                                Console.WriteLine("{0}: Unable to parse mining info ({1})", Address, ex.Message);
                                continue;
                                }

                            var raiseNewMiningInfo = false;
                            lock (sync)
                                {
                                // bestMiningInfo may already be ahead because another wallet
                                // reported through the manager. This wallet's round replaces it,
                                // and the event is raised, only when it is higher or has the same
                                // height with another signature.
                                if (bestMiningInfo == null || bestMiningInfo.Height < currentMiningInfo.Height ||
                                    (bestMiningInfo.Height == currentMiningInfo.Height &&
                                     !bestMiningInfo.GenerationSignature
                                         .SequenceEqual(currentMiningInfo.GenerationSignature)))
                                    {
                                    foreach (var bestDeadline in bestDeadlines)
                                        {
                                        Console.WriteLine("{0}: best deadline: {1}", bestDeadline.Key,
                                            BurstHelper.GetFormatedDeadline(bestDeadline.Value));
                                        }
                                    bestDeadlines.Clear();
                                    bestMiningInfo = currentMiningInfo;
                                    raiseNewMiningInfo = true;
                                    }
                                }
                            // The event is raised outside the lock because the manager forwards it
                            // to other wallets, whose handlers take their own locks.
                            if (raiseNewMiningInfo)
                                {
                                RaiseNewMiningInfo(currentMiningInfo);
                                // Wakes the mining worker waiting on this monitor.
                                lock (sync)
                                    Monitor.PulseAll(sync);
                                }
                            }

                        // Until a round has been read (an empty reply skips the parsing above),
                        // queued commits wait for a later cycle.
                        if (currentMiningInfo == null) continue;
                        var currentCommits = new List<MinerWalletCommit>();
                        var pendingCommits = new List<MinerWalletCommit>();
                        var futureCommits = new List<MinerWalletCommit>();

                        MinerWalletCommit commitToProcess;
                        while (awaitingCommits.TryPop(out commitToProcess))
                            {
                            currentCommits.Add(commitToProcess);
                            }
                        // Commits above the current height wait for a later cycle, those below it
                        // are dropped, and those at it are reduced to one per account with the
                        // lowest deadline. For one account with deadlines 500, 300, 700: 500 is
                        // added, 300 removes it and is added, and 700 finds 300 not greater and is
                        // skipped. If 250 was already confirmed for that account, all three fail
                        // the bestDeadlines check, while an equal deadline still passes.
                        foreach (var commit in currentCommits)
                            {
                            if (commit.MiningInfo.Height > currentMiningInfo.Height)
                                {
                                futureCommits.Add(commit);
                                }
                            else if (commit.MiningInfo.Height >= currentMiningInfo.Height)
                                {
                                if (!bestDeadlines.ContainsKey(commit.Account.AddressId) ||
                                    bestDeadlines[commit.Account.AddressId] >= commit.Deadline)
                                    {
                                    bool add = true;
                                    for (int i = pendingCommits.Count - 1; i >= 0; i--)
                                        {
                                        if (pendingCommits[i].Account.AddressId == commit.Account.AddressId)
                                            {
                                            if (pendingCommits[i].Deadline > commit.Deadline)
                                                {
                                                pendingCommits.RemoveAt(i);
                                                }
                                            else
                                                {
                                                add = false;
                                                break;
                                                }
                                            }
                                        }
                                    if (add)
                                        {
                                        pendingCommits.Add(commit);
                                        }
                                    }
                                }
                            }
                        currentCommits = null;
                        // Pushed back only after draining, so the loop above cannot pop them again
                        // in this cycle.
                        if (futureCommits.Count > 0)
                            awaitingCommits.PushRange(futureCommits.ToArray());
                        foreach (var commit in pendingCommits)
                            {
                            // A target deadline of 0 sets no limit; with 5000000, a commit of
                            // 6000000 is logged and dropped.
                            if (currentMiningInfo.TargetDeadline != 0 &&
                                currentMiningInfo.TargetDeadline < commit.Deadline)
                                {
                                Console.WriteLine("{0}: Deadline ({1}) was discarded due required target deadline ({2})", Address,
                                    commit.Deadline,
                                    currentMiningInfo.TargetDeadline);
                                continue;
                                }

                            // The nonce and account id go in the query string; the POST body is
                            // empty.
                            var url = "http://" + Address + "/burst?requestType=submitNonce" +
                                      "&nonce=" + commit.Nonce.ToString() +
                                      "&accountId=" + commit.Account.AddressId +
                                      "&secretPhrase=" + "cryptoport";

                            try
                                {
                                response = wc.UploadString(url, "POST", "");
                                // An empty reply requeues the commit for the next cycle.
                                if (String.IsNullOrWhiteSpace(response))
                                    {
                                    Console.WriteLine("{0}: Unable to commit nonce to (empty response)", Address);
                                    awaitingCommits.Push(commit);
                                    continue;
                                    }
                                }
                            catch (Exception e)
                                {
                                // A WebException carrying a response means the node answered with
                                // an error status; its body is logged and the commit is dropped,
                                // not requeued. Failures with no response fall through and requeue
                                // it.
                                if (e is WebException)
                                    {
                                    var webEx = (WebException)e;
                                    if (webEx.Response != null)
                                        {
                                        using (var stream = webEx.Response.GetResponseStream())
                                            using (System.IO.TextReader tr = new System.IO.StreamReader(stream))
                                                response = tr.ReadToEnd();

                                        Console.WriteLine("{0}: Commit to failed with message: {1}", Address, response);
                                        continue;
                                        }
                                    }
                                Console.WriteLine("{0}: Unable to commit nonce to ({1})", Address, e.Message);
                                awaitingCommits.Push(commit);
                                continue;
                                }


                            MinerWalletSubmitInfo submitInfo;
                            try
                                {
                                // An unparsable reply requeues the commit.
                                submitInfo = ParseSubmitInfo(response);
                                }
                            catch (Exception ex)
                                {
                                Console.WriteLine("{0}: Unable to parse commit ({1})", Address, ex.Message);
                                awaitingCommits.Push(commit);
                                continue;
                                }

                            lock (sync)
                                {
                                // Keeps the lowest deadline the node confirmed for each account,
                                // which the filter above uses to skip worse commits later in the
                                // round.
                                if (!bestDeadlines.ContainsKey(commit.Account.AddressId) ||
                                    submitInfo.Deadline < bestDeadlines[commit.Account.AddressId])
                                    {
                                    bestDeadlines[commit.Account.AddressId] = submitInfo.Deadline;
                                    }

                                Console.WriteLine("Nonce: {0,15} confirmed: {1} found in {2:hh\\:mm\\:ss}", commit.Nonce,
                                    BurstHelper.GetFormatedDeadline(submitInfo.Deadline),
                                    DateTime.UtcNow - currentMiningInfo.DateTime);
                                if (!String.IsNullOrWhiteSpace(submitInfo.Result))
                                    {
                                    Console.WriteLine("      ({0})", submitInfo.Result);
                                    }
                                // A node deadline that differs from the miner's computed one is
                                // warned about. If bestMiningInfo has moved to another height, the
                                // commit was for an older round; otherwise the signatures are
                                // compared to show which info disagrees.
                                if (submitInfo.Deadline != commit.Deadline)
                                    {
                                    if (bestMiningInfo.Height != commit.MiningInfo.Height)
                                        {
                                        Console.WriteLine("      WARNING (committed for {0} while currently on {1})",
                                            commit.MiningInfo.Height, bestMiningInfo.Height);
                                        }
                                    else
                                        {
                                        Console.WriteLine("      WARNING (expected deadline: {0})",
                                            BurstHelper.GetFormatedDeadline(commit.Deadline));
                                        if (
                                            !bestMiningInfo.GenerationSignature.SequenceEqual(
                                                commit.MiningInfo.GenerationSignature))
                                            {
                                            Console.WriteLine(
                                                "      (best mining info signature not equal to commit signature)");
                                            }
                                        if (
                                            !currentMiningInfo.GenerationSignature.SequenceEqual(
                                                commit.MiningInfo.GenerationSignature))
                                            {
                                            Console.WriteLine(
                                                "      (mining info signature not equal to commit signature)");
                                            }
                                        }
                                    }
                                }

                            RaiseMinerResultCommitted(new MinerWalletCommitInfo(commit, submitInfo));
                            }

                        continue;
                        }
                    finally
                        {
                        TimeSpan duration = DateTime.UtcNow - previousDate;

                        // After a stop request there is no sleep, so the worker exits without
                        // waiting out the cycle.
                        if (!state.IsStopRequested && duration.TotalMilliseconds < minimumCycleDuration)
                            Thread.Sleep((Int32)(minimumCycleDuration - duration.TotalMilliseconds));

                        }
                    }
                }
            }

        public event MiningResultCommitted MinerResultCommitted;

        void RaiseMinerResultCommitted(MinerWalletCommitInfo commit)
            {
            var e = MinerResultCommitted;
            if (e != null)
                e(this, commit);
            }

        /// <summary>
        /// The JSON reader maps each property of the reply object to a child element named by its
        /// key, compared in upper case here so key case does not matter. A missing result leaves an
        /// empty string, and a missing or unparsable deadline is 0 because TryParse writes 0 on
        /// failure. For example {"deadline":"1234"} gives Result "" and Deadline 1234. Malformed
        /// JSON throws, which InfoThread catches.
        /// </summary>
        public static MinerWalletSubmitInfo ParseSubmitInfo(string response)
            {
            var elem = System.Xml.Linq.XElement.Load(
                JsonReaderWriterFactory.CreateJsonReader(Encoding.UTF8.GetBytes(response),
                    new System.Xml.XmlDictionaryReaderQuotas()));

            string result = string.Empty;
            ulong deadline = 0;

            foreach (var node in elem.Nodes())
                {
                var subElement = node as System.Xml.Linq.XElement;
                if (subElement == null) continue;
                switch (subElement.Name.LocalName.ToUpper())
                    {
                    case "RESULT":
                        result = subElement.Value;
                        break;
                    case "DEADLINE":
                        UInt64.TryParse(subElement.Value, out deadline);
                        break;
                    }
                }

            return new MinerWalletSubmitInfo(result, deadline);
            }



        /// <summary>
        /// Parses a getMiningInfo reply the same way; fields that are absent or unparsable stay 0
        /// or empty. The round is stamped with the current UTC time, which is later used to report
        /// how long after the round a nonce was confirmed.
        /// </summary>
        public static MiningInfo ParseMiningInfo(string response)
            {
            var elem = System.Xml.Linq.XElement.Load(
                    JsonReaderWriterFactory.CreateJsonReader(Encoding.UTF8.GetBytes(response),
                        new System.Xml.XmlDictionaryReaderQuotas()));

            ulong baseTarget = 0;
            ulong height = 0;
            ulong targetDeadline = 0;
            string generationSignature = string.Empty;

            foreach (var node in elem.Nodes())
                {
                var subElement = node as System.Xml.Linq.XElement;
                if (subElement == null) continue;
                switch (subElement.Name.LocalName.ToUpper())
                    {
                    case "BASETARGET":
                        UInt64.TryParse(subElement.Value, out baseTarget);
                        break;
                    case "HEIGHT":
                        UInt64.TryParse(subElement.Value, out height);
                        break;
                    case "GENERATIONSIGNATURE":
                        generationSignature = subElement.Value;
                        break;
                    case "TARGETDEADLINE":
                        UInt64.TryParse(subElement.Value, out targetDeadline);
                        break;
                    }
                }

            return new MiningInfo(DateTime.UtcNow, baseTarget, height, generationSignature, targetDeadline);

            }

        /// <summary>
        /// Worker running MiningThread; like infoThread, it is kept across stops.
        /// </summary>
        ThreadWorker miningThread;
        public void StartMining()
            {
            StartWorker(ref miningThread, MiningThread, "Miner thread");
            }

        public void StopMining()
            {
            lock (sync)
                {
                if (miningThread == null) return;
                miningThread.Stop();
                }
            }

        public bool IsMining
            {
            get
                {
                lock (sync)
                    return miningThread != null && miningThread.IsRunning;
                }
            }

        /// <summary>
        /// MiningThread copies this list at the start of each round, so a miner added during a
        /// round first runs in the next one.
        /// </summary>
        public void AddMiner(Miner miner)
            {
            lock (sync) miners.Add(miner);
            }

        /// <summary>
        /// Waits on the sync monitor until bestMiningInfo exists and its height exceeds that of the
        /// last round started, then starts every registered miner with it. The 5 s timeout rechecks
        /// the stop flag, since Stop does not pulse. Only height matters here, so a new signature
        /// at the same height starts no new round. The miner list is copied under the lock, and the
        /// miners are started outside it.
        /// </summary>
        private void MiningThread(ThreadWorkerState state)
            {
            MiningInfo roundMiningInfo = null;
            while (!state.IsStopRequested)
                {
                lock (sync)
                    {
                    while ((bestMiningInfo == null || (roundMiningInfo != null && roundMiningInfo.Height >= bestMiningInfo.Height)) && !state.IsStopRequested)
                        {
                        Monitor.Wait(sync, 5000);
                        }
                    roundMiningInfo = bestMiningInfo;
                    }
                if (state.IsStopRequested) break;

                if (roundMiningInfo != null)
                    {
                    Miner[] minersToUse;
                    lock (sync)
                        {
                        minersToUse = miners.ToArray();
                        }

                    foreach (var miner in minersToUse)
                        miner.Start(roundMiningInfo);
                    }
                }

            }

        /// <summary>
        /// Commits for a height below the last polled round are dropped at once; with a current
        /// height of 147353, a commit for 147352 is discarded. Before the first successful poll,
        /// every commit is queued.
        /// </summary>
        public void PushCommit(MinerWalletCommit commit)
            {
            MiningInfo info = currentMiningInfo;
            if (info != null && info.Height > commit.MiningInfo.Height)
                return;
            awaitingCommits.Push(commit);
            }
        }
    }
