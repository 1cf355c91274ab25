/*
 * Exercises the UDGate window from outside. Lines sent with SendFromItbc play the ITBC side,
 * TestRoom servers advertise and host rooms, and Peer connections watch what the window sends into
 * a room or send commands to it. The tests cover the greeting and link status, the receive list,
 * the room list and its selection, joining with a password, name and colour, how caption lines
 * become room commands, commands from others, the trial countdown, leaving and closing. One test
 * drives a RoomTalkClient directly against a TcpListener to check how it reports its end.
 */
extern alias lib;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace UDTalk.Tests
{
    public class GateTests
    {
        /// <summary>
        /// These lines must reach ITBC in this order, both when the window opens and again after
        /// CommOn.
        /// </summary>
        private static readonly string[] Greeting = { "CLIENT:INPUTW:", "REQ-MYIP:", "INTEAM:", "ReqText:", "GETCOLOR:", "UserName:UDtalk:" };

        private static void ClickMenu(Gate gate, string name)
        {
            gate.Do(() => ((ToolStripMenuItem)gate.Form.MainMenu.Items["CommMenu"]).DropDownItems[name].PerformClick());
        }

        /// <summary>
        /// The peer connects before the window joins, so it sees the window's first commands. Once
        /// both announcements are read, the caller's reads start at the window's later traffic.
        /// </summary>
        private static Peer JoinWithPeer(Gate gate, TestRoom room, string name)
        {
            var peer = new Peer(room.Port);
            gate.Join(name, "");
            peer.Next("connecting");
            peer.Next("connected"); // the window's answer to the server's own connecting
            gate.AcceptTrialNotice();
            return peer;
        }

        [Fact]
        public void Window_OpensWithPicture_GreetsItbc_AndTheLinkGoesOffAndOn()
        {
            using (var gate = new Gate())
            {
                Assert.Equal(Greeting, gate.FirstGreeting);
                Assert.Equal(new Size(600, 114), gate.On(() => gate.Find<PictureBox>("pictureBox1").Image.Size));
                Assert.Equal("ITBC　←|→ トランスポーター", gate.CommStatus);

                ClickMenu(gate, "CommOff");
                Assert.Equal("ITBC　←×→ トランスポーター", gate.CommStatus);
                // The fixed wait gives the line time to show up before its absence is asserted.
                gate.SendFromItbc("INPUT:@[CR]届かない@[CR]:");
                Thread.Sleep(500);
                Assert.DoesNotContain("INPUT:@[CR]届かない@[CR]:", gate.Received);

                ClickMenu(gate, "CommOn");
                // Turning the link back on must resend the whole greeting, read one line per entry
                // and in order.
                Assert.Equal(Greeting, Greeting.Select(_ => gate.ReceiveAtItbc()));
                Assert.Equal("ITBC　←|→ トランスポーター", gate.CommStatus);
            }
        }

        [Fact]
        public void ItbcLines_ShowInTheReceiveList_AndADoubleClickClearsIt()
        {
            using (var gate = new Gate())
            {
                gate.SendFromItbc("INPUT:@[CR]一行@[CR]:");
                Assert.True(Wait.Until(() => gate.Received.Contains("INPUT:@[CR]一行@[CR]:")));
                // After a line has passed, the status shows ＝ where it shows | when idle and ×
                // when the link is off.
                Assert.Equal("ITBC　←＝→ トランスポーター", gate.CommStatus);

                // OnDoubleClick is protected, so reflection calls it on the RecvList control to
                // act like a double-click.
                gate.Do(() => typeof(Control).GetMethod("OnDoubleClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(gate.Find<ListBox>("RecvList"), new object[] { System.EventArgs.Empty }));
                Assert.Empty(gate.Received);
            }
        }

        [Fact]
        public void Rooms_AppearInTheList_AndGoWhenWithdrawn()
        {
            using (var gate = new Gate())
            {
                // The rooms are given out of order and only the sorted set is checked. Disposing
                // the TestRoom must then empty the list.
                using (new TestRoom(300, "部屋2", "部屋1"))
                {
                    Assert.True(Wait.Until(() => gate.Rooms.OrderBy(r => r).SequenceEqual(new[] { "部屋1", "部屋2" })));
                }
                Assert.True(Wait.Until(() => gate.Rooms.Count == 0));
            }
        }

        // Another room server, at 127.0.0.2, advertises its rooms (none: withdraws them).
        private static void AdvertiseFromAnotherHost(int port, params string[] rooms)
        {
            var hosts = rooms.Select(r => new Dictionary<string, object> { { "name", r }, { "hostName", "other" }, { "addressString", "127.0.0.1" }, { "portNo", port }, { "password", "" } }).ToList();
            var data = CommandArchiver.archiveCommand(new Dictionary<string, object> { { "phase", "hosts" }, { "protocol", "_roomtalk" }, { "hosts", hosts }, { "publishToken", System.Guid.NewGuid().ToString() } });
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0)))
            {
                // Goes to the multicast group on port 51947, the same port the detector in
                // AdvertiserTests starts on.
                udp.Send(data, data.Length, "239.0.0.0", 51947);
            }
        }

        [Fact]
        public void RoomList_KeepsTheSelectionOnRefresh_AndJoinTakesTheRoomChosenAfterItGoes()
        {
            using (var gate = new Gate())
            using (var room = new TestRoom(300, "部屋1", "部屋2"))
            {
                System.Func<string> selected = () => gate.On(() => { var list = gate.Find<ListBox>("UDtalkServerList"); return list.SelectedIndex < 0 ? null : list.GetItemText(list.SelectedItem); });
                System.Action<string> select = name => gate.Do(() => { var list = gate.Find<ListBox>("UDtalkServerList"); list.SelectedIndex = list.FindStringExact(name); });
                Assert.True(Wait.Until(() => gate.Rooms.Count == 2));
                select("部屋2");
                // A refresh from another host adds 別室, and the selection, made by name, must stay
                // on 部屋2.
                AdvertiseFromAnotherHost(room.Port, "別室");
                Assert.True(Wait.Until(() => gate.Rooms.Contains("別室")));
                Assert.Equal("部屋2", selected());

                select("別室");
                // Withdrawing 別室 while it is selected must clear the selection, yet clicking
                // JoinRoom must still enter 別室, as the title check shows.
                AdvertiseFromAnotherHost(room.Port);
                Assert.True(Wait.Until(() => !gate.Rooms.Contains("別室")));
                Assert.Null(selected());
                gate.Do(() => gate.Find<Button>("JoinRoom").PerformClick());
                gate.AcceptTrialNotice();
                Assert.True(Wait.Until(() => gate.On(() => gate.Form.Text) == "トランスポーター - 別室"));
            }
        }

        [Fact]
        public void Join_ChecksThePassword_ThenConnectsWithTheUserNameAndColour()
        {
            using (var gate = new Gate())
            using (var room = new TestRoom(300, "鍵付き:pw"))
            using (var peer = new Peer(room.Port))
            {
                gate.Join("鍵付き", "違う");
                // A wrong password must give only the mismatch message in the status.
                Assert.Equal("入室パスワードが一致しません。", gate.StatusText);

                gate.Do(() =>
                {
                    gate.Find<TextBox>("DefUserName").Text = "字幕係";
                    // Orange (255, 128, 0) must arrive as balloon colours 0.9, 0.5 and 0.0: each
                    // channel is divided by 256 and truncated to one decimal, so 255 gives 9.96,
                    // then 9, then 0.9.
                    gate.Find<Panel>("ColorPanel").BackColor = Color.FromArgb(255, 128, 0);
                });
                gate.Join("鍵付き", "pw");
                gate.AcceptTrialNotice();
                var connecting = peer.Next("connecting");
                Assert.Equal("字幕係", connecting["name"]);
                // name takes the user name typed in, while appName is expected to be ITBC.
                Assert.Equal("ITBC", connecting["appName"]);
                Assert.Equal(new[] { 0.9, 0.5, 0.0 }, new[] { "r", "g", "b" }.Select(c => System.Convert.ToDouble(connecting["balloon_color_" + c])));
                Assert.True(Wait.Until(() => gate.On(() => gate.Form.Text) == "トランスポーター - 鍵付き"));
            }
        }

        [Fact]
        public void ItbcCaptions_ReachTheRoom_AsTheCodeSendsThem()
        {
            using (var gate = new Gate())
            using (var room = new TestRoom(300, "字幕室"))
            using (var peer = JoinWithPeer(gate, room, "字幕室"))
            {
                foreach (var line in new[] { "INPUT:@[CR]一つ目@[CR]:", "INPUT:@[CR]●消去●@[CR]:", "INPUT:@[CR]@[CR]:", "INPUTadd:@[CR]追加@[CR]:",
                    "UNDO:", "FIXstart:", "FIX:@[CR]直し@[CR]", "FIXend:" })
                {
                    gate.SendFromItbc(line);
                    Thread.Sleep(100);
                }
                var sent = peer.Drain(1500);
                // INPUT gives direct then finalized with the text. The ●消去● line and the empty
                // INPUT send nothing. INPUTadd gives segmented, created and finalized, and UNDO
                // deletes that utterance with an empty text. FIXstart and FIXend send marker texts
                // as direct and finalized, and the FIX between them goes out like INPUTadd.
                Assert.Equal(new[] { "direct|一つ目", "finalized|一つ目", "segmented|追加", "created|追加", "finalized|追加", "delete|",
                    "direct|《訂正開始》↓", "finalized|《訂正開始》↓", "segmented|直し", "created|直し", "finalized|直し",
                    "direct|《訂正ここまで》↑", "finalized|《訂正ここまで》↑" }, sent.Select(c => c["phase"] + "|" + c["text"]));
                // sent[2] is the segmented 追加 and sent[5] is the delete, so UNDO must target that
                // utterance, whose identifier ends in :1.
                Assert.Equal(sent[2]["utteranceIdentifier"], sent[5]["utteranceIdentifier"]);
                Assert.EndsWith(":1", (string)sent[2]["utteranceIdentifier"]);
                // Every command must name the window's own uniqueIdentifier, taken from the first
                // command, as its sender.
                Assert.All(sent, c => Assert.Equal(sent[0]["uniqueIdentifier"], c["sendingUniqueIdentifier"]));
                // All eight lines must also show in the receive list, not counting its [Start]
                // entry.
                Assert.Equal(8, gate.Received.Count(l => l != "[Start]"));
            }
        }

        [Fact]
        public void ItbcCaptions_ReachALibraryMemberWhoJoinedFirst_UnderTheWindowsName()
        {
            using (var gate = new Gate())
            using (var room = new TestRoom(300, "会議室"))
            {
                var member = new lib::UDTalk.MainObjWrap();
                var finalized = new List<string>();
                member.roomTalk_Join("127.0.0.1", room.Port, "one", "一番", Color.Blue);
                // The member is a library MainObjWrap that joined before the window; it records
                // each finalized container as name:text, or an empty string for null.
                member.roomSession["one"].OnFinalized += c => { lock (finalized) { finalized.Add(c == null ? "" : c.Name + ":" + c.Text); } };
                Assert.True(Wait.Until(() => room.Log.Contains("会議室\tconnecting\t一番")));
                gate.Join("会議室", "");
                gate.AcceptTrialNotice();
                Assert.True(Wait.Until(() => room.Log.Contains("会議室\tconnected\tUDGate")));

                gate.SendFromItbc("INPUTadd:@[CR]続き@[CR]:");
                // Because the member joined first, the name UDGate must come from what the window
                // sent after the member's connecting, as the log check above waits for.
                Assert.True(Wait.Until(() => { lock (finalized) { return finalized.Contains("UDGate:続き"); } }));
                member.roomTalk_Destory();
            }
        }

        [Fact]
        public void RoomCommands_FromOthers_AreAnsweredAndKeptInContainers()
        {
            using (var gate = new Gate())
            using (var room = new TestRoom(300, "会話室"))
            using (var peer = JoinWithPeer(gate, room, "会話室"))
            {
                // The window's containers are read by reflection from its private
                // utteranceContainerList field.
                var containers = (ObservableCollection<lib::UDTalk.UtteranceContainer>)typeof(UDGate.UDGateMain)
                    .GetField("utteranceContainerList", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(gate.Form);
                peer.Send(new Dictionary<string, object> { { "uniqueIdentifier", "peer" }, { "phase", "connecting" }, { "name", "相手" } });
                // A new participant's connecting must be answered with connected carrying the name
                // UDGate.
                Assert.Equal("UDGate", peer.Next("connected")["name"]);

                peer.Send(new Dictionary<string, object> { { "uniqueIdentifier", "peer" }, { "phase", "segmented" }, { "utteranceIdentifier", "u1" }, { "text", "" } });
                peer.Send(new Dictionary<string, object> { { "uniqueIdentifier", "peer" }, { "phase", "finalized" }, { "utteranceIdentifier", "u1" }, { "text", "やあ" } });
                // segmented creates the container named after the peer's earlier connecting, and
                // finalized then sets its text.
                Assert.True(Wait.Until(() => gate.On(() => containers.Count == 1 && containers[0].Name == "相手" && containers[0].Text == "やあ")));

                peer.Send(new Dictionary<string, object> { { "uniqueIdentifier", "peer" }, { "phase", "delete" }, { "utteranceIdentifier", "u1" }, { "text", "" } });
                // delete must remove the container again.
                Assert.True(Wait.Until(() => gate.On(() => containers.Count == 0)));
            }
        }

        [Fact]
        public void Trial_Warns_CountsDown_AndClosesTheRoomAtZero()
        {
            using (var gate = new Gate())
            using (var room = new TestRoom(3, "体験室"))
            {
                gate.Join("体験室", "");
                gate.AcceptTrialNotice();
                var seen = new HashSet<string>();
                // Every status text is collected while waiting for the room to log that the window
                // left. This room is built with 3 where the others use 300, and the
                // one-second-left warning must have been shown.
                Assert.True(Wait.Until(() => { seen.Add(gate.StatusText); return room.Log.Contains("体験室\tleft"); }));
                Assert.Contains("【接続】残り00:00:01", seen);
            }
        }

        [Fact]
        public void LeavingTheRoom_OrTheServerClosing_ShowsDisconnected()
        {
            using (var gate = new Gate())
            using (var room = new TestRoom(300, "退室"))
            {
                gate.Join("退室", "");
                gate.AcceptTrialNotice();
                // ByeRoom leaves the room, and the disconnect message must still be there after
                // the pause below.
                gate.Do(() => gate.Find<Button>("ByeRoom").PerformClick());
                Assert.True(Wait.Until(() => gate.StatusText == "通信切断しました。"));
                Thread.Sleep(1500); // the trial countdown is over with the room
                Assert.Equal("通信切断しました。", gate.StatusText);

                gate.Join("退室", "");
                gate.AcceptTrialNotice();
                // Stopping the room's server must give the same message as leaving.
                room.Server.Stop();
                Assert.True(Wait.Until(() => gate.StatusText == "通信切断しました。"));
            }
        }

        [Fact]
        public void RoomConnection_KeepsReceivingPastAFailingHandler_AndReportsItsEndOnce_OnAClose_AReset_OrDispose()
        {
            // A listener on a free loopback port serves four connections, each named after how it
            // ends; ends collects the names passed to CloseSocket.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var ends = new List<string>();
            System.Func<string, System.Tuple<RoomTalkClient, Socket>> open = name =>
            {
                var client = new RoomTalkClient();
                Assert.True(client.Connect("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port));
                client.CloseSocket = c => { lock (ends) { ends.Add(name); } };
                var server = listener.AcceptSocket();
                client.BeginReceive();
                return System.Tuple.Create(client, server);
            };
            System.Func<string, bool> ended = name => Wait.Until(() => { lock (ends) { return ends.Contains(name); } });

            open("closed").Item2.Close();
            Assert.True(ended("closed"));

            var reset = open("reset").Item2;
            // Linger on with a zero timeout makes Close reset the connection instead of closing it
            // normally.
            reset.LingerState = new LingerOption(true, 0);
            reset.Close();
            Assert.True(ended("reset"));

            var failing = open("failing");
            var taken = new List<byte>();
            failing.Item1.ReceiveData = (c, data) => { if (data[0] == 1) { throw new System.InvalidOperationException("a handler fails"); } lock (taken) { taken.Add(data[0]); } };
            // The handler throws for the first payload and must still get the second, which shows
            // that receiving goes on past a failing handler.
            failing.Item2.Send(new byte[] { 0, 0, 0, 1, 1 });
            failing.Item2.Send(new byte[] { 0, 0, 0, 1, 2 });
            Assert.True(Wait.Until(() => { lock (taken) { return taken.Contains(2); } }));
            failing.Item1.Close();

            var disposed = open("disposed").Item1;
            // The private send thread is fetched by reflection before Dispose, so the test can
            // check that it ends.
            var sendThread = (Thread)typeof(RoomTalkClient).GetField("sendDataThread", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(disposed);
            disposed.Dispose();
            Assert.True(Wait.Until(() => !sendThread.IsAlive));

            Thread.Sleep(500);
            // After a pause for late reports, each connection must have reported its end exactly
            // once, in the order the connections were ended.
            lock (ends) { Assert.Equal(new[] { "closed", "reset", "failing", "disposed" }, ends); }
            listener.Stop();
        }

        [Fact]
        public void ClosingTheWindow_ClosesTheLinkAndTheRoom()
        {
            using (var gate = new Gate())
            using (var room = new TestRoom(300, "閉室"))
            {
                gate.Join("閉室", "");
                gate.AcceptTrialNotice();
                gate.Close();
                // Closing the window must make the room log that the window left.
                Assert.True(Wait.Until(() => room.Log.Contains("閉室\tleft")));
                // Binding UDP port 6972 on loopback must succeed once the window has closed.
                new UdpClient(new IPEndPoint(IPAddress.Loopback, 6972)).Close();
            }
        }
    }
}
