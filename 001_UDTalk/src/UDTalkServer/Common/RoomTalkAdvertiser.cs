using System;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using UDTalk;

namespace UDTalkServer.Common
{
	class RoomTalkAdvertiser : IDisposable
	{
		private List<Dictionary<string, object>> hosts = new List<Dictionary<string, object>>();
		private UdpClient udpClient;
		private System.Timers.Timer sendHostsTimer;
		private string publishToken = "";
		public string Protocol = "";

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
					if (sendHostsTimer != null)
					{
						sendHostsTimer.Dispose();
					}
					if (udpClient != null)
					{
						udpClient.Close();
					}
				}
			}
		}

		/// <summary>
		/// portNo is stored as a number, so it travels as a JSON number inside the hosts array.
		/// </summary>
		public void Regist(string name, string hostName, string addressString, int portNo, string password)
		{
			var host = new Dictionary<string, object>();
			host.Add("name", name);
			host.Add("hostName", hostName);
			host.Add("addressString", addressString);
			host.Add("portNo", portNo);
			host.Add("password", password);
			lock (hosts)
			{
				hosts.Add(host);
			}
		}

		public void DeleteAll()
		{
			lock (hosts)
			{
				hosts.Clear();
			}
		}

		public void Start()
		{
			// A second Start while running does nothing and keeps the current token.
			if (udpClient != null)
			{
				return;
			}
			// 放送の毎回のパケットばらつき対策のトークン
			publishToken = Guid.NewGuid().ToString();
			sendHostsTimer = new System.Timers.Timer();
			sendHostsTimer.Enabled = true;
			sendHostsTimer.AutoReset = true;
			// The first Elapsed comes one interval later, and the handler's null check skips ticks
			// before udpClient is set.
			sendHostsTimer.Interval = 1000;
			sendHostsTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnSendHostsTimerEvent);
			try
			{
				udpClient = new UdpClient(51948, AddressFamily.InterNetwork);
				udpClient.JoinMulticastGroup(IPAddress.Parse("239.0.0.0"));
				udpClient.MulticastLoopback = true;
			}
			catch (Exception e)
			{
				// On a bind failure the timer is disposed so no ticks run, and the exception
				// propagates.
				udpClient = null;
				sendHostsTimer.Dispose();
				throw;
			}
		}

		public void Stop()
		{
			if (udpClient != null)
			{
				sendHostsTimer.Stop();
				sendHostsTimer = null;
				var command = new Dictionary<string, object>();
				var tmpHosts = new List<Dictionary<string, object>>();
				command["phase"] = "hosts";
				command["protocol"] = Protocol;
				command["hosts"] = tmpHosts;
				command["publishToken"] = publishToken;
				var buffer = CommandArchiver.archiveCommand(command);
				udpClient.Send(buffer, buffer.Length, "239.0.0.0", 51947);
				udpClient.Close();
				udpClient = null;
			}
		}

		private void OnSendHostsTimerEvent(System.Object source, System.Timers.ElapsedEventArgs e)
		{
			if (udpClient != null)
			{
				var command = new Dictionary<string, object>();
				command["phase"] = "hosts";
				command["protocol"] = Protocol;
				command["hosts"] = hosts;
				command["publishToken"] = publishToken;
				byte[] buffer;
				// The timer fires on pool threads while Regist and DeleteAll may change the list,
				// so serialization holds the same lock.
				lock (hosts)
				{
					buffer = CommandArchiver.archiveCommand(command);
				}
				udpClient.Send(buffer, buffer.Length, "239.0.0.0", 51947);
			}
		}
	}
}
