// Stand-in for a Burst node and plotter, for running the mining library and its example here.
using System;
using System.Collections.Generic;
using System.Threading;

namespace BurstNode
    {
    /// <summary>
    /// BurstNode [--address 127.0.0.1:8125] [--height N] [--base-target N] [--signature HEX]
    ///           [--target-deadline N] [--block-seconds N]
    /// BurstNode plot FOLDER ACCOUNT_ID START_NONCE NONCE_COUNT STAGGER_SIZE
    /// </summary>
    public static class Program
        {
        public static int Main(string[] args)
            {
            if (args.Length > 0 && args[0] == "plot")
                {
                if (args.Length != 6)
                    {
                    Console.Error.WriteLine("usage: BurstNode plot FOLDER ACCOUNT_ID START_NONCE NONCE_COUNT STAGGER_SIZE");
                    return 1;
                    }
                string path = PlotWriter.WritePlotFile(args[1], ulong.Parse(args[2]), ulong.Parse(args[3]), ulong.Parse(args[4]), ulong.Parse(args[5]));
                Console.WriteLine("Plot written: {0}", path);
                return 0;
                }

            // Unlike a running chain, the round starts from these fixed values, and with block
            // seconds 0 it never advances.
            Dictionary<string, string> options = new Dictionary<string, string>
                {
                    { "--address", "127.0.0.1:8125" },
                    { "--height", "500000" },
                    { "--base-target", "50000" },
                    { "--signature", "5b6dbea6f6c25f039a00b15985ffb767e57814f340299435330a5b2bf70db7c6" },
                    { "--target-deadline", "0" },
                    { "--block-seconds", "0" },
                };
            for (int i = 0; i + 1 < args.Length; i += 2)
                {
                if (!options.ContainsKey(args[i]))
                    {
                    Console.Error.WriteLine("unknown option: {0}", args[i]);
                    return 1;
                    }
                options[args[i]] = args[i + 1];
                }

            using (new NodeServer(options["--address"], ulong.Parse(options["--height"]), ulong.Parse(options["--base-target"]),
                options["--signature"], ulong.Parse(options["--target-deadline"]), int.Parse(options["--block-seconds"])))
                {
                Console.WriteLine("Node stand-in listening on http://{0}/burst (Ctrl+C stops it)", options["--address"]);
                Thread.Sleep(Timeout.Infinite);
                }
            return 0;
            }
        }
    }
