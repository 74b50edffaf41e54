// 022 LoginPolicySupport: plays the COM client of LoginPolicies (one command per method) and
// prints the registry values the method reads and writes.
using System;
using LoginPolicySupport;
using Microsoft.Win32;

namespace Examples
{
    public static partial class Commands
    {
        public static int PreserveCAD(string[] args) { new LoginPolicies().PreserveCAD(); return LoginState(); }

        public static int RestoreCAD(string[] args) { new LoginPolicies().RestoreCAD(); return LoginState(); }

        public static int SecureLoginEnabled(string[] args)
        {
            bool on = new LoginPolicies().SecureLoginEnabled();
            Console.WriteLine("SecureLoginEnabled: {0}", on);
            return on ? 0 : 1;
        }

        public static int EnableSecureLogin(string[] args) { new LoginPolicies().EnableSecureLogin(); return LoginState(); }

        public static int SetLogonAuthPolicy(string[] args)
        {
            try
            {
                new LoginPolicies().SetLogonAuthPolicy();
            }
            catch (System.Runtime.InteropServices.COMException e)
            {
                Console.WriteLine("SetLogonAuthPolicy: HRESULT 0x{0:X8}: {1}", e.ErrorCode, e.Message);
                return 1;
            }
            return 0;
        }

        static int LoginState()
        {
            Console.WriteLine("HKLM\\SOFTWARE\\Policies\\Wave Systems Corp\\Common SSO_Policy = {0}", LoginValue(@"SOFTWARE\Policies\Wave Systems Corp\Common", "SSO_Policy"));
            Console.WriteLine("HKLM\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\WinLogon DisableCAD = {0}", LoginValue(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\WinLogon", "DisableCAD"));
            Console.WriteLine("HKLM\\SOFTWARE\\Wave Systems Corp. DisableCAD (cache) = {0}", LoginValue(@"SOFTWARE\Wave Systems Corp.", "DisableCAD"));
            return 0;
        }

        static string LoginValue(string key, string name)
        {
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(key))
            {
                object v = k == null ? null : k.GetValue(name);
                return k == null ? "(no key)" : v == null ? "(no value)" : v.ToString();
            }
        }
    }
}
