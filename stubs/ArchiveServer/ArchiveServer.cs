// Stand-in for the remote key archive server that 006's remote accounts archive to (its web
// service: server certificate, list, upload, download and delete of migration packages). HTTP on
// the address given; the packages of each account (the URL path before "certificate" or
// "packages") are files in $SECURITY_STUBS_HOME/archive-server/<account>/. The server's key pair
// and self-signed certificate are made at first use; packages are archived to its public key, and
// a download re-encrypts the package's key from the server's key to the requesting parent key.
//   ArchiveServer ADDRESS:PORT     (port 0 takes a free port)
//   GET  <account>/certificate             the server certificate, Base64 DER
//   GET  <account>/packages?max=N          <message><version>1</version><package id="…">PACKAGE</package>…</message>
//   POST <account>/packages                body: a package; answers its new id (400: no package)
//   DELETE <account>/packages/ID           (404: no such package)
//   POST <account>/packages/ID/download    form: parentPublicKey (RSA public key blob, Base64)[, certificate]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using SecurityStubs;

namespace ArchiveServer
{
    public class Server : HttpStub
    {
        private Server(string address) : base(address, "archive server", "text/plain") { }

        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: ArchiveServer ADDRESS:PORT");
                return 2;
            }
            Server server = Start(args[0]);
            Console.WriteLine("archive server listening on " + server.Url + ", state in " + Folder);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        public static Server Start(string address) => new Server(address);

        static string Folder => Path.Combine(StubsHome.Path, "archive-server");

        protected override int Answer(string method, string target, byte[] body, out string reply)
        {
            int status;
            try { status = Handle(method, new Uri(new Uri("http://server"), target), Encoding.UTF8.GetString(body), out reply); }
            catch (Exception e) when (e is XmlException || e is FormatException || e is CryptographicException)
            {
                status = 400;
                reply = e.Message;
            }
            Console.WriteLine(method + " " + target + " -> " + status);
            return status;
        }

        private static int Handle(string method, Uri uri, string body, out string reply)
        {
            List<string> path = uri.AbsolutePath.Split('/').Where(p => p.Length > 0).Select(Uri.UnescapeDataString).ToList();
            int at = path.FindLastIndex(p => p == "packages" || p == "certificate");
            reply = "";
            if (at < 0 || path.Take(at).Any(p => p == ".." || p.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
                return 404;
            string account = Path.Combine(new[] { Folder }.Concat(path.Take(at)).ToArray());
            List<string> rest = path.Skip(at).ToList();

            if (method == "GET" && rest.Count == 1 && rest[0] == "certificate")
            {
                reply = Convert.ToBase64String(ServerKey.Certificate());
                return 200;
            }
            if (rest[0] != "packages")
                return 404;
            if (method == "GET" && rest.Count == 1)
            {
                string max = uri.Query.TrimStart('?').Split('&').Where(q => q.StartsWith("max=")).Select(q => q.Substring(4)).FirstOrDefault();
                StringBuilder message = new StringBuilder("<message><version>1</version>");
                foreach (string file in Packages(account).Take(max == null ? int.MaxValue : int.Parse(max)))
                    message.Append("<package id=\"" + Path.GetFileNameWithoutExtension(file) + "\">").Append(Load(file).DocumentElement.OuterXml).Append("</package>");
                reply = message.Append("</message>").ToString();
                return 200;
            }
            if (method == "POST" && rest.Count == 1)
            {
                XmlDocument package = new XmlDocument { XmlResolver = null };
                package.LoadXml(body);
                if (package.DocumentElement.LocalName != "MigrationPackage" || new[] { "keyAttributes", "migrationBlob", "encryptedXorKey" }.Any(e => Element(package, e) == null))
                {
                    reply = "not a migration package";
                    return 400;
                }
                Directory.CreateDirectory(account);
                reply = Guid.NewGuid().ToString();
                package.Save(Path.Combine(account, reply + ".xml"));
                return 200;
            }
            Guid id;
            if (rest.Count < 2 || !Guid.TryParse(rest[1], out id))
                return 404;
            string stored = Path.Combine(account, id + ".xml");
            if (!File.Exists(stored))
            {
                reply = "no package " + id;
                return 404;
            }
            if (method == "DELETE" && rest.Count == 2)
            {
                File.Delete(stored);
                return 200;
            }
            if (method == "POST" && rest.Count == 3 && rest[2] == "download")
            {
                Dictionary<string, string> form = body.Split('&').Where(f => f.Contains('=')).ToDictionary(
                    f => f.Substring(0, f.IndexOf('=')), f => Uri.UnescapeDataString(f.Substring(f.IndexOf('=') + 1).Replace('+', ' ')));
                string certificate;
                if (form.TryGetValue("certificate", out certificate) && certificate.Length > 0)
                    new System.Security.Cryptography.X509Certificates.X509Certificate(Convert.FromBase64String(certificate));
                XmlDocument package = Load(stored);
                XmlElement xorKey = Element(package, "encryptedXorKey");
                using (RSACryptoServiceProvider server = ServerKey.Open())
                using (RSACryptoServiceProvider parent = new RSACryptoServiceProvider())
                {
                    parent.ImportCspBlob(Convert.FromBase64String(form["parentPublicKey"]));
                    xorKey.InnerText = Convert.ToBase64String(parent.Encrypt(server.Decrypt(Convert.FromBase64String(xorKey.InnerText), true), true));
                }
                reply = package.OuterXml;
                return 200;
            }
            return 405;
        }

        private static IEnumerable<string> Packages(string account) =>
            Directory.Exists(account) ? Directory.GetFiles(account, "*.xml").OrderBy(File.GetLastWriteTimeUtc) : Enumerable.Empty<string>();

        private static XmlDocument Load(string file)
        {
            XmlDocument doc = new XmlDocument { XmlResolver = null };
            doc.Load(file);
            return doc;
        }

        private static XmlElement Element(XmlDocument doc, string name) => doc.GetElementsByTagName(name, "*").OfType<XmlElement>().FirstOrDefault();
    }

    /// <summary>The server's RSA key pair (a key blob file) and its self-signed certificate.</summary>
    static class ServerKey
    {
        static string KeyFile => Path.Combine(StubsHome.Path, "archive-server", "server.key");
        static string CertFile => Path.Combine(StubsHome.Path, "archive-server", "server.cer");

        public static RSACryptoServiceProvider Open()
        {
            if (!File.Exists(KeyFile))
                Create();
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            rsa.ImportCspBlob(File.ReadAllBytes(KeyFile));
            return rsa;
        }

        public static byte[] Certificate()
        {
            if (!File.Exists(CertFile))
                Create();
            return File.ReadAllBytes(CertFile);
        }

        static void Create()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(KeyFile));
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048))
            {
                Mono.Security.X509.X509CertificateBuilder builder = new Mono.Security.X509.X509CertificateBuilder(3)
                {
                    SerialNumber = Guid.NewGuid().ToByteArray(),
                    IssuerName = "CN=Key Archive Server",
                    SubjectName = "CN=Key Archive Server",
                    NotBefore = DateTime.UtcNow.AddDays(-1),
                    NotAfter = DateTime.UtcNow.AddYears(10),
                    SubjectPublicKey = rsa,
                    Hash = "SHA256",
                };
                File.WriteAllBytes(CertFile, builder.Sign(rsa));
                File.WriteAllBytes(KeyFile, rsa.ExportCspBlob(true));
            }
        }
    }
}
