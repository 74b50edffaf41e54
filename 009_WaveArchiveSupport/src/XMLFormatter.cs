/*
 * Moves binary data between files, unmanaged memory and Base64 text. ConvertToXML wraps a whole
 * file in a root element whose first child, CVMigrationPackage, holds the Base64 text, which is
 * the layout SaveToBinaryFile expects when it writes the bytes back out. No state is shared
 * between calls. Failures are traced and reported through the return value: null, false, zero or
 * partial text. The exception is ConvertToXML's file read, which sits outside its try block.
 */
using System;
using System.IO;
using System.Xml;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace Wave.ArchiveSupport
{
    [Guid("FC648496-1384-46d9-8580-474776284842")]
    public class XMLFormatter : IXMLFormatter
    {

        /// <summary>
        /// The whole file is read into memory first, and errors from that read reach the caller. If
        /// a write step throws, the text produced so far is returned.
        /// </summary>
        public string ConvertToXML(string strFileLocation)
        {
            byte[] bytes = File.ReadAllBytes(strFileLocation);
            string strBytes = System.Convert.ToBase64String(bytes, Base64FormattingOptions.None);

            StringWriter writer = new StringWriter();
            XmlTextWriter xmlWriter = new XmlTextWriter(writer);

            /*
                 << The desired XML output
                    <?xml version="1.0"?>
                    <MigrationPackageStore>
                        <CVMigrationPackage>
                        Base64 encoded data goes here
                        </CVMigrationPackage>
                    </MigrationPackageStore>
             */
            try
            {
                xmlWriter.WriteStartDocument();
                xmlWriter.Formatting = Formatting.Indented;
                xmlWriter.WriteComment("Fabrikam Local CV Migration Store");

                xmlWriter.WriteStartElement("MigrationPackageStore");

                xmlWriter.WriteStartElement("CVMigrationPackage");
                // WriteRaw skips escaping. Base64 characters need none, and with no line breaks, 3
                // input bytes become exactly 4 characters.
                xmlWriter.WriteRaw(strBytes);
                xmlWriter.WriteEndElement();

                xmlWriter.WriteEndElement();

                xmlWriter.WriteEndDocument();
            }
            catch (Exception ex)
            {
                Trace.WriteLine("*** Exception caught while converting CV bin file to XML; errMSG = " + ex.Message);
            }
            finally
            {
                if (writer != null)
                    writer.Close();
                
                if (xmlWriter != null)
                    xmlWriter.Close();
            }

            return writer.ToString();
        }

        /// <summary>
        /// Returns true only after the file is written, overwriting any existing file. Any other
        /// root element name is accepted, but CVMigrationPackage must be the root's first child
        /// element, or the read throws and false is returned.
        /// </summary>
        public bool SaveToBinaryFile(string strXML, string strFileLocation)
        {
            bool bSuccess = false;

            XmlTextReader reader = null;

            try
            {
                reader = new XmlTextReader(new StringReader(strXML));
                // A document containing a DTD throws here, so it yields false, and no external
                // resources are fetched.
                reader.DtdProcessing = DtdProcessing.Prohibit;
                reader.XmlResolver = null;
                
                // Skips the XML declaration and the comment, then consumes the root's start tag.
                reader.ReadStartElement();

                string strBytes = reader.ReadElementString("CVMigrationPackage");

                // Whitespace inside the Base64 text is ignored, but any other non-Base64 character
                // throws and makes the method return false.
                byte[] bytes = System.Convert.FromBase64String(strBytes);

                File.WriteAllBytes(strFileLocation, bytes);

                bSuccess = true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("*** Exception caught while converting XML data to binary file: errMsg = " + ex.Message);
            }
            finally
            {
                if (reader != null)
                    reader.Close();
            }

            return bSuccess;
        }

        // Use ConvertToBase64() to convert the specified byte sequence into a Base64 string
        //
        public string ConvertToBase64(IntPtr bytePtr, int nDataSize)
        {
            string strBase64;

            try
            {
                byte[] bytes = new byte[nDataSize];
                Marshal.Copy(bytePtr, bytes, 0, nDataSize);

                strBase64 = System.Convert.ToBase64String(bytes, Base64FormattingOptions.None);
            }
            catch (Exception ex)
            {
                strBase64 = null;
                Trace.WriteLine("*** Exception caught inside ConvertToBase64: errMsg = " + ex.Message + " Source = " + ex.Source);
            }

            return strBase64;
        }

        // Use ConvertToBinary() to convert the specified Base64 string into a byte sequence
        // 
        public int ConvertToBinary(string strBase64, IntPtr bytePtr, ref int nDataSize)
        {
            int nBytesCopied = 0;

            try
            {
                byte[] bytes = System.Convert.FromBase64String(strBase64);

                // Check if target buffer is large enough
                //
                if (nDataSize >= bytes.Length)
                {
                    nBytesCopied = bytes.Length;
                    Marshal.Copy(bytes, 0, bytePtr, nBytesCopied);
                }
                else
                {
                    nBytesCopied = 0;
                    nDataSize = bytes.Length;
                }
            }
            catch (Exception ex)
            {
                nBytesCopied = 0;
                Trace.WriteLine("*** Exception caught inside ConvertToBinary: errMsg = " + ex.Message + " Source = " + ex.Source);
            }

            return nBytesCopied;
        }

        /// <summary>
        /// Matches the qualified name, including any prefix, case-sensitively, and stops at the
        /// first match. It returns null when nothing matches. Because MoveToContent lands on the
        /// root and Read then moves past it, naming the root matches only its end tag, giving an
        /// empty string.
        /// </summary>
        public string GetTag(string strXML, string strTagName)
        {
            string strResult = null;

            XmlTextReader reader = null;

            try
            {
                reader = new XmlTextReader(new StringReader(strXML));
                reader.DtdProcessing = DtdProcessing.Prohibit;
                reader.XmlResolver = null;
                reader.MoveToContent();

                while (reader.Read())
                {
                    if (reader.Name == strTagName)
                    {
                        // Returns the markup inside the element, child tags included, not just its
                        // text.
                        strResult = reader.ReadInnerXml();
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                strResult = null;

                Trace.WriteLine("*** Exception caught inside GetTag: errMsg = " + ex.Message + " Source = " + ex.Source);
            }
            finally
            {
                if (reader != null) 
                    reader.Close();
            }

            return strResult;
        }

        private byte[] coTaskPtrToBytes(IntPtr theptr, int thelen)
        {
            byte[] thebytes = new byte[thelen];
            Marshal.Copy(theptr, thebytes, 0, thelen);
            return thebytes;
        }

        /// <summary>
        /// The caller owns the returned CoTask memory and must free it with Marshal.FreeCoTaskMem.
        /// </summary>
        private IntPtr bytesToCoTaskPtr(ref byte[] bytes)
        {
            int len = bytes.Length;
            IntPtr ptr = Marshal.AllocCoTaskMem(len);
            Marshal.Copy(bytes, 0, ptr, len);
            return ptr;
        }
    }
}
