/*
 * Gives the tests a player block and a polling wait, and checks how Bootstrap.Start and
 * Engine.Start react to a missing or unfitting ticket.
 */
using System;
using System.Threading;
using TorleVel.Voice.Host;
using Xunit;

namespace TorleVel.Voice.Tests {
    public class StartTests {
        internal static HostBlock Player(string name, int x = 0) {
            return new HostBlock("TorleVel-" + Guid.NewGuid().ToString("N")) { Player = name, Realm = "r1", Map = 7, X = x, Listening = true };
        }
        /// <summary>
        /// Polls every 20 ms and fails the test once the given seconds pass without the condition
        /// holding.
        /// </summary>
        internal static void Until(Func<bool> condition, int seconds = 15) {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition()) {
                Assert.True(DateTime.UtcNow < end, "timed out");
                Thread.Sleep(20);
            }
        }

        [Fact]
        public void StartFromTheHostAsksForATicket() {
            using (var host = Player("Ann")) {
                // No ticket was written, so the test expects state 4, error 50 and the request
                // word at 812 set to 1. Grant is null, so HostBlock never answers that request.
                Assert.Equal(0, Bootstrap.Start(host.Mapping));
                Until(() => host.Status(264) == 4);
                Assert.Equal(50, host.Status(800));
                Assert.Equal(1, host.Status(812));
            }
        }

        /// <summary>
        /// A status of 1 gives error 51 and a status of 3 gives 52. A ticket issued to another
        /// name, or issued 91000 ms ago, gives 50.
        /// </summary>
        [Theory]
        [InlineData(1, "Bob", 0, 51)]
        [InlineData(3, "Bob", 0, 52)]
        [InlineData(0, "Eve", 0, 50)]
        [InlineData(0, "Bob", 91000, 50)]
        public void TicketRules(int status, string issuedTo, int ageMs, int error) {
            using (var host = Player("Bob")) {
                host.Ticket(issuedTo, "wss://127.0.0.1:1/", new string('0', 64), "r1", status, ageMs);
                new Engine(host.Mapping).Start();
                Until(() => host.Status(264) == 4);
                Assert.Equal(error, host.Status(800));
            }
        }
    }
}
