/*
 * Joins a room server over a RoomTalkClient, announces this participant and keeps the room's
 * utterances as UtteranceContainer objects. Connect hooks the client's data and close callbacks
 * and sends a "connecting" command. Each arriving command is unpacked on the client's thread and,
 * if it has a phase, handed to the owner control's thread with BeginInvoke. There HandleCommand
 * updates the collections and raises the events, so handlers and bindings see every change on the
 * owner's thread. Outgoing commands are dictionaries packed by CommandArchiver.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Windows.Forms;

namespace UDTalk
{
    /// <summary>
    /// ルームへの参加と発話の送受信。受信したコマンドは owner のスレッドで処理する。
    /// </summary>
    public class RoomTalkOperator : IDisposable
    {
        public delegate void OperatorClosedDelegate(RoomTalkOperator op);
        public delegate void UtteranceMessageDelegate(RoomTalkOperator op, Dictionary<string, object> command);
        public delegate void UtteranceRemovedDelegate(RoomTalkOperator op, UtteranceContainer utteranceContainer);
        public delegate void UtteranceLockedDelegate(RoomTalkOperator op, string uniquedIdentifier, string utteranceIdentifier, bool isCurrentToken, bool result);
        public delegate void UtteranceUnlockedDelegate(RoomTalkOperator op, string uniquedIdentifier, string utteranceIdentifier);
        public delegate void UtteranceTrialDelegate(RoomTalkOperator op, int trialSecond);

        public event OperatorClosedDelegate OperatorClosed;
        public event UtteranceMessageDelegate UtteranceMessage;
        public event UtteranceRemovedDelegate UtteranceRemoved;
        public event UtteranceLockedDelegate UtteranceLocked;
        public event UtteranceUnlockedDelegate UtteranceUnlocked;
        public event UtteranceTrialDelegate UtteranceTrial;

        /// <summary>
        /// Holds the same containers as UtteranceContainerDictionary: this list keeps arrival order
        /// for display, the dictionary is keyed by utteranceIdentifier, and HandleCommand adds to
        /// and removes from both together.
        /// </summary>
        public ObservableCollection<UtteranceContainer> UtteranceContainerList = new ObservableCollection<UtteranceContainer>();
        public Dictionary<string, UtteranceContainer> UtteranceContainerDictionary = new Dictionary<string, UtteranceContainer>();
        /// <summary>
        /// Sent in every command from this operator and compared with incoming uniqueIdentifier
        /// values to tell this participant's own commands from others'.
        /// </summary>
        public string uniqueIdentifier = Guid.NewGuid().ToString();
        public string appName = "";
        public string appVersion = "";
        public string Username = Environment.UserName;
        public Color UserColor = Color.Red;

        private Control owner;
        private RoomTalkClient roomTalkClient;
        /// <summary>
        /// Holds the last connecting or connected command per participant uniqueIdentifier and
        /// supplies the name for new containers; the code here never removes entries.
        /// </summary>
        private Dictionary<string, Dictionary<string, object>> connectionInfoDictionary = new Dictionary<string, Dictionary<string, object>>();

        public RoomTalkOperator(Control owner)
        {
            this.owner = owner;
        }

        /// <summary>
        /// Returns false without hooking any callbacks when the connection fails. The callbacks are
        /// set before BeginReceive, so no data arrives without a handler.
        /// </summary>
        public bool Connect(string address, int port)
        {
            roomTalkClient = new RoomTalkClient();
            if (!roomTalkClient.Connect(address, port))
            {
                return false;
            }
            roomTalkClient.ReceiveData = OnReceiveData;
            roomTalkClient.CloseSocket = OnCloseSocket;
            roomTalkClient.BeginReceive();
            Send(ParticipantInfo("connecting"));
            return true;
        }

        /// <summary>
        /// uniqueIdentifier names the speaker the utterance is credited to, while
        /// sendingUniqueIdentifier is always this operator. Color.Transparent leaves out the
        /// balloon colour keys. Before Connect nothing is sent.
        /// </summary>
        public void SendUtterance(string phase, string text, string uniqueIdentifier, string utteranceIdentifier, Color color)
        {
            var command = new Dictionary<string, object>();
            command.Add("uniqueIdentifier", uniqueIdentifier);
            command.Add("sendingUniqueIdentifier", this.uniqueIdentifier);
            command.Add("phase", phase);
            command.Add("text", text);
            command.Add("utteranceIdentifier", utteranceIdentifier);
            command.Add("timestamp", "");
            if (color != Color.Transparent)
            {
                AddColor(command, color);
            }
            Send(command);
        }

        public void Close()
        {
            if (roomTalkClient != null)
            {
                roomTalkClient.Close();
            }
        }

        public void Dispose()
        {
            if (roomTalkClient != null)
            {
                roomTalkClient.Dispose();
            }
        }

        private Dictionary<string, object> ParticipantInfo(string phase)
        {
            var command = new Dictionary<string, object>();
            command.Add("uniqueIdentifier", uniqueIdentifier);
            command.Add("phase", phase);
            command.Add("timestamp", "");
            command.Add("name", Username);
            AddColor(command, UserColor);
            command.Add("appName", appName);
            command.Add("appVersion", appVersion);
            return command;
        }

        /// <summary>
        /// Scales each channel to 0..1 and truncates it to one decimal, so the largest value is
        /// 0.9. For example, 255/256*10 = 9.96 is cast to 9, giving 0.9; 128 gives 5.0 and so 0.5;
        /// 0 gives 0.0.
        /// </summary>
        private static void AddColor(Dictionary<string, object> command, Color color)
        {
            command.Add("balloon_color_r", (int)(color.R / 256.0 * 10.0) / 10.0);
            command.Add("balloon_color_g", (int)(color.G / 256.0 * 10.0) / 10.0);
            command.Add("balloon_color_b", (int)(color.B / 256.0 * 10.0) / 10.0);
        }

        private void Send(Dictionary<string, object> command)
        {
            if (roomTalkClient != null)
            {
                roomTalkClient.SendData(CommandArchiver.archiveCommand(command));
            }
        }

        /// <summary>
        /// Queues the action without waiting for it. If BeginInvoke throws
        /// InvalidOperationException, the action is dropped.
        /// </summary>
        private void OnOwnerThread(MethodInvoker action)
        {
            try
            {
                owner.BeginInvoke(action);
            }
            catch (InvalidOperationException)
            {
                // ウィンドウが閉じられている
            }
        }

        private void OnCloseSocket(RoomTalkClient client)
        {
            OnOwnerThread(() => { if (OperatorClosed != null) { OperatorClosed(this); } });
        }

        /// <summary>
        /// Runs on the client's receiving thread. Commands without a phase are dropped here, so
        /// HandleCommand always gets one.
        /// </summary>
        private void OnReceiveData(RoomTalkClient client, byte[] data)
        {
            var command = CommandUnarchiver.unarchiveCommand(data);
            if (command.ContainsKey("phase"))
            {
                OnOwnerThread(() => HandleCommand(command));
            }
        }

        private static string TextOf(Dictionary<string, object> command, string key)
        {
            // Both a missing key and a null value give an empty string, so the field reads below
            // never throw on absent fields.
            return command.ContainsKey(key) && command[key] != null ? command[key].ToString() : "";
        }

        private void HandleCommand(Dictionary<string, object> command)
        {
            // Sees every command that has a phase, whatever the switch below does with it.
            if (UtteranceMessage != null) { UtteranceMessage(this, command); }

            string phase = TextOf(command, "phase");
            string uid = TextOf(command, "uniqueIdentifier");
            // A command sent on someone's behalf carries sendingUniqueIdentifier; otherwise the
            // speaker's uid counts as the sender. The sender decides the name given to a new
            // container.
            string sender = command.ContainsKey("sendingUniqueIdentifier") ? TextOf(command, "sendingUniqueIdentifier") : uid;
            string utteranceIdentifier = TextOf(command, "utteranceIdentifier");
            UtteranceContainer container;

            switch (phase)
            {
                // A newcomer's connecting is answered with connected so it learns about this
                // participant; this operator's own connecting, when it comes back, is not
                // answered.
                case "connecting":
                    connectionInfoDictionary[uid] = command;
                    if (uid != uniqueIdentifier)
                    {
                        Send(ParticipantInfo("connected"));
                    }
                    break;
                case "connected":
                    connectionInfoDictionary[uid] = command;
                    break;
                case "trial":
                    // trialSecond is read with the indexer, so a trial command without it throws
                    // KeyNotFoundException on the owner's thread.
                    if (UtteranceTrial != null) { UtteranceTrial(this, Convert.ToInt32(command["trialSecond"])); }
                    break;
                // Only segmented creates a container. Its name comes from the sender's last
                // connecting or connected command, and is empty if none was seen.
                case "segmented":
                    if (!UtteranceContainerDictionary.TryGetValue(utteranceIdentifier, out container))
                    {
                        container = new UtteranceContainer();
                        container.Name = connectionInfoDictionary.ContainsKey(sender) ? TextOf(connectionInfoDictionary[sender], "name") : "";
                        UtteranceContainerDictionary[utteranceIdentifier] = container;
                        UtteranceContainerList.Add(container);
                    }
                    container.Add(command);
                    break;
                // These phases only change a container that segmented created; for an unknown
                // utteranceIdentifier they do nothing.
                case "created":
                case "updated":
                case "finalized":
                case "modified":
                    if (UtteranceContainerDictionary.TryGetValue(utteranceIdentifier, out container))
                    {
                        container.Update(command);
                    }
                    break;
                case "removed":
                case "delete":
                    if (UtteranceContainerDictionary.TryGetValue(utteranceIdentifier, out container))
                    {
                        // The container is taken out of both collections before UtteranceRemoved
                        // is raised, so handlers already see the collections without it.
                        UtteranceContainerDictionary.Remove(utteranceIdentifier);
                        UtteranceContainerList.Remove(container);
                        if (UtteranceRemoved != null) { UtteranceRemoved(this, container); }
                    }
                    break;
                case "lock":
                    // A missing result counts as false. isCurrentToken is true when the lock
                    // command carries this operator's own uniqueIdentifier.
                    bool result = command.ContainsKey("result") && Convert.ToBoolean(command["result"]);
                    if (UtteranceLocked != null) { UtteranceLocked(this, uid, utteranceIdentifier, uid == uniqueIdentifier, result); }
                    break;
                case "unlock":
                    if (UtteranceUnlocked != null) { UtteranceUnlocked(this, uid, utteranceIdentifier); }
                    break;
            }
        }
    }
}
