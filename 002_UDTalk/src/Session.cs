/*
 * Discovers room servers on the local network with Bonjour (DNS-SD), resolves a chosen one to an
 * IPv4 address and port, then talks to it over TCP using length-prefixed messages. MainObjWrap
 * does the discovery: browse, then resolve, then an A-record query, each step started from the
 * callback of the step before and all sharing currentBrowseData and the single resolver handle.
 * When the address arrives it creates a RoomTransact, which owns a RoomTalkClient socket, sends
 * its own connecting announcement and turns incoming messages into UtteranceContainer objects.
 * Incoming bytes flow from RoomTalkClient.OnReadSocket through the ReceiveData delegate into
 * RoomTransact.OnRecvData, which raises one event per message phase. ModuleInit must run before
 * JoinRoom, because JoinRoom and the resolve callbacks use the service and eventManager it
 * creates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Drawing;
using System.Diagnostics;
using Bonjour;

// Bonjour API Document:
//   https://developer.apple.com/library/content/documentation/Networking/Conceptual/dns_discovery_win/index.html#//apple_ref/doc/uid/TP40002543

namespace UDTalk
{

    /// <summary>
    /// Holds the result of resolving one advertised room; every field except Address is filled by
    /// ServiceResolved, and Address is filled later by QueryAnswered once the A record answers.
    /// </summary>
    public class ResolveData
    {
        public UInt32 InterfaceIndex;
        public String FullName;
        public String HostName;
        public Int32 Port;
        public TXTRecord TxtRecord;
        /// <summary>
        /// Dotted IPv4 text set by QueryAnswered; it stays null until that query answers.
        /// </summary>
        public String Address;

        /// <summary>
        /// Shows the full service name, so a list of these objects displays by that name.
        /// </summary>
        public override string ToString()
        {
            return FullName;
        }
    }


    /// <summary>
    /// TCP client for one room server; each message on the wire is a 4-byte big-endian length
    /// followed by that many payload bytes, and complete payloads are handed to ReceiveData one at
    /// a time.
    /// </summary>
    class RoomTalkClient
    {
        public delegate void ReceiveDataDelegate(byte[] data);


        /// <summary>
        /// Size of each single read; a message longer than this is gathered across several reads in
        /// receiveBuffer.
        /// </summary>
        private const Int32 BUFFER_SIZE = 4096;
        private Socket currentSocket;
        private byte[] buffer = new byte[BUFFER_SIZE];
        /// <summary>
        /// Payload length taken from the last header read, or 0 while the next 4 bytes still have
        /// to be read as a header.
        /// </summary>
        private int currentDataLength = 0;
        /// <summary>
        /// Bytes received but not yet delivered, kept across callbacks so a message split over
        /// several reads can be rebuilt.
        /// </summary>
        private List<byte> receiveBuffer;

        /// <summary>
        /// Called once for every complete payload, on the socket callback thread; RoomTransact also
        /// calls it directly to loop its own messages back.
        /// </summary>
        public ReceiveDataDelegate ReceiveData = null;

        public RoomTalkClient()
        {
            receiveBuffer = new List<byte>();
        }
        /// <summary>
        /// Safe to call repeatedly; nulling the socket makes later calls do nothing.
        /// </summary>
        public void DisConnect()
        {
            if (currentSocket != null) { currentSocket.Close();  currentSocket = null; }
        }
        /// <summary>
        /// Any earlier socket is closed first, so one client never holds two connections; returns
        /// false and leaves no socket if connecting or starting the receive fails.
        /// </summary>
        public Boolean Connect(String IPAddress, Int32 Port)
        {
            DisConnect();
            try
            {
                currentSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                currentSocket.Connect(IPAddress, Port);
                // Starts the asynchronous read loop; OnReadSocket re-arms it after each read.
                currentSocket.BeginReceive(buffer, 0, BUFFER_SIZE, SocketFlags.None, new AsyncCallback(OnReadSocket), this);
            }
            catch (Exception)
            {
                DisConnect();
                return false;
            }
            return true;
        }



        /// <summary>
        /// Frames one message: 4-byte length, then data. Example: a 300-byte payload is sent as 00
        /// 00 01 2C followed by the 300 bytes. Send errors are rethrown to the caller, and
        /// RoomTransact reacts by dropping its client.
        /// </summary>
        public void sendData(byte[] data)
        {
            MemoryStream buf = new MemoryStream();
            int size = data.Length;
            byte[] size_bin = BitConverter.GetBytes(size);
            // BitConverter gives host byte order; reversing gives the big-endian order that
            // OnReadSocket expects on a little-endian host.
            size_bin = size_bin.Reverse().ToArray();
            buf.Write(size_bin, 0, size_bin.Length);
            buf.Write(data, 0, data.Length);
            byte[] b = new byte[buf.Length];
            // GetBuffer may be larger than what was written, so only buf.Length bytes are copied.
            Buffer.BlockCopy(buf.GetBuffer(), 0, b, 0, (int)buf.Length);
            try
            {
                currentSocket.Send(b);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Appends each read to receiveBuffer, then pulls out as many complete messages as it holds
        /// before starting the next read. A zero-byte read means the peer closed. All exceptions
        /// end the loop quietly, including the one EndReceive throws after DisConnect closed the
        /// socket.
        /// </summary>
        private void OnReadSocket(IAsyncResult ar)
        {
            try
            {
                int recv = currentSocket.EndReceive(ar);
                if (recv > 0)
                {
                    Debug.WriteLine(String.Format("{0} byte received", recv));
                    // Only the first recv bytes of the shared read buffer are valid for this read.
                    receiveBuffer.AddRange(buffer.Take(recv));
                    while (receiveBuffer.Count >= 4)
                    {
                        // A zero length means no header is pending, so the next 4 bytes are read
                        // as the header and removed from the buffer.
                        if (currentDataLength == 0)
                        {
                            byte[] buf = new byte[4];
                            Buffer.BlockCopy(receiveBuffer.ToArray(), 0, buf, 0, 4);
                            buf = buf.Reverse().ToArray();
                            currentDataLength = BitConverter.ToInt32(buf, 0);
                            receiveBuffer.RemoveRange(0, 4);
                            // A negative length cannot be framed, so the buffered data is dropped
                            // and the connection closed.
                            if (currentDataLength < 0)
                            {
                                currentDataLength = 0;
                                receiveBuffer.Clear();
                                DisConnect();
                                return;
                            }
                        }
                        // Delivers only once the whole payload is buffered; otherwise the pending
                        // length is kept for the next read.
                        if (receiveBuffer.Count >= currentDataLength)
                        {
                            byte[] packetData = new byte[currentDataLength];
                            Buffer.BlockCopy(receiveBuffer.ToArray(), 0, packetData, 0, currentDataLength);
                            if (this.ReceiveData != null)
                            {
                                // Handler exceptions are swallowed so one bad message does not
                                // stop the read loop.
                                try
                                {
                                    this.ReceiveData(packetData);
                                }
                                catch (Exception)
                                {
                                }
                            }
                            // Removes the delivered payload and resets to header mode, so a second
                            // message in the same read is handled on the next loop pass.
                            receiveBuffer.RemoveRange(0, currentDataLength);
                            currentDataLength = 0;
                        }
                        else
                        {
                            break; // more data
                        }
                    }
                }
                else
                {
                    // End of stream from the server; no further read is started.
                    DisConnect(); // closed by the server
                    return;
                }
                // Re-arms the read; this is skipped on close or on a bad length because those
                // paths return first.
                currentSocket.BeginReceive(buffer, 0, BUFFER_SIZE, SocketFlags.None, new AsyncCallback(OnReadSocket), this);
            }
            catch
            {
            }
        }

    }


    /// <summary>
    /// Collects every message dictionary that shares one utteranceIdentifier, in arrival order,
    /// under the speaker name taken from the sender's connection info.
    /// </summary>
    public class UtteranceContainer
    {
        private List<object> utteranceList;
        private String nameStore;

        public UtteranceContainer()
        {
            utteranceList = new List<object>();
        }
        /// <summary>
        /// Reads the identifier from the first stored message, so it throws on an empty container;
        /// assigning a value has no effect.
        /// </summary>
        public String utteranceIdentifier { get { var utterance = (Dictionary<string, object>)utteranceList[0]; return (String)utterance["utteranceIdentifier"]; } set { } }

        public String Name { get => nameStore; set => nameStore = value; }
        /// <summary>
        /// Joins the "text" values of all stored messages in order. Example: a segmented entry with
        /// "" followed by a created entry with "Hi" gives "Hi". Assigning has no effect.
        /// </summary>
        public String Text
        {
            get
            {
                var strb = new StringBuilder();
                for (int i = 0; i < utteranceList.Count; i++)
                {
                    var utterance = (Dictionary<string, object>)utteranceList[i];
                    strb.Append(utterance["text"]);
                }
                return strb.ToString();
            }
            set { }
        }
        public void Add(Dictionary<string, object> utterance)
        {
            utteranceList.Add(utterance);
        }

        /// <summary>
        /// Replaces the first stored message whose utteranceIdentifier equals the new one, keeping
        /// its position; with no match the container is left unchanged and the message is dropped.
        /// </summary>
        public void Update(Dictionary<string, object> utterance)
        {
            for (int i = 0; i < utteranceList.Count; i++)
            {
                var u = (Dictionary<string, object>)utteranceList[i];
                if (u["utteranceIdentifier"].Equals(utterance["utteranceIdentifier"]))
                {
                    utteranceList.RemoveAt(i);
                    utteranceList.Insert(i, utterance);
                    return;
                }
            }
        }

    }

    /// <summary>
    /// Entry point: browses for room services, keeps the found rooms keyed by service name, and
    /// keeps one RoomTransact per joined session keyed by an identifier string.
    /// </summary>
    public class MainObjWrap
    {
        private DNSSDEventManager eventManager = null;
        private DNSSDService service = null;
        private DNSSDService browser = null;
        private DNSSDService resolver = null;
        /// <summary>
        /// Room chosen by the latest JoinRoom; the resolve and query callbacks write their results
        /// into it, so one join has to finish before the next starts.
        /// </summary>
        private BrowseData currentBrowseData;

        /// <summary>
        /// Rooms now advertised, keyed by service name; a newer ServiceFound for the same name
        /// replaces the entry.
        /// </summary>
        public Dictionary<String, BrowseData> browseDataDictionary = null;
        /// <summary>
        /// Active sessions keyed by their unique identifier; roomTalk_Join fills it and
        /// roomTalk_Destory empties it.
        /// </summary>
        public Dictionary<String, RoomTransact> roomSession = new Dictionary<String, MainObjWrap.RoomTransact>();



        public event RoomListChanged OnRoomListChanged = null;
        /// <summary>
        /// Wires the Bonjour callbacks to this object before browsing starts, so no found-service
        /// event is missed.
        /// </summary>
        public void ModuleInit()
        {
            eventManager = new DNSSDEventManager();
            service = new DNSSDService();
            browseDataDictionary = new Dictionary<String, BrowseData>();

            eventManager.ServiceFound += ServiceFound;
            eventManager.ServiceLost += ServiceLost;
            eventManager.ServiceResolved += ServiceResolved;
            eventManager.QueryRecordAnswered += QueryAnswered;
            eventManager.OperationFailed += OperationFailed;

            // Browses all interfaces and the default domain; results arrive through ServiceFound
            // and ServiceLost.
            browser = service.Browse(0, 0, "_roomtalk._tcp", "", eventManager);
        }
        /// <summary>
        /// Stops discovery and drops the browse state; roomSession is left alone, so open sessions
        /// stay connected until roomTalk_Destory.
        /// </summary>
        public void ModuleFinish()
        {
            if (browser != null) { browser.Stop(); }
            if (resolver != null) { resolver.Stop(); }
            eventManager = null;
            service = null;
            browser = null;
            resolver = null;
            browseDataDictionary = null;
            currentBrowseData = null;
        }
        /// <summary>
        /// First step of joining: resolves the chosen service. ServiceResolved then queries the
        /// address and QueryAnswered opens the connection. Any resolve or query still running is
        /// stopped first, because the same resolver field tracks the operation now in progress.
        /// </summary>
        public void JoinRoom(BrowseData SelectBrowseData)
        {

            currentBrowseData = SelectBrowseData;

            if (resolver != null)
            {
                resolver.Stop();
            }
            resolver = service.Resolve(
                0,
                currentBrowseData.InterfaceIndex,
                currentBrowseData.Name,
                currentBrowseData.Type,
                currentBrowseData.Domain,
                eventManager);
        }

        /// <summary>
        /// Records a newly advertised room and tells listeners with isJoin true.
        /// </summary>
        public void ServiceFound(DNSSDService sref, DNSSDFlags flags, UInt32 ifIndex, String serviceName, String regType, String domain)
        {
            BrowseData tBrowseData = new BrowseData();

            tBrowseData.Name = serviceName;
            tBrowseData.Domain = domain;
            tBrowseData.InterfaceIndex = ifIndex;
            tBrowseData.Type = regType;

            // Indexer assignment, so a duplicate announcement overwrites the entry rather than
            // throwing.
            browseDataDictionary[serviceName] = tBrowseData;

            if (OnRoomListChanged != null)
            {
                OnRoomListChanged(tBrowseData, true);
            }
        }
        /// <summary>
        /// Tells listeners first, while the entry can still be looked up, then removes it.
        /// </summary>
        public void ServiceLost(DNSSDService sref, DNSSDFlags flags, UInt32 ifIndex, String serviceName, String regType, String domain)
        {
            if (OnRoomListChanged != null)
            {
                OnRoomListChanged(browseDataDictionary[serviceName], false);
            }

            browseDataDictionary.Remove(serviceName);
        }


        /// <summary>
        /// Second step of joining: stores host name, port and TXT record on the current room, then
        /// replaces the finished resolve with an IPv4 A-record query for that host.
        /// </summary>
        public void ServiceResolved(DNSSDService sref, DNSSDFlags flags, UInt32 ifIndex, String fullName,
            String hostName, UInt16 port, TXTRecord txtRecord)
        {
            ResolveData tResolveData = new ResolveData();

            tResolveData.InterfaceIndex = ifIndex;
            tResolveData.FullName = fullName;
            tResolveData.HostName = hostName;
            tResolveData.Port = port;
            tResolveData.TxtRecord = txtRecord;
            // currentBrowseData was set by JoinRoom; QueryAnswered later completes this same
            // ResolveData with the address.
            currentBrowseData.resolveData = tResolveData;

            if (resolver != null)
            {
                resolver.Stop();
                resolver = null;
            }

            resolver = service.QueryRecord(
                0,
                ifIndex,
                hostName,
                DNSSDRRType.kDNSSDType_A,
                DNSSDRRClass.kDNSSDClass_IN,
                eventManager);

        }
        /// <summary>
        /// Failures are only logged, so a failed resolve or query leaves the join unfinished
        /// without notice.
        /// </summary>
        public void OperationFailed(DNSSDService sref, DNSSDError error)
        {
            Debug.Print("Operation failed: error code: {0}", error.ToString());
        }
        /// <summary>
        /// Last step of joining: turns the A-record data into an address and connects. The query is
        /// stopped at once, so only the first answer is used.
        /// </summary>
        public void QueryAnswered(DNSSDService service, DNSSDFlags flags, UInt32 ifIndex, String fullName,
            DNSSDRRType rrtype, DNSSDRRClass rrclass, Object rdata, UInt32 ttl)
        {
            if (resolver != null)
            {
                resolver.Stop();
                resolver = null;
            }

            uint uaddr = BitConverter.ToUInt32((byte[])rdata, 0);
            IPAddress addr = new IPAddress(uaddr);
            currentBrowseData.resolveData.Address = addr.ToString();

            // An empty key makes roomTalk_Join create a new session identifier for this
            // connection.
            roomTalk_Join(currentBrowseData.resolveData.Address, currentBrowseData.resolveData.Port, "");
        }



        /// <summary>
        /// Joins with a default display name of machine name and user name joined by a dot, and a
        /// red balloon.
        /// </summary>
        public void roomTalk_Join(String Addr, Int32 Port, String IndexKey)
        {
            roomTalk_Join(Addr, Port, IndexKey, Environment.MachineName + "." + Environment.UserName, 
                System.Drawing.Color.Red);
        }

        /// <summary>
        /// Opens another session to the same server as the first stored session, under a new name
        /// and colour; does nothing when no session exists.
        /// </summary>
        public void roomTalk_Join(String IndexKey,String Name,Color BalColor)
        {
            if (roomSession.Count > 0)
            { 
                var kvp = roomSession.First();
                roomTalk_Join(kvp.Value.IP, kvp.Value.Port, IndexKey, Name, BalColor);
            }
        }

        /// <summary>
        /// Creates and registers a session, then connects it. An empty or already used IndexKey is
        /// replaced by a new GUID, so an existing session is never overwritten.
        /// </summary>
        public void roomTalk_Join(String Addr, Int32 Port, String IndexKey, String Name, Color BalColor)
        {
            RoomTransact rt = new RoomTransact();

            // unique識別子の有無をチェック
            if (IndexKey == "" || roomSession.ContainsKey(IndexKey))
            { 
                // 空または登録済みの場合は、新規作成
                IndexKey = Guid.NewGuid().ToString();
            }
            // Stored before connecting, so a session whose connection fails still stays in
            // roomSession.
            roomSession[IndexKey] = rt;

            // Name and colour are set after Module_Init but before the connection exists, so their
            // setters do not send anything yet; the connecting message is sent once, from
            // rt.roomTalk_Join.
            rt.Module_Init(IndexKey);
            rt.UserName = Name;
            rt.UserColor = BalColor;
            rt.roomTalk_Join(Addr, Port);

            Debug.Print("[roomTalk] Join ->{0}({1})", Name, IndexKey);
        }


        /// <summary>
        /// Takes the last entry each pass and removes it, so the loop runs once per session and
        /// leaves the dictionary empty, each session disconnected.
        /// </summary>
        public void roomTalk_Destory()
        {
            for (int i = roomSession.Count - 1; i >= 0; i--)
            { 
                var kvp = roomSession.Last();
                kvp.Value.Module_Finalize();

                roomSession.Remove(kvp.Key);
            }
        }
        /// <summary>
        /// One joined session: owns the socket client, announces this user with connecting, answers
        /// a server's connecting with connected, and keeps the utterance containers built from
        /// incoming messages. Module_Init must run before roomTalk_Join and OnRecvData, since it
        /// creates the collections they use.
        /// </summary>
        public class RoomTransact
        {
            private RoomTalkClient roomTalkClient;
            private String ServerIP;
            private Int32 ServerPort;
            private List<UtteranceContainer> utteranceContainerList;
            /// <summary>
            /// Maps each utteranceIdentifier to its container; utteranceContainerList holds the
            /// same containers in creation order.
            /// </summary>
            private Dictionary<string, UtteranceContainer> utteranceContainerDictionary;
            /// <summary>
            /// Latest connecting or connected message per sender uniqueIdentifier, including this
            /// session's own; it is also the lock object shared by receiving and SendConnecting.
            /// </summary>
            private Dictionary<string, object> connectionInfoDictionary;

            public event UDtalkInitialize OnInitialize = null;
            public event UDtalkConnecting OnConnecting = null;
            public event UDtalkConnected OnConnected = null;
            public event UDtalkSegmented OnSegmented = null;
            public event UDtalkCreated OnCreated = null;
            public event UDtalkUpdated OnUpdated = null;
            public event UDtalkFinalized OnFinalized = null;
            public event UDtalkModified OnModified = null;
            public event UDtalkDirect OnDirect = null;
            public event UDtalkRemoved OnRemoved = null;
            public event UDtalkRecv OnRecieve = null;

            public delegate void UDtalkInitialize();
            public delegate void UDtalkConnecting();
            public delegate void UDtalkConnected();
            public delegate void UDtalkSegmented(UtteranceContainer Contener);
            public delegate void UDtalkCreated(UtteranceContainer Contener);
            public delegate void UDtalkUpdated(UtteranceContainer Contener);
            public delegate void UDtalkFinalized(UtteranceContainer Contener);
            public delegate void UDtalkModified(UtteranceContainer Contener);
            public delegate void UDtalkDirect();
            public delegate void UDtalkRemoved(UtteranceContainer Contener);
            public delegate void UDtalkRecv(Dictionary<string, object> Command);

            public String IP { get { return ServerIP; } }
            public Int32 Port { get { return ServerPort; } }
            private String UserNameStore = System.Environment.UserName;
            private Color UserColorStore = Color.Red;
            /// <summary>
            /// Once connected, changing the name sends a fresh connecting message, so other members
            /// get the new name.
            /// </summary>
            public String UserName
            {
                get { return UserNameStore; }
                set
                {
                    UserNameStore = value;
                    if (roomTalkClient != null)
                    {
                        SendConnecting();
                    }
                }
            }
            public Color UserColor
            {
                get { return UserColorStore; }
                set
                {
                    UserColorStore = value;
                    if (roomTalkClient != null)
                    {
                        SendConnecting();
                    }
                }
            }

            /// <summary>
            /// This session's sender identifier, placed in every outgoing message.
            /// </summary>
            private String uniqueIdentifier = "";
            /// <summary>
            /// Identifier of the utterance now being typed, or "" when none is open;
            /// UtteranceTextChanged keeps it.
            /// </summary>
            private String currentUtteranceIdentifier = "";
            /// <summary>
            /// An empty identifier is replaced by a new GUID. The collections are created here, so
            /// calling this again discards earlier utterances and connection info.
            /// </summary>
            public void Module_Init(String UserIdentifier)
            {
                uniqueIdentifier = UserIdentifier;
                if (uniqueIdentifier == "")
                {
                    uniqueIdentifier = Guid.NewGuid().ToString();
                }
                utteranceContainerList = new List<UtteranceContainer>();
                utteranceContainerDictionary = new Dictionary<string, UtteranceContainer>();
                connectionInfoDictionary = new Dictionary<string, object>();
            }
            /// <summary>
            /// Only closes the socket; the client object and the collections are kept.
            /// </summary>
            public void Module_Finalize()
            {
                if (roomTalkClient != null)
                {
                    roomTalkClient.DisConnect();
                }
            }
            /// <summary>
            /// Connects and announces this user; if connecting fails no message is sent, but
            /// roomTalkClient still holds the unconnected client.
            /// </summary>
            public void roomTalk_Join(String Addr, Int32 Port)
            {
                ServerIP = Addr; ServerPort = Port;
                roomTalkClient = new RoomTalkClient();
                // Every complete message from the socket, and every looped-back message from
                // SendUtterance, arrives at OnRecvData.
                roomTalkClient.ReceiveData += new RoomTalkClient.ReceiveDataDelegate(OnRecvData);
                if (roomTalkClient.Connect(Addr, Port))
                {
                    SendConnecting();
                }
            }
            /// <summary>
            /// Decodes one message and acts on its "phase". Runs on the socket thread for server
            /// traffic and on the caller's thread for looped-back messages, and the lock keeps the
            /// two from interleaving. OnRecieve sees every message before the phase-specific event.
            /// </summary>
            public void OnRecvData(byte[] data)
            {
                lock (connectionInfoDictionary)
                {
                    Dictionary<string, object> obj = CommandUnarchiver.unarchiveCommand(data);

                    // Messages without a sender identifier are treated as coming from "".
                    String uid = (obj.ContainsKey("uniqueIdentifier")) ? (String)obj["uniqueIdentifier"] : "";
                    var phase = (String)obj["phase"];
                    Debug.Print("[roomTalk_OnRecvData] {0}/{1} ", phase, uid);

                    if (OnRecieve != null)
                    {
                        OnRecieve(obj);
                    }

                    // The connecting branch sends connected before raising OnConnecting, so the
                    // peer gets its reply even when no handler is attached.
                    if (phase == "initialize")
                    {
                        if (OnInitialize != null) { OnInitialize(); }

                    }
                    else if (phase == "connecting")
                    {
                        // サーバからの場合
                        SendConnected();

                        if (OnConnecting != null) { OnConnecting(); }
                    
                    }
                    else if (phase == "connected")
                    { 
                        // クライアントは、connectingで自分に送られてきた場合
                        connectionInfoDictionary[uid] = obj;

                        // The sender's info is stored before the event, so segmented messages from
                        // it can be named.
                        if (OnConnected != null) { OnConnected(); }
                    }
                    else 
                    {
                        try
                        {
                            // uuid stays "" when the message carries no utteranceIdentifier.
                            String uuid = "";
                            if (obj.ContainsKey("utteranceIdentifier"))
                            {
                                uuid = (String)obj["utteranceIdentifier"];
                            }

                            if (phase == "segmented")
                            {
                                // Segments from a sender whose connecting or connected message has
                                // not been seen are dropped. This session's own segments pass
                                // because SendConnecting records its own info.
                                if (connectionInfoDictionary.ContainsKey(uid))
                                {
                                    // The first segment of an utterance creates its container,
                                    // named after the sender; later segments reuse it.
                                    if (!utteranceContainerDictionary.ContainsKey(uuid))
                                    {
                                        var cInfo = (Dictionary<string, object>)connectionInfoDictionary[uid];

                                        var Contener = new UtteranceContainer();
                                        Contener.Name = (String)cInfo["name"];
                                        utteranceContainerDictionary[uuid] = Contener;
                                        utteranceContainerList.Add(Contener);
                                    }
                                    UtteranceContainer contener = utteranceContainerDictionary[uuid];

                                    contener.Add(obj);

                                    if (OnSegmented != null) { OnSegmented(contener); }


                                }
                            }
                            else if (phase == "created" || phase == "updated" || phase == "finalized" || phase == "modified")
                            {
                                // For an unknown utterance, contener stays null and the phase
                                // event is raised with null.
                                UtteranceContainer contener = null;
                                if (utteranceContainerDictionary.ContainsKey(uuid))
                                {
                                    contener = utteranceContainerDictionary[uuid];
                                    contener.Update(obj);
                                }

                                if (phase == "created")
                                {
                                    if (OnCreated != null) { OnCreated(contener); }
                                }
                                if (phase == "updated")
                                {
                                    if (OnUpdated != null) { OnUpdated(contener); }
                                }
                                if (phase == "finalized")
                                {
                                    if (OnFinalized != null) { OnFinalized(contener); }
                                }
                                if (phase == "modified")
                                {
                                    if (OnModified != null) { OnModified(contener); }
                                }

                            }
                            else if (phase == "direct")
                            {
                                if (OnDirect != null) { OnDirect(); }
                            }
                            else if (phase == "removed")
                            {
                                // An unknown uuid throws here; the catch below logs it and nothing
                                // is removed.
                                UtteranceContainer contener = utteranceContainerDictionary[uuid];

                                if (OnRemoved != null) { OnRemoved(contener); }

                                // The event runs first so handlers still find the container in
                                // both collections.
                                utteranceContainerDictionary.Remove(uuid);
                                utteranceContainerList.Remove(contener);
                            }
                        }
                        catch (Exception ex)
                        {
                            Debug.Print("[roomTalk_OnRecv] {0}/{1}-{2} ", phase, uid, ex.Message);
                        }
                    }

                }
            }

            /// <summary>
            /// Announces this user's name and colour to the room, then records the same message
            /// under its own identifier so looped-back segments find a name. Each colour channel is
            /// scaled to one decimal by truncation: R = 128 gives 128/256*10 = 5, so 0.5; R = 255
            /// gives 9.96, cut to 9, so 0.9.
            /// </summary>
            public void SendConnecting()
            {
                Debug.Print("[roomTalk_SendConnect] {0}/{1}-{2} ", "connecting", uniqueIdentifier, UserNameStore);

                var obj = new Dictionary<string, object>();
                obj.Add("uniqueIdentifier", uniqueIdentifier);
                obj.Add("phase", "connecting");
                obj.Add("timestamp", "");
                obj.Add("name", UserNameStore);
                obj.Add("balloon_color_r", (int)(UserColorStore.R / 256.0 * 10.0) / 10.0);
                obj.Add("balloon_color_g", (int)(UserColorStore.G / 256.0 * 10.0) / 10.0);
                obj.Add("balloon_color_b", (int)(UserColorStore.B / 256.0 * 10.0) / 10.0);
                try
                {
                    roomTalkClient.sendData(CommandArchiver.archiveCommand(obj));
                }
                catch
                {
                    // A failed send drops the client, so later SendUtterance calls return at once;
                    // the own info below is still recorded.
                    roomTalkClient = null;
                }

                lock (connectionInfoDictionary)
                {
                    connectionInfoDictionary[uniqueIdentifier] = obj;
                }
            }
            /// <summary>
            /// Reply to a server's connecting message, carrying the same fields as SendConnecting;
            /// unlike SendConnecting it does not record its own info.
            /// </summary>
            public void SendConnected()
            {
                Debug.Print("[roomTalk_SendConnected] {0}/{1}-{2} ", "connected", uniqueIdentifier, UserNameStore);

                var obj = new Dictionary<string, object>();
                obj.Add("uniqueIdentifier", uniqueIdentifier);
                obj.Add("phase", "connected");
                obj.Add("timestamp", "");
                obj.Add("name", UserNameStore);
                obj.Add("balloon_color_r", (int)(UserColorStore.R / 256.0 * 10.0) / 10.0);
                obj.Add("balloon_color_g", (int)(UserColorStore.G / 256.0 * 10.0) / 10.0);
                obj.Add("balloon_color_b", (int)(UserColorStore.B / 256.0 * 10.0) / 10.0);
                try
                {
                    roomTalkClient.sendData(CommandArchiver.archiveCommand(obj));
                }
                catch
                {
                    roomTalkClient = null;
                }
            }
            /// <summary>
            /// Sends one utterance message and then feeds the same bytes to ReceiveData, so this
            /// user's own text builds containers and raises events exactly like a remote message.
            /// </summary>
            public void SendUtterance(String phase, String text, String utteranceIdentifier)
            {
                if (roomTalkClient == null)
                {
                    return;
                }
                var obj = new Dictionary<string, object>();
                obj.Add("uniqueIdentifier", uniqueIdentifier);
                obj.Add("phase", phase);
                obj.Add("text", text);
                obj.Add("utteranceIdentifier", utteranceIdentifier);

                obj.Add("timestamp", "");
                byte[] jsonData = CommandArchiver.archiveCommand(obj);
                Debug.Print("[roomTalk_SendUtterrance] Phase={0}  Text={1}  ID={2}", phase, text, utteranceIdentifier);
                try
                {
                    roomTalkClient.sendData(jsonData);
                    // The looped-back call runs OnRecvData on this thread before SendUtterance
                    // returns.
                    roomTalkClient.ReceiveData(jsonData);
                }
                catch
                {
                    // Any exception, from sending or from the local handling, drops the client and
                    // stops further sends.
                    roomTalkClient = null;
                }


            }
            /// <summary>
            /// Turns edits of the input text into utterance messages. A line break ends the current
            /// utterance: it is finalized with the break removed, under a new identifier if one was
            /// open. Otherwise the text opens an utterance if needed and is sent as an update, and
            /// empty text removes the open one. Example: typing "Hi" sends segmented, created " ",
            /// then updated "Hi"; pressing Enter then sends removed, segmented, created "Hi" and
            /// finalized "Hi" under a new identifier.
            /// </summary>
            public void UtteranceTextChanged(String Text)
            {
                try
                {
                    // Text that is only line breaks leaves Msg empty and sends nothing.
                    if (Text.IndexOf("\r\n") != -1)
                    {
                        String Msg = Text.Replace("\r\n", "");
                        if (Msg != "")
                        {

                            if (currentUtteranceIdentifier == "")
                            {
                                currentUtteranceIdentifier = Guid.NewGuid().ToString();

                                SendUtterance("segmented", "", currentUtteranceIdentifier);
                                SendUtterance("created", Msg, currentUtteranceIdentifier);
                            }
                            else
                            {
                                // The open utterance is removed and the final text is sent under a
                                // fresh identifier.
                                SendUtterance("removed", Text, currentUtteranceIdentifier);

                                currentUtteranceIdentifier = Guid.NewGuid().ToString();
                                SendUtterance("segmented", "", currentUtteranceIdentifier);
                                SendUtterance("created", Msg, currentUtteranceIdentifier);
                            }
                            // Resetting the identifier after finalizing makes the next keystroke
                            // start a new utterance.
                            SendUtterance("finalized", Msg, currentUtteranceIdentifier);
                            currentUtteranceIdentifier = "";
                            Msg = "";

                        }
                    }
                    else
                    {
                        // Whitespace-only text does not open an utterance.
                        if (currentUtteranceIdentifier == "" && Text.TrimEnd() != "")
                        {
                            currentUtteranceIdentifier = Guid.NewGuid().ToString();
                            SendUtterance("segmented", "", currentUtteranceIdentifier);
                            // Created is sent with a single space; the real text follows at once
                            // as an update.
                            SendUtterance("created", " ", currentUtteranceIdentifier);
                        }
                        if (Text != "")
                        {
                            SendUtterance("updated", Text, currentUtteranceIdentifier);
                        }
                        else
                        {
                            // Cleared text removes the open utterance and resets the identifier,
                            // so typing again starts a new one.
                            SendUtterance("removed", Text, currentUtteranceIdentifier);
                            currentUtteranceIdentifier = "";
                        }
                    }
                }
                catch
                {
                }
            }
            private void ReloadSelectedUtteranceText(UtteranceContainer utteranceContainer)
            {
                currentUtteranceIdentifier = utteranceContainer.utteranceIdentifier;
            }
        }

        /// <summary>
        /// Raised with isJoin true when a room is found and false when it is lost.
        /// </summary>
        public delegate void RoomListChanged(BrowseData tBrowseData ,Boolean isJoin);
    }
}
