using System;
using LicenseCommunication;

namespace Examples
{
    // 021: the licence activation UI's part — asks the licence server to fulfil an entitlement.
    public static partial class Commands
    {
        /// <summary>requestlicense SERVER_URL ENTITLEMENT_ID LOCK_ID: prints the result code and the licence or error text.</summary>
        public static int RequestLicense(string[] args)
        {
            string text;
            ErrorCode code = LicenseHttp.PostLicenseRequest(args[0], args[1], args[2], out text);
            Console.WriteLine(code + " (" + (int)code + ")");
            Console.WriteLine(text);
            return code == ErrorCode.SUCCESS ? 0 : 1;
        }
    }
}
