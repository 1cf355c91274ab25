/*
 * Drives MainObjWrap against rooms served in this process by TestRoom, or against a bare
 * TcpListener where only the socket matters. It covers discovery events, joining from browse data,
 * a session's utterance events, and teardown closing connections. Events arrive on other threads,
 * so the tests record them under a lock and poll with Wait.Until.
 */
extern alias lib;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using lib::UDTalk;
using UDTalk.Tests;
using Xunit;

namespace LibraryTests
{
    public class LibraryTests
    {
        [Fact]
        public void ModuleInit_ReportsRoomsFoundAndLost_UntilModuleFinish()
        {
            var events = new List<string>();
            var main = new MainObjWrap();
            // The handler runs on another thread, so every access to the list is locked; a found
            // room is logged as "+name" and a lost one as "-name".
            main.OnRoomListChanged += (browseData, isJoin) => { lock (events) { events.Add((isJoin ? "+" : "-") + browseData.Name); } };
            main.ModuleInit();
            using (new TestRoom(300, "部屋A"))
            {
                Assert.True(Wait.Until(() => { lock (events) { return events.Contains("+部屋A"); } }));
            }
            Assert.True(Wait.Until(() => { lock (events) { return events.Contains("-部屋A"); } }));

            // After ModuleFinish discovery must be off, so 部屋B, served for 2.5 seconds, must not
            // be reported.
            main.ModuleFinish();
            using (new TestRoom(300, "部屋B"))
            {
                Thread.Sleep(2500);
            }
            lock (events) { Assert.DoesNotContain("+部屋B", events); }
        }

        [Fact]
        public void JoinRoom_ResolvesTheRoomAndJoinsIt()
        {
            using (var room = new TestRoom(300, "部屋J"))
            {
                BrowseData found = null;
                var main = new MainObjWrap();
                // found is written by the event thread and polled here.
                main.OnRoomListChanged += (browseData, isJoin) => { if (isJoin && browseData.Name == "部屋J") { found = browseData; } };
                main.ModuleInit();
                Assert.True(Wait.Until(() => found != null));

                main.JoinRoom(found);
                Assert.True(Wait.Until(() => main.roomSession.Count == 1));
                var session = main.roomSession.Values.Single();
                Assert.Equal("127.0.0.1", session.IP);
                Assert.Equal(room.Port, session.Port);
                // The server logs room, phase and name separated by tabs. JoinRoom takes no user
                // name, and the connecting it sends carries the machine name and user name joined
                // by a dot.
                Assert.True(Wait.Until(() => room.Log.Contains("部屋J\tconnecting\t" + Environment.MachineName + "." + Environment.UserName)));
                main.roomTalk_Destory();
                main.ModuleFinish();
            }
        }

        [Fact]
        public void RoomTransact_KeepsTheUtterancesOfALaterJoiner_PastAFailingHandler_AndResendsConnectingOnNewName()
        {
            using (var room = new TestRoom(300, "部屋R"))
            {
                var first = new MainObjWrap();
                var second = new MainObjWrap();
                // The third argument is the key the session is stored under in roomSession, and
                // the fourth is the name sent in connecting.
                first.roomTalk_Join("127.0.0.1", room.Port, "one", "一番", Color.Blue);
                Assert.True(Wait.Until(() => room.Log.Contains("部屋R\tconnecting\t一番")));
                var reading = first.roomSession["one"];
                var events = new List<string>();
                Action<string, UtteranceContainer> log = (phase, c) => { lock (events) { events.Add(phase + ":" + c.Name + ":" + c.Text); } };
                reading.OnSegmented += c => log("segmented", c);
                reading.OnCreated += c => log("created", c);
                reading.OnUpdated += c => log("updated", c);
                reading.OnFinalized += c => log("finalized", c);
                reading.OnRemoved += c => log("removed", c);
                reading.OnRecieve += command => { if ((string)command["phase"] == "connecting" && command.ContainsKey("name")) { lock (events) { events.Add("connecting:" + command["name"]); } } };
                // The test passes only if utterance events still reach the other handlers after
                // this one throws.
                reading.OnConnected += () => { throw new InvalidOperationException("a caller's handler fails"); };
                second.roomTalk_Join("127.0.0.1", room.Port, "two", "二番", Color.Green);
                var typing = second.roomSession["two"];
                // the server greets the second one with its own connecting; the connected answer tells the first who joined
                Assert.True(Wait.Until(() => room.Log.Contains("部屋R\tconnected\t二番")));
                lock (events) { events.Clear(); }

                // Traced against the expected list: text ending in a line break segments, creates
                // and finalizes 「こんにちは」. 「次」 segments, creates a placeholder space and then
                // updates to 「次」. Empty text removes it, and 「また」 repeats the create-and-update
                // steps.
                typing.UtteranceTextChanged("こんにちは\r\n");
                typing.UtteranceTextChanged("次");
                typing.UtteranceTextChanged("");
                typing.UtteranceTextChanged("また");
                // Renaming a session must send connecting again with the new name. Because it is
                // last in the expected list, waiting for it means the earlier events have arrived.
                typing.UserName = "改名";
                Assert.True(Wait.Until(() => { lock (events) { return events.Contains("connecting:改名"); } }));
                lock (events)
                {
                    Assert.Equal(new[] { "segmented:二番:", "created:二番:こんにちは", "finalized:二番:こんにちは", "segmented:二番:",
                        "created:二番: ", "updated:二番:次", "removed:二番:次", "segmented:二番:", "created:二番: ", "updated:二番:また", "connecting:改名" }, events);
                }
                first.roomTalk_Destory();
                second.roomTalk_Destory();
            }
        }

        [Fact]
        public void TheRoomServerClosing_ClosesTheLibrarysConnection()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var main = new MainObjWrap();
            main.roomTalk_Join("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, "one", "一番", Color.Red);
            var socket = listener.AcceptSocket();
            // Shutting the send side acts as the server closing. Receive returns 0 only once the
            // library closes its end too; otherwise the 10-second timeout throws and fails the
            // test.
            socket.Shutdown(SocketShutdown.Send);
            socket.ReceiveTimeout = 10000;
            var buffer = new byte[4096];
            while (socket.Receive(buffer) > 0) { }
            listener.Stop();
        }

        [Fact]
        public void RoomTalkJoinOverloads_JoinDirectly_AndDestoryLeavesEveryRoom()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var main = new MainObjWrap();
            // Three overloads are used, one with no address and one with a key only. Every
            // session, the address-less one included, must open its own connection to this
            // listener's port.
            main.roomTalk_Join("127.0.0.1", port, "", "一番", Color.Red);
            main.roomTalk_Join("two", "二番", Color.Red);
            main.roomTalk_Join("127.0.0.1", port, "three");
            var sockets = new[] { listener.AcceptSocket(), listener.AcceptSocket(), listener.AcceptSocket() };
            Assert.Equal(port, main.roomSession["three"].Port);
            Assert.All(main.roomSession.Values, s => Assert.Equal(port, s.Port));

            // roomTalk_Destory must empty roomSession and close all three sockets, which the loop
            // below sees as Receive returning 0.
            main.roomTalk_Destory();
            Assert.Empty(main.roomSession);
            var buffer = new byte[4096];
            foreach (var socket in sockets)
            {
                socket.ReceiveTimeout = 10000;
                while (socket.Receive(buffer) > 0) { }
            }
            listener.Stop();
        }
    }
}
