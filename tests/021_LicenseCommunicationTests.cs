using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using LicenseCommunication;
using Xunit;

namespace Security.Tests
{
    public class LicenseCommunicationTests
    {
        [Fact]
        public void TheLicenceServerRefusesAnEntitlementItDoesNotHold()
        {
            LicenseServer.Server server = LicenseServer.Server.Start("127.0.0.1:0");
            try
            {
                string text;
                ErrorCode code = LicenseHttp.PostLicenseRequest(server.Url, "ENT-42", "DISK_SERIAL_NUM=0badf00d", out text);

                Assert.Equal(ErrorCode.SOAP_ERROR, code);
                Assert.Equal("index : 0\r\nname : EntitlementNotFound\r\narg : ENT-42\r\n", text);
            }
            finally { server.Stop(); }
        }

        // One HTTP exchange with a server that answers the body given; returns the request body it got.
        static string PostTo(string reply, out ErrorCode code, out string text)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task<string> served = Task.Run(() =>
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    NetworkStream stream = client.GetStream();
                    string head = "";
                    while (!head.EndsWith("\r\n\r\n")) head += (char)stream.ReadByte();
                    int length = int.Parse(head.Substring(head.IndexOf("Content-Length:") + 15).Split('\r')[0]);
                    byte[] body = new byte[length];
                    for (int got = 0; got < length; ) got += stream.Read(body, got, length - got);
                    byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-Type: text/xml\r\n\r\n" + reply);
                    stream.Write(answer, 0, answer.Length);
                    return Encoding.ASCII.GetString(body);
                }
            });
            code = LicenseHttp.PostLicenseRequest("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/fulfill", "ENT-7", "HOST-7", out text);
            listener.Stop();
            return served.Result;
        }

        [Fact]
        public void ALicenceTextInTheReplyIsReturnedAndTheRequestIsPlainXml()
        {
            string request = PostTo("<r><licenseText>INCREMENT test 1.0</licenseText></r>", out ErrorCode code, out string text);

            Assert.Equal(ErrorCode.SUCCESS, code);
            Assert.Equal("INCREMENT test 1.0", text);
            Assert.StartsWith("?<?xml", request); // the UTF-8 byte-order mark, after the ASCII encoder
            Assert.Contains("<id xsi:type=\"xsd:string\">ENT-7</id>", request);
            Assert.Contains(">HOST-7</nodelock>", request);
        }

        [Theory]
        [InlineData("<r><licenseText /></r>")]
        [InlineData("<r><licenseText>cut off")]
        public void AReplyWithNoLicenceAndNoErrorIsHandedBackRaw(string reply)
        {
            PostTo(reply, out ErrorCode code, out string text);

            Assert.Equal(ErrorCode.FAILED_TO_LOAD_SOAP_RETURN, code);
            Assert.Equal(reply, text);
        }

        [Fact]
        public void NoServerListeningIsAConnectionFailure()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            ErrorCode code = LicenseHttp.PostLicenseRequest("http://127.0.0.1:" + port + "/", "ENT-1", "HOST-1", out string text);

            Assert.Equal(ErrorCode.FAILED_TO_CONNECT_SERVER, code);
        }
    }
}
