using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace DeltaBridgeTests
{
    static class Client
    {
        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        // Waits until the port can be bound again: a stopped server's last session closes just
        // after its client does, and till then Linux refuses the port.
        public static void WaitFree(int port)
        {
            for (int i = 0; i < 200; i++)
            {
                try
                {
                    var l = new TcpListener(IPAddress.Loopback, port);
                    l.Start();
                    l.Stop();
                    return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(10);
                }
            }
        }

        // Sends the lines on one connection and returns the reply to each, in order.
        public static string[] Ask(int port, params string[] lines)
        {
            using (var c = new TcpClient("127.0.0.1", port) { ReceiveTimeout = 60000 })
            using (var r = new StreamReader(c.GetStream()))
            using (var w = new StreamWriter(c.GetStream()) { AutoFlush = true, NewLine = "\n" })
                return lines.Select(l => { w.WriteLine(l); return r.ReadLine(); }).ToArray();
        }
    }
}
