using System;
using System.Runtime.InteropServices;
using System.Text;

namespace show_msg
{
    /// <summary>
    /// The advapi32 functions that routines_system calls. The output buffers of LookupAccountSid
    /// are StringBuilders, which the marshaler copies back after the call.
    /// </summary>
    static class win_apis
    {
        [DllImport("advapi32.dll", EntryPoint = "ConvertStringSidToSidW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool ConvertStringSidToSid(string StringSid, ref IntPtr Sid);

        [DllImport("advapi32.dll", EntryPoint = "LookupAccountSidW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool LookupAccountSid(string lpSystemName, IntPtr Sid, StringBuilder lpName, ref int cchName, StringBuilder lpReferencedDomainName, ref int cchReferencedDomainName, ref int peUse);

        [DllImport("advapi32.dll", EntryPoint = "ConvertSecurityDescriptorToStringSecurityDescriptorW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool ConvertSecurityDescriptorToStringSecurityDescriptor(byte[] SecurityDescriptor, int RequestedStringSDRevision, int SecurityInformation, ref IntPtr StringSecurityDescriptor, ref int StringSecurityDescriptorLen);

        /// <summary>
        /// SDDL revision 1 of the owner, group and DACL (OWNER_, GROUP_ and DACL_SECURITY_INFORMATION).
        /// </summary>
        public static bool ConvertSDtoStringSD(byte[] SecurityDescriptor, ref IntPtr StringSecurityDescriptor, ref int StringSecurityDescriptorLen)
        {
            return ConvertSecurityDescriptorToStringSecurityDescriptor(SecurityDescriptor, 1, 7, ref StringSecurityDescriptor, ref StringSecurityDescriptorLen);
        }
    }
}
