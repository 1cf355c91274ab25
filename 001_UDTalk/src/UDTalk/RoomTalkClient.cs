/*
 * TCP client for messages framed as a 4-byte big-endian length followed by that many bytes.
 * Receiving is a chain of BeginReceive callbacks that reassemble frames in receiveBuffer and pass
 * each body to ReceiveData; sending goes through a queue drained by a background thread woken by
 * sendDataEvent. Wrap a socket or call Connect, then call BeginReceive once before SendData; Close
 * or Dispose stops both sides and raises CloseSocket.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace UDTalk
{
    class RoomTalkClient : IDisposable
    {
		private const int BUFFER_SIZE = 4096;
		
		private Socket currentSocket;
		private byte[] buffer = new byte[BUFFER_SIZE];
		/// <summary>
		/// Holds received bytes not yet consumed as a frame; currentDataLength is the body length
		/// being assembled, 0 meaning its header is not read yet.
		/// </summary>
		private List<byte> receiveBuffer;
		private int currentDataLength;
		private Thread sendDataThread;
		private bool abortSendDataThread;
		private object sendDataListSyncObject = new object();
		private ManualResetEvent sendDataEvent = new ManualResetEvent(false);
		private List<Dictionary<string, Object>> sendDataList;
		public delegate void ReceiveDataDelegate(RoomTalkClient client, byte[] data);
        public ReceiveDataDelegate ReceiveData;
        public delegate void CloseSocketDelegate(RoomTalkClient client);
        public CloseSocketDelegate CloseSocket;

		public bool IsPrivate = false;

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		bool disposed=false;
		protected virtual void Dispose(bool disposing)
		{
			// The disposed flag makes repeat calls return at once; Close runs before the event is
			// disposed so the sender thread is woken first.
			lock(this)
			{
				if (disposed)
				{
					return;
				}
				disposed = true;
				if (disposing)
				{
					Close();
					if (sendDataEvent != null)
					{
						sendDataEvent.Dispose();
						sendDataEvent = null;
					}
					if (currentSocket != null)
					{
						currentSocket.Dispose();
						currentSocket = null;
					}
				}
			}
		}

		public RoomTalkClient(Socket socket)
		{
			receiveBuffer = new List<byte>();
			sendDataList = new List<Dictionary<string, Object>>();
			currentSocket = socket;
		}

		public RoomTalkClient()
		{
			receiveBuffer = new List<byte>();
			sendDataList = new List<Dictionary<string, Object>>();
		}

		/// <summary>
		/// Closes any previous socket first; on failure returns false with currentSocket null, and
		/// receiving waits for BeginReceive.
		/// </summary>
		public bool Connect(String IPAddress, int Port)
		{
			if (currentSocket != null)
			{
				currentSocket.Close();
				currentSocket = null;
			}
			try
			{
				currentSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				currentSocket.Connect(IPAddress, Port);
			}
			catch (Exception e)
			{
				if (currentSocket != null)
				{
					currentSocket.Close();
				}
				currentSocket = null;
				return false;
			}
			return true;
		}

		public void BeginReceive()
		{
			// Each call starts another sender thread, so call it once per connection.
			sendDataEvent.Reset();
			abortSendDataThread = false;
			sendDataThread = new Thread(new ThreadStart(loop));
			sendDataThread.Start();

			try
			{
				currentSocket.BeginReceive(buffer, 0, BUFFER_SIZE, SocketFlags.None, OnReadSocket, this);
			}
			catch (Exception e)
			{
				Close();
			}
		}

		public void Close()
		{
			// Interlocked.Exchange lets only one caller take the socket, so CloseSocket fires at
			// most once even when the receive callback and user code both call Close.
			Socket socket = Interlocked.Exchange(ref currentSocket, null);
			try
			{
                if (socket != null)
                {
                    try { socket.Shutdown(SocketShutdown.Both); } catch (SocketException) { }
                    socket.Close();
                    if (CloseSocket != null)
                    {
                        CloseSocket(this);
                    }
                }
			}
			catch (Exception e)
			{
			}
			// Setting the flag, then the event, wakes the sender thread so it sees the flag and
			// exits.
			abortSendDataThread = true;
			if(sendDataEvent != null)
			{
				sendDataEvent.Set();
			}
		}

		public void SendData(byte[] data)
		{
			if (!abortSendDataThread)
			{
				MemoryStream tmpStream = new MemoryStream();
				int dataLength = data.Length;
				byte[] lengthBytes = BitConverter.GetBytes(dataLength);
				// A 5-byte payload is sent as 00 00 00 05 followed by the 5 bytes, 9 in all.
				lengthBytes = lengthBytes.Reverse().ToArray();
				tmpStream.Write(lengthBytes, 0, lengthBytes.Length);
				tmpStream.Write(data, 0, data.Length);
				byte[] sendData = new byte[tmpStream.Length];
				Buffer.BlockCopy(tmpStream.GetBuffer(), 0, sendData, 0, (int)tmpStream.Length);

				var sendDic = new Dictionary<string, Object>();
				sendDic["data"] = sendData;
				// Adding and signalling under the lock the sender uses for Reset keeps a
				// just-queued item from being left with the event cleared.
				lock (sendDataListSyncObject)
				{
					sendDataList.Add(sendDic);
					sendDataEvent.Set();
				}
			}
		}

		void OnReadSocket(IAsyncResult ar)
		{
			int bytesRead = 0;
			try
			{
				if(currentSocket == null)
				{
					return;
				}
				bytesRead = currentSocket.EndReceive(ar);
			}
			catch (Exception e)
			{
				Close();
				return;
			}

			if (bytesRead > 0)
			{
				receiveBuffer.AddRange(buffer.Take(bytesRead));
				while (receiveBuffer.Count >= 4)
				{
					if (currentDataLength == 0)
					{
						var tmpBuffer = new byte[4];
						Buffer.BlockCopy(receiveBuffer.ToArray(), 0, tmpBuffer, 0, 4);
						tmpBuffer = tmpBuffer.Reverse().ToArray();
						currentDataLength = BitConverter.ToInt32(tmpBuffer, 0);
						receiveBuffer.RemoveRange(0, 4);
						if (currentDataLength < 0)
						{
							// 不正なデータ長
							currentDataLength = 0;
							receiveBuffer.Clear();
							Close();
							return;
						}
					}
					// Example: a 00 00 00 0A header with six body bytes so far keeps
					// currentDataLength at 10 and waits for more data instead of reading another
					// header.
					if (receiveBuffer.Count < currentDataLength)
					{
						// サイズが足りない
						break;
					}
					var dataBuffer = new byte[currentDataLength];
					Buffer.BlockCopy(receiveBuffer.ToArray(), 0, dataBuffer, 0, currentDataLength);

					if(ReceiveData != null)
					{
						// Handler exceptions are swallowed so one bad message does not end the
						// receive chain.
						try
						{
							ReceiveData(this, dataBuffer);
						}
						catch (Exception e)
						{
						}
					}

					receiveBuffer.RemoveRange(0, currentDataLength);
					currentDataLength = 0;
				}
				try
				{
					currentSocket.BeginReceive(buffer, 0, BUFFER_SIZE, SocketFlags.None, OnReadSocket, this);
				}
				catch (Exception e)
				{
					Close();
				}
			}
			else
			{
				Close();
			}
		}

		private void loop()
		{
			while (!abortSendDataThread)
			{
				sendDataEvent.WaitOne();
				// Close signals the event to wake this thread, so the flag is checked again before
				// touching the queue.
				if (abortSendDataThread)
				{
					return;
				}
				Dictionary<string, object> sendDic = null;
				lock (sendDataListSyncObject)
				{
					sendDic = sendDataList[0];
					sendDataList.RemoveAt(0);
					if (sendDataList.Count() == 0)
					{
						sendDataEvent.Reset();
					}
				}
				byte[] data = (byte[])sendDic["data"];
				try
				{
					// Sending happens outside the lock so a blocking Send does not hold up
					// SendData callers; send errors are ignored.
					currentSocket.Send(data);
				}
				catch (Exception e)
				{
				}
			}
		}
    }
}
