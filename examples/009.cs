using System;
using System.IO;
using Wave.ArchiveSupport;

namespace Examples
{
    // 009: the COM client's part — a migration package file to the XML wrapper and back.
    public static partial class Commands
    {
        /// <summary>bin2xml FILE [OUT.xml]: wraps a binary file in the XML/Base64 envelope.</summary>
        public static int Bin2Xml(string[] args)
        {
            string xml = new XMLFormatter().ConvertToXML(args[0]);
            if (args.Length > 1) File.WriteAllText(args[1], xml);
            else Console.WriteLine(xml);
            return 0;
        }

        /// <summary>xml2bin FILE.xml OUT: writes the package held in the envelope back as a binary file.</summary>
        public static int Xml2Bin(string[] args)
        {
            bool ok = new XMLFormatter().SaveToBinaryFile(File.ReadAllText(args[0]), args[1]);
            Console.WriteLine(ok ? "written " + new FileInfo(args[1]).Length + " bytes to " + args[1] : "failed");
            return ok ? 0 : 1;
        }
    }
}
