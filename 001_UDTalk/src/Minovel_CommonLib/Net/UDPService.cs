/*
 * Sends and receives UTF-8 text as UDP datagrams on one socket bound to Addr, or to every local
 * address when UseAllAddr is set, and to Port. Start opens the socket and a background thread that
 * loops on it, raising Receive on that thread for each datagram. Stop closes the socket, which
 * ends the loop. Transmit uses the same socket, so it needs Start first.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Minovel_CommonLib.Net
{
    /// <summary>
    /// UTF-8 テキストを UDP で受け渡す。受信は専用スレッドで Receive を発生させる。
    /// </summary>
    public class UDPService
    {
        public delegate void ReceiveDelegate(IPEndPoint groupEP, string data);
        public event ReceiveDelegate Receive;

        public string Addr = "127.0.0.1";
        public bool UseAllAddr = false;
        public int Port = 0;

        private UdpClient udpClient;

        public void Start()
        {
            Stop();
            IPAddress address = UseAllAddr ? IPAddress.Any : IPAddress.Parse(Addr);
            udpClient = new UdpClient(new IPEndPoint(address, Port));
            // The thread keeps its own reference, so after Stop or a restart the old loop can tell
            // that its socket is no longer current.
            UdpClient client = udpClient;
            Thread receiveThread = new Thread(() => ReceiveLoop(client));
            receiveThread.IsBackground = true;
            receiveThread.Start();
        }

        public void Stop()
        {
            if (udpClient != null)
            {
                udpClient.Close();
                udpClient = null;
            }
        }

        public void Transmit(string address, int port, string text, bool broadcast)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            udpClient.EnableBroadcast = broadcast;
            udpClient.Send(data, data.Length, address, port);
        }

        private void ReceiveLoop(UdpClient client)
        {
            while (true)
            {
                IPEndPoint groupEP = new IPEndPoint(IPAddress.Any, 0);
                byte[] data;
                try
                {
                    data = client.Receive(ref groupEP);
                }
                catch (SocketException)
                {
                    // A socket error on the socket that is still current is skipped; once the
                    // socket has been closed or replaced, the loop ends.
                    if (client != udpClient) { return; }
                    continue;
                }
                catch (ObjectDisposedException)
                {
                    // Receiving on a socket already closed by Stop lands here, which also ends the
                    // thread.
                    return;
                }
                if (Receive != null)
                {
                    Receive(groupEP, Encoding.UTF8.GetString(data));
                }
            }
        }
    }
}
