using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using Xunit;

namespace MTSP.Tests
{
    public class LobbyTests
    {
        /// <summary>
        /// Every hosting test here and in MatchTests binds this same loopback port.
        /// </summary>
        internal static readonly IPEndPoint Host = new IPEndPoint(IPAddress.Loopback, 17531);

        internal static void BeginHost(bool hideNames = false)
        {
            App.Setting("Port", Host.Port);
            App.Begin("SERVER", hideNames);
        }

        /// <summary>A member played by the peer joins the host; returns the ID the host gave it.</summary>
        internal static ushort Join(Peer peer, string name, string comment = "")
        {
            // Message 2 is a join: name, then comment. The host answers with 3, whose first field
            // is the new member's ID.
            peer.Send(Host, 2, w => { w.Write(name); w.Write(comment); });
            return peer.Receive(3).ReadUInt16();
        }

        /// <summary>Joins the lobby that the peer hosts; returns where the member listens.</summary>
        private static IPEndPoint BeginMember(Peer host)
        {
            App.Setting("Address", "127.0.0.1");
            App.Setting("Port", host.EP.Port);
            App.Begin("CLIENT");
            // A member's join to its host carries the member's name first.
            Assert.Equal(App.Setting("Name"), host.Receive(2).ReadString());
            // The member's socket is read on the UI thread. Its port, on loopback, is where a peer
            // can reach it.
            return App.Ui(() => new IPEndPoint(IPAddress.Loopback, ((IPEndPoint)((System.Net.Sockets.UdpClient)App.Get("UDP")).Client.LocalEndPoint).Port));
        }

        [Fact]
        public void StartupDialogRefusesABadPortOrNoAddressAndCancelStaysOffline()
        {
            // With no address stored, OK while Join is selected must refuse.
            App.Setting("Address", string.Empty);
            // Posted, so Restart's modal dialog doesn't block the test thread.
            App.Post("Restart");
            Form startup = App.Dialog();
            Func<string, Control> control = text => App.Ui(() => startup.Controls.Cast<Control>().First(c => c.Text == text));
            TextBox port = App.Ui(() => startup.Controls.OfType<TextBox>().Last());

            // 0 and 65536 lie just outside 1 to 65535, and "x" isn't a number. Each must raise a
            // message box over the dialog.
            foreach (string bad in new[] { "0", "65536", "x" })
            {
                App.Ui(() => port.Text = bad);
                // BeginInvoke runs the click on the UI thread without waiting, since the message
                // box it opens is modal.
                control("OK").BeginInvoke(new Action(((Button)control("OK")).PerformClick));
                Form message = App.Dialog();
                Assert.NotSame(startup, message);
                App.Ui(() => { message.Close(); return 0; });
            }
            // The port is now valid; the empty address is what gets refused.
            App.Ui(() => port.Text = "17531");
            control("OK").BeginInvoke(new Action(((Button)control("OK")).PerformClick));
            Form noAddress = App.Dialog();
            Assert.NotSame(startup, noAddress);
            App.Ui(() => { noAddress.Close(); return 0; });
            // Both refusals leave the startup dialog open.
            Assert.True(App.Ui(() => startup.Visible));

            App.Ui(() => { ((Button)control("Cancel")).PerformClick(); return 0; });
            App.WaitLog("Offline");
            // Cancel leaves no socket and only the local row.
            Assert.Null(App.Get("UDP"));
            Assert.Equal(new[] { App.Member(0, "NAME") }, App.Rows);
        }

        [Fact]
        public void TheHostAddsMembersAndTellsEveryoneOfThem()
        {
            BeginHost();
            using (Peer first = new Peer())
            using (Peer second = new Peer())
            {
                // The host is ID 0, so the first member gets 1.
                Assert.Equal(1, Join(first, "Ann", "hello"));
                second.Send(Host, 2, w => { w.Write("Ben"); w.Write(string.Empty); });
                BinaryReader welcome = second.Receive(3);
                // The welcome holds the new ID, the host's name, the hidden-names flag and a count
                // of the member entries that follow.
                Assert.Equal(2, welcome.ReadUInt16());
                Assert.Equal(App.Setting("Name"), welcome.ReadString());
                Assert.False(welcome.ReadBoolean());
                // The count is 2: the host and Ann, who were there before Ben.
                Assert.Equal(2, welcome.ReadInt32());

                // Members already in the lobby learn of a newcomer through message 4: ID, then
                // name.
                BinaryReader joined = first.Receive(4);
                Assert.Equal(2, joined.ReadUInt16());
                Assert.Equal("Ben", joined.ReadString());
                App.WaitFor(() => App.Rows.Length == 3);
                Assert.Equal(new[] { (string)App.Setting("Name"), "Ann", "Ben" }, App.Rows);
                // Joined members get TYPE 1; the host's own entry is 0.
                Assert.Equal((byte)1, App.Member(2, "TYPE"));
            }
        }

        [Fact]
        public void TheHostRelaysChatStateAndLeaveToTheOthers()
        {
            BeginHost();
            using (Peer first = new Peer())
            using (Peer second = new Peer())
            {
                ushort id = Join(first, "Ann");
                Join(second, "Ben");

                // Chat, message 5, is the sender's ID and text. The host passes it on unchanged
                // and logs it as "name: text".
                first.Send(Host, 5, w => { w.Write(id); w.Write("hi all"); });
                BinaryReader chat = second.Receive(5);
                Assert.Equal(id, chat.ReadUInt16());
                Assert.Equal("hi all", chat.ReadString());
                App.WaitLog("Ann: hi all");

                // Message 6 is a state change: ID, then state byte.
                first.Send(Host, 6, w => { w.Write(id); w.Write((byte)1); });
                second.Receive(6);
                App.WaitFor(() => (uint)App.Member(1, "STATE") == 1u);

                // Message 7 is a leave by ID. The host relays it and drops the row.
                first.Send(Host, 7, w => w.Write(id));
                Assert.Equal(id, second.Receive(7).ReadUInt16());
                App.WaitFor(() => App.Rows.Length == 2);
                Assert.Equal("Ben", App.Rows[1]);
            }
        }

        [Fact]
        public void AMemberJoinsTheHostsListWithHiddenNamesAndSendsItsChat()
        {
            using (Peer host = new Peer())
            using (Peer other = new Peer())
            {
                // The peer, acting as host, sends its welcome straight to the member's socket.
                host.Send(BeginMember(host), 3, w =>
                {
                    w.Write((ushort)7);
                    w.Write("Lobby");
                    w.Write(true);
                    w.Write(2);
                    // Each entry holds ID, name, comment, type (0 for ID 0), state, address and
                    // port. The host's empty address and port 0 make the member use the endpoint
                    // the welcome came from.
                    foreach (object[] m in new[] { new object[] { (ushort)0, "Hal", "", 0 }, new object[] { (ushort)3, "Oda", "c", other.EP.Port } })
                    {
                        w.Write((ushort)m[0]);
                        w.Write((string)m[1]);
                        w.Write((string)m[2]);
                        w.Write((byte)((ushort)m[0] == 0 ? 0 : 1));
                        w.Write((byte)0);
                        w.Write((int)m[3] == 0 ? "" : "127.0.0.1");
                        w.Write((int)m[3]);
                    }
                });
                App.WaitLog("Joined the lobby Lobby.");
                Assert.Equal("MTSP - Lobby", App.Ui(() => App.Form.Text));
                // With the hide flag set, every row shows a diamond, the member's own included.
                Assert.Equal(new[] { "◆", "◆", "◆" }, App.Rows);
                Assert.Equal(host.EP, App.Member(1, "IP_EP"));
                Assert.Equal(other.EP, App.Member(2, "IP_EP"));
                App.Type("/list");
                // With names hidden, one /list lands on comment only.
                Assert.Equal("LIST_COMMENT_ONLY", App.Get("ListView").ToString());

                App.Type("hello host");
                BinaryReader chat = host.Receive(5);
                Assert.Equal(7, chat.ReadUInt16());
                Assert.Equal("hello host", chat.ReadString());
            }
        }

        [Fact]
        public void AHostThatDoesntAnswerLeavesTheMemberOffline()
        {
            using (Peer silent = new Peer())
            {
                BeginMember(silent);
                // A host that never answers is given up on within 8, and the socket is closed.
                App.WaitLog("The host didn't answer", 8);
                Assert.Null(App.Get("UDP"));
            }
        }

        [Fact]
        public void AHostHidingNamesShowsDiamondsAndTellsTheMembers()
        {
            BeginHost(true);
            // Hiding names applies to the host's own row too.
            Assert.Equal(new[] { "◆" }, App.Rows);
            using (Peer peer = new Peer())
            {
                peer.Send(Host, 2, w => { w.Write("Ann"); w.Write(string.Empty); });
                BinaryReader welcome = peer.Receive(3);
                welcome.ReadUInt16();
                welcome.ReadString();
                // The welcome's flag tells the member names are hidden.
                Assert.True(welcome.ReadBoolean());
            }
            App.WaitFor(() => App.Rows.Length == 2);
            Assert.Equal(new[] { "◆", "◆" }, App.Rows);
        }

        [Fact]
        public void RestTogglesTheStateForEveryoneAndIsRefusedInAMatch()
        {
            BeginHost();
            using (Peer peer = new Peer())
            {
                Join(peer, "Ann");
                App.Type("/rest");
                Assert.Equal(1u, App.Member(0, "STATE"));
                BinaryReader state = peer.Receive(6);
                // The host's rest goes out as message 6 with its own ID, 0.
                Assert.Equal(0, state.ReadUInt16());
                Assert.Equal(1, state.ReadByte());
                App.Type("/rest");
                Assert.Equal(0u, App.Member(0, "STATE"));

                // State 2 is a match. /rest is refused there, and the state is put back afterwards
                // for the tests that follow.
                App.Call("ChangeState", (byte)2);
                App.Type("/rest");
                Assert.Equal(2u, App.Member(0, "STATE"));
                Assert.Contains("You can't rest in a match", App.Log);
                App.Call("ChangeState", (byte)0);
            }
        }

        [Fact]
        public void PingIsAnsweredAndTimed()
        {
            BeginHost();
            using (Peer peer = new Peer())
            {
                Join(peer, "Ann");
                App.WaitFor(() => App.Rows.Length == 2);
                App.Ui(() => ((ListBox)App.Get("listBoxMember")).SelectedIndex = 1);
                App.Click("toolStripMenuItemPing");
                IPEndPoint from = null;
                // The host's ping arrives as message 0 and is answered with 1.
                peer.Receive(0);
                peer.Send(Host, 1);
                App.WaitLog("Ping Ann: ");

                peer.Send(Host, 0);
                // A peer's ping is answered by the single byte 1, with no other fields.
                Assert.Equal(new byte[] { 1 }, peer.Udp.Receive(ref from));
            }
        }

        [Fact]
        public void TheTooltipShowsWhatTheRowDoesnt()
        {
            BeginHost();
            using (Peer peer = new Peer())
            {
                Join(peer, "Ann", "likes combos");
                App.WaitFor(() => App.Rows.Length == 2);
                ListBox list = (ListBox)App.Get("listBoxMember");
                ToolTip tip = (ToolTip)App.Get("toolTipMember");
                Func<int, string> hover = row => App.Ui(() =>
                {
                    // Row -1 points below both rows, where the tooltip must be empty.
                    Rectangle bounds = row < 0 ? new Rectangle(1, list.ItemHeight * 5, 1, 1) : list.GetItemRectangle(row);
                    App.Call("listBoxMember_MouseMove", list, new MouseEventArgs(MouseButtons.None, 0, bounds.X + 1, bounds.Y + 1, 0));
                    return tip.GetToolTip(list);
                });

                // The tooltip shows the comment while the row shows the name, and the name after
                // /list changes the view.
                Assert.Equal("likes combos", hover(1));
                Assert.Equal(string.Empty, hover(-1));
                App.Type("/list");
                Assert.Equal("Ann", hover(1));
                App.Type("/list");
            }
        }

        [Fact]
        public void LeavingTellsTheOthersAndKeepsOnlyTheLocalRow()
        {
            BeginHost();
            using (Peer peer = new Peer())
            {
                Join(peer, "Ann");
                App.WaitFor(() => App.Rows.Length == 2);
                App.Type("/leave");
                // Leaving sends a 7 with the host's ID, 0, before the socket is closed.
                Assert.Equal(0, peer.Receive(7).ReadUInt16());
                Assert.Equal(new[] { (string)App.Setting("Name") }, App.Rows);
                Assert.Null(App.Get("UDP"));
            }
        }

        [Fact]
        public void WhenTheHostLeavesTheMemberRestarts()
        {
            using (Peer host = new Peer())
            {
                // A leave from ID 0, the host, makes the member restart at the startup dialog.
                host.Send(BeginMember(host), 7, w => w.Write((ushort)0));
                Form startup = App.Dialog();
                Assert.Contains("The host left the lobby.", App.Log);
                App.Ui(() => { startup.Close(); return 0; });
                App.WaitLog("Offline");
            }
        }

        [Fact]
        public void DebugModeWritesEachLobbyMessageReceived()
        {
            BeginHost();
            App.Type("/debug");
            using (Peer peer = new Peer())
            {
                Join(peer, "Ann");
                App.WaitLog("Received message 2 ");
            }
            App.Type("/debug");
        }

        [Fact]
        public void ClosingTheWindowTellsTheOthersAndClosesTheSocket()
        {
            BeginHost();
            using (Peer peer = new Peer())
            {
                Join(peer, "Ann");
                // The handlers are called directly, so the shared form stays open for later tests.
                App.Call("MainForm_FormClosing", App.Form, new FormClosingEventArgs(CloseReason.UserClosing, false));
                App.Call("MainForm_FormClosed", App.Form, new FormClosedEventArgs(CloseReason.UserClosing));
                Assert.Equal(0, peer.Receive(7).ReadUInt16());
                Assert.Null(App.Get("UDP"));
                Assert.True((bool)App.Get("AfterCloseUDP"));
            }
            // These flags are cleared so later tests don't see a closing form.
            App.Set("IsFormClosing", false);
            App.Set("AfterCloseUDP", false);
        }
    }
}
