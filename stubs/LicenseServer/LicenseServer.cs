// Stand-in for the licence server behind 021 (LicenseCommunication): an HTTP service that reads
// the SOAP "fulfill" request and always refuses it with a fulfillResponse whose licenseText is nil
// and whose <error> names why. It holds no entitlements, so it never issues a licence.
//   LicenseServer ADDRESS:PORT     (or $SECURITY_LICENSE_SERVER; port 0 takes a free port)
using System;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;
using SecurityStubs;

namespace LicenseServer
{
    public class Server : HttpStub
    {
        private Server(string address) : base(address, "licence server", "text/xml") { }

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

        public static Server Start(string address) => new Server(address);

        protected override int Answer(string method, string target, byte[] body, out string reply)
        {
            if (method != "POST")
            {
                reply = Fault("Client", "only POST is served");
                return 405;
            }
            // A leading byte-order mark is skipped, as U+FEFF or as the '?' that 021's ASCII
            // encoder makes of it.
            string request = Encoding.UTF8.GetString(body).TrimStart('\uFEFF');
            try { reply = Refuse(request.StartsWith("?<") ? request.Substring(1) : request); }
            catch (XmlException e)
            {
                reply = Fault("Client", "the request is not well-formed XML: " + e.Message);
                return 500;
            }
            return 200;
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
