using System;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UDTalk
{
    class RoomTalkDetector : IDisposable
    {
		public string Protocol = "";
		private UdpClient _udpClient;
		public delegate void HostsInfoReceivedDelegate(RoomTalkDetector client, Dictionary<string, List<Dictionary<string, string>>> hostsDictionary);
		public HostsInfoReceivedDelegate HostsInfoReceived;

		private Dictionary<string, List<Dictionary<string, string>>> _receivedHostInfoDictionary;
		private Dictionary<string, string> _publishTokenDictionary;

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		bool disposed=false;
		protected virtual void Dispose(bool disposing)
		{
			lock(this)
			{
				if (disposed)
				{
					return;
				}
				disposed = true;
				if (disposing)
				{
					if (_udpClient != null)
					{
						_udpClient.Close();
					}
				}
			}
		}

		/// <summary>
		/// Returns the live dictionary, not a copy, and null until Start has run; the receive
		/// callback updates it under a lock on the same object.
		/// </summary>
		public Dictionary<string, List<Dictionary<string, string>>> GetReceivedHostInfoDictionary()
		{
			return _receivedHostInfoDictionary;
		}

		public void Start(string AssignIP, int PortNo)
		{
			if (_udpClient != null)
			{
				Stop();
			}
			// Ports outside 1024-65535 fall back to 51947, the port RoomTalkAdvertiser sends to.
			if (PortNo < 1024 || PortNo > 65535)
			{
				PortNo = 51947;
			}
			// Starting again discards every host and token seen so far.
			_receivedHostInfoDictionary = new Dictionary<string, List<Dictionary<string, string>>>();
			_publishTokenDictionary = new Dictionary<string, string>();
			try
			{
				// An empty AssignIP binds to every IPv4 interface; otherwise only the given local
				// address is used.
				if (AssignIP != "")
				{
					IPEndPoint localEP = new IPEndPoint(IPAddress.Parse(AssignIP), PortNo);
					_udpClient = new UdpClient(localEP);
				}
				else
				{
					_udpClient = new UdpClient(PortNo, AddressFamily.InterNetwork);
				}
				_udpClient.JoinMulticastGroup(IPAddress.Parse("239.0.0.0"));
				_udpClient.MulticastLoopback = true;
				_udpClient.BeginReceive(OnReadSocket, _udpClient);
			}
			catch (Exception e)
			{
				throw;
			}
		}

		public void Stop()
		{
			if (_udpClient != null)
			{
				if (_udpClient.Client != null)
				{
					_udpClient.Client.Close();
				}
				_udpClient.Close();
			}
		}

		private void OnReadSocket(IAsyncResult ar)
		{
			var buffer = new byte[0];
			IPEndPoint ip = null;
			var udpClient = (UdpClient)ar.AsyncState;
			// After Stop closes the socket, Client is null and no receive is re-armed, which ends
			// the callback chain.
			if (udpClient.Client == null)
			{
				// ソケットが閉じられている
				return;
			}
			try
			{
				buffer = udpClient.EndReceive(ar, ref ip);
			}
			catch (Exception e)
			{
				if (e.GetType() == typeof(ObjectDisposedException) || e.GetType() == typeof(SocketException))
				{
					return;
				}
			}

			// Receiving is re-armed before parsing so a bad packet does not stop listening;
			// packets missing protocol or hosts throw and are dropped by the outer catch.
			udpClient.BeginReceive(OnReadSocket, udpClient);
			try
			{
				var dataDictionary = CommandUnarchiver.unarchiveCommand(buffer);
				// Senders without a token all share the empty token, so their first list is stored
				// and later ones are ignored until an empty list removes them.
				var publishToken = (dataDictionary.ContainsKey("publishToken")) ? (string)dataDictionary["publishToken"] : ""; // 古いバージョン対策
				var currentProtocol = (string)dataDictionary["protocol"];
				if (currentProtocol.Equals(Protocol))
				{
					var hosts = (JArray)dataDictionary["hosts"];
					var rawHosts = new List<Dictionary<string, string>>();
					for (var i = 0;i < hosts.Count(); i++)
					{
						var host = hosts[i];
						var dic = new Dictionary<string, string>();
						dic["name"] = (string)host["name"];
						dic["hostName"] = (string)host["hostName"];
						dic["portNo"] = (string)host["portNo"];
						dic["addressString"] = (string)host["addressString"];
						dic["password"] = (string)host["password"];
						rawHosts.Add(dic);
					}
					// The sender's IP is the key, so each machine has one entry that its newer
					// list replaces.
					var key = ip.Address.ToString();
					lock (_receivedHostInfoDictionary){
						lock (_publishTokenDictionary){
							if (rawHosts.Count() != 0)
							{
								if (!_publishTokenDictionary.ContainsKey(key) || !_publishTokenDictionary[key].Equals(publishToken))
								{
									_publishTokenDictionary[key] = publishToken;
									_receivedHostInfoDictionary[key] = rawHosts;
									// イベント発動
									if (HostsInfoReceived != null)
									{
										// Handlers run while both locks are held and receive the
										// live dictionary.
										HostsInfoReceived(this, _receivedHostInfoDictionary);
									}
								}
							}
							else
							{
								if(_receivedHostInfoDictionary.ContainsKey(key))
								{
									_publishTokenDictionary.Remove(key);
									// 消してしまう
									_receivedHostInfoDictionary.Remove(key);
									// イベント発動
									if (HostsInfoReceived != null)
									{
										HostsInfoReceived(this, _receivedHostInfoDictionary);
									}
								}
							}
						}
					}
				}
			}
			catch (Exception e)
			{
			}
		}
	}
}
