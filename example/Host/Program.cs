using System;
using System.Threading;

namespace TorleVel.Voice.Host {
    /// <summary>
    /// The host's part and no more: owns the shared block, writes the player and the tickets,
    /// starts the library as the game client does and prints its status once a second.
    /// Arguments: name realm map x y talking(0/1) listening(0/1) voiceUrl certificatePin seconds.
    /// </summary>
    static class Program {
        static int Main(string[] args) {
            string mapping = "TorleVel-Host-" + Guid.NewGuid().ToString("N");
            using (var host = new HostBlock(mapping) {
                Player = args[0], Realm = args[1], Map = int.Parse(args[2]), X = int.Parse(args[3]), Y = int.Parse(args[4]),
                Talking = args[5] == "1", Listening = args[6] == "1", Grant = new[] { args[7], args[8], args[1] }
            }) {
                host.Ticket();
                if (Bootstrap.Start(mapping) != 0) { Console.WriteLine("Bootstrap.Start failed"); return 1; }
                for (int second = 0; second < int.Parse(args[9]); second++) {
                    Thread.Sleep(1000);
                    byte[] s = host.Status();
                    Func<int, int> at = offset => BitConverter.ToInt32(s, offset);
                    Console.WriteLine("status {0} error {1} input {2} peak {3} sent {4} received {5} output {6} peers {7} inputError {8} outputError {9} talkers [{10}]",
                        at(264), at(800), at(820), at(824), at(828), at(832), at(836), at(840), at(848), at(852), string.Join(",", host.Talkers()));
                }
                // The player leaves, as when the client closes: the library disconnects (status 0).
                host.Active = false;
                for (int wait = 0; wait < 100 && host.Status(264) != 0; wait++) Thread.Sleep(20);
            }
            return 0;
        }
    }
}
