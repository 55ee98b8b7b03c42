/*
 * Runs a TLS WebSocket server on the loopback address at /voice, pinned by the lowercase hex
 * SHA-256 of its certificate. Each connection is a Peer that joins with a name and a non-empty
 * ticket and gets a fresh nonzero id. Its position reports are answered with the peers within
 * Radius in the same realm and map, and its binary frames are relayed to those peers prefixed with
 * its id. Every change to the peer list is made under that list's lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Web.Script.Serialization;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace TorleVel.Voice.Server {
    /// <summary>
    /// Stand-in for the voice server, not the real one: a wss server on 127.0.0.1 that does the
    /// server's work for the calls the library makes (join, position, renew, binary voice) and
    /// answers with joined, error, nearby and relayed voice. Any non-empty ticket is taken as valid.
    /// </summary>
    public sealed class VoiceServer : IDisposable {
        public const int Radius = 12;
        public readonly string Url, Pin;
        readonly WebSocketServer server;
        readonly List<Peer> peers = new List<Peer>();
        ushort lastId;

        public VoiceServer(int port, string certificate, string password) {
            var cert = new X509Certificate2(certificate, password);
            using (SHA256 sha = SHA256.Create()) Pin = BitConverter.ToString(sha.ComputeHash(cert.GetRawCertData())).Replace("-", "").ToLowerInvariant();
            Url = "wss://127.0.0.1:" + port + "/voice";
            server = new WebSocketServer(IPAddress.Loopback, port, true);
            server.SslConfiguration.ServerCertificate = cert;
            server.SslConfiguration.EnabledSslProtocols = SslProtocols.Tls12;
            server.AddWebSocketService<Peer>("/voice", peer => peer.owner = this);
            // Each TLS handshake holds a pool thread while Mono's inner reads wait for another one:
            // without spare threads, joins stall for seconds.
            ThreadPool.SetMinThreads(32, 32);
            server.Start();
        }
        public void Dispose() { server.Stop(); }

        /// <summary>Arguments: port, then optionally the PKCS#12 file and its password.</summary>
        static void Main(string[] args) {
            string folder = Path.GetDirectoryName(typeof(VoiceServer).Assembly.Location);
            using (var voice = new VoiceServer(int.Parse(args[0]), args.Length > 1 ? args[1] : Path.Combine(folder, "voice.p12"), args.Length > 2 ? args[2] : "voice")) {
                Console.WriteLine("url " + voice.Url);
                Console.WriteLine("pin " + voice.Pin);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        sealed class Peer : WebSocketBehavior {
            internal VoiceServer owner;
            readonly JavaScriptSerializer json = new JavaScriptSerializer();
            ushort id;
            string name, ticket, realm;
            int map, x, y;
            bool talking, subscribe;

            bool Near(Peer other) {
                return other != this && other.id != 0 && other.realm == realm && other.map == map && Distance(other) <= Radius;
            }
            double Distance(Peer other) { return Math.Sqrt((double)(other.x - x) * (other.x - x) + (double)(other.y - y) * (other.y - y)); }
            void Reply(object message) { Send(json.Serialize(message)); }

            protected override void OnMessage(MessageEventArgs e) {
                if (e.IsBinary) { Relay(e.RawData); return; }
                var m = json.Deserialize<Dictionary<string, object>>(e.Data);
                object[] nearby = null;
                lock (owner.peers) {
                    switch ((string)m["type"]) {
                        case "join":
                            if (id != 0) return;
                            if (owner.peers.Any(p => string.Equals(p.name, (string)m["name"], StringComparison.OrdinalIgnoreCase))) { Reply(new { type = "error", code = "ALREADY_CONNECTED" }); return; }
                            if (string.IsNullOrEmpty((string)m["ticket"])) { Reply(new { type = "error", code = "INVALID_TICKET" }); return; }
                            name = (string)m["name"]; ticket = (string)m["ticket"];
                            do id = ++owner.lastId; while (id == 0 || owner.peers.Any(p => p.id == id));
                            owner.peers.Add(this);
                            Reply(new { type = "joined", radius = Radius });
                            return;
                        case "position":
                            if (id == 0) return;
                            realm = (string)m["realm"]; map = Convert.ToInt32(m["map"]); x = Convert.ToInt32(m["x"]); y = Convert.ToInt32(m["y"]);
                            talking = (bool)m["talking"]; subscribe = (bool)m["subscribe"];
                            nearby = owner.peers.Where(Near).Select(p => (object)new { id = (int)p.id, name = p.name, talking = p.talking, distance = Distance(p) }).ToArray();
                            break;
                        case "renew":
                            if (id != 0) ticket = (string)m["ticket"];
                            return;
                    }
                }
                if (nearby != null) Reply(new { type = "nearby", peers = nearby });
            }
            /// <summary>[4-byte sequence][Opus] in, [2-byte little-endian sender id][4-byte sequence][Opus] out.</summary>
            void Relay(byte[] data) {
                Peer[] targets;
                lock (owner.peers) targets = id == 0 || data.Length < 5 ? new Peer[0] : owner.peers.Where(p => p.Near(this)).ToArray();
                var frame = new byte[data.Length + 2];
                frame[0] = (byte)id; frame[1] = (byte)(id >> 8);
                data.CopyTo(frame, 2);
                foreach (Peer target in targets) target.Send(frame);
            }
            protected override void OnClose(CloseEventArgs e) { lock (owner.peers) owner.peers.Remove(this); }
        }
    }
}
