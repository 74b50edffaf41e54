using System;
using System.Management;
using System.Runtime.InteropServices;

namespace ElviRio
{
    /// <summary>
    /// Questions about the Windows account and machine that the device-security classes ask.
    /// </summary>
    public static class WindowsController
    {
        private const int LOGON32_LOGON_INTERACTIVE = 2;
        private const int LOGON32_PROVIDER_DEFAULT = 0;
        private const int ERROR_ACCOUNT_RESTRICTION = 1327;

        [DllImport("advapi32.dll", EntryPoint = "LogonUserW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool LogonUser(string userName, string domain, string password, int logonType, int logonProvider, out IntPtr token);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>True when the machine belongs to a domain; DomainName is that domain, else empty.</summary>
        public static bool IsMachinePartOfDomain(out string DomainName)
        {
            DomainName = "";
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_ComputerSystem");
            foreach (ManagementObject computer in searcher.Get())
            {
                if ((bool)computer["PartOfDomain"])
                {
                    DomainName = (string)computer["Domain"];
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True when the current user's account has a password: a logon with the empty password
        /// fails. A blank password that the policy keeps from interactive logon still counts as none.
        /// </summary>
        public static bool IsWindowsPasswordSet()
        {
            IntPtr token;
            if (LogonUser(Environment.UserName, Environment.UserDomainName, "", LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, out token))
            {
                CloseHandle(token);
                return false;
            }
            return Marshal.GetLastWin32Error() != ERROR_ACCOUNT_RESTRICTION;
        }
    }
}
