// Stand-in for the public IP-location web service that ComputerInfo.GetIp asks: a small HTTP server
// on a loopback port, reached by pointing http_proxy at it. Whatever it is asked, it answers in the
// service's form, var returnCitySN = {...};, with the caller's address and the area code and name
// that its data file gives that address (lines of "address code name"; none when unmapped).
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace IpService
{
    /// <summary>
    /// The server: one request at a time, each answered and closed.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("IpService.exe <port> [area data file]");
                return;
            }
            string dataFile = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "IpAreas.txt");
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("IpService listening on " + listener.LocalEndpoint);
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                using (NetworkStream stream = client.GetStream())
                {
                    StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                    while (!string.IsNullOrEmpty(reader.ReadLine()))
                    {
                    }
                    string address = ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString();
                    byte[] body = Encoding.UTF8.GetBytes("var returnCitySN = {" + Area(dataFile, address) + "};");
                    byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                    stream.Write(head, 0, head.Length);
                    stream.Write(body, 0, body.Length);
                }
            }
        }

        /// <summary>
        /// The JSON members for the address: cip always, cid and cname when the data file maps it.
        /// </summary>
        private static string Area(string dataFile, string address)
        {
            string json = "\"cip\": \"" + address + "\"";
            foreach (string line in File.ReadAllLines(dataFile, Encoding.UTF8))
            {
                string[] area = line.Split(new char[] { ' ', '\t' }, 3, StringSplitOptions.RemoveEmptyEntries);
                if (area.Length == 3 && area[0] == address)
                {
                    return json + ", \"cid\": \"" + area[1] + "\", \"cname\": \"" + area[2].Trim() + "\"";
                }
            }
            return json;
        }
    }
}
