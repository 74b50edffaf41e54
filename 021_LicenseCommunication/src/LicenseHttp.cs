/*
 * Builds a SOAP license-fulfilment request, posts it through a native HTTP function and pulls the
 * license text out of the reply. PostLicenseRequest runs three private stages in order:
 * ComposeSoapRequest fills the template, PostHttpRequest sends it, and RetrieveLicenseText parses
 * the answer. Each stage returns an ErrorCode, and the chain stops at the first one that is not
 * SUCCESS. Each stage catches its own exceptions and turns them into a stage-specific code, so
 * callers get a code and an out string rather than an exception.
 */
using System;
using System.Runtime;


namespace LicenseCommunication
{
    using System.Text;

    using System.Runtime.InteropServices;
    using System.Runtime.CompilerServices;

    /// <summary>
    /// Status codes shared by the native post and by every managed stage; SUCCESS is zero and every
    /// failure is negative, and callers only ever compare against SUCCESS to decide whether to go
    /// on.
    /// </summary>
    public enum ErrorCode
    {
        SUCCESS = 0,
        INVALID_REQUEST_DATA = -1,
        INTERNAL_ERROR = -2,
        RETRY = -4,
        FAILED_TO_CONNECT_SERVER = -5,
        FATAL_ERROR = -6,
        FAILED_TO_LOAD_SOAP_RETURN = -7,
        FAILED_TO_RETRIEVE_LICENSE_TEXT = -8,
        FAILED_TO_POST_SOAP_MESSAGE = -9,
        FAILED_TO_COMPOSE_SOAP_REQUEST = -10,
        SOAP_ERROR = -11
    }

    public class LicenseHttp
    {
        /// <summary>
        /// Native post; npResponseLen and httpResponseContentLen go in as buffer capacities, and
        /// the code afterwards reads npResponseLen as the number of response bytes actually written
        /// into lpResponse.
        /// </summary>
        [DllImport("WSLCCOM.dll")]
        private static extern ErrorCode CSSimpleHttpPost(byte[] lpRequest, int nRequestLen, [MarshalAs(UnmanagedType.LPStr)] String httpRequestContentType, [MarshalAs(UnmanagedType.LPStr)] String szURL, byte[] lpResponse, ref int npResponseLen, StringBuilder httpResponseContentType, ref int httpResponseContentLen);

        /// <summary>
        /// Request skeleton whose first id and nodelock elements are overwritten by
        /// ComposeSoapRequest; the values already in it are replaced on every call.
        /// </summary>
        public static string SoapRequestTemplate
        {
            get
            {
                string soapRequest = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><SOAP-ENV:Envelope xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:SOAP-ENC=\"http://schemas.xmlsoap.org/soap/encoding/\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:tns=\"http://schema.macrovision.com/flexnet/publisher/fulfill/\">\t<SOAP-ENV:Body SOAP-ENV:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\" id=\"_0\">\t\t<tns:fulfillRequest>\t\t\t<nodelock xsi:type=\"xsd:string\">DISK_SERIAL_NUM=dc699f8f</nodelock>\t\t\t<item xsi:type=\"tns:ItemElem\">\t\t\t\t<entitlement xsi:type=\"tns:EntitlementElem\">\t\t\t\t\t<id xsi:type=\"xsd:string\">OR671019-1299003</id>\t\t\t\t</entitlement>\t\t\t</item>\t\t</tns:fulfillRequest>\t</SOAP-ENV:Body></SOAP-ENV:Envelope>";
                return soapRequest;
            }
        }

        /// <summary>
        /// Example of a failed fulfilment reply: licenseText is nil and an error element carries
        /// index, name and arg children, the shape RetrieveLicenseText flattens into text.
        /// </summary>
        public static string SoapErrorSample
        {
            get
            {
                string soapError = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/ xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"><soapenv:Body><fulfillResponse xmlns=\"http://schema.macrovision.com/flexnet/publisher/fulfill/\"><licenseText xsi:nil=\"true\"/><error>\t<index>0</index>\t<name>InvalidHostId</name>\t<arg>DISK_SERIAL_NUM=dc699f8f0</arg></error></fulfillResponse></soapenv:Body></soapenv:Envelope>";
                return soapError;
            }
        }


        /// <summary>
        /// Sends reqstr as ASCII bytes and decodes the reply the same way; the native return code
        /// is passed through unchanged, while any managed exception, such as the DLL failing to
        /// load, becomes FAILED_TO_CONNECT_SERVER.
        /// </summary>
        private static ErrorCode PostHttpRequest(string serverUrl, string reqstr, out string licenseText)
        {
            ErrorCode retCode = ErrorCode.SUCCESS;
            licenseText = "";

            try
            {
                ASCIIEncoding encoding = new ASCIIEncoding();
                byte[] lpRequest = encoding.GetBytes(reqstr);
                string httpRequestContentType = "text/xml; charset=utf-8";
                int nRequestLen = lpRequest.Length;
                // Fixed 131072-byte reply buffer; its length is passed in as the capacity the
                // native side may fill.
                byte[] lpResponse = new byte[1024 * 128]; //128 KByte for response buffer
                int npResponseLen = lpResponse.Length;
                StringBuilder responseContentType = new StringBuilder(1024);
                int httpResponseContentLen = responseContentType.Capacity;
                
                retCode = CSSimpleHttpPost(lpRequest, nRequestLen, httpRequestContentType,
                    serverUrl, lpResponse, ref npResponseLen, responseContentType, ref httpResponseContentLen);

                // Decodes only the first npResponseLen bytes, so the rest of the buffer is not
                // included; it runs whatever the native code returned, and the caller ignores the
                // text unless the code is SUCCESS.
                licenseText = encoding.GetString(lpResponse, 0, npResponseLen);
            }
            catch(Exception e)
            {
                string message = e.Message;
                retCode = ErrorCode.FAILED_TO_CONNECT_SERVER;
            }
            
            return retCode;
        }

        /// <summary>
        /// Loads the template, writes entitlementId and lockId into the first id and nodelock
        /// elements, and serializes the result as indented UTF-8. Any parse or lookup failure
        /// becomes FAILED_TO_COMPOSE_SOAP_REQUEST.
        /// </summary>
        private static ErrorCode ComposeSoapRequest(string serverUrl, string entitlementId, string lockId, out string requestStr)
        {
            ErrorCode retCode = ErrorCode.SUCCESS;
            requestStr = "";

            try
            {
                XmlParser xml = new XmlParser();

                xml.LoadXmlStr(SoapRequestTemplate);

                xml.SetXmlNodeData("id", 0, entitlementId);
                xml.SetXmlNodeData("nodelock", 0, lockId);
                requestStr = xml.GetUTF8Xml();
                // Removes the line breaks the indented writer inserts so the request is one line,
                // then turns NUL characters into spaces and trims the ends.
                requestStr = requestStr.Replace("\r\n", "");
                requestStr = requestStr.Replace('\0', ' ');
                requestStr = requestStr.Trim();


            }
            catch (Exception e)
            {
                string message = e.Message;
                retCode = ErrorCode.FAILED_TO_COMPOSE_SOAP_REQUEST;
            }

            return retCode;
        }

        /// <summary>
        /// Three outcomes: non-empty licenseText gives SUCCESS with that text; an empty one with an
        /// error element gives SOAP_ERROR with the flattened error; any exception, including a
        /// reply with no licenseText element, gives FAILED_TO_LOAD_SOAP_RETURN with the raw reply.
        /// </summary>
        private static ErrorCode RetrieveLicenseText(string licenseSoapRep, out string licenseText)
        {
            ErrorCode retCode = ErrorCode.SUCCESS;
            licenseText = "";

            try
            {
                XmlParser xml = new XmlParser();
                xml.LoadXmlStr(licenseSoapRep);

                licenseText = xml.GetXmlNodeData("licenseText", 0);
                if (licenseText == "")
                {
                    System.Xml.XmlNode errorNode = xml.GetXmlNode("error", 0);
                    string errorDesc = "";
                    if (errorNode != null)
                    {
                        // Each child becomes one "name : text" line ending in CRLF, so a child
                        // <name>X</name> adds "name : X\r\n".
                        for (int i = 0; i < errorNode.ChildNodes.Count; i++)
                        {
                            errorDesc = errorDesc + errorNode.ChildNodes[i].Name + " : " +
                                errorNode.ChildNodes[i].InnerText + "\r\n";
                        }
                       
                        retCode = ErrorCode.SOAP_ERROR;
                        licenseText = errorDesc;
                    }
                    else
                    {
                        retCode = ErrorCode.FAILED_TO_RETRIEVE_LICENSE_TEXT;
                        // Hands back the whole reply so the caller can see what the server sent.
                        licenseText = licenseSoapRep;
                    }
                }
            }
            catch (Exception e)
            {
                string message = e.Message;
                retCode = ErrorCode.FAILED_TO_LOAD_SOAP_RETURN;
                licenseText = licenseSoapRep;
            }

            return retCode;
        }


        /// <summary>
        /// Public entry point; the meaning of licenseText depends on the returned code: license
        /// text on SUCCESS, an error summary on SOAP_ERROR, the raw reply on parse failures, and
        /// empty when composing or posting failed.
        /// </summary>
        public static ErrorCode PostLicenseRequest(string serverUrl, string entitlementId, string lockId, out string licenseText)
        {
            ErrorCode retCode = ErrorCode.SUCCESS;
            licenseText = "";
            try
            {
                string requestStr = "";
                retCode = ComposeSoapRequest(serverUrl, entitlementId, lockId, out requestStr);
                if(retCode == ErrorCode.SUCCESS)
                {
                    string licenseSoapRep = "";
                    retCode = PostHttpRequest(serverUrl, requestStr, out licenseSoapRep);
                    if (retCode == ErrorCode.SUCCESS)
                    {
                        retCode = RetrieveLicenseText(licenseSoapRep, out licenseText);
                    }
                }
            }
            catch (Exception e)
            {
                string message = e.Message;
                // Reached only by exceptions that escape the stages' own handlers.
                retCode = ErrorCode.FATAL_ERROR;
            }


            return retCode;
        }
    }
}
