// Stand-in: the outside servers SolvaRen talks to (its own web service, the welcome call and the
// couriers' open APIs), served on 127.0.0.1 for tests and local runs. A plain HTTP/1.1 loop on a
// TcpListener: Mono's HttpListener refuses the body-less POSTs that Mono's HttpWebRequest sends
// without a Content-Length.
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;

namespace SolvaRen.Stubs
{
    public class StubServer
    {
        private readonly TcpListener listener;
        public readonly int Port;
        public readonly ServiceStub Service = new ServiceStub();
        public readonly CourierStub Couriers = new CourierStub();

        public StubServer(int port)
        {
            Port = port;
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public string Url { get { return "http://127.0.0.1:" + Port; } }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = listener.AcceptTcpClient(); } catch { return; }
                    ThreadPool.QueueUserWorkItem(_ => Handle(client));
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        private void Handle(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                // request line, headers, then Content-Length bytes of body
                string[] requestLine = ReadLine(stream).Split(' ');
                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (string line = ReadLine(stream); line != ""; line = ReadLine(stream))
                {
                    int colon = line.IndexOf(':');
                    if (colon > 0) headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                }
                byte[] body = new byte[headers.ContainsKey("Content-Length") ? int.Parse(headers["Content-Length"]) : 0];
                for (int read = 0; read < body.Length;)
                {
                    int n = stream.Read(body, read, body.Length - read);
                    if (n <= 0) break;
                    read += n;
                }
                // a request through the proxy setting names the whole address
                Uri url = new Uri(new Uri(Url), requestLine.Length > 1 ? requestLine[1] : "/");
                string cookie = "";
                string sid = SessionOf(headers, ref cookie);
                string reply;
                try
                {
                    reply = url.AbsolutePath.StartsWith("/api/")
                        ? Service.Handle(url.AbsolutePath.Substring(5), Encoding.UTF8.GetString(body), sid).ToString()
                        : Couriers.Handle(url.AbsolutePath, Encoding.UTF8.GetString(body), HttpUtility.ParseQueryString(url.Query));
                }
                catch (Exception ex)
                {
                    reply = new JObject { ["success"] = false, ["message"] = ex.Message }.ToString();
                }
                byte[] data = Encoding.UTF8.GetBytes(reply);
                string head = "HTTP/1.1 200 OK\r\nContent-Type: " + (reply.StartsWith("<") ? "text/html" : "application/json") + "; charset=utf-8\r\n"
                    + "Content-Length: " + data.Length + "\r\n" + cookie + "Connection: close\r\n\r\n";
                byte[] headBytes = Encoding.ASCII.GetBytes(head);
                stream.Write(headBytes, 0, headBytes.Length);
                stream.Write(data, 0, data.Length);
            }
        }

        private static string ReadLine(Stream stream)
        {
            var bytes = new List<byte>();
            for (int b = stream.ReadByte(); b != -1 && b != '\n'; b = stream.ReadByte())
            {
                if (b != '\r') bytes.Add((byte)b);
            }
            return Encoding.UTF8.GetString(bytes.ToArray());
        }

        /// <summary>
        /// The cookie session a request belongs to; a new one is set when it brings none.
        /// </summary>
        private static string SessionOf(Dictionary<string, string> headers, ref string setCookie)
        {
            foreach (string part in (headers.ContainsKey("Cookie") ? headers["Cookie"] : "").Split(';'))
            {
                string[] pair = part.Trim().Split('=');
                if (pair.Length == 2 && pair[0] == "SID" && pair[1] != "") return pair[1];
            }
            string sid = Guid.NewGuid().ToString("N");
            setCookie = "Set-Cookie: SID=" + sid + "; Path=/\r\n";
            return sid;
        }
    }
}
