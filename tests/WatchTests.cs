/*
 * Checks spectating from the host's side, with a Peer as the player being watched. Lobby prepares
 * the host, joins the peer and selects its row, so the Watch menu item targets it. The first test
 * streams 1200 inputs and checks the logged checksum, the acknowledgments and the return to idle.
 * The second covers refusal and cancelling, then acts as the player to show the host dropping and
 * refusing spectators.
 */
using System;
using System.Collections;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using Xunit;

namespace MTSP.Tests
{
    public class WatchTests
    {
        private static readonly IPEndPoint Host = LobbyTests.Host;

        /// <summary>
        /// Returns the peer's id, which the second test sends when acting as the player.
        /// </summary>
        private static ushort Lobby(Peer player)
        {
            App.Setting("Game", App.Game);
            LobbyTests.BeginHost();
            ushort id = LobbyTests.Join(player, "Pla");
            // Row 1 exists only once both members are listed, so the selection waits for it.
            App.WaitFor(() => App.Rows.Length == 2);
            App.Ui(() => ((ListBox)App.Get("listBoxMember")).SelectedIndex = 1);
            return id;
        }

        [Fact]
        public void TheSpectatorPlaysTheWatchedMatchAndStopsAtItsEnd()
        {
            using (Peer player = new Peer())
            {
                Lobby(player);
                App.Click("toolStripMenuItemWatch");
                // The watch request carries ushort 0, and the member's STATE becomes 3 at once.
                Assert.Equal(0, player.Receive(27).ReadUInt16());
                Assert.Equal(3u, App.Member(0, "STATE"));

                Random random = new Random(2);
                // The fixed seed makes the inputs the same on every run; values stay below 0x800.
                ushort[] inputs = Enumerable.Range(0, 1200).Select(i => (ushort)random.Next(0x800)).ToArray();
                // Three messages, first = 0, 400 and 800; the end flag is true only when 800 + 400
                // reaches 1200.
                for (int first = 0; first < inputs.Length; first += 400)
                {
                    player.Send(Host, 16, w =>
                    {
                        w.Write((ushort)1);
                        w.Write((ushort)2);
                        w.Write(first + 400 == inputs.Length);
                        w.Write((uint)first);
                        w.Write((ushort)400);
                        inputs.Skip(first).Take(400).ToList().ForEach(w.Write);
                    });
                }
                App.WaitLog("The game ended. frames 600 checksum " + GameTests.Checksum(inputs) + "\n", 15);
                // In each acknowledgment, the uint at offset 2 of its first six bytes is the count
                // received; waiting stops at 1200.
                while (BitConverter.ToUInt32(player.Receive(17).ReadBytes(6), 2) != 1200u)
                {
                }
                player.Receive(30);
                App.WaitFor(() => (uint)App.Member(0, "STATE") == 0u);
                Assert.Equal("Spectate", App.Ui(() => ((ToolStripItem)App.Get("toolStripMenuItemWatch")).Text));
            }
        }

        [Fact]
        public void SpectatingIsRefusedStoppedAndDropped()
        {
            using (Peer player = new Peer())
            {
                ushort id = Lobby(player);
                App.Click("toolStripMenuItemWatch");
                player.Receive(27);
                player.Send(Host, 15);
                App.WaitLog("Spectating was refused.");
                App.WaitFor(() => (uint)App.Member(0, "STATE") == 0u);

                // After /rest, Watch leaves STATE at 4 rather than 3, and a second click sends
                // message 30 with 0 and sets STATE to 1.
                App.Type("/rest");
                App.Click("toolStripMenuItemWatch");
                player.Receive(27);
                Assert.Equal(4u, App.Member(0, "STATE"));
                App.Click("toolStripMenuItemWatch");
                Assert.Equal(0, player.Receive(30).ReadUInt16());
                Assert.Equal(1u, App.Member(0, "STATE"));
                App.Type("/rest");

                // As the player: 30 drops a spectator, and unchecking Allow spectators drops the rest
                // and refuses new requests.
                IList spectators = (IList)App.Get("SpectatorList");
                player.Send(Host, 27, w => w.Write(id));
                App.WaitFor(() => spectators.Count == 1);
                player.Send(Host, 30, w => w.Write(id));
                App.WaitFor(() => spectators.Count == 0);
                player.Send(Host, 27, w => w.Write(id));
                App.WaitFor(() => spectators.Count == 1);
                // Unchecking sends message 15 to the listed spectator and empties the list; a
                // fresh request is then refused the same way, and the last click restores the
                // item.
                App.Click("toolStripMenuItemAllowSpectator");
                player.Receive(15);
                Assert.Equal(0, spectators.Count);
                player.Send(Host, 27, w => w.Write(id));
                player.Receive(15);
                App.Click("toolStripMenuItemAllowSpectator");
            }
        }
    }
}
