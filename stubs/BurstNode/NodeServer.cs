// Stand-in for a Burst node: serves getMiningInfo and submitNonce, the two requests MinerWallet makes.
using System;
using System.Net;
using System.Text;
using System.Threading;
using Alretro.Burst.Library;
using Alretro.Burst.Library.Miner;
using Alretro.Burst.Library.Mining;

namespace BurstNode
    {
    /// <summary>
    /// Answers on http://{address}/burst with the current round and scores submitted nonces itself,
    /// by generating them. With blockSeconds above zero it moves to the next round on that period.
    /// </summary>
    public class NodeServer : IDisposable
        {
        private readonly object sync = new object();
        private readonly HttpListener listener = new HttpListener();
        private readonly Timer blockTimer;

        private MiningInfo round;

        public NodeServer(string address, ulong height, ulong baseTarget, string generationSignature, ulong targetDeadline, int blockSeconds)
            {
            round = new MiningInfo(DateTime.UtcNow, baseTarget, height, generationSignature, targetDeadline);

            listener.Prefixes.Add("http://" + address + "/");
            listener.Start();
            new Thread(Listen) { IsBackground = true, Name = "Node listener" }.Start();
            if (blockSeconds > 0)
                blockTimer = new Timer(state => NextRound(), null, blockSeconds * 1000, blockSeconds * 1000);
            }

        /// <summary>
        /// Height + 1, and the new signature is Shabal-256 of the previous signature's bytes.
        /// </summary>
        public void NextRound()
            {
            lock (sync)
                {
                byte[] hash = new MinerShabal().Digest(round.GenerationSignature);
                // Unlike a Burst node, this keeps the base target and target deadline fixed across
                // rounds. The next signature hashes only the previous signature, without the
                // generator's account id.
                round = new MiningInfo(DateTime.UtcNow, round.BaseTarget, round.Height + 1,
                    BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant(), round.TargetDeadline);
                Console.WriteLine("{0:HH:mm:ss}: round {1}", DateTime.Now, round.Height);
                }
            }

        private void Listen()
            {
            while (listener.IsListening)
                {
                HttpListenerContext context;
                try
                    {
                    context = listener.GetContext();
                    }
                catch (Exception)
                    {
                    return;
                    }
                ThreadPool.QueueUserWorkItem(state => Answer(context));
                }
            }

        private void Answer(HttpListenerContext context)
            {
            int status = 200;
            string body;
            var query = context.Request.QueryString;
            MiningInfo current;
            lock (sync)
                current = round;
            switch (query["requestType"])
                {
                case "getMiningInfo":
                    body = string.Format("{{\"baseTarget\":\"{0}\",\"targetDeadline\":\"{1}\",\"generationSignature\":\"{2}\",\"height\":\"{3}\"}}",
                        current.BaseTarget, current.TargetDeadline, current.GenerationSignatureString, current.Height);
                    break;
                case "submitNonce":
                    ulong nonce, accountId;
                    if (ulong.TryParse(query["nonce"], out nonce) && ulong.TryParse(query["accountId"], out accountId))
                        {
                        // Unlike a Burst node, any numeric accountId and nonce are scored without
                        // a secret phrase or plot check, by generating the nonce here.
                        body = string.Format("{{\"result\":\"success\",\"deadline\":\"{0}\"}}", CalculateDeadline(current, accountId, nonce));
                        break;
                        }
                    status = 400;
                    body = "{\"errorCode\":\"3\",\"errorDescription\":\"nonce and accountId must be numbers\"}";
                    break;
                default:
                    status = 400;
                    body = "{\"errorCode\":\"1\",\"errorDescription\":\"unknown requestType\"}";
                    break;
                }

            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
            }

        /// <summary>
        /// The deadline of the nonce under the given round, from the nonce's scoop for that round.
        /// </summary>
        private static ulong CalculateDeadline(MiningInfo round, ulong accountId, ulong nonce)
            {
            MinerShabal hasher = new MinerShabal();
            return BurstHelper.CalculateDeadline(ref hasher, round.GenerationSignature, PlotWriter.GenerateNonce(accountId, nonce),
                round.ScoopNumber * PlotWriter.ScoopSize, round.BaseTarget);
            }

        public void Dispose()
            {
            if (blockTimer != null)
                blockTimer.Dispose();
            listener.Close();
            }
        }
    }
