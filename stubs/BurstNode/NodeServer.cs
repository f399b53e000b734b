// Stand-in for a Burst node: serves getMiningInfo and submitNonce, the two requests MinerWallet makes.
using System;
using System.Net;
using System.Text;
using System.Threading;
using Alretro.Burst.Library;
using Alretro.Burst.Library.Miner;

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

        private ulong height;
        private ulong baseTarget;
        private ulong targetDeadline;
        private string generationSignature;

        public NodeServer(string address, ulong height, ulong baseTarget, string generationSignature, ulong targetDeadline, int blockSeconds)
            {
            this.height = height;
            this.baseTarget = baseTarget;
            this.generationSignature = generationSignature;
            this.targetDeadline = targetDeadline;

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
                byte[] hash = new MinerShabal().Digest(BurstHelper.CalculateGenSig(generationSignature));
                generationSignature = BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
                height++;
                Console.WriteLine("{0:HH:mm:ss}: round {1}", DateTime.Now, height);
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
            switch (query["requestType"])
                {
                case "getMiningInfo":
                    lock (sync)
                        body = string.Format("{{\"baseTarget\":\"{0}\",\"targetDeadline\":\"{1}\",\"generationSignature\":\"{2}\",\"height\":\"{3}\"}}",
                            baseTarget, targetDeadline, generationSignature, height);
                    break;
                case "submitNonce":
                    ulong nonce, accountId;
                    if (ulong.TryParse(query["nonce"], out nonce) && ulong.TryParse(query["accountId"], out accountId))
                        {
                        body = string.Format("{{\"result\":\"success\",\"deadline\":\"{0}\"}}", CalculateDeadline(accountId, nonce));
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
        /// The deadline of the nonce under the current round, from the nonce's own scoop.
        /// </summary>
        private ulong CalculateDeadline(ulong accountId, ulong nonce)
            {
            byte[] signature;
            ulong roundHeight, roundBaseTarget;
            lock (sync)
                {
                signature = BurstHelper.CalculateGenSig(generationSignature);
                roundHeight = height;
                roundBaseTarget = baseTarget;
                }
            int scoop = BurstHelper.CalculateScoopNumber(signature, roundHeight, roundBaseTarget);
            MinerShabal hasher = new MinerShabal();
            return BurstHelper.CalculateDeadline(ref hasher, signature, PlotWriter.GenerateNonce(accountId, nonce), scoop * PlotWriter.ScoopSize, roundBaseTarget);
            }

        public void Dispose()
            {
            if (blockTimer != null)
                blockTimer.Dispose();
            listener.Close();
            }
        }
    }
