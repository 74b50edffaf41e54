// The HTTP side of the stand-in servers (ArchiveServer, LicenseServer): a listener on the address
// given (port 0 takes a free port), one request a connection, answered by the server's Answer.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SecurityStubs
{
    public abstract class HttpStub
    {
        private readonly TcpListener listener;
        private readonly string name, contentType;
        public string Url { get; }

        protected HttpStub(string address, string name, string contentType)
        {
            int colon = address.LastIndexOf(':');
            listener = new TcpListener(IPAddress.Parse(address.Substring(0, colon)), int.Parse(address.Substring(colon + 1)));
            listener.Start();
            this.name = name;
            this.contentType = contentType;
            IPEndPoint ep = (IPEndPoint)listener.LocalEndpoint;
            Url = "http://" + ep.Address + ":" + ep.Port + "/";
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop() => listener.Stop();

        /// <summary>Answers one request (method, target, body): its status, and the reply text.</summary>
        protected abstract int Answer(string method, string target, byte[] body, out string reply);

        private void Serve()
        {
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                using (client)
                {
                    try { Answer(client.GetStream()); }
                    catch (Exception e) { Console.Error.WriteLine(name + ": " + e.Message); }
                }
            }
        }

        private void Answer(NetworkStream stream)
        {
            stream.ReadTimeout = 30000;
            string head = "";
            while (!head.EndsWith("\r\n\r\n"))
            {
                int b = stream.ReadByte();
                if (b < 0) return;
                head += (char)b;
            }
            string[] lines = head.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            int length = 0;
            foreach (string line in lines)
            {
                if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                    length = int.Parse(line.Substring(15).Trim());
                if (line.StartsWith("Expect:", StringComparison.OrdinalIgnoreCase))
                    Write(stream, Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"));
            }
            byte[] body = new byte[length];
            for (int got = 0, n; got < length; got += n)
                if ((n = stream.Read(body, got, length - got)) <= 0) return;

            string[] request = lines[0].Split(' ');
            string reply;
            int status = Answer(request[0], request[1], body, out reply);
            byte[] bytes = Encoding.UTF8.GetBytes(reply);
            Write(stream, Encoding.ASCII.GetBytes("HTTP/1.0 " + status + (status == 200 ? " OK" : " Error") +
                "\r\nContent-Type: " + contentType + "; charset=utf-8\r\nContent-Length: " + bytes.Length + "\r\nConnection: close\r\n\r\n"));
            Write(stream, bytes);
        }

        private static void Write(Stream s, byte[] b) => s.Write(b, 0, b.Length);
    }
}
