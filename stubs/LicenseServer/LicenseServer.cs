// Stand-in for the licence server behind 021 (LicenseCommunication): an HTTP service that reads
// the SOAP "fulfill" request and always refuses it with a fulfillResponse whose licenseText is nil
// and whose <error> names why. It holds no entitlements, so it never issues a licence.
//   LicenseServer ADDRESS:PORT     (or $SECURITY_LICENSE_SERVER; port 0 takes a free port)
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;

namespace LicenseServer
{
    public class Server
    {
        private readonly TcpListener listener;
        public string Url { get; }

        private Server(TcpListener listener)
        {
            this.listener = listener;
            IPEndPoint ep = (IPEndPoint)listener.LocalEndpoint;
            Url = "http://" + ep.Address + ":" + ep.Port + "/";
        }

        public static int Main(string[] args)
        {
            string address = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("SECURITY_LICENSE_SERVER");
            if (string.IsNullOrEmpty(address))
            {
                Console.Error.WriteLine("usage: LicenseServer ADDRESS:PORT (or set SECURITY_LICENSE_SERVER)");
                return 2;
            }
            Server server = Start(address);
            Console.WriteLine("licence server listening on " + server.Url);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        public static Server Start(string address)
        {
            int colon = address.LastIndexOf(':');
            TcpListener listener = new TcpListener(IPAddress.Parse(address.Substring(0, colon)), int.Parse(address.Substring(colon + 1)));
            listener.Start();
            Server server = new Server(listener);
            new Thread(server.Serve) { IsBackground = true }.Start();
            return server;
        }

        public void Stop() => listener.Stop();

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
                    catch (Exception e) { Console.Error.WriteLine("licence server: " + e.Message); }
                }
            }
        }

        private static void Answer(NetworkStream stream)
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
                if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                    length = int.Parse(line.Substring(15).Trim());
            byte[] body = new byte[length];
            for (int got = 0, n; got < length; got += n)
                if ((n = stream.Read(body, got, length - got)) <= 0) return;

            int status = 200;
            string reply;
            if (!lines[0].StartsWith("POST "))
            {
                status = 405;
                reply = Fault("Client", "only POST is served");
            }
            else
            {
                // A leading byte-order mark is skipped, as U+FEFF or as the '?' that 021's ASCII
                // encoder makes of it.
                string request = Encoding.UTF8.GetString(body).TrimStart('\uFEFF');
                try { reply = Refuse(request.StartsWith("?<") ? request.Substring(1) : request); }
                catch (XmlException e)
                {
                    status = 500;
                    reply = Fault("Client", "the request is not well-formed XML: " + e.Message);
                }
            }
            byte[] bytes = Encoding.UTF8.GetBytes(reply);
            byte[] header = Encoding.ASCII.GetBytes("HTTP/1.0 " + status + (status == 200 ? " OK" : " Error") +
                "\r\nContent-Type: text/xml; charset=utf-8\r\nContent-Length: " + bytes.Length + "\r\nConnection: close\r\n\r\n");
            stream.Write(header, 0, header.Length);
            stream.Write(bytes, 0, bytes.Length);
        }

        // The refusal for one fulfillRequest: no host id, no entitlement id, or an entitlement
        // that this server does not hold (it holds none).
        private static string Refuse(string request)
        {
            XmlDocument doc = new XmlDocument { XmlResolver = null };
            doc.LoadXml(request);
            XmlNode fulfill = doc.GetElementsByTagName("fulfillRequest", "*")[0];
            if (fulfill == null)
                return Fault("Client", "no fulfillRequest in the SOAP body");
            string lockId = fulfill.SelectSingleNode("nodelock")?.InnerText ?? "";
            string id = fulfill.SelectSingleNode("item/entitlement/id")?.InnerText ?? "";
            string name = lockId.Trim() == "" ? "InvalidHostId" : id.Trim() == "" ? "InvalidEntitlementId" : "EntitlementNotFound";
            string arg = name == "InvalidHostId" ? lockId : id;
            Console.WriteLine("refused entitlement '" + id + "' for host '" + lockId + "': " + name);
            return Envelope("<fulfillResponse xmlns=\"" + SecurityElement.Escape(fulfill.NamespaceURI) + "\"><licenseText xsi:nil=\"true\"/>" +
                "<error><index>0</index><name>" + name + "</name><arg>" + SecurityElement.Escape(arg) + "</arg></error></fulfillResponse>");
        }

        private static string Fault(string code, string text) =>
            Envelope("<soapenv:Fault><faultcode>soapenv:" + code + "</faultcode><faultstring>" + SecurityElement.Escape(text) + "</faultstring></soapenv:Fault>");

        private static string Envelope(string body) =>
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?><soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" " +
            "xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"><soapenv:Body>" + body + "</soapenv:Body></soapenv:Envelope>";
    }
}
