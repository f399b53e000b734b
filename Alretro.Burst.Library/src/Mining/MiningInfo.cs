/*
 * Describes one mining round as parsed from a node reply. The constructor derives the signature
 * bytes and the scoop number once through BurstHelper, so both follow from the given string,
 * height and base target. MinerWallet compares rounds by Height and then by these bytes, and uses
 * DateTime, the parse time, for elapsed-time reports.
 */
using Alretro.Burst.Library;
using System;

namespace Alretro.Burst.Library.Mining
    {
    public class MiningInfo
        {
        public MiningInfo(DateTime creation, ulong baseTarget, ulong height, string generationSignature,
            ulong targetDeadline)
            {
            this.DateTime = creation;
            this.BaseTarget = baseTarget;
            this.Height = height;
            this.GenerationSignatureString = generationSignature;
            this.TargetDeadline = targetDeadline;

            GenerationSignature = BurstHelper.CalculateGenSig(GenerationSignatureString);

            // ReSharper disable once PossiblyMistakenUseOfParamsMethod
            ScoopNumber = BurstHelper.CalculateScoopNumber(GenerationSignature, Height, BaseTarget);
            }

        public DateTime DateTime { get; private set; }

        public ulong BaseTarget { get; private set; }

        public ulong Height { get; private set; }

        public string GenerationSignatureString { get; private set; }
        public byte[] GenerationSignature { get; private set; }

        public ulong TargetDeadline { get; private set; }

        public int ScoopNumber { get; private set; }
        }
    }
