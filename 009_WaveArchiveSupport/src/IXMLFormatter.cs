/*
 * Declares the COM contract, with fixed dispatch IDs, for wrapping a file's bytes as Base64 in
 * XML, restoring them, moving Base64 to and from unmanaged buffers, and reading one tag.
 */
using System;
using System.Runtime.InteropServices;

namespace Wave.ArchiveSupport
{
    [Guid("39BF94FF-6ED0-4f2c-966A-18E70ABA9FB1")]
    public interface IXMLFormatter
    {
        [DispId(1)]
        string ConvertToXML(string strFileLocation);

        [DispId(2)]
        bool SaveToBinaryFile(string strXML, string strFileLocation);

        [DispId(3)]
        string ConvertToBase64(IntPtr bytePtr, int nDataSize);

        [DispId(4)]
        int ConvertToBinary(string strBase64, IntPtr bytePtr, ref int nDataSize);

        [DispId(5)]
        string GetTag(string strXML, string strTagName);
    }
}
