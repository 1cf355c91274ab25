// Stand-in for the room server, which these machines lack. Each room listens on its own port;
// every packet a client sends is relayed unchanged to the room's other clients and logged as one
// line, and so is each client's leaving. A client's "connecting" is answered, to that client
// alone, with a "connecting" of the server's own (no name), so that the client answers with
// "connected" and the members already in the room learn who joined, and with the trial notice:
// this stand-in is always unpaid. The rooms are advertised with the project's RoomTalkAdvertiser and
// registered with the Bonjour stand-in as _roomtalk._tcp. Ctrl-C withdraws them.
// Usage: RoomServer.exe [--port FIRST_PORT] [--address ADDRESS] [--trial SECONDS] ROOM[:PASSWORD]...
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Bonjour;
using UDTalk;
using UDTalkServer.Common;

namespace RoomServer
{
    public class Server
    {
        class Room
        {
            public string Name;
            public TcpListener Listener;
            public List<RoomTalkClient> Clients = new List<RoomTalkClient>();
            public DNSSDService Registration;
        }

        private readonly List<Room> rooms = new List<Room>();
        private readonly RoomTalkAdvertiser advertiser = new RoomTalkAdvertiser { Protocol = "_roomtalk" };
        private readonly int trialSecond;
        public TextWriter Log = Console.Out;

        public Server(IEnumerable<string> roomSpecs, int firstPort, string address, int trialSecond)
        {
            this.trialSecond = trialSecond;
            var service = new DNSSDService();
            var eventManager = new DNSSDEventManager();
            int port = firstPort;
            foreach (var spec in roomSpecs)
            {
                int colon = spec.IndexOf(':');
                var room = new Room { Name = colon < 0 ? spec : spec.Substring(0, colon) };
                room.Listener = new TcpListener(IPAddress.Parse(address), port);
                advertiser.Regist(room.Name, Dns.GetHostName(), address, port, colon < 0 ? "" : spec.Substring(colon + 1));
                room.Registration = service.Register(0, 0, room.Name, "_roomtalk._tcp", "local.", address, (ushort)port, null, eventManager);
                rooms.Add(room);
                port++;
            }
        }

        public void Start()
        {
            foreach (var room in rooms)
            {
                room.Listener.Start();
                var accept = new Thread(() => AcceptLoop(room)) { IsBackground = true };
                accept.Start();
                Log.WriteLine("room {0} on port {1}", room.Name, ((IPEndPoint)room.Listener.LocalEndpoint).Port);
            }
            advertiser.Start();
        }

        public void Stop()
        {
            advertiser.Stop();
            foreach (var room in rooms)
            {
                room.Registration.Stop();
                room.Listener.Stop();
                List<RoomTalkClient> clients;
                lock (room.Clients) { clients = room.Clients.ToList(); }
                clients.ForEach(c => c.Close());
            }
        }

        private void AcceptLoop(Room room)
        {
            while (true)
            {
                Socket socket;
                try { socket = room.Listener.AcceptSocket(); }
                catch (Exception) { return; }
                var client = new RoomTalkClient(socket);
                client.ReceiveData = (c, data) => Relay(room, c, data);
                client.CloseSocket = c => Leave(room, c);
                lock (room.Clients) { room.Clients.Add(client); }
                client.BeginReceive();
            }
        }

        private void Leave(Room room, RoomTalkClient client)
        {
            lock (room.Clients) { room.Clients.Remove(client); }
            lock (Log) { Log.WriteLine("{0}\tleft", room.Name); Log.Flush(); }
        }

        private void Relay(Room room, RoomTalkClient from, byte[] data)
        {
            var command = CommandUnarchiver.unarchiveCommand(data);
            Func<string, string> text = key => command.ContainsKey(key) ? Convert.ToString(command[key]) : "";
            lock (Log)
            {
                Log.WriteLine("{0}\t{1}\t{2}\t{3}", room.Name, text("phase"), command.ContainsKey("name") ? text("name") : text("uniqueIdentifier"), text("text"));
                Log.Flush();
            }
            List<RoomTalkClient> others;
            lock (room.Clients) { others = room.Clients.Where(c => c != from).ToList(); }
            others.ForEach(c => c.SendData(data));
            if (text("phase") == "connecting")
            {
                from.SendData(CommandArchiver.archiveCommand(new Dictionary<string, object> { { "phase", "connecting" } }));
                from.SendData(CommandArchiver.archiveCommand(new Dictionary<string, object> { { "phase", "trial" }, { "trialSecond", trialSecond } }));
            }
        }
    }

    static class Program
    {
        static void Main(string[] args)
        {
            int port = 50000, trial = 300;
            string address = "127.0.0.1";
            var roomSpecs = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port") { port = int.Parse(args[++i]); }
                else if (args[i] == "--address") { address = args[++i]; }
                else if (args[i] == "--trial") { trial = int.Parse(args[++i]); }
                else { roomSpecs.Add(args[i]); }
            }
            if (roomSpecs.Count == 0)
            {
                Console.Error.WriteLine("usage: RoomServer.exe [--port FIRST_PORT] [--address ADDRESS] [--trial SECONDS] ROOM[:PASSWORD]...");
                Environment.Exit(2);
            }
            var server = new Server(roomSpecs, port, address, trial);
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            server.Start();
            stop.WaitOne();
            server.Stop();
        }
    }
}
