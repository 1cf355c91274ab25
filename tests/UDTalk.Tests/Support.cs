/*
 * Shared fixtures for the tests. Wait polls a condition, and TestRoom runs a RoomServer in this
 * process on its own port and captures its log. Peer is a bare RoomTalkClient participant that
 * queues decoded commands. Gate starts UDGate's program on an STA thread, plays the Itbc side of
 * its UDP link and drives its controls through Invoke. Parallel tests are off because Gate binds
 * fixed ports and resets the static Program.MainForm.
 */
extern alias server;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UDTalk.Tests
{
    static class Wait
    {
        /// <summary>
        /// Checks the condition first and then every 50 ms, returning true as soon as it holds and
        /// false once the given seconds have passed; a condition already true returns without
        /// sleeping.
        /// </summary>
        public static bool Until(Func<bool> condition, int seconds = 10)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end) { return false; }
                Thread.Sleep(50);
            }
            return true;
        }
    }

    /// <summary>A room on this machine: the room server stand-in, run in this process.</summary>
    sealed class TestRoom : IDisposable
    {
        /// <summary>
        /// Interlocked.Add returns the new value, so the first room gets 50110 and each later one
        /// is 10 higher, so no two rooms in a run share a port.
        /// </summary>
        static int nextPort = 50100;
        static TestRoom()
        {
            // Runs once per test run. The GUID makes the folder named in BONJOUR_STUB_DIR unique
            // to the run, and setting it process-wide lets code in this process read it.
            var folder = Path.Combine(Path.GetTempPath(), "udtalk-tests-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("BONJOUR_STUB_DIR", folder);
        }

        public readonly int Port = Interlocked.Add(ref nextPort, 10);
        private readonly StringWriter log = new StringWriter();
        private readonly TextWriter syncLog;
        public readonly server::RoomServer.Server Server;

        public TestRoom(int trialSecond, params string[] rooms)
        {
            // The server writes from its own threads through the synchronized wrapper, which locks
            // on itself. Log locks the same object, so a read cannot interleave with a write.
            syncLog = TextWriter.Synchronized(log);
            Server = new server::RoomServer.Server(rooms, Port, "127.0.0.1", trialSecond) { Log = syncLog };
            Server.Start();
        }

        public string Log { get { lock (syncLog) { return log.ToString(); } } }

        public void Dispose() { Server.Stop(); }
    }

    /// <summary>Another participant in a room, on the 001 part's RoomTalkClient.</summary>
    sealed class Peer : IDisposable
    {
        private readonly RoomTalkClient client = new RoomTalkClient();
        private readonly BlockingCollection<Dictionary<string, object>> received = new BlockingCollection<Dictionary<string, object>>();

        public Peer(int port)
        {
            Assert.True(client.Connect("127.0.0.1", port));
            // The handler is set before BeginReceive, so no command arrives unhandled.
            client.ReceiveData = (c, data) => received.Add(CommandUnarchiver.unarchiveCommand(data));
            client.BeginReceive();
        }

        public void Send(Dictionary<string, object> command) { client.SendData(CommandArchiver.archiveCommand(command)); }

        /// <summary>
        /// Discards commands of other phases until one matches; a gap of over 10 seconds between
        /// commands throws TimeoutException.
        /// </summary>
        public Dictionary<string, object> Next(string phase)
        {
            Dictionary<string, object> command;
            while (received.TryTake(out command, 10000))
            {
                if ((string)command["phase"] == phase) { return command; }
            }
            throw new TimeoutException("no " + phase);
        }

        /// <summary>
        /// Collects everything until no command comes within the given time.
        /// </summary>
        public List<Dictionary<string, object>> Drain(int milliseconds)
        {
            var all = new List<Dictionary<string, object>>();
            Dictionary<string, object> command;
            while (received.TryTake(out command, milliseconds)) { all.Add(command); }
            return all;
        }

        public void Dispose() { client.Close(); }
    }

    /// <summary>UDGate's window, started by its Program on a UI thread, and ITBC's end of the link.</summary>
    sealed class Gate : IDisposable
    {
        /// <summary>
        /// Itbc's end is bound at 6970 and sends to the window at 6972.
        /// </summary>
        public readonly UdpClient Itbc = new UdpClient(new IPEndPoint(IPAddress.Loopback, 6970));
        public UDGate.UDGateMain Form;
        private readonly Thread ui;

        public readonly List<string> FirstGreeting;

        public Gate()
        {
            Itbc.Client.ReceiveTimeout = 10000;
            // the link's port is free again once the previous window has closed it
            Assert.True(Wait.Until(() => { try { new UdpClient(new IPEndPoint(IPAddress.Loopback, 6972)).Close(); return true; } catch (SocketException) { return false; } }));
            // Cleared so the wait below sees the new window, not the one a previous Gate left.
            UDGate.Program.MainForm = null;
            // Main is non-public, so it is invoked by reflection on a thread of its own, set to
            // STA as Windows Forms requires.
            var main = typeof(UDGate.Program).GetMethod("Main", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
            ui = new Thread(() => main.Invoke(null, null));
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Assert.True(Wait.Until(() => UDGate.Program.MainForm != null && UDGate.Program.MainForm.IsHandleCreated));
            Form = UDGate.Program.MainForm;
            // The window sends six messages at start. Reading them here leaves later ReceiveAtItbc
            // calls with only the replies to the test, each waiting at most 10 seconds.
            FirstGreeting = Enumerable.Range(0, 6).Select(_ => ReceiveAtItbc()).ToList();
        }

        public T On<T>(Func<T> f) { return (T)Form.Invoke(f); }
        public void Do(Action a) { Form.Invoke(a); }
        public T Find<T>(string name) where T : Control { return (T)Form.Controls.Find(name, true)[0]; }
        public string StatusText { get { return StatusItem("StatusText"); } }
        public string CommStatus { get { return StatusItem("CommStatus"); } }
        private string StatusItem(string name) { return On(() => Find<StatusStrip>("statusStrip1").Items[name].Text); }
        public List<string> Received { get { return On(() => Find<ListBox>("RecvList").Items.Cast<object>().Select(o => o.ToString()).ToList()); } }
        public List<string> Rooms { get { return On(() => Find<ListBox>("UDtalkServerList").Items.Cast<HostInfo>().Select(h => h.Name).ToList()); } }

        public void SendFromItbc(string line)
        {
            var data = Encoding.UTF8.GetBytes(line);
            Itbc.Send(data, data.Length, "127.0.0.1", 6972);
        }

        public string ReceiveAtItbc()
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            return Encoding.UTF8.GetString(Itbc.Receive(ref from));
        }

        public void Join(string room, string password)
        {
            Assert.True(Wait.Until(() => Rooms.Contains(room)));
            Do(() =>
            {
                var list = Find<ListBox>("UDtalkServerList");
                // The wait above has seen the room listed before it is selected by name.
                list.SelectedIndex = list.Items.Cast<HostInfo>().ToList().FindIndex(h => h.Name == room);
                Find<TextBox>("Password").Text = password;
                Find<Button>("JoinRoom").PerformClick();
            });
        }

        /// <summary>Waits for the room's trial notice and presses OK, as a user does after joining.</summary>
        public void AcceptTrialNotice()
        {
            Form notice = null;
            Assert.True(Wait.Until(() => (notice = On(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "トライアルモードを検出"))) != null), "no trial notice");
            notice.Invoke((MethodInvoker)notice.Close);
            // Mono's window ends its message loop only when it is closed after the notice's loop is left.
            Assert.True(Wait.Until(() => On(() => Application.OpenForms.Count) == 1), "trial notice stays");
            Thread.Sleep(500);
        }

        /// <summary>Closes the window as a user does: first any message box it shows.</summary>
        public void Close()
        {
            // Runs up to 20 rounds of 500 ms. Each round closes the last open form other than the
            // main window, such as a message box, or else the main window itself. A failure while
            // the forms change is ignored and the round is retried.
            for (int i = 0; i < 20 && ui.IsAlive; i++)
            {
                try
                {
                    var forms = Application.OpenForms.Cast<Form>().ToList();
                    var form = forms.LastOrDefault(f => f != Form) ?? forms.FirstOrDefault();
                    if (form != null) { form.BeginInvoke((MethodInvoker)form.Close); }
                }
                catch (System.Exception) { }
                ui.Join(500);
            }
            // The UI thread must have ended within the 10 seconds.
            Assert.False(ui.IsAlive);
        }

        public void Dispose()
        {
            Close();
            // The window leaves room discovery running, as the program ends with it.
            var detector = (RoomTalkDetector)typeof(UDGate.UDGateMain).GetField("roomTalkDetector", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(Form);
            detector.Stop();
            Itbc.Close();
        }
    }
}
