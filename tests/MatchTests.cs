/*
 * Drives the host through challenges and matches over UDP, with Peer objects playing the opponent
 * and a spectator. Results are checked through the log, member STATE values and the messages the
 * peers receive. Each test sets the Game setting and calls LobbyTests.BeginHost before peers join
 * with LobbyTests.Join. PlayPlayer2 answers the host's input messages until both players' inputs
 * for the requested frames are collected. Their checksum must then match the host's log line, the
 * spectator's copy and a replay of the saved file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace MTSP.Tests
{
    public class MatchTests
    {
        /// <summary>
        /// Shared with LobbyTests; every Send in this class targets this endpoint.
        /// </summary>
        private static readonly IPEndPoint Host = LobbyTests.Host;

        private static void Select(int row)
        {
            // The selection is set through App.Ui so the ListBox is changed on its own thread.
            App.Ui(() => ((ListBox)App.Get("listBoxMember")).SelectedIndex = row);
        }

        /// <summary>
        /// The opponent plays player 2: it answers each input message with its own inputs for the
        /// same frames, and returns the values both games used, in order.
        /// </summary>
        private static List<ushort> PlayPlayer2(Peer opponent, byte delay, int frames)
        {
            // Holds pairs, the host's input then player 2's, so used.Count / 2 is the next frame
            // still needed and the loop ends after frames full pairs.
            List<ushort> used = new List<ushort>();
            IPEndPoint from = null;
            while (used.Count < frames * 2)
            {
                byte[] data = opponent.Udp.Receive(ref from);
                if (data[0] != 13)
                {
                    continue;
                }
                // Bytes 1 to 4 hold the first frame; from byte 5, each ushort is an input for the
                // next consecutive frame.
                uint frame = BitConverter.ToUInt32(data, 1);
                // Each message repeats the next frames, so one that went missing is covered by the next.
                for (int i = 5; i + 1 < data.Length; i += 2)
                {
                    // Keeps only the input for the next needed frame, so repeats and frames beyond
                    // a gap are ignored. Example: with used.Count 6, frames 0 to 2 are done; a
                    // message for frame 2 has frame 3 at i = 7, and that value is added.
                    if (frame + (i - 5) / 2 == used.Count / 2)
                    {
                        used.Add(BitConverter.ToUInt16(data, i));
                        // After the Add the count is odd, so used.Count / 2 is still the frame
                        // just added; player 2 plays that frame mod 0x800, for example 2050 gives
                        // 2.
                        used.Add((ushort)(used.Count / 2 % 0x800));
                    }
                }
                opponent.Send(Host, 13, w =>
                {
                    w.Write(frame);
                    // Writes delay + 1 inputs, using the same frame mod 0x800 formula as the
                    // recorded value, so both sides agree.
                    for (uint f = frame; f <= frame + delay; f++)
                    {
                        w.Write((ushort)(f % 0x800));
                    }
                });
            }
            return used;
        }

        [Fact]
        public void AChallengePlaysAMatchInStepThatSpectatorsAndTheReplayFollow()
        {
            App.Setting("Game", App.Game);
            LobbyTests.BeginHost();
            App.Click("toolStripMenuItemAfterRest");
            using (Peer opponent = new Peer())
            using (Peer spectator = new Peer())
            {
                LobbyTests.Join(opponent, "Opp");
                ushort watcher = LobbyTests.Join(spectator, "Spec");
                // The spectator asks, by message 27, to watch the member whose id its own Join
                // returned.
                spectator.Send(Host, 27, w => w.Write(watcher));
                App.WaitLog("Spec is spectating.");
                // On a thread of its own: a blocked pool thread would slow the program's sockets.
                List<ushort> inputs = new List<ushort>();
                Thread watching = new Thread(() =>
                {
                    for (bool ended = false; !ended;)
                    {
                        // Each message 16 holds four skipped bytes, an ended flag, a first frame,
                        // a count and that many inputs; only the next missing frame is appended,
                        // so repeats are dropped.
                        BinaryReader br = spectator.Receive(16);
                        br.ReadBytes(4);
                        ended = br.ReadBoolean();
                        uint first = br.ReadUInt32();
                        for (int i = br.ReadUInt16(); i > 0; i--, first++)
                        {
                            ushort input = br.ReadUInt16();
                            if (first == inputs.Count)
                            {
                                inputs.Add(input);
                            }
                        }
                        // Acknowledges with the number of inputs held; the loop stops after the
                        // message whose flag is set.
                        spectator.Send(Host, 17, w => { w.Write(watcher); w.Write((uint)inputs.Count); });
                    }
                });
                watching.Start();

                Select(1);
                App.Click("toolStripMenuItemVS");
                // The challenge carries ushort 0, and the opponent accepts with byte 1.
                Assert.Equal(0, opponent.Receive(8).ReadUInt16());
                opponent.Send(Host, 9, w => w.Write((byte)1));
                for (int i = 0; i < 4; i++)
                {
                    // Four sequence bytes are each echoed back in a message 11.
                    byte sequence = opponent.Receive(10).ReadByte();
                    opponent.Send(Host, 11, w => w.Write(sequence));
                }
                // Message 12 carries the delay, 2, which PlayPlayer2 must be given so its replies
                // cover the same frames.
                Assert.Equal(2, opponent.Receive(12).ReadByte());

                // 600 frames give 1200 values, host and player 2 alternating.
                uint checksum = GameTests.Checksum(PlayPlayer2(opponent, 2, 600));
                App.WaitLog("frames 600 checksum " + checksum + "\n", 15);
                opponent.Receive(14);
                // The watcher thread is joined only after message 14, so its input list is
                // complete before it is compared.
                watching.Join();
                Assert.Equal(checksum, GameTests.Checksum(inputs));
                App.WaitFor(() => (uint)App.Member(0, "STATE") == 1u);
                App.Click("toolStripMenuItemAfterRest");
                App.Type("/rest");

                App.WaitLog("Replay saved: ");
                // The saved path is read from the log and dropped on the form, which replays it
                // and must log a second identical checksum line.
                Match saved = Regex.Match(App.Log, "Replay saved: (.*)\n");
                App.Call("MainForm_DragDrop", App.Form, new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { saved.Groups[1].Value }), 0, 0, 0, DragDropEffects.All, DragDropEffects.None));
                App.WaitFor(() => Regex.Matches(App.Log, "frames 600 checksum " + checksum + "\n").Count == 2, 15);
            }
        }

        [Fact]
        public void TheChallengedMemberAcceptsOnlyWhenFreeAndEndsWhenTheOpponentIsSilent()
        {
            App.Setting("Game", App.Game);
            LobbyTests.BeginHost();
            // Clicked again at the end of the test; the log must show no replay saved.
            App.Click("toolStripMenuItemRecordReplay");
            using (Peer opponent = new Peer())
            {
                ushort id = LobbyTests.Join(opponent, "Opp");
                // Between two /rest commands, the answer to the same challenge changes from 0 to
                // 1.
                App.Type("/rest");
                opponent.Send(Host, 8, w => w.Write(id));
                Assert.Equal(0, opponent.Receive(9).ReadByte());
                App.Type("/rest");
                opponent.Send(Host, 8, w => w.Write(id));
                Assert.Equal(1, opponent.Receive(9).ReadByte());

                // Player 1's frames 0 to 4 with a delay of 4; then the opponent is silent.
                opponent.Send(Host, 12, w => w.Write((byte)4));
                // Frame 0 and ten zero bytes give five zero inputs, frames 0 to 4.
                opponent.Send(Host, 13, w => { w.Write(0u); w.Write(new byte[10]); });
                IPEndPoint from = null;
                byte[] input;
                while ((input = opponent.Udp.Receive(ref from))[0] != 13)
                {
                }
                // 5 header bytes plus 5 inputs for delay 4 give 15 bytes.
                Assert.Equal((4 + 1) * 2 + 5, input.Length);
                App.WaitFor(() => (uint)App.Member(0, "STATE") == 2u);
                App.WaitLog("The opponent was silent for 10 seconds.", 15);
                App.WaitLog("The game ended. frames 5 ");
                opponent.Udp.Client.ReceiveTimeout = 1000;
                opponent.Receive(14);
                App.WaitFor(() => (uint)App.Member(0, "STATE") == 0u);
                Assert.DoesNotContain("Replay saved", App.Log);
            }
            App.Click("toolStripMenuItemRecordReplay");
        }

        [Fact]
        public void AChallengeNeedsAFreeMemberAndAnAnswerAndUsesTheFixedDelay()
        {
            App.Setting("Game", App.Game);
            LobbyTests.BeginHost();
            // With only the host in the list, /vs finds no one to challenge.
            App.Type("/vs");
            Assert.Contains("No member is free to challenge.", App.Log);
            using (Peer opponent = new Peer())
            {
                LobbyTests.Join(opponent, "Opp");
                App.WaitFor(() => App.Rows.Length == 2);
                App.Type("/vs");
                // The challenge arrives but is never answered, so the host logs the missing
                // answer.
                opponent.Receive(8);
                App.WaitLog("Opp didn't answer the challenge.", 8);

                ListBox list = (ListBox)App.Get("listBoxMember");
                // A double-click whose Y lies inside row 1's rectangle challenges that member.
                App.Ui(() => App.Call("listBoxMember_MouseDoubleClick", list, new MouseEventArgs(MouseButtons.Left, 2, 2, list.GetItemRectangle(1).Y + 2, 0)));
                opponent.Receive(8);
                opponent.Send(Host, 9, w => w.Write((byte)0));
                App.WaitLog("Opp refused the challenge.");

                App.Click("toolStripMenuItemDelay7");
                Select(0);
                App.Click("toolStripMenuItemVS");
                opponent.Receive(8);
                opponent.Send(Host, 9, w => w.Write((byte)1));
                IPEndPoint from = null;
                // After Delay7 is clicked, the first datagram must be exactly message 12 with 7,
                // and the input message holds (7 + 1) * 2 + 5 = 21 bytes.
                Assert.Equal(new byte[] { 12, 7 }, opponent.Udp.Receive(ref from));
                Assert.Equal((7 + 1) * 2 + 5, opponent.Receive(13).BaseStream.Length);
                // Ending at once with message 14 makes the host end the game at 0 frames.
                opponent.Send(Host, 14);
                App.WaitLog("The game ended. frames 0 ");
                // Restores the automatic delay.
                App.Click("toolStripMenuItemDelayAuto");
            }
        }
    }
}
