using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;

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
