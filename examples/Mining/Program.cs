/*
 * Wires one wallet for the node address to one miner over the given plot folders, prints the
 * miner's and wallet's events, and mines until Enter is pressed.
 */
using System;
using System.Linq;
using Alretro.Burst.Library;
using Alretro.Burst.Library.Mining;

namespace Mining
    {
    /// <summary>
    /// Mining NODE_ADDRESS PLOT_FOLDER [PLOT_FOLDER ...]: mines every round the node gives, from the
    /// plot files in the folders, until Enter is pressed.
    /// </summary>
    public static class Program
        {
        public static int Main(string[] args)
            {
            if (args.Length < 2)
                {
                Console.Error.WriteLine("usage: Mining NODE_ADDRESS PLOT_FOLDER [PLOT_FOLDER ...]");
                return 1;
                }

            MinerWalletManager manager = new MinerWalletManager();
            MinerWallet wallet = new MinerWallet(args[0]);
            // Every argument after the node address is taken as a plot folder.
            Miner miner = new Miner(wallet, args.Skip(1).ToArray());
            wallet.AddMiner(miner);
            manager.AddWallet(wallet);

            // The deadline printed is the one from the node's reply to the submission, formatted
            // as days and clock time, e.g. 93784 seconds as "1d 02:03:04".
            wallet.MinerResultCommitted += (w, commit) => Console.WriteLine("Committed nonce {0} at height {1}: deadline {2}",
                commit.CommitInfo.Nonce, commit.CommitInfo.MiningInfo.Height, BurstHelper.GetFormatedDeadline(commit.SubmitInfo.Deadline));
            miner.MinerRoundCompleted += (m, info) => Console.WriteLine("Round {0} read (scoop {1})", info.Height, info.ScoopNumber);
            miner.MinerTaskPerformed += (m, plotFile) => Console.WriteLine("Read {0}", plotFile);
            miner.MinerTaskAborted += (m, plotFile, read, total) => Console.WriteLine("Stopped {0} after {1} of {2} nonces", plotFile, read, total);
            miner.MinerTaskProgress += (m, plotFile, read, total) => Console.WriteLine("Reading {0}: {1} of {2} nonces", plotFile, read, total);

            // The handlers are attached before the manager starts, so they are in place for the
            // first events it raises.
            manager.Start();
            manager.StartMining();
            Console.WriteLine("Mining from {0}; press Enter to stop.", args[0]);
            Console.ReadLine();
            // After Enter, mining and the manager are stopped in the reverse of the order they
            // were started.
            manager.StopMining();
            manager.Stop();
            return 0;
            }
        }
    }
