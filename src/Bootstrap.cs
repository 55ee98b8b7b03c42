/*
 * Runs a proximity voice-chat client that talks to a host process through a 2048-byte shared
 * memory map. The host writes a player snapshot and a JSON join ticket into the map. A worker
 * thread reads them, joins a pinned-certificate WebSocket server, reports position and pulls
 * queued microphone packets. An audio thread gates recording, mixes decoded peers by distance and
 * publishes status and counters back into the map. The snapshot, status and ticket regions each
 * use an even/odd sequence counter, so a reader retries or gives up when it sees an odd or changed
 * value.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Net.Security;
using System.Reflection;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Concentus.Enums;
using Concentus.Structs;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using WebSocketSharp;
using WebSocketSharp.Net;

namespace TorleVel.Voice {
    /// <summary>
    /// Process-wide entry point; it holds a single engine, so later calls return 0 without starting
    /// another.
    /// </summary>
    public static class Bootstrap {
        static Engine active;
        /// <summary>
        /// Returns 0 once the engine's worker thread has been started or if one already exists, and
        /// 1 if construction or start throws.
        /// </summary>
        public static int Start(string mapping) {
            try {
                if (active != null) return 0;
                active = new Engine(mapping);
                active.Start();
                return 0;
            } catch {
                return 1;
            }
        }
    }

    /// <summary>
    /// One consistent read of the host's 84-byte snapshot region, as decoded by Engine.Read.
    /// </summary>
    public sealed class Snapshot {
        public string Name;
        public string Realm;
        public int Map;
        public int X;
        public int Y;
        public bool Foreground;
        public bool Talking;
        public bool Active;
        public bool Listening;
        /// <summary>
        /// Host TickCount when the snapshot was written; staleness is judged against it.
        /// </summary>
        public uint Tick;
    }

    /// <summary>
    /// Per-peer state, keyed by server id in Engine.remotes and guarded by Engine.gate.
    /// </summary>
    public sealed class Remote {
        public string Name;
        public bool Talking;
        /// <summary>
        /// Decoded 960-sample frames waiting to be mixed; Receive caps it at 16.
        /// </summary>
        public readonly Queue<short[]> Queue = new Queue<short[]>();
        /// <summary>
        /// Jitter-buffer state: playback starts after enough frames are queued and stops after 200
        /// ms with no packets.
        /// </summary>
        public bool Playing;
        public uint FirstQueued;
        public uint LastReceived;
        public float Distance;
        /// <summary>
        /// Last accepted packet sequence; it only counts once Seen is true.
        /// </summary>
        public uint Sequence;
        public bool Seen;
        /// <summary>
        /// Each peer gets its own decoder because Opus decoding keeps state between frames.
        /// </summary>
        public OpusDecoder Decoder = new OpusDecoder(48000, 1);
    }

    /// <summary>
    /// An encoded outbound frame stamped with its capture time, so frames older than 120 ms can be
    /// dropped before sending.
    /// </summary>
    public sealed class Packet {
        public byte[] Data;
        public uint Tick;
    }

    /// <summary>
    /// Carries a numeric error code (50–52 from Ticket) that Run copies into the published error
    /// field.
    /// </summary>
    public sealed class VoiceFailure : Exception {
        public int Code;
        public VoiceFailure(int code) { Code = code; }
    }

    /// <summary>
    /// Owns the shared view, socket, codec and audio device; Run (worker thread), AudioLoop (audio
    /// thread), Captured (device callback) and socket events all touch it.
    /// </summary>
    public sealed class Engine {
        readonly string mapping;
        MemoryMappedFile memory;
        MemoryMappedViewAccessor view;
        IAudioDevice audio;
        OpusEncoder encoder;
        WebSocket socket;
        Thread worker;
        Thread audioThread;
        volatile bool stop;
        Snapshot current;
        /// <summary>
        /// Guards remotes and the status region written by Publish.
        /// </summary>
        readonly object gate = new object();
        /// <summary>
        /// Serialises encoder use and sequence numbering in Captured.
        /// </summary>
        readonly object codecGate = new object();
        /// <summary>
        /// Hand-off from the capture callback to Run, which sends at most three per pass.
        /// </summary>
        readonly ConcurrentQueue<Packet> outbound = new ConcurrentQueue<Packet>();
        readonly Dictionary<int, Remote> remotes = new Dictionary<int, Remote>();
        readonly JavaScriptSerializer json = new JavaScriptSerializer() { MaxJsonLength = 8192 };
        double radius = 12.0;
        uint sequence;
        volatile bool recording;
        volatile bool joined;
        volatile uint serverAt;
        DateTime nextRenewTry = DateTime.MinValue;
        DateTime lastTicket = DateTime.MinValue;
        DateTime lastTry = DateTime.MinValue;
        string identity = "";
        /// <summary>
        /// Published status: 0 idle, 1 connecting, 2 joined, 3 talking, 4 failed, 5 no microphone,
        /// 6 recording without recent capture, 7 no output.
        /// </summary>
        int status;
        /// <summary>
        /// Replaceable factory; the default builds an AudioDevice that calls back with each
        /// captured frame.
        /// </summary>
        internal static Func<Action<short[]>, IAudioDevice> AudioFactory = callback => new AudioDevice(callback);
        /// <summary>
        /// Published error: 30 connection, 31 certificate pin mismatch, 40–45 server errors, 50–52
        /// ticket problems.
        /// </summary>
        int errorCode;
        int framesCaptured, framesSent, framesReceived, framesMixed, peak;
        uint captureAt, recordAt;
        string authorizedRealm = "TorleVel-test", usedTicket = "";
        /// <summary>
        /// Last talking and listening flags sent to the server; a difference forces an immediate
        /// position message.
        /// </summary>
        bool advertisedTalk, advertisedListen;

        public Engine(string value) { mapping = value; }
        public void Start() { worker = new Thread(Run) { IsBackground = true, Name = "TorleVel Voice" }; worker.Start(); }

        /// <summary>
        /// Seqlock read: an odd counter means the host is writing, and a counter that changed
        /// during the copy (for example 6 before, 8 after) means a torn read. Either case returns
        /// null, as does a snapshot older than 250 ms. The unsigned subtraction keeps the age
        /// correct across TickCount wraparound.
        /// </summary>
        Snapshot Read() {
            int sequence = view.ReadInt32(4);
            if ((sequence & 1) != 0) return null;
            byte[] b = new byte[84];
            view.ReadArray(0, b, 0, b.Length);
            if (view.ReadInt32(4) != sequence) return null;
            uint tick = BitConverter.ToUInt32(b, 8);
            if (unchecked((uint)(Environment.TickCount - tick)) > 250) return null;
            return new Snapshot {
                Name = Text(b, 32, 12), Realm = Text(b, 44, 32), Tick = tick,
                Map = BitConverter.ToInt32(b, 12), X = BitConverter.ToInt32(b, 16), Y = BitConverter.ToInt32(b, 20),
                Foreground = BitConverter.ToInt32(b, 24) != 0, Talking = BitConverter.ToInt32(b, 28) != 0,
                Active = BitConverter.ToInt32(b, 76) != 0, Listening = BitConverter.ToInt32(b, 80) != 0
            };
        }
        /// <summary>
        /// Decodes a NUL-terminated ASCII field, reading at most length bytes when no terminator is
        /// present.
        /// </summary>
        static string Text(byte[] b, int offset, int length) {
            int count = 0;
            while (count < length && b[offset + count] != 0) count++;
            return Encoding.ASCII.GetString(b, offset, count);
        }
        /// <summary>
        /// Writes the status region under the seqlock. An odd counter is rounded up to even, set
        /// odd while writing and even again at the end. For example, 4 becomes 5 during the writes
        /// and 6 after them.
        /// </summary>
        void Publish() {
            if (view == null) return;
            lock (gate) {
                int sequence = view.ReadInt32(256);
                if ((sequence & 1) != 0) sequence++;
                view.Write(256, sequence + 1);
                view.Write(260, Environment.TickCount);
                view.Write(264, status);
                view.Write(800, errorCode);
                IAudioDiagnostics diagnostics = audio as IAudioDiagnostics;
                view.Write(820, diagnostics != null ? diagnostics.InputFrames : framesCaptured);
                // Peak level is shown only while recording and within 250 ms of the last captured
                // frame; otherwise 0.
                view.Write(824, recording && unchecked((uint)(Environment.TickCount - captureAt)) < 250 ? peak : 0);
                view.Write(828, framesSent);
                view.Write(832, framesReceived);
                view.Write(836, diagnostics != null ? diagnostics.OutputFrames : framesMixed);
                view.Write(840, remotes.Count);
                view.Write(848, diagnostics != null ? diagnostics.InputError : 0);
                view.Write(852, diagnostics != null ? diagnostics.OutputError : 0);
                // Up to 32 talkers are written as 16-byte rows from offset 272. Each row holds a
                // name of at most 10 bytes and a 1 at byte 12, and unused rows are zeroed.
                Remote[] talkers = remotes.Values.Where(x => x.Talking).Take(32).ToArray();
                view.Write(268, talkers.Length);
                for (int i = 0; i < 32; i++) {
                    var row = new byte[16];
                    if (i < talkers.Length) {
                        Encoding.ASCII.GetBytes(talkers[i].Name).Take(10).ToArray().CopyTo(row, 0);
                        BitConverter.GetBytes(1).CopyTo(row, 12);
                    }
                    view.WriteArray(272 + i * 16, row, 0, 16);
                }
                view.Write(256, sequence + 2);
            }
        }

        /// <summary>
        /// Reads the ticket region (counter 900, tick 904, length 908, status 912, JSON from 1024),
        /// with up to 3 tries on torn reads. Host status 1 throws 51 and any other nonzero status
        /// throws 52. A missing, oversized or older-than-90-s payload, a name mismatch or a ticket
        /// identical to the last one falls through. In that case 1 is written at 812 and code 50 is
        /// thrown.
        /// </summary>
        Dictionary<string, object> Ticket(string name) {
            for (int attempt = 0; attempt < 3; attempt++) {
                int sequence = view.ReadInt32(900);
                if ((sequence & 1) != 0) continue;
                uint tick = view.ReadUInt32(904); int length = view.ReadInt32(908), status = view.ReadInt32(912);
                if (status == 1) throw new VoiceFailure(51);
                if (status != 0) throw new VoiceFailure(52);
                if (length < 1 || length > 1000 || unchecked((uint)(Environment.TickCount - tick)) > 90000) break;
                byte[] bytes = new byte[length];
                view.ReadArray(1024, bytes, 0, length);
                if (view.ReadInt32(900) != sequence) continue;
                var grant = json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(bytes));
                if (!grant.ContainsKey("name") || !string.Equals((string)grant["name"], name, StringComparison.OrdinalIgnoreCase)) break;
                string value = (string)grant["ticket"];
                // Each ticket is used once; remembering it stops a stale grant from being replayed
                // on reconnect or renewal.
                if (value == usedTicket) break;
                usedTicket = value;
                return grant;
            }
            view.Write(812, 1);
            throw new VoiceFailure(50);
        }

        /// <summary>
        /// Fetches a ticket, opens the socket and sends the join request. The join only completes
        /// when Message receives "joined". Setting errorCode to 30 after the ticket step means any
        /// later throw is reported as a connection failure, unless the certificate check sets 31
        /// first.
        /// </summary>
        void Connect(Snapshot state) {
            lastTry = DateTime.UtcNow;
            status = 1;
            errorCode = 0;
            var grant = Ticket(state.Name);
            errorCode = 30;
            string url = (string)grant["voiceUrl"];
            string pin = (string)grant["certificatePin"];
            var parsed = new Uri(url);
            // Only wss URLs with a 64-character lowercase hex SHA-256 pin are accepted.
            if (parsed.Scheme != "wss" || !Regex.IsMatch(pin, "^[a-f0-9]{64}$")) throw new InvalidOperationException();
            var connection = new WebSocket(url);
            socket = connection;
            socket.Log.Output = (data, file) => { };
            socket.SslConfiguration.EnabledSslProtocols = SslProtocols.Tls12;
            // The server certificate is accepted only if the lowercase hex SHA-256 of its raw
            // bytes equals the pin; chain errors are otherwise ignored.
            socket.SslConfiguration.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => {
                using (SHA256 sha = SHA256.Create()) {
                    bool ok = certificate != null && BitConverter.ToString(sha.ComputeHash(certificate.GetRawCertData())).Replace("-", "").ToLowerInvariant() == pin;
                    if (!ok) errorCode = 31;
                    return ok;
                }
            };
            socket.OnMessage += (sender, e) => {
                // The handlers compare against the captured connection, so events from a socket
                // that Clear already replaced or closed change nothing.
                if (!ReferenceEquals(socket, connection)) return;
                // Any message refreshes serverAt, which Run's 10-second watchdog checks.
                serverAt = unchecked((uint)Environment.TickCount);
                try { if (e.IsBinary) Receive(e.RawData); else Message(e.Data); } catch { status = 4; }
            };
            socket.OnClose += (sender, e) => { if (ReferenceEquals(socket, connection)) { joined = false; recording = false; status = 0; } };
            socket.OnError += (sender, e) => { if (ReferenceEquals(socket, connection)) { joined = false; recording = false; status = 4; } };
            socket.Connect();
            if (socket.ReadyState != WebSocketState.Open) throw new InvalidOperationException();
            identity = state.Name;
            authorizedRealm = (string)grant["realm"];
            sequence = 0;
            nextRenewTry = DateTime.MinValue;
            try {
                // Best effort: sets NoDelay on the library's internal TCP client through
                // reflection, and any failure is ignored.
                FieldInfo field = typeof(WebSocket).GetField("_tcpClient", BindingFlags.Instance | BindingFlags.NonPublic);
                System.Net.Sockets.TcpClient tcp = field == null ? null : field.GetValue(socket) as System.Net.Sockets.TcpClient;
                if (tcp != null) tcp.NoDelay = true;
            } catch { }
            // Reset here so the watchdog measures from the join request, not from an earlier
            // connection.
            serverAt = unchecked((uint)Environment.TickCount);
            socket.Send(json.Serialize(new { type = "join", name = state.Name, ticket = (string)grant["ticket"] }));
            lastTicket = DateTime.UtcNow;
        }

        /// <summary>
        /// Handles JSON control messages on the socket thread. "joined" sets the hearing radius.
        /// "error" maps known server codes to 41–45 and anything else to 40. "nearby" replaces the
        /// peer set.
        /// </summary>
        void Message(string text) {
            lock (gate) {
                var m = json.Deserialize<Dictionary<string, object>>(text);
                string type = (string)m["type"];
                if (type == "joined") { errorCode = 0; joined = true; radius = Convert.ToDouble(m["radius"]); status = 2; }
                else if (type == "error") { string code = m.ContainsKey("code") ? (string)m["code"] : ""; errorCode = code == "ALREADY_CONNECTED" ? 41 : code == "REALM_MISMATCH" ? 42 : code == "TEST_FULL" ? 43 : code == "AUTH_EXPIRED" ? 44 : code == "AUTH_TIMEOUT" ? 45 : 40; joined = false; status = 4; recording = false; }
                else if (type == "nearby") {
                    var seen = new HashSet<int>();
                    // A peer with an invalid name is skipped and not marked seen, so an existing
                    // entry for it is removed below. New peers beyond 32 are ignored.
                    foreach (object raw in (IEnumerable)m["peers"]) {
                        var p = (Dictionary<string, object>)raw;
                        int id = Convert.ToInt32(p["id"]); string name = (string)p["name"];
                        if (!Regex.IsMatch(name, "^[A-Za-z0-9_-]{1,10}$")) continue;
                        seen.Add(id);
                        Remote remote;
                        if (!remotes.TryGetValue(id, out remote)) {
                            if (remotes.Count >= 32) continue;
                            remote = new Remote { Name = name };
                            remotes[id] = remote;
                        }
                        remote.Talking = (bool)p["talking"];
                        remote.Distance = Convert.ToSingle(p["distance"]);
                    }
                    foreach (int id in remotes.Keys.Where(x => !seen.Contains(x)).ToArray()) remotes.Remove(id);
                }
            }
        }
        /// <summary>
        /// Binary frame layout: a 2-byte little-endian sender id, a 4-byte sequence, then Opus data
        /// of 1 to 1024 bytes, which gives the 7 and 1030 byte bounds. Frames from unknown ids are
        /// dropped.
        /// </summary>
        void Receive(byte[] data) {
            if (data.Length < 7 || data.Length > 1030 || !joined) return;
            lock (gate) {
                int id = data[0] + data[1] * 256;
                Remote remote;
                if (!remotes.TryGetValue(id, out remote)) return;
                uint sequence = BitConverter.ToUInt32(data, 2);
                // Wrap-safe ordering: last 0xFFFFFFFF and new 1 give a difference of 2 and are
                // accepted, while duplicates or older frames give 0 or less and are dropped.
                if (remote.Seen && unchecked((int)(sequence - remote.Sequence)) <= 0) return;
                remote.Sequence = sequence; remote.Seen = true;
                var pcm = new short[960];
                int samples = remote.Decoder.Decode(data, 6, data.Length - 6, pcm, 0, 960, false);
                // Only full 20 ms frames (960 samples at 48 kHz) are queued.
                if (samples != 960) return;
                remote.LastReceived = unchecked((uint)Environment.TickCount);
                if (remote.Queue.Count == 0) remote.FirstQueued = unchecked((uint)Environment.TickCount);
                while (remote.Queue.Count >= 16) remote.Queue.Dequeue();
                remote.Queue.Enqueue(pcm);
                Interlocked.Increment(ref framesReceived);
            }
        }
        /// <summary>
        /// Device callback for each captured frame. It records the peak level, then encodes only
        /// when joined, recording, the host snapshot is fresh, active, foreground and talking, and
        /// the name matches the joined identity. It also backs off while four packets are still
        /// unsent.
        /// </summary>
        void Captured(short[] pcm) {
            Interlocked.Increment(ref framesCaptured);
            captureAt = unchecked((uint)Environment.TickCount);
            int peak = 0; foreach (short value in pcm) peak = Math.Max(peak, Math.Abs((int)value));
            this.peak = peak;
            Snapshot now = Read();
            if (!recording || !joined || outbound.Count >= 4 || now == null || !now.Active || !now.Foreground || !now.Talking || !string.Equals(now.Name, identity, StringComparison.OrdinalIgnoreCase)) return;
            lock (codecGate) {
                // Rechecked under the lock because AudioLoop can turn recording off between the
                // first check and this point.
                if (!recording) return;
                byte[] packet = new byte[1028];
                int length = encoder.Encode(pcm, 0, 960, packet, 4, 1024);
                // Outbound frames are a 4-byte sequence plus Opus data, so they carry no sender
                // id.
                BitConverter.GetBytes(++sequence).CopyTo(packet, 0);
                Array.Resize(ref packet, length + 4);
                outbound.Enqueue(new Packet { Data = packet, Tick = unchecked((uint)Environment.TickCount) });
            }
        }
        /// <summary>
        /// Mixes one 20 ms frame and returns false when no peer contributed. A silent peer starts
        /// only after 3 queued frames or 80 ms of waiting, and it stops playing 200 ms after its
        /// last packet.
        /// </summary>
        bool Mix() {
            if (audio == null) return false;
            float[] mix = new float[960];
            bool any = false;
            lock (gate) {
                foreach (Remote remote in remotes.Values) {
                    if (remote.Queue.Count == 0) {
                        if (unchecked((uint)(Environment.TickCount - remote.LastReceived)) > 200) remote.Playing = false;
                        continue;
                    }
                    if (!remote.Playing) {
                        if (remote.Queue.Count < 3 && unchecked((uint)(Environment.TickCount - remote.FirstQueued)) < 80) continue;
                        remote.Playing = true;
                    }
                    short[] pcm = remote.Queue.Dequeue();
                    // Linear falloff scaled by 0.8. With radius 12 and distance 6, the gain is 0.5
                    // × 0.8 = 0.4, and at or beyond the radius it is 0.
                    float gain = (float)Math.Max(0, 1 - remote.Distance / radius) * 0.8f;
                    for (int i = 0; i < 960; i++) mix[i] += pcm[i] * gain;
                    any = true;
                }
            }
            if (!any) return false;
            var output = new short[960];
            // Clamps the float sum to the 16-bit range so overlapping peers saturate instead of
            // wrapping.
            for (int i = 0; i < 960; i++) output[i] = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, mix[i]));
            audio.Play(output);
            Interlocked.Increment(ref framesMixed);
            return true;
        }
        /// <summary>
        /// Tears down the session but leaves status and errorCode to the caller. The flags are
        /// dropped first so the capture path stops encoding. The socket field is nulled before
        /// closing so its close event is ignored.
        /// </summary>
        void Clear() {
            recording = false;
            joined = false;
            if (audio != null) { audio.Record(false); audio.Silence(); }
            WebSocket value = socket;
            socket = null;
            if (value != null) { try { value.Close(); } catch { } }
            lock (gate) remotes.Clear();
            Packet discarded; while (outbound.TryDequeue(out discarded)) { }
            identity = "";
        }
        /// <summary>
        /// Runs every 5 ms. Recording follows the latest snapshot, and the device is switched only
        /// when that changes; stopping also discards pending packets. Playback uses the last good
        /// snapshot while it is under a second old. With a playback clock, the loop mixes enough
        /// frames to keep 3 buffered (for example 1 buffered gives 2 mixed); otherwise it mixes one
        /// frame per pass.
        /// </summary>
        void AudioLoop() {
            bool deviceRecording = false, listening = false;
            Snapshot lastState = null;
            try {
                while (!stop) {
                    Snapshot state = Read();
                    if (state != null) lastState = state;
                    bool allowed = joined && state != null && state.Active && state.Foreground && state.Talking && string.Equals(state.Name, identity, StringComparison.OrdinalIgnoreCase) && audio.MicrophoneAvailable;
                    recording = allowed;
                    if (allowed != deviceRecording) { deviceRecording = allowed; recordAt = unchecked((uint)Environment.TickCount); audio.Record(allowed); if (!allowed) { Packet discarded; while (outbound.TryDequeue(out discarded)) { } } }
                    bool wantsAudio = joined && lastState != null && lastState.Active && lastState.Listening && !(unchecked((uint)(Environment.TickCount - lastState.Tick)) > 1000);
                    if (wantsAudio) {
                        IPlaybackClock clock = audio as IPlaybackClock;
                        int target = clock == null ? 1 : Math.Max(0, 3 - clock.BufferedFrames);
                        for (int i = 0; i < target; i++) if (!Mix()) break;
                    } else if (listening) { audio.Silence(); lock (gate) foreach (Remote remote in remotes.Values) { remote.Queue.Clear(); remote.Playing = false; } }
                    listening = wantsAudio;
                    Publish();
                    Thread.Sleep(5);
                }
            } catch { recording = false; audio.Record(false); status = 4; }
        }

        /// <summary>
        /// Main loop at 20 ms intervals. It opens the map and encoder (48 kHz mono, 24 kbps), then
        /// handles presence, connection, watchdog, position updates, ticket renewal and sending.
        /// The finally block stops the audio thread for up to a second before disposing the device
        /// and view it uses.
        /// </summary>
        void Run() {
            try {
                memory = MemoryMappedFile.OpenExisting(mapping, MemoryMappedFileRights.ReadWrite);
                view = memory.CreateViewAccessor(0, 2048, MemoryMappedFileAccess.ReadWrite);
                encoder = new OpusEncoder(48000, 1, OpusApplication.OPUS_APPLICATION_VOIP);
                encoder.Bitrate = 24000; encoder.Complexity = 4;
                int heartbeat = 0;
                while (!stop) {
                    Snapshot state = Read();
                    // If the host stops producing snapshots but the last one was active within 10
                    // s, the session is kept and a single not-talking position is sent.
                    if (state == null && current != null && current.Active && unchecked((uint)(Environment.TickCount - current.Tick)) <= 10000) {
                        if (joined) try { if (advertisedTalk || advertisedListen) { socket.Send(json.Serialize(new { type = "position", realm = authorizedRealm, map = current.Map, x = current.X, y = current.Y, talking = false, subscribe = true })); advertisedTalk = advertisedListen = false; } status = 2; } catch { Clear(); status = 4; errorCode = 30; }
                        Publish(); Thread.Sleep(10); continue;
                    }
                    current = state;
                    bool present = state != null && state.Active && state.Name.Length > 0;
                    if (!present) { if (socket != null) Clear(); status = 0; Publish(); Thread.Sleep(50); continue; }
                    // A name change drops the session and clears the 5-second reconnect delay so
                    // the new identity joins at once.
                    if (socket != null && !string.Equals(identity, state.Name, StringComparison.OrdinalIgnoreCase)) { Clear(); lastTry = DateTime.MinValue; }
                    if (socket == null && (DateTime.UtcNow - lastTry).TotalSeconds >= 5) {
                        try { Connect(state); }
                        catch (VoiceFailure error) { Clear(); errorCode = error.Code; status = 4; }
                        catch { Clear(); if (errorCode == 0) errorCode = 30; status = 4; }
                    }
                    if (socket != null && socket.ReadyState != WebSocketState.Open) { Clear(); status = 4; }
                    if (joined && unchecked((uint)(Environment.TickCount - serverAt)) > 10000) { Clear(); errorCode = 30; status = 4; }
                    bool talking = recording && state.Foreground && state.Talking && unchecked((uint)(Environment.TickCount - captureAt)) < 250;
                    try {
                        if (joined) {
                            // The audio device and its thread are created on the first successful
                            // join and kept for the engine's lifetime.
                            if (audio == null) { audio = AudioFactory(Captured); audioThread = new Thread(AudioLoop) { IsBackground = true, Name = "TorleVel Audio" }; audioThread.Start(); }
                            IAudioDiagnostics diagnostics = audio as IAudioDiagnostics;
                            status = !audio.MicrophoneAvailable ? 5 : talking ? 3 : recording && unchecked((uint)(Environment.TickCount - recordAt)) > 500 ? 6 : diagnostics != null && !diagnostics.OutputAvailable ? 7 : 2;
                            // A position goes out every fifth pass (about 100 ms) or at once when
                            // talking or listening changes.
                            if (heartbeat++ % 5 == 0 || talking != advertisedTalk || state.Listening != advertisedListen) { socket.Send(json.Serialize(new { type = "position", realm = authorizedRealm, map = state.Map, x = state.X, y = state.Y, talking = talking, subscribe = !state.Listening })); advertisedTalk = talking; advertisedListen = state.Listening; }
                            // Renews after 60 s. A missing ticket (code 50) retries after 1 s and
                            // keeps the session, while any other failure ends it.
                            if ((DateTime.UtcNow - lastTicket).TotalSeconds > 60 && DateTime.UtcNow >= nextRenewTry) {
                                try { var grant = Ticket(state.Name); socket.Send(json.Serialize(new { type = "renew", ticket = (string)grant["ticket"] })); lastTicket = DateTime.UtcNow; nextRenewTry = DateTime.MinValue; }
                                catch (VoiceFailure error) { if (error.Code == 50) { nextRenewTry = DateTime.UtcNow.AddSeconds(1); view.Write(812, 1); } else { Clear(); errorCode = error.Code; status = 4; } }
                                catch { Clear(); errorCode = 30; status = 4; }
                            }
                            Packet packet;
                            for (int i = 0; i < 3 && outbound.TryDequeue(out packet); i++) {
                                Snapshot latest = Read();
                                // Packets are dropped if conditions changed or they are 120 ms old
                                // or more.
                                if (!joined || !recording || latest == null || !latest.Active || !latest.Foreground || !latest.Talking || unchecked((uint)(Environment.TickCount - packet.Tick)) >= 120) continue;
                                socket.Send(packet.Data);
                                Interlocked.Increment(ref framesSent);
                            }
                        }
                    } catch { Clear(); errorCode = 30; status = 4; }
                    Publish();
                    Thread.Sleep(20);
                }
            } catch { status = 4; try { Publish(); } catch { } }
            finally {
                stop = true;
                if (audioThread != null) audioThread.Join(1000);
                Clear();
                if (audio != null) audio.Dispose();
                if (view != null) view.Dispose(); if (memory != null) memory.Dispose();
            }
        }
    }

    /// <summary>
    /// Maps the audio device calls onto winmm wave functions, returning MMRESULT codes where 0
    /// means success. Devices are opened on the wave mapper (id 0xFFFFFFFF) with no callback, and
    /// Start and Stop apply only to input.
    /// </summary>
    public sealed class WinMmApi : IWaveApi {
        [DllImport("winmm.dll")] static extern uint waveInOpen(out IntPtr h, uint id, ref AudioDevice.Format f, IntPtr callback, IntPtr instance, uint flags);
        [DllImport("winmm.dll")] static extern uint waveOutOpen(out IntPtr h, uint id, ref AudioDevice.Format f, IntPtr callback, IntPtr instance, uint flags);
        [DllImport("winmm.dll")] static extern uint waveInPrepareHeader(IntPtr h, IntPtr b, uint size);
        [DllImport("winmm.dll")] static extern uint waveInUnprepareHeader(IntPtr h, IntPtr b, uint size);
        [DllImport("winmm.dll")] static extern uint waveInAddBuffer(IntPtr h, IntPtr b, uint size);
        [DllImport("winmm.dll")] static extern uint waveInStart(IntPtr h);
        [DllImport("winmm.dll")] static extern uint waveInStop(IntPtr h);
        [DllImport("winmm.dll")] static extern uint waveInReset(IntPtr h);
        [DllImport("winmm.dll")] static extern uint waveInClose(IntPtr h);
        [DllImport("winmm.dll")] static extern uint waveOutPrepareHeader(IntPtr h, IntPtr b, uint size);
        [DllImport("winmm.dll")] static extern uint waveOutUnprepareHeader(IntPtr h, IntPtr b, uint size);
        [DllImport("winmm.dll")] static extern uint waveOutWrite(IntPtr h, IntPtr b, uint size);
        [DllImport("winmm.dll")] static extern uint waveOutReset(IntPtr h);
        [DllImport("winmm.dll")] static extern uint waveOutClose(IntPtr h);
        public uint Open(bool input, out IntPtr handle, ref AudioDevice.Format f) { return input ? waveInOpen(out handle, unchecked((uint)-1), ref f, IntPtr.Zero, IntPtr.Zero, 0) : waveOutOpen(out handle, unchecked((uint)-1), ref f, IntPtr.Zero, IntPtr.Zero, 0); }
        public uint Prepare(bool input, IntPtr h, IntPtr b, uint n) { return input ? waveInPrepareHeader(h, b, n) : waveOutPrepareHeader(h, b, n); }
        public uint Unprepare(bool input, IntPtr h, IntPtr b, uint n) { return input ? waveInUnprepareHeader(h, b, n) : waveOutUnprepareHeader(h, b, n); }
        public uint Submit(bool input, IntPtr h, IntPtr b, uint n) { return input ? waveInAddBuffer(h, b, n) : waveOutWrite(h, b, n); }
        public uint Start(IntPtr h) { return waveInStart(h); }
        public uint Stop(IntPtr h) { return waveInStop(h); }
        public uint Reset(bool input, IntPtr h) { return input ? waveInReset(h) : waveOutReset(h); }
        public uint Close(bool input, IntPtr h) { return input ? waveInClose(h) : waveOutClose(h); }
        /// <summary>
        /// Does nothing because this backend has no message loop to service.
        /// </summary>
        public void Pump() { }
    }
}
