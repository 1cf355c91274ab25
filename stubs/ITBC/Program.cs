// Stand-in for ITBC, the caption input program that feeds UDGate over UDP on this machine.
// Prints each datagram that reaches 127.0.0.1:6970 and sends each line typed on stdin, as it is,
// to UDGate at 127.0.0.1:6972.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ITBC
{
    static class Program
    {
        static void Main()
        {
            var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 6970));
            var receiver = new Thread(() =>
            {
                while (true)
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    var data = udp.Receive(ref from);
                    Console.WriteLine("< " + Encoding.UTF8.GetString(data));
                }
            });
            receiver.IsBackground = true;
            receiver.Start();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var data = Encoding.UTF8.GetBytes(line);
                udp.Send(data, data.Length, "127.0.0.1", 6972);
            }
        }
    }
}
