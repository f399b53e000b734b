/*
 * Groups wallets, forwards start and stop calls to each of them, and relays rounds between them.
 * Each added wallet's NewMiningInfo feeds wallet_NewMiningInfo, which keeps the highest height in
 * BestMiningInfo and re-raises the manager's NewMiningInfo with the reporting wallet. Every
 * registered wallet hears that event and adopts the round unless it reported the round itself. The
 * manager takes no lock, and wallet events arrive on those wallets' info threads.
 */
using System;
using System.Collections.Generic;
using Alretro.Threading;
using Alretro.Core;
using Alretro.Burst.Library;

namespace Alretro.Burst.Library.Mining
    {
    public class MinerWalletManager
        {
        public MiningInfo BestMiningInfo { get; set; }

        public event MiningInfoRetrieved NewMiningInfo;

        void RaiseNewMiningInfo(MinerWallet wallet, MiningInfo info)
            {
            var e = NewMiningInfo;
            if (e != null)
                e(wallet, info);
            }

        List<MinerWallet> wallets = new List<MinerWallet>();

        /// <summary>
        /// Returns a copy, so callers cannot change the manager's list.
        /// </summary>
        public MinerWallet[] Wallets
            {
            get { return wallets.ToArray(); }
            }


        /// <summary>
        /// A wallet already in the list is ignored; otherwise the wallet subscribes to the manager
        /// and the manager to the wallet, each removing before adding so no handler is doubled.
        /// </summary>
        public void AddWallet(MinerWallet wallet)
            {
            if (wallets.Contains(wallet))
                return;

            wallet.Register(this);
            wallet.NewMiningInfo -= wallet_NewMiningInfo;
            wallet.NewMiningInfo += wallet_NewMiningInfo;
            wallets.Add(wallet);
            }

        public void RemoveWallet(MinerWallet wallet)
            {
            if (!wallets.Contains(wallet))
                return;

            wallets.Remove(wallet);
            wallet.NewMiningInfo -= wallet_NewMiningInfo;
            wallet.Unregister(this);
            }

        public void Start()
            {
            foreach (var wallet in wallets)
                wallet.Start();
            }

        public void Stop()
            {
            foreach (var wallet in wallets)
                wallet.Stop();
            }

        public void StartMining()
            {
            foreach (var wallet in wallets)
                wallet.StartMining();
            }

        public void StopMining()
            {
            foreach (var wallet in wallets)
                wallet.StopMining();
            }

        /// <summary>
        /// If wallet A reports height 100, BestMiningInfo becomes 100 and the event reaches wallet
        /// B, waking its mining worker. If B then reports 100 too, nothing is raised, because only
        /// a greater height counts.
        /// </summary>
        void wallet_NewMiningInfo(MinerWallet wallet, MiningInfo info)
            {
            if (BestMiningInfo == null || BestMiningInfo.Height < info.Height)
                {
                BestMiningInfo = info;
                RaiseNewMiningInfo(wallet, info);
                }
            }


        }
    }
