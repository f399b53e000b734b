using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Alretro.Burst.Library.Miner;
using Alretro.Burst.Library.Nxt;
using Alretro.Threading;

namespace Alretro.Burst.Library.Mining
{
    public class Miner
    {
        private MinerWallet wallet;
        private Dictionary<PlotDirectoryData, MinerData> data;

        private const int FILE_FLAG_NO_BUFFERING = 0x20000000;

        #region Events

        public event MiningWorkerTaskProgress MinerTaskProgress;
        public event MiningWorkerTaskAborted MinerTaskAborted;
        public event MiningWorkerTaskPerformed MinerTaskPerformed;

        public event MinerRoundCompleted MinerRoundCompleted;

        #endregion

        #region Event handlers

        private void RaiseMinerTaskProgress(string plotFile, ulong readNonces, ulong totalNonces)
        {
            if (MinerTaskProgress != null) MinerTaskProgress(this, plotFile, readNonces, totalNonces);
        }

        private void RaiseMinerTaskAborted(string plotFile, ulong readNonces, ulong totalNonces)
        {
            if (MinerTaskAborted != null) MinerTaskAborted(this, plotFile, readNonces, totalNonces);
        }

        private void RaiseMinerTaskPerformed(string plotFile)
        {
            if (MinerTaskPerformed != null) MinerTaskPerformed(this, plotFile);
        }

        private void RaiseMinerRoundCompleted(MiningInfo info)
        {
            if (MinerRoundCompleted != null) MinerRoundCompleted(this, info);
        }

        #endregion

        #region Properties

        /// <summary>
        /// If set, miner will maintain fixed number of worker threads at all time during operation until all work is done<br />
        /// If this is zero the number of worker threads is not limited<br />
        /// When thread completes it's job it will start next thread that has work to be done
        /// </summary>
        public int MaxWorkerThreads { get; set; }

        /// <summary>
        /// If set, miner can start work for specific HDD  only as limited number of threads.
        /// </summary>
        public int MaxWorkerThreadsPerPlotDirectory { get; set; }

        public int MaxWorkerThreadsPerPlotFile { get; set; }

        /// <summary>
        /// If you want multiple threads working on your CPU, 
        /// each will try to work on part of file with this size with some overhead (slightly larger than given value)<br />
        /// Zero means lack of limit - meaning one thread per file
        /// </summary>
        public ulong MinimumWorkerChunkSize { get; set; }

        /// <summary>
        /// If you have more than one disk it's possible you will have best result when every disk works only for single thread at a time
        /// </summary>
        public bool SinglePlotDirectoryRead { get; set; }

        /// <summary>
        /// Any value above zero will result miner to commit ony if it's deadline time was LOWER than given value.
        /// </summary>
        public ulong MaxDeadlineCommitAllowed { get; set; }

        /// <summary>
        /// If changed (above 0) it will override buffer size (value = *64, in bytes).
        /// There is no check if given memory can be allocated. It should be power of 2!
        /// </summary>
        public ulong MaxReadBufferSize { get; set; }

        public ulong CurrentRoundBestDeadline { get; set; }

        #endregion Properties

        public Miner(MinerWallet wallet, string[] plotDirectories)
        {
            MaxWorkerThreads = 0; // default
            MaxWorkerThreadsPerPlotDirectory = 0; // 0 = no limit, may also be set to 1
            MaxWorkerThreadsPerPlotFile = 0;
            MinimumWorkerChunkSize = 0;
            SinglePlotDirectoryRead = false;
            MaxDeadlineCommitAllowed = 0;
            MaxReadBufferSize = 0;

            this.wallet = wallet;
            this.data = new Dictionary<PlotDirectoryData, MinerData>();
            foreach (string plotDirectory in plotDirectories)
                data.Add(new PlotDirectoryData(plotDirectory), new MinerData());
        }

        public void Start(MiningInfo info)
        {
            // Queued tasks are cleared before workers are stopped so that stop callbacks cannot
            // start old-round tasks.
            lock (data)
            {
                // Stop current workers
                foreach (KeyValuePair<PlotDirectoryData, MinerData> p in data)
                {
                    p.Value.ClearScheduledTasks();
                    p.Value.StopAllWorkers();
                }
            }

            // Create array of plot files and their parameters
            PrepareTasks(info);

            // Start new workers
            StartWorkers();
        }

        /// <summary>
        /// Create task queues for each plot file directory
        /// </summary>
        private void PrepareTasks(MiningInfo info)
        {
            // Split list of plot files into subtasks and put them (as planned workloads) into task queue for given directory

            lock (data)
            {
                // Requiring twice the minimum keeps every chunk at least MinimumWorkerChunkSize
                // nonces long after the remainder is spread.
                ulong minChunkSizeWithOverhead = MinimumWorkerChunkSize * 2;

                foreach (KeyValuePair<PlotDirectoryData, MinerData> p in data)
                {
                    if (Directory.Exists(p.Key.DirectoryPath))
                        foreach (PlotFileData d in p.Key.PlotFiles)
                        {
                            // Splitting only happens when the file holds at least two minimum
                            // chunks, so splitCount is at least 2 and chunkSize is never divided
                            // by zero.
                            if ((MinimumWorkerChunkSize > 0) && (minChunkSizeWithOverhead <= d.NonceCount))
                            {
                                // Split plot file into subtasks
                                ulong splitCount = d.NonceCount / MinimumWorkerChunkSize;
                                ulong chunkSize = d.NonceCount / splitCount;
                                // The first chunk absorbs the division remainder so the chunks
                                // together cover exactly NonceCount. Example: 1000 nonces, chunk
                                // size 300: splitCount 3, chunkSize 333, first chunk 334.
                                ulong lastChunkSize = d.NonceCount - (splitCount - 1) * chunkSize;

                                // first chunk takes the remainder
                                WorkerParameters w1 = new WorkerParameters(d, d.NonceStart, lastChunkSize, info, p.Value);
                                p.Value.Tasks.Enqueue(w1);

                                ulong startChunkNonce = d.NonceStart + lastChunkSize;

                                for (ulong i = 1; i < splitCount; i++)
                                {
                                    WorkerParameters w = new WorkerParameters(d, startChunkNonce, chunkSize, info, p.Value);
                                    p.Value.Tasks.Enqueue(w);
                                    startChunkNonce += chunkSize;
                                }
                            }
                            else
                            {
                                // Create single worker for plot file
                                WorkerParameters w = new WorkerParameters(d, info, p.Value);
                                p.Value.Tasks.Enqueue(w);
                            }
                        }
                }
            }
        }

        private void StartWorkers()
        {
            // Start workers depending on schedule and number of tasks in queue
            // It may start subtasks of plot file if they are available

            lock (data)
            {
                if (data.Count == 0) return;

                // Check if there are any threads running
                int totalRunningWorkers = 0;
                int totalWorkersToBeStartedLater = 0;

                foreach (KeyValuePair<PlotDirectoryData, MinerData> p in data)
                {
                    totalRunningWorkers += p.Value.Workers.Count(w => !w.IsStopped);
                    totalWorkersToBeStartedLater += p.Value.Tasks.Count;
                }

                foreach (KeyValuePair<PlotDirectoryData, MinerData> p in data)
                {
                    // Both the global limit and the per-directory limit must allow it; zero
                    // disables either limit.
                    bool canStartWorker = MaxWorkerThreads == 0 || totalRunningWorkers < MaxWorkerThreads;
                    // 2 cases - we don't limit max number of workers per plot directory and we do limit the workers!

                    canStartWorker = canStartWorker && (MaxWorkerThreadsPerPlotDirectory == 0 ||
                                     p.Value.Workers.Count(w => !w.IsStopped) < MaxWorkerThreadsPerPlotDirectory);

                    while (canStartWorker && p.Value.Tasks.Count > 0)
                    {
                        WorkerParameters wps = p.Value.Tasks.Dequeue();

                        totalWorkersToBeStartedLater--;

                        ThreadWorker w = new ThreadWorker(MiningThread);
                        w.ThreadWorkerStopped += worker_ThreadWorkerStopped;
                        p.Value.Workers.Add(w);
                        w.Start(wps);
                        w.Name = "Mining thread";
                        totalRunningWorkers++;

                        // here we need do once again
                        canStartWorker = MaxWorkerThreads == 0 || totalRunningWorkers < MaxWorkerThreads;

                        canStartWorker = canStartWorker && (MaxWorkerThreadsPerPlotDirectory == 0 ||
                                                            p.Value.Workers.Count(wx => !wx.IsStopped) < MaxWorkerThreadsPerPlotDirectory);
                    }
                }
            }
        }

        private void worker_ThreadWorkerStopped(ThreadWorker worker, object obj = null)
        {
            // We remove task from workers pool so that we will be able to calculate once again if we need more threads and when mining round has ended
            worker.ThreadWorkerStopped -= worker_ThreadWorkerStopped;

            WorkerParameters wp = obj as WorkerParameters;
            if (wp == null) return;
            PlotDirectoryData d = wp.PlotFile.Directory;


            lock (data)
            {
                if (data.ContainsKey(d))
                {
                    // Round completion is raised per directory, when that directory has no running
                    // workers and no queued tasks left; a worker of a round given up is no longer
                    // listed and completes nothing.
                    if (data[d].Workers.Remove(worker) && (data[d].Workers.Count == 0) && (data[d].Tasks.Count == 0))
                    {
                        RaiseMinerRoundCompleted(wp.Info);
                        Console.WriteLine("{0:HH:mm:ss}: Miner completed for {1}", DateTime.Now, wallet.Address);
                    }
                }
                else
                {
                    // A directory dropped from the map no longer gets completion events; the
                    // worker is just removed from whichever list still holds it.
                    foreach (KeyValuePair<PlotDirectoryData, MinerData> p in data)
                    {
                        if (p.Value.Workers.Contains(worker))
                        {
                            p.Value.Workers.Remove(worker);
                            break;
                        }
                    }
                }
            }

            // Start new jobs
            StartWorkers();
        }

        private void MiningThread(ThreadWorkerState workerState, object obj)
        {
            WorkerParameters wp = obj as WorkerParameters;
            if (wp == null) return;

            // Silent return if file does not exists anymore
            if (!File.Exists(wp.PlotFile.FilePath)) return;

            long sectorSize = wp.PlotFile.GetSectorSize();
            if (sectorSize == 0) return;

            ulong nonceStart = wp.NonceStart;
            ulong nonceCount = wp.NonceCount;
            ulong staggerSize = wp.PlotFile.StaggerSize;
            long scoopNumber = wp.Info.ScoopNumber;
            byte[] genSig = wp.Info.GenerationSignature;


            // Number of bytes to be read at a time
            long readSize = (long)staggerSize * 64;
            // MaxReadBufferSize is given in nonces; times 64 bytes per scoop gives the byte count,
            // and it can only shrink the read, never enlarge it past one stagger group.
            if (MaxReadBufferSize > 0) readSize = Math.Min(readSize, (long)MaxReadBufferSize * 64);


            long offset = scoopNumber * 64 * (long)staggerSize;

            //Total stagger blocks per plot file - size of one stagger
            ulong startStaggerBlock = (nonceStart - wp.PlotFile.NonceStart) / staggerSize;
            ulong endStaggerBlock = wp.PlotFile.NonceCount / staggerSize;


            // Number of nonces per read block
            ulong noncesPerReadBlock = (ulong)(readSize / 64);

            // Overflow from buffer start
            ulong extendedStartStaggerBlock = startStaggerBlock * staggerSize;
            // extendedIndex is where nonceStart falls inside its stagger group, so a chunk that
            // starts mid-group begins reading at that nonce rather than at the group start.
            ulong extendedIndex = nonceStart - wp.PlotFile.NonceStart - extendedStartStaggerBlock;
            extendedStartStaggerBlock += extendedIndex;

            ulong processedNonces = 0;
            ulong minimumTotalDeadline = ulong.MaxValue;

            MinerShabal hasher = new MinerShabal();

            try
            {
                using (FileStream stream = new FileStream(wp.PlotFile.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1024, (FileOptions)FILE_FLAG_NO_BUFFERING))
                {
                    // loop stagger blocks until end of plot file is reached
                    while (!workerState.IsStopRequested && startStaggerBlock < endStaggerBlock)
                    {
                        while (extendedIndex < staggerSize)
                        {
                            // Plot layout implied by this formula: each stagger group holds
                            // staggerSize nonces of 262144 bytes each, and within a group each
                            // scoop is 64 bytes per nonce and contiguous, so offset selects the
                            // scoop and extendedIndex walks nonces inside it. Example: stagger
                            // 8192, scoop 10, block 2, index 0 gives 10*64*8192 + 2*8192*262144.
                            long position = offset + (long)(startStaggerBlock * staggerSize) * 262144 + (long)extendedIndex * 64;
                            // Always seek for file read start at file read start aligned with sectorSize (disk real working position)
                            long initialSeek;
                            // FILE_FLAG_NO_BUFFERING reads must start on a sector boundary, so the
                            // position is rounded down and the extra leading bytes are skipped
                            // when hashing.
                            if (position % sectorSize != 0) initialSeek = (position / sectorSize) * sectorSize;
                            else initialSeek = position;

                            // Remainder of skipped data from expected file position it needed, wee need to skip it!
                            long initialSeekReminder = position - initialSeek;

                            // Amount of data that will be read from initial read position
                            long initialRead = readSize + initialSeekReminder;

                            // Make allocated size of data array equal to next whole multiple of sectorSize to prevent OutOfMemoryException
                            if ((initialRead) % sectorSize != 0) initialRead = ((initialRead / sectorSize) + 1) * sectorSize;

                            // The buffer is sized to a whole number of sectors so the unbuffered
                            // read length is sector aligned; initialSeekReminder shifts every
                            // nonce's 64-byte slice inside it.
                            byte[] data = new byte[initialRead + 1];

                            if (SinglePlotDirectoryRead)
                            {
                                // With SinglePlotDirectoryRead the seek and read happen under the
                                // directory's lock, so only one worker at a time reads from that
                                // disk; hashing still runs in parallel.
                                lock (wp.MinerData.Sync)
                                {
                                    stream.Position = initialSeek;
                                    stream.Read(data, 0, (int)initialRead);
                                }
                            }
                            else
                            {
                                stream.Position = initialSeek;
                                stream.Read(data, 0, (int)initialRead);
                            }

                            // A read never takes nonces past the end of the current stagger group.
                            ulong readNonces = Math.Min(noncesPerReadBlock, staggerSize - extendedIndex);

                            // Parse data read earlier
                            for (uint i = 0; i < readNonces; ++i)
                            {
                                // calculate current nonce
                                ulong currentNonce = wp.PlotFile.NonceStart + extendedStartStaggerBlock + i;

                                // skip not required
                                if ((currentNonce < nonceStart) || (currentNonce >= nonceStart + nonceCount)) continue;

                                // calculate deadline for this nonce
                                ulong deadline = BurstHelper.CalculateDeadline(ref hasher, genSig, data, (int)(i * 64 + initialSeekReminder), wp.Info.BaseTarget);
                                // Only a deadline better than this worker's previous best is
                                // considered, so commits per worker only ever improve; the best
                                // across workers is decided downstream.
                                if (deadline < minimumTotalDeadline)
                                {
                                    minimumTotalDeadline = deadline;
                                    // MaxDeadlineCommitAllowed of zero means every improving
                                    // deadline is pushed; otherwise only deadlines at or under the
                                    // limit are.
                                    if ((MaxDeadlineCommitAllowed == 0) || (deadline <= MaxDeadlineCommitAllowed))
                                    {
                                        // do commit
                                        MinerWalletCommit mc = new MinerWalletCommit(
                                            wp.Info,
                                            wp.PlotFile.Account, currentNonce, deadline);
                                        wallet.PushCommit(mc);
                                    }
                                }

                                processedNonces++;
                            }
                            // Both counters advance together: extendedStartStaggerBlock tracks the
                            // nonce offset from the file start, extendedIndex the position inside
                            // the current stagger group.
                            extendedStartStaggerBlock += readNonces;
                            extendedIndex += readNonces;

                            // increment progress indicator
                            RaiseMinerTaskProgress(wp.PlotFile.FilePath, processedNonces, wp.NonceCount);
                        }

                        extendedIndex = 0;
                        startStaggerBlock++;
                    }
                }
            }
            catch (FileNotFoundException)
            {
                Console.WriteLine("File {0} no longer exists or cannot be accessed!", wp.PlotFile.FilePath);
                return;
            }

            if (processedNonces > wp.NonceCount)
            {
                Console.WriteLine("WUUT? {0} and should be {1}", processedNonces, wp.NonceCount);
            }

            // Stopped early before processing all its nonces counts as aborted; otherwise the task
            // is reported as performed.
            if (workerState.IsStopRequested && processedNonces < wp.NonceCount)
            {
                RaiseMinerTaskAborted(wp.PlotFile.FilePath, processedNonces, wp.NonceCount);
                return;
            }

            RaiseMinerTaskPerformed(wp.PlotFile.FilePath);
        }

        private class WorkerParameters
        {
            public WorkerParameters(PlotFileData plotFile, MiningInfo info, MinerData data)
            {
                this.PlotFile = plotFile;
                this.NonceStart = plotFile.NonceStart;
                this.NonceCount = plotFile.NonceCount;
                this.Info = info;
                MinerData = data;
            }

            public WorkerParameters(PlotFileData plotFile, ulong nonceStart, ulong nonceCount, MiningInfo info, MinerData data)
            {
                // Rejects chunks that start before the file's first nonce or extend past its last
                // one.
                if ((nonceStart < plotFile.NonceStart) || (nonceStart > plotFile.NonceStart + plotFile.NonceCount))
                    throw new ArgumentException("starting nonce is outside of nonce range", "nonceStart");
                if ((nonceCount > plotFile.NonceCount) || (nonceStart + nonceCount > plotFile.NonceStart + plotFile.NonceCount))
                    throw new ArgumentException("nonce count points to nonces outside of nonce range", "nonceCount");

                this.PlotFile = plotFile;
                this.NonceStart = nonceStart;
                this.NonceCount = nonceCount;
                this.Info = info;
                this.MinerData = data;
            }

            public PlotFileData PlotFile { get; private set; }

            public ulong NonceStart { get; private set; }

            public ulong NonceCount { get; private set; }

            public MiningInfo Info { get; private set; }

            public MinerData MinerData { get; private set; }
        }

        private class PlotDirectoryData
        {
            public PlotDirectoryData(string directoryPath)
            {
                if (string.IsNullOrWhiteSpace(directoryPath))
                    throw new ArgumentNullException("Directory path cannot be null or empty");

                if (!Directory.Exists(directoryPath))
                    throw new ArgumentException(string.Format("Directory does not exist: {0}", directoryPath), "directoryPath");

                this.DirectoryPath = directoryPath;
            }

            public long SectorSize { get; internal set; }

            public object Sync { get { return this.sync; } }

            private readonly object sync = new object();

            public string DirectoryPath { get; private set; }

            private PlotFileData[] plotFiles;
            public PlotFileData[] PlotFiles
            {
                get
                {
                    lock (this.Sync)
                    {
                        if (this.plotFiles == null) RefreshFiles();
                        return this.plotFiles;
                    }
                }
            }

            public void RefreshFiles()
            {
                lock (this.Sync)
                {
                    List<PlotFileData> files = new List<PlotFileData>();
                    // Known files still on disk are kept so their cached data survives a refresh;
                    // new files are parsed and unparsable ones are skipped with a message.
                    if (this.plotFiles != null)
                        for (int i = 0; i < this.plotFiles.Length; i++)
                            if ((this.plotFiles[i] != null) && (File.Exists(this.plotFiles[i].FilePath))) files.Add(this.plotFiles[i]);

                    foreach (string filePath in Directory.GetFiles(DirectoryPath))
                    {
                        bool alreadyListed = false;
                        foreach (PlotFileData d in files)
                            if (d.FilePath == filePath)
                            {
                                alreadyListed = true;
                                break;
                            }

                        if (alreadyListed) continue;

                        try
                        {
                            PlotFileData f = new PlotFileData(this, filePath);
                            files.Add(f);
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine("Plot file skipped: {0} ({1})", filePath, e.Message);
                        }
                    }
                    this.plotFiles = files.ToArray();
                }
            }
        }

        private class PlotFileData
        {
            public string FilePath { get; private set; }

            public NxtAddressStub Account { get; private set; }

            public ulong NonceStart { get; private set; }

            public ulong NonceCount { get; private set; }

            /// <summary>
            /// Number of nonces in one stagger group.
            /// Inside a group the same scoop of all its nonces is stored contiguously.
            /// </summary>
            public ulong StaggerSize { get; private set; }

            public PlotDirectoryData Directory { get; private set; }

            public PlotFileData(PlotDirectoryData directory, string filePath)
            {
                if (directory == null)
                    throw new ArgumentNullException("directory", "directory cannot be null");

                this.Directory = directory;

                if (string.IsNullOrWhiteSpace(filePath))
                    throw new ArgumentNullException("File path cannot be null or empty");

                if (!File.Exists(filePath))
                    throw new ArgumentException(string.Format("File does not exist: {0}", filePath), "filePath");

                this.FilePath = filePath;

                // File names must have exactly four underscore-separated parts: account, first
                // nonce, nonce count and stagger size.
                string[] files = Path.GetFileName(this.FilePath).Split(new[] { '_' });

                if ((files == null) || (files.Length != 4))
                    throw new ArgumentException(string.Format("Unable to parse filename: {0}", this.FilePath), "filePath");

                this.Account = new NxtAddressStub(files[0]);

                ulong value;

                if (!ulong.TryParse(files[1], out value))
                    throw new ArgumentException(string.Format("Unable to parse nonce start for: {0}", this.FilePath), "filePath");
                this.NonceStart = value;

                if (!ulong.TryParse(files[2], out value))
                    throw new ArgumentException(string.Format("Unable to parse nonces count for: {0}", this.FilePath), "filePath");
                this.NonceCount = value;

                if (!ulong.TryParse(files[3], out value))
                    throw new ArgumentException(string.Format("Unable to parse stagger size for: {0}", this.FilePath), "filePath");
                this.StaggerSize = value;
            }

            /// <summary>
            /// This can be done once for specific directory as it will most probably be all the same on same mount point!
            /// </summary>
            public long GetSectorSize()
            {
                lock (this.Directory.Sync)
                {
                    // Sector size is resolved once per directory and cached under its lock, so
                    // later files in the same directory reuse it.
                    if (this.Directory.SectorSize == 0)
                    {
                        using (FileStream stream = new FileStream(this.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1024,
                            (FileOptions)FILE_FLAG_NO_BUFFERING))
                        {
                            // Probes powers of two from 2 up to 16 MiB and takes the first
                            // position the unbuffered stream can read from as the sector size;
                            // zero means none was found and the worker gives up.
                            for (long seek = 2; seek <= 16777216; seek *= 2)
                            {
                                try
                                {
                                    stream.Position = seek;
                                    stream.Read(new byte[seek], 0, (int)seek);
                                    this.Directory.SectorSize = seek;
                                    break;
                                }
                                catch { }
                            }
                            if (this.Directory.SectorSize == 0) Console.WriteLine("Could not auto resolve sector size for file: " + this.FilePath);
                        }
                    }
                    return this.Directory.SectorSize;
                }
            }
        }

        private class MinerData
        {
            public MinerData()
            {
                this.Workers = new List<ThreadWorker>();
                this.Tasks = new Queue<WorkerParameters>();
            }

            public void ClearScheduledTasks()
            {
                Tasks.Clear();
            }

            public void StopAllWorkers()
            {
                foreach (ThreadWorker worker in Workers)
                    worker.Stop();
                // The list is emptied right away, so stop callbacks arriving later find no worker
                // to remove.
                Workers.Clear();
            }

            public List<ThreadWorker> Workers { get; set; }

            public Queue<WorkerParameters> Tasks { get; set; }

            private readonly object sync = new object();

            public object Sync { get { return this.sync; } }
        }
    }
}
