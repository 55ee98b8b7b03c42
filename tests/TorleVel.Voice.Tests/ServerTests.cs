/*
 * Runs engines against one VoiceServer shared by every test in the class, each test in its own
 * realm GUID so its players never meet another test's players. Join writes a player and a ticket
 * into a fresh HostBlock and starts an Engine on it. It then waits until the engine's audio device
 * has taken the queued FakeWave, which lets a test feed and inspect that player's audio.
 * Assertions read status words by offset: 264 state, 800 error, 828 sent, 840 peers, 848 input
 * error.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using TorleVel.Voice.Host;
using TorleVel.Voice.Server;
using Xunit;

namespace TorleVel.Voice.Tests {
    /// <summary>Engines as the host starts them, joining the server stand-in.</summary>
    public class ServerTests {
        static readonly ConcurrentQueue<FakeWave> Devices = new ConcurrentQueue<FakeWave>();
        static readonly VoiceServer Server = StartServer();

        static VoiceServer StartServer() {
            // Every AudioDevice an engine creates takes the next queued FakeWave, or a fresh one
            // when none is queued.
            Engine.AudioFactory = callback => new AudioDevice(callback, Devices.TryDequeue(out FakeWave device) ? device : new FakeWave());
            // Binding port 0 gets a free port from the system; the listener is stopped so the
            // server can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return new VoiceServer(port, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "voice.p12"), "voice");
        }
        /// <summary>Starts an engine for a player with a ticket; a given device is taken by that engine before this returns.</summary>
        internal static HostBlock Join(string name, int x, string realm, FakeWave device = null, string url = null, string pin = null) {
            HostBlock host = StartTests.Player(name, x);
            host.Grant = new[] { url ?? Server.Url, pin ?? Server.Pin, realm };
            host.Ticket();
            if (device != null) Devices.Enqueue(device);
            new Engine(host.Mapping).Start();
            // Waiting until the queue is empty keeps a device meant for this player from going to
            // the next engine started.
            StartTests.Until(() => Devices.IsEmpty);
            return host;
        }

        [Fact]
        public void JoinAndSeeWhoIsNear() {
            string realm = Guid.NewGuid().ToString();
            var clipping = new FakeWave { Source = () => Enumerable.Repeat(short.MinValue, 960).ToArray() };
            // Dan at x 0 and Eli at x 3 are 3 apart, within Radius 12. Eli's source sends
            // full-scale samples, and the test still expects no input error.
            using (HostBlock dan = Join("Dan", 0, realm, new FakeWave()), eli = Join("Eli", 3, realm, clipping)) {
                eli.Talking = true;
                StartTests.Until(() => dan.Status(840) == 1 && dan.Talkers().Contains("Eli") && eli.Status(828) > 0);
                Assert.Equal(0, eli.Status(848));
                Assert.Equal(0, dan.Status(800));
                Assert.Equal(2, dan.Status(264));
                Assert.Equal(0, eli.Status(800));
                Assert.Equal(3, eli.Status(264));
            }
        }

        [Fact]
        public void TheSameNameJoiningTwiceIsRefused() {
            string realm = Guid.NewGuid().ToString();
            using (HostBlock first = Join("Fay", 0, realm)) {
                StartTests.Until(() => first.Status(264) == 2);
                using (HostBlock second = Join("Fay", 1, realm)) {
                    // The second Fay is refused with state 4 and error 41, while the first stays
                    // in state 2.
                    StartTests.Until(() => second.Status(264) == 4);
                    Assert.Equal(41, second.Status(800));
                    Assert.Equal(2, first.Status(264));
                }
            }
        }

        [Theory]
        [InlineData(false, 31)]
        [InlineData(true, 30)]
        public void AServerThatIsNotPinnedOrNotSecureIsRefused(bool plain, int error) {
            // A ws URL with the right pin gives error 31; the right wss URL with a pin of 64 'a's
            // gives 30.
            string url = plain ? Server.Url.Replace("wss:", "ws:") : Server.Url, pin = plain ? Server.Pin : new string('a', 64);
            using (HostBlock host = Join("Gus", 0, Guid.NewGuid().ToString(), null, url, pin)) {
                StartTests.Until(() => host.Status(264) == 4);
                Assert.Equal(error, host.Status(800));
            }
        }

        [Fact]
        public void TalkAndListen() {
            string realm = Guid.NewGuid().ToString();
            int at = 0;
            // A 440 Hz sine at 48000 samples a second with amplitude 10000. The at counter moves
            // on 960 per frame, so the phase runs on unbroken across frames.
            var tone = new FakeWave { Source = () => Enumerable.Range(at += 960, 960).Select(i => (short)(10000 * Math.Sin(i * 2 * Math.PI * 440 / 48000))).ToArray() };
            FakeWave near = new FakeWave(), far = new FakeWave();
            using (HostBlock hal = Join("Hal", 0, realm, tone), ivy = Join("Ivy", 3, realm, near), jon = Join("Jon", 20, realm, far)) {
                hal.Talking = true;
                StartTests.Until(() => { lock (near.Played) return near.Played.Count >= 30; });
                int level;
                // Takes the per-frame peaks of frames 10 to 29, sorts them and keeps the 11th. Jon
                // at x 20 is 20 from Hal, past Radius, so his device must play nothing.
                lock (near.Played) level = near.Played.Skip(10).Take(20).Select(frame => frame.Max(x => Math.Abs((int)x))).OrderBy(x => x).ElementAt(10);
                Assert.InRange(level, 5400, 6600);
                Assert.Empty(far.Played);
            }
        }
    }
}
