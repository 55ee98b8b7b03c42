using System;
using System.IO.MemoryMappedFiles;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace TorleVel.Voice.Host {
    /// <summary>
    /// The host's part of the shared block: it owns the named map, writes the player snapshot every
    /// 50 ms under the lock at 4, answers a ticket request at 812 with a fresh ticket, and reads the
    /// status block under the lock at 256.
    /// </summary>
    public sealed class HostBlock : IDisposable {
        public readonly string Mapping;
        public string Player = "", Realm = "";
        public int Map, X, Y;
        public bool Talking, Listening, Active = true;
        /// <summary>voiceUrl, certificatePin and realm of the tickets that answer a request; none while null.</summary>
        public string[] Grant;
        readonly MemoryMappedFile memory;
        readonly MemoryMappedViewAccessor view;
        readonly Timer timer;
        readonly object gate = new object();

        public HostBlock(string mapping) {
            Mapping = mapping;
            memory = MemoryMappedFile.CreateNew(mapping, 4096);
            view = memory.CreateViewAccessor();
            timer = new Timer(state => Tick(), null, 0, 50);
        }
        void Tick() {
            lock (gate) {
                if (view.ReadInt32(812) == 1 && Grant != null) { Ticket(); view.Write(812, 0); }
                Locked(4, () => {
                    var b = new byte[84];
                    BitConverter.GetBytes(Environment.TickCount).CopyTo(b, 8);
                    foreach (var field in new[] { Tuple.Create(12, Map), Tuple.Create(16, X), Tuple.Create(20, Y), Tuple.Create(24, 1), Tuple.Create(28, Talking ? 1 : 0), Tuple.Create(76, Active ? 1 : 0), Tuple.Create(80, Listening ? 1 : 0) })
                        BitConverter.GetBytes(field.Item2).CopyTo(b, field.Item1);
                    Encoding.ASCII.GetBytes(Player).CopyTo(b, 32);
                    Encoding.ASCII.GetBytes(Realm).CopyTo(b, 44);
                    view.WriteArray(8, b, 8, 76);
                });
            }
        }
        void Locked(int at, Action write) {
            int sequence = view.ReadInt32(at);
            view.Write(at, sequence + 1);
            write();
            view.Write(at, sequence + 2);
        }
        /// <summary>Writes a fresh ticket for the player from Grant.</summary>
        public void Ticket() { Ticket(Player, Grant[0], Grant[1], Grant[2], 0, 0); }
        /// <summary>Writes a ticket with a new random value, issued ageMs ago, under the lock at 900.</summary>
        public void Ticket(string name, string url, string pin, string realm, int status, int ageMs) {
            byte[] json = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new { name, ticket = Guid.NewGuid().ToString("N"), voiceUrl = url, certificatePin = pin, realm }));
            lock (gate) Locked(900, () => {
                view.Write(904, Environment.TickCount - ageMs);
                view.Write(908, json.Length);
                view.Write(912, status);
                view.WriteArray(1024, json, 0, json.Length);
            });
        }
        /// <summary>Copies the status block under the lock at 256, retrying while the library writes it.</summary>
        public byte[] Status() {
            var b = new byte[856];
            while (true) {
                int sequence = view.ReadInt32(256);
                view.ReadArray(0, b, 0, b.Length);
                if ((sequence & 1) == 0 && view.ReadInt32(256) == sequence) return b;
                Thread.Sleep(1);
            }
        }
        public int Status(int offset) { return BitConverter.ToInt32(Status(), offset); }
        /// <summary>The talkers' names from the rows at 272.</summary>
        public string[] Talkers() {
            byte[] b = Status();
            var names = new string[BitConverter.ToInt32(b, 268)];
            for (int i = 0; i < names.Length; i++) names[i] = Encoding.ASCII.GetString(b, 272 + i * 16, 12).TrimEnd('\0');
            return names;
        }
        public void Dispose() {
            timer.Dispose();
            lock (gate) { view.Dispose(); memory.Dispose(); }
        }
    }
}
