/*
 * Bridges a local UDP text feed to a room-talk session: commands arrive on loopback port 6972, are
 * parsed by ParseControlCommand and turned into utterances sent through roomTalkOperator. In the
 * background, roomTalkDetector finds rooms and RoomListChanged fills the list box. The user picks
 * a room, then JoinRoom_Click, ConnectToRoomTalkServer and GoJoinRoom replace any previous
 * operator and connect on a worker task. The current and last utterance identifiers, FixedBuffer
 * and utteranceBuffer are shared across successive commands, so the order of INPUT, INPUTadd, FIX
 * and UNDO messages decides which utterance each one creates, extends or deletes. A trial event
 * starts a one-second countdown timer that closes the session when it reaches zero.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Net;
using System.Threading.Tasks;
using System.Threading;

using System.Runtime.InteropServices;


namespace UDGate
{
    public partial class UDGateMain : Form
    {
        /// <summary>
        /// Replaced by a new instance on every CommOn_Click, so handlers attached to an earlier
        /// instance are dropped with it.
        /// </summary>
        public Minovel_CommonLib.Net.UDPService CommUDP = new Minovel_CommonLib.Net.UDPService();

        /// <summary>
        /// Rebuilt from scratch on each discovery event; it is locked while rebuilt because the
        /// detector callback and the UI both read it.
        /// </summary>
        public List<UDTalk.HostInfo> hostInfoLists;
        /// <summary>
        /// Passed by reference to each new roomTalkOperator in GoJoinRoom, so clearing it in
        /// ByeRoom also clears what the operator sees.
        /// </summary>
        ObservableCollection<UDTalk.UtteranceContainer> utteranceContainerList;
        Dictionary<string, UDTalk.UtteranceContainer> utteranceContainerDictionary;
        /// <summary>
        /// Collects the raw field 1 of every FIX command between FIXstart and FIXend; FIXstart
        /// empties it and FIXend replays it.
        /// </summary>
        List<string> FixedBuffer;

        public Dictionary<string, string> ITBCMember = new Dictionary<string, string>();

        /// <summary>
        /// Raises HostsInfoReceived with the rooms it finds; it runs from construction until
        /// ByeRoom stops it.
        /// </summary>
        UDTalk.RoomTalkDetector roomTalkDetector;
        /// <summary>
        /// Null until a room is joined and again after ByeRoom; ParseControlCommand ignores every
        /// command while it is null.
        /// </summary>
        UDTalk.RoomTalkOperator roomTalkOperator;
        /// <summary>
        /// A GUID made once per run; it is given to every operator and also used as the sender ID
        /// on each SendUtterance call.
        /// </summary>
        string uniqueIdentifier = "";
        string currentuniqueIdentifier = "";
        /// <summary>
        /// Empty means the next INPUTadd starts a new group; otherwise INPUTadd adds numbered parts
        /// under this GUID.
        /// </summary>
        string currentUtteranceIdentifier = "";
        /// <summary>
        /// Part counter for the current group; it is reset to 0 whenever a new group GUID is made.
        /// </summary>
        int currentUtteranceIdentifier_SubID = 0;
        /// <summary>
        /// The ID of the most recently sent utterance, the only one UNDO can delete; it is either a
        /// bare GUID or "GUID:n".
        /// </summary>
        string currentUtteranceIdentifier_Last = "";
        public UDTalk.HostInfo SelectedBrowseData = null;

        Mutex mutex;

        /// <summary>
        /// Maps each sent utterance ID to its text; keys are fresh GUIDs or GUID plus part number,
        /// so Add never meets an existing key.
        /// </summary>
        Dictionary<string, string> utteranceBuffer;

        /// <summary>
        /// Created with no due time, so it stays idle until UDTalk_UtteranceTrial calls Change.
        /// </summary>
        System.Threading.Timer NetworkDisconnectTimer;
        /// <summary>
        /// Remaining session time in milliseconds; each timer tick takes 1000 off it, and -1 makes
        /// the next tick stop the timer.
        /// </summary>
        int NetworkDisconnectLimit = 300000;    //5分（ミリ秒で最初指定する）


        /// <summary>
        /// Controls are built first because the handlers and CommOn_Click below use them; room
        /// discovery and the UDP link both start before the form is shown.
        /// </summary>
        public UDGateMain()
        {
            InitializeComponent();

            //コンテナリスト
            utteranceContainerList = new ObservableCollection<UDTalk.UtteranceContainer>();
            utteranceContainerDictionary = new Dictionary<string, UDTalk.UtteranceContainer>();

            hostInfoLists = new List<UDTalk.HostInfo>();

            FixedBuffer = new List<string>();

            roomTalkDetector = new UDTalk.RoomTalkDetector();

            // The callback runs on a thread-pool thread, not the UI thread.
            NetworkDisconnectTimer = new System.Threading.Timer(NetworkDisconnectTimer_Elapsed);

            utteranceBuffer = new Dictionary<string, string>();

            // Both the operator identity and the sender ID start from this one value.
            uniqueIdentifier = System.Guid.NewGuid().ToString();    //固有ID
            currentuniqueIdentifier = uniqueIdentifier;
            currentUtteranceIdentifier = "";
            // Subscribed before Start so the first room list is not lost.
            roomTalkDetector.HostsInfoReceived += RoomListChanged;
            roomTalkDetector.Protocol = "_roomtalk";

            //多重起動禁止設定。
            mutex = new System.Threading.Mutex(false, "udtalkserver");

            //全自動連結設定
            roomTalkDetector.Start("", 51947);

            // Opens the loopback UDP link at startup exactly as the menu item would, including its
            // fallback to CommOff on failure.
            CommOn_Click(this, EventArgs.Empty);

        }

        /// <summary>
        /// Turns the detector's dictionary of host lists into HostInfo entries, then repaints the
        /// list box on the UI thread and keeps the user's choice. Hosts with an empty address or
        /// port are dropped. The list box is sorted, so indexes change when the list is rebuilt;
        /// the old selection is found again by its exact display text. For example, if room "B" was
        /// selected and room "A" appears, "B" moves to index 1 and is still reselected.
        /// </summary>
        private void RoomListChanged(UDTalk.RoomTalkDetector client, Dictionary<string, List<Dictionary<string, string>>> hostsDictionary)
        {

            lock (hostInfoLists)
            {
                // A null dictionary leaves the list empty, and the box is then cleared.
                hostInfoLists.Clear();
                if (hostsDictionary != null)
                {
                    foreach (KeyValuePair<string, List<Dictionary<string, string>>> kvp in hostsDictionary)
                    {
                        foreach (Dictionary<string, string> host in kvp.Value)
                        {
                            UDTalk.HostInfo hostInfo = new UDTalk.HostInfo();
                            hostInfo.Name = host["name"];
                            hostInfo.rawHostInfo = host;
                            // Only entries that have both an address and a port can be joined by
                            // ConnectToRoomTalkServer, so the others are never listed.
                            if ((host["addressString"] != "") && (host["portNo"] != ""))
                            {
                                hostInfoLists.Add(hostInfo);
                            }
                            else
                            {
                                hostInfo = null;
                            }
                        }
                    }
                }

            }
            string SelName = "";
            // Invoke waits until the UI update has finished, so the detector thread does not
            // return while the box is half filled.
            this.Invoke(new Action(() =>
            {
                // The name is read before Clear, because Clear loses the selection.
                if(this.UDtalkServerList.SelectedIndex>=0)
                { 
                    SelName=this.UDtalkServerList.GetItemText(this.UDtalkServerList.SelectedItem);
                }

                this.UDtalkServerList.Items.Clear();
                foreach (UDTalk.HostInfo hostInfo in hostInfoLists)
                {

                    this.UDtalkServerList.DisplayMember = "Name";
                    this.UDtalkServerList.Items.Add(hostInfo);
                }

                // FindStringExact returns -1 when the room has gone, and the selection is then
                // left empty.
                if(this.UDtalkServerList.FindStringExact(SelName) >= 0)
                { 
                   this.UDtalkServerList.SelectedIndex = this.UDtalkServerList.FindStringExact(SelName);
                }

            }));
        }


        private void CommOn_Click(object sender, EventArgs e)
        {
            // Errors from stopping the old service are ignored, because it may never have started.
            try
            {
                CommUDP.Stop();
            }
            catch
            {
            }

            CommUDP = null;
            CommUDP = new Minovel_CommonLib.Net.UDPService();


            try
            {
                CommUDP.Addr = "127.0.0.1";
                CommUDP.UseAllAddr = false;
                CommUDP.Port = 6972;

                // Attached before Start so that no datagram arrives while no handler is set.
                CommUDP.Receive += UDP_Recv;

                CommUDP.Start();

                CommStatus.Text = "ITBC　←|→ トランスポーター";

                // The six requests go out in this order straight after binding, so any replies
                // come back to port 6972, where UDP_Recv is already listening.
                CommUDP.Transmit("127.0.0.1", 6970, "CLIENT:INPUTW:", false);
                CommUDP.Transmit("127.0.0.1", 6970, "REQ-MYIP:", false);
                CommUDP.Transmit("127.0.0.1", 6970, "INTEAM:", false);
                CommUDP.Transmit("127.0.0.1", 6970, "ReqText:", false);


                CommUDP.Transmit("127.0.0.1", 6970, "GETCOLOR:", false);
                CommUDP.Transmit("127.0.0.1", 6970, "UserName:UDtalk:", false);
            }
            catch
            {
                CommOff_Click(sender, e);
            }

        }

        private void CommOff_Click(object sender, EventArgs e)
        {
            // Only stops the current instance; CommOn_Click makes a new one.
            CommUDP.Stop();
            CommStatus.Text = "ITBC　←×→ トランスポーター";
        }

        /// <summary>
        /// The last payload seen, used to drop an exact repeat of the previous datagram.
        /// </summary>
        string Recvdat_Old = "";

        /// <summary>
        /// Handles each datagram: it marks the link as active, parses the payload unless it matches
        /// the previous one, and sends each reply back to the sender's address and port. Any
        /// exception, including one from parsing, is ignored, so a bad command does not stop later
        /// ones.
        /// </summary>
        private void UDP_Recv(IPEndPoint groupEP, string data)
        {
            try
            {
                CommStatus.Text = "ITBC　←＝→ トランスポーター";

                // If the same text is sent twice in a row, the second copy is ignored; sending A,
                // A, B processes only A and B.
                if (Recvdat_Old != data)
                {
                    List<string> Replies = ParseControlCommand(data);
                    foreach (string send in Replies)
                    {
                        CommUDP.Transmit(groupEP.Address.ToString(), groupEP.Port, send, false);
                    }
                }
                // Updated even when parsing throws, so a failing payload is not retried if it is
                // sent again.
                Recvdat_Old = data;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Parses a payload that may hold several commands, one per line, each made of
        /// colon-separated fields. The whole raw payload is posted once to RecvList. The "@[CLON]"
        /// and "@[CR]" escapes in every field are undone. Lines with at least two fields are acted
        /// on only while a room is joined. Each command changes the shared identifier state, so it
        /// depends on the commands before it.
        /// </summary>
        public List<string> ParseControlCommand(string str)
        {
            List<string> RetReplies = new List<string>();
            MethodInvoker methodInvoker=null;
            string[] Lines = str.Split('\n');
            for (int i = 0; i < Lines.Count(); i++)
            {
                // methodInvoker is set on the first pass, so the log gets one entry per payload,
                // not one per line.
                if(methodInvoker==null)
                {
                   methodInvoker=new MethodInvoker(delegate
                    {
                        RecvList.Items.Add(str);
                    });
                    // BeginInvoke queues the log entry for the UI thread and does not wait for it,
                    // so the log may update after parsing has finished.
                    this.BeginInvoke(methodInvoker);
                }

                // The split happens before unescaping, so a colon sent as "@[CLON]" stays inside
                // its field.
                string[] CommCmd = Lines[i].Split(':');

                for (int j = 0; j < CommCmd.Count(); j++)
                {
                    CommCmd[j] = CommCmd[j].Replace("@[CLON]", ":"); //エスケープ文字:を戻す
                    CommCmd[j] = CommCmd[j].Replace("@[CR]", "\n"); //エスケープ文字改行を戻す
                }

                // A line with no colon, such as a blank line, gives one field and is skipped.
                if (CommCmd.Count() > 1)
                {
                    if (roomTalkOperator != null)
                    {
                        if (CommCmd[0] == "INPUT")
                        {
                            // At least three fields are required, as in "INPUT:text:x", even
                            // though only field 1 is read.
                            if (CommCmd.Length > 2)
                            {

                                string Work = CommCmd[1];
                                Work = Work.Replace("[COLON]", ":"); //エスケープ文字解除
                                Work = Work.Replace("[AP]", "\'"); //エスケープ文字解除
                                Work = Work.Replace("[CR]", ""); //エスケープ文字解除

                                // "[K]" is undone last, so "[K]COLON]" becomes the literal
                                // "[COLON]" and is not turned into a colon.
                                Work = Work.Replace("[K]", "["); //エスケープ文字解除


                                Work = Work.Replace("(null)", "");
                                Work = Work.Replace("$null$", "");
                                //最初と最後の改行を抜きます。
                                if (Work.Length >= 2)
                                {
                                    // The first and last characters are removed whatever they are;
                                    // "\nHello\n" becomes "Hello", while a one-character text is
                                    // kept as it is.
                                    Work = Work.Substring(1, Work.Length - 2);
                                }


                                // Both erase markers produce no utterance and leave the identifier
                                // state unchanged.
                                if (Work == "●消去●" || Work == "○消去○")
                                {
                                    Work = "";
                                }
                                else if (Work == "$改行$")
                                {
                                    // The line-break marker sends nothing but ends the current
                                    // INPUTadd group, so the next INPUTadd starts a new GUID with
                                    // part 1.
                                    Work = "";
                                    currentUtteranceIdentifier = "";
                                    currentUtteranceIdentifier_SubID = 0;
                                }

                                // A plain INPUT always makes a new utterance ID of its own and
                                // clears the current group, so a following INPUTadd does not join
                                // it.
                                if (Work != "")
                                {
                                    //通常発話
                                    currentUtteranceIdentifier = System.Guid.NewGuid().ToString();
                                    utteranceBuffer.Add(currentUtteranceIdentifier, Work);
                                    // Sent as "direct" and then "finalized" under the same ID, so
                                    // the text arrives already final.
                                    roomTalkOperator.SendUtterance("direct", Work, currentuniqueIdentifier, currentUtteranceIdentifier, Color.Transparent);
                                    roomTalkOperator.SendUtterance("finalized", Work, currentuniqueIdentifier, currentUtteranceIdentifier, Color.Transparent);
                                    currentUtteranceIdentifier_Last = currentUtteranceIdentifier;
                                    currentUtteranceIdentifier = "";

                                }
                            }
                        }

                        // Decodes field 1 the same way as INPUT, but adds the text as the next
                        // numbered part of the current group instead of making a stand-alone
                        // utterance.
                        if (CommCmd[0] == "INPUTadd")
                        {
                            if (CommCmd.Length > 2)
                            {

                                string Work = CommCmd[1];
                                Work = Work.Replace("[COLON]", ":"); //エスケープ文字解除
                                Work = Work.Replace("[AP]", "\'"); //エスケープ文字解除
                                Work = Work.Replace("[CR]", ""); //エスケープ文字解除
                                Work = Work.Replace("[K]", "["); //エスケープ文字解除

                                Work = Work.Replace("(null)", "");
                                Work = Work.Replace("$null$", "");
                                //最初と最後の改行を抜きます。
                                if (Work.Length >= 2)
                                {
                                    Work = Work.Substring(1, Work.Length - 2);
                                }

                                if (Work == "●消去●" || Work == "○消去○")
                                {
                                    Work = "";
                                }
                                else if (Work == "$改行$")
                                {
                                    Work = "";
                                    currentUtteranceIdentifier = "";
                                    currentUtteranceIdentifier_SubID = 0;
                                }

                                if (Work != "")
                                {
                                    //追加発話
                                    string NoticeIDs = "";

                                    // Example: with no group open, two INPUTadd lines send "G:1"
                                    // and then "G:2" under one new GUID G.
                                    if (currentUtteranceIdentifier == "")
                                    {
                                        currentUtteranceIdentifier = System.Guid.NewGuid().ToString();
                                        currentUtteranceIdentifier_SubID = 0;
                                    }

                                    currentUtteranceIdentifier_SubID++;
                                    NoticeIDs = currentUtteranceIdentifier + ":" + currentUtteranceIdentifier_SubID;

                                    // The part ID is remembered so that UNDO deletes only this
                                    // part, not the whole group.
                                    currentUtteranceIdentifier_Last = NoticeIDs;
                                    utteranceBuffer.Add(NoticeIDs, Work);

                                    // Each part is sent as "segmented", then "created", then
                                    // "finalized" under its part ID.
                                    roomTalkOperator.SendUtterance("segmented", Work, currentuniqueIdentifier, NoticeIDs, Color.Transparent);
                                    roomTalkOperator.SendUtterance("created", Work, currentuniqueIdentifier, NoticeIDs, Color.Transparent);
                                    roomTalkOperator.SendUtterance("finalized", Work, currentuniqueIdentifier, NoticeIDs, Color.Transparent);

                                }
                            }
                        }

                        // Starts a correction block: it empties FixedBuffer and clears the last
                        // ID, so UNDO cannot reach text sent before the block, and it sends the
                        // start marker as its own finalized utterance.
                        if (CommCmd[0] == "FIXstart")
                        {
                            //訂正開始用
                            FixedBuffer.Clear();
                            currentUtteranceIdentifier_Last = "";
                            string Work = "《訂正開始》↓";
                            currentUtteranceIdentifier = System.Guid.NewGuid().ToString();
                            utteranceBuffer.Add(currentUtteranceIdentifier, Work);
                            roomTalkOperator.SendUtterance("direct", Work, currentuniqueIdentifier, currentUtteranceIdentifier, Color.Transparent);
                            roomTalkOperator.SendUtterance("finalized", Work, currentuniqueIdentifier, currentUtteranceIdentifier, Color.Transparent);
                            currentUtteranceIdentifier = "";
                        }

                        // Ends a correction block by sending each buffered FIX text as its own
                        // utterance, then the end marker.
                        if (CommCmd[0] == "FIXend")
                        {
                            //訂正終了用
                            string Work = "";

                            for (int fixc = 0; fixc < FixedBuffer.Count; fixc++)
                            {
                                Work = FixedBuffer[fixc];
                                //最初と最後の改行を抜きます。
                                if (Work.Length >= 2)
                                {
                                    // The same first-and-last character removal as INPUT, but the
                                    // bracket escapes are not undone for FIX text.
                                    Work = Work.Substring(1, Work.Length - 2);
                                }

                                // The current ID is cleared at the end of every pass, so each
                                // buffered line gets a new GUID with part 1; three FIX lines give
                                // "G1:1", "G2:1" and "G3:1".
                                if (Work == "" || currentUtteranceIdentifier == "")
                                {
                                    currentUtteranceIdentifier = System.Guid.NewGuid().ToString();
                                    currentUtteranceIdentifier_SubID = 0;
                                }
                                currentUtteranceIdentifier_SubID++;
                                string NoticeIDs = currentUtteranceIdentifier + ":" + currentUtteranceIdentifier_SubID;
                                utteranceBuffer.Add(NoticeIDs, Work);

                                roomTalkOperator.SendUtterance("segmented", Work, currentuniqueIdentifier, NoticeIDs, Color.Transparent);
                                roomTalkOperator.SendUtterance("created", Work, currentuniqueIdentifier, NoticeIDs, Color.Transparent);
                                roomTalkOperator.SendUtterance("finalized", Work, currentuniqueIdentifier, NoticeIDs, Color.Transparent);
                                currentUtteranceIdentifier = "";
                            }
                            Work = "《訂正ここまで》↑";
                            currentUtteranceIdentifier = System.Guid.NewGuid().ToString();
                            utteranceBuffer.Add(currentUtteranceIdentifier, Work);
                            roomTalkOperator.SendUtterance("direct", Work, currentuniqueIdentifier, currentUtteranceIdentifier, Color.Transparent);
                            roomTalkOperator.SendUtterance("finalized", Work, currentuniqueIdentifier, currentUtteranceIdentifier, Color.Transparent);
                            currentUtteranceIdentifier = "";
                            // Cleared so that UNDO after a correction block deletes nothing
                            // already sent.
                            currentUtteranceIdentifier_Last = "";
                        }

                        // Deletes only the last sent utterance or part, both from the room and
                        // from utteranceBuffer; the last ID is then cleared, so a second UNDO in a
                        // row does not delete anything older.
                        if (CommCmd[0] == "UNDO")
                        {
                            //消去指定
                            //削除対象は直前に発言したものだけである。

                            lock (utteranceBuffer)
                            {
                                roomTalkOperator.SendUtterance("delete", "", currentuniqueIdentifier, currentUtteranceIdentifier_Last, Color.Transparent);
                                utteranceBuffer.Remove(currentUtteranceIdentifier_Last);
                            }
                            currentUtteranceIdentifier_Last = "";

                        }

                        // Stores the text for FIXend; it is not sent until FIXend arrives.
                        if (CommCmd[0] == "FIX")
                        {
                            //訂正文章の格納
                            FixedBuffer.Add(CommCmd[1]);
                        }

                        // Decodes field 3 the same way as INPUT; field 1 must be GROUPINPUT.
                        if (CommCmd[0] == "GROUP")
                        {
                            if (CommCmd[1] == "GROUPINPUT")
                            {

                                //GROUPINPUTは、UDTalkサーバに自分以外の誰かがいるときのみに送られてくる
                                //人がいないときはINPUTだけが来る。
                                string Work = CommCmd[3];
                                Work = Work.Replace("[COLON]", ":"); //エスケープ文字解除
                                Work = Work.Replace("[AP]", "\'"); //エスケープ文字解除
                                Work = Work.Replace("[CR]", ""); //エスケープ文字解除
                                Work = Work.Replace("[K]", "["); //エスケープ文字解除


                                //最初と最後の改行を抜きます。
                                if (Work.Length >= 2)
                                {
                                    Work = Work.Substring(1, Work.Length - 2);
                                }

                                if (Work == "$改行$")
                                {
                                    Work = "";
                                }
                            }
                        }
                    }

                }



            }



            return RetReplies;
        }



        /// <summary>
        /// Does nothing until a room has been chosen in the list; the password comes from the
        /// options box.
        /// </summary>
        private void JoinRoom_Click(object sender, EventArgs e)
        {
            if(SelectedBrowseData!=null)
            { 
                ConnectToRoomTalkServer(this.SelectedBrowseData, this.Password.Text);
            }

        }

        /// <summary>
        /// Stops the countdown timer once the operator reports that the connection has closed.
        /// </summary>
        private void UDTalk_OperatorClosed(UDTalk.RoomTalkOperator op)
        {
            this.StatusText.Text = ("通信切断しました。");
            NetworkDisconnectTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Checks the chosen host before joining: its address and port must not be empty, and the
        /// password must match unless the host has none. An unreadable port gives 0, which is still
        /// passed to GoJoinRoom. Any exception while checking or connecting ends as a failure
        /// status and is not rethrown.
        /// </summary>
        public void ConnectToRoomTalkServer(UDTalk.HostInfo hostInfo,string Password)
        {
            if (hostInfo != null)
            {
                StatusChange("接続を開始・・・ :" + hostInfo.rawHostInfo["name"]);

                try
                {
                    if (hostInfo.rawHostInfo != null && hostInfo.rawHostInfo["addressString"] != "" && hostInfo.rawHostInfo["portNo"] != "")
                    {
                        // Saved before the password check, so GoJoinRoom can read the room name
                        // from it.
                        this.SelectedBrowseData = hostInfo; //Comboで何かを選んだらSetする
                        if (hostInfo.rawHostInfo["password"] == "" || hostInfo.rawHostInfo["password"] == Password)
                        {
                            int PortNumber = 0;
                            int.TryParse(hostInfo.rawHostInfo["portNo"], out PortNumber);

                            GoJoinRoom(hostInfo.rawHostInfo["addressString"], PortNumber);
                        }
                        else
                        {
                            StatusChange("入室パスワードが一致しません。");
                        }
                    }
                    else
                    {
                        StatusChange("接続先がみつかりません。");
                    }
                }
                catch (Exception)
                {
                    StatusChange("接続に失敗。通信が正常に行えませんでした。");
                }

            }
            else
            {
                StatusChange("接続先を選んでください。");
            }
        }

        /// <summary>
        /// Reads the fields of a message event, using an empty string for any optional key that is
        /// missing; "phase" must be present. If the message has no sending ID, the message's own
        /// unique ID is used instead.
        /// </summary>
        private void UDTalk_UtteranceChanged(UDTalk.RoomTalkOperator op, Dictionary<string, object> Command)
        {
            string uniqueIdentifier = Command.ContainsKey("uniqueIdentifier") ? (string)Command["uniqueIdentifier"] : "";
            string utteranceIdentifier = Command.ContainsKey("utteranceIdentifier") ? (string)Command["utteranceIdentifier"] : "";
            string sendingUniqueIdentifier = Command.ContainsKey("sendingUniqueIdentifier") ? (string)Command["sendingUniqueIdentifier"] : "";
            string text = Command.ContainsKey("text") ? (string)Command["text"] : "";
            string phase = (string)Command["phase"];

            if (sendingUniqueIdentifier == "")
            {
                sendingUniqueIdentifier = uniqueIdentifier;
            }

            string debugString = "";
            foreach (KeyValuePair<string, object> kvp in Command)
            {
                debugString += kvp.Key + "=" + kvp.Value.ToString() + ",";
            }
        }

        /// <summary>
        /// Turns the trial length in seconds into the countdown, for example 300 s gives 300000 ms.
        /// The timer then ticks every second and the session is closed at zero.
        /// </summary>
        private void UDTalk_UtteranceTrial(UDTalk.RoomTalkOperator op, int trialSecond)
        {

            NetworkDisconnectLimit = trialSecond * 1000;

            //1000ミリ秒ごとにメッセージ更新を行う。
            NetworkDisconnectTimer.Change(1000, 1000);

            MessageBox.Show("トライアルモードです。一定時間が経つと止まります。\r\nUDトークのアドオン購入でこの制限は解除されます。", "トライアルモードを検出", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        private void UDTalk_UtteranceLocked(UDTalk.RoomTalkOperator op, string uniquedIdentifier, string utteranceIdentifier, bool isCurrentToken, bool result)
        {
        }

        private void UDTalk_UtteranceUnlocked(UDTalk.RoomTalkOperator op, string uniquedIdentifier, string utteranceIdentifier)
        {
        }

        private void UDTalk_UtteranceRemoved(UDTalk.RoomTalkOperator op, UDTalk.UtteranceContainer utteranceContainer)
        {
        }

        /// <summary>
        /// Closes and disposes any previous operator, builds a new one that shares this form's
        /// collections and identity, attaches all event handlers and then connects. Connect runs on
        /// a worker task, but the method waits for it, so the caller is blocked until the
        /// connection attempt is over.
        /// </summary>
        public void GoJoinRoom(string Address,int Port)
        {

            this.StatusText.Text = "接続しています・・・ :" + Address;
            if (roomTalkOperator != null)
            {
                roomTalkOperator.Close();
                roomTalkOperator.Dispose();
            }
            // Handlers are attached below, before Connect, so that no early event is lost.
            roomTalkOperator = new UDTalk.RoomTalkOperator(this);

            roomTalkOperator.UtteranceContainerList = utteranceContainerList;
            roomTalkOperator.UtteranceContainerDictionary = utteranceContainerDictionary;

            roomTalkOperator.uniqueIdentifier = uniqueIdentifier;

            roomTalkOperator.appName = "ITBC";
            roomTalkOperator.appVersion = "2.4";

            roomTalkOperator.OperatorClosed += UDTalk_OperatorClosed;
            roomTalkOperator.UtteranceMessage += UDTalk_UtteranceChanged;

            roomTalkOperator.UtteranceRemoved += UDTalk_UtteranceRemoved;
            roomTalkOperator.UtteranceLocked += UDTalk_UtteranceLocked;
            roomTalkOperator.UtteranceUnlocked += UDTalk_UtteranceUnlocked;

            roomTalkOperator.UtteranceTrial += UDTalk_UtteranceTrial;

            //ここでユーザー名を指定していることを忘れるめぇ
            roomTalkOperator.Username = DefUserName.Text;
            roomTalkOperator.UserColor = ColorPanel.BackColor;

            // Read now because SelectedBrowseData can change before the task's UI update runs.
            string roomname=this.SelectedBrowseData.Name;
            Task t=Task.Factory.StartNew(()=>
            {
                // The title and status are updated through BeginInvoke; Invoke would deadlock
                // here, because the UI thread is blocked in t.Wait.
                if (roomTalkOperator.Connect(Address, Port))
                {
                    this.BeginInvoke((MethodInvoker)(() =>
                    {
                        this.Text = "トランスポーター - " + roomname;
                        this.StatusText.Text = "接続完了。通信できます。:" + Address;
                    }));
                }
                else
                {
                    this.BeginInvoke((MethodInvoker)(() =>
                    {
                        this.Text = "トランスポーター - (未接続)";
                        this.StatusText.Text = "通信が切断されました:" + Address;
                    }));
                }

            });
            // Wait rethrows a failure from Connect, which ConnectToRoomTalkServer then catches.
            t.Wait();
            t.Dispose();


        }

        /// <summary>
        /// Stops the UDP service and closes any open session when the window closes.
        /// </summary>
        private void UDGateMain_FormClosed(object sender, FormClosedEventArgs e)
        {
            CommUDP.Stop();

            if (roomTalkOperator != null)
            {
                this.roomTalkOperator.Close();
                this.roomTalkOperator.Dispose();
                // Setting 0 makes any later timer tick count below zero and take the closing path,
                // not the normal countdown.
                this.NetworkDisconnectLimit = 0;
            }
        }

        private void label2_Click(object sender, EventArgs e)
        {

        }

        private void ColorPanel_Paint(object sender, PaintEventArgs e)
        {
         
        }

        /// <summary>
        /// Only OK changes the colour; GoJoinRoom reads it when joining, so a new colour is used
        /// from the next join.
        /// </summary>
        private void ColorPanel_Click(object sender, EventArgs e)
        {
            if (this.colorDialog1.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                ColorPanel.BackColor= colorDialog1.Color;
            }

        }

        /// <summary>
        /// Counts the limit down by one second on each tick. At zero or below it stops the timer
        /// and closes the operator; it always shows the time left as hours, minutes and seconds. A
        /// limit of -1 makes the tick stop the timer without counting.
        /// </summary>
        private void NetworkDisconnectTimer_Elapsed(object sender)
        {
            if (NetworkDisconnectLimit != -1)
            {
                NetworkDisconnectLimit -= 1000;
                // Example: at 1000 ms, one tick gives 0, so the timer stops, the session closes
                // and the status shows 00:00:00.
                if (NetworkDisconnectLimit <= 0)
                {
                    NetworkDisconnectTimer.Change(Timeout.Infinite, Timeout.Infinite);

                    //強制切断
                    if (roomTalkOperator != null)
                    {
                        roomTalkOperator.Close();
                    }
                }

                if (NetworkDisconnectLimit == -1)
                {
                    this.StatusText.Text = "【接続】UDトーク課金済み：時間無制限モード";
                }
                else if (NetworkDisconnectLimit >= 0)
                {
                    TimeSpan ts = TimeSpan.FromMilliseconds(NetworkDisconnectLimit);
                    // The remaining time is added to DateTime's zero value only to format it;
                    // 125000 ms shows as 00:02:05, and times of 24 hours or more wrap around.
                    this.StatusText.Text = "【接続】残り" + new DateTime().Add(ts).ToString("HH:mm:ss");
                }
                else
                {
                    this.StatusText.Text = "【切断】時間切れ もしくは 通信切断";
                }
            }
            else
            {
                NetworkDisconnectTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Keeps the chosen HostInfo for JoinRoom_Click; the cast holds because RoomListChanged
        /// only adds HostInfo objects to this box.
        /// </summary>
        private void UDtalkServerList_SelectedIndexChanged(object sender, EventArgs e)
        {
            //UDトークのルームが指定されました。
            //接続候補を保存しておきます
            if (UDtalkServerList.SelectedIndex >= 0 )
            {
                if (UDtalkServerList.Items[UDtalkServerList.SelectedIndex] == null)
                {
                    return;
                }
                SelectedBrowseData = (UDTalk.HostInfo)UDtalkServerList.Items[UDtalkServerList.SelectedIndex];
            }
        }

        /// <summary>
        /// Leaves the room: it closes, disposes and clears the operator, so later UDP commands are
        /// ignored. It empties the shared utterance collections and stops room discovery, so the
        /// room list is no longer refreshed.
        /// </summary>
        private void ByeRoom_Click(object sender, EventArgs e)
        {
            if (roomTalkOperator != null)
            {
                roomTalkOperator.Close();
                roomTalkOperator.Dispose();
                roomTalkOperator = null;
            }

            utteranceContainerList.Clear();
            utteranceContainerDictionary.Clear();
            utteranceBuffer.Clear();

            roomTalkDetector.Stop();
        }

        /// <summary>
        /// Any exception from setting the status label is ignored, so a failed status update never
        /// interrupts a connection attempt.
        /// </summary>
        private void StatusChange(string Stat)
        {
            try
            {
                this.StatusText.Text = Stat;
            }
            catch
            {

            }
        }

        /// <summary>
        /// Double-clicking clears the received-command log.
        /// </summary>
        private void RecvList_DoubleClick(object sender, EventArgs e)
        {
            RecvList.Items.Clear();
        }
    }
}
