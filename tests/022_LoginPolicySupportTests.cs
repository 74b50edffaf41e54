using System;
using LoginPolicySupport;
using Microsoft.Win32;
using Xunit;

namespace Security.Tests
{
    /// <summary>022's COM methods on the machine registry (a private one under ./test).</summary>
    public class LoginPolicySupportTests : IDisposable
    {
        // Spelled as 022 spells them: Mono's registry keeps a doubled separator as another key
        // in a process's cache.
        const string WinLogon = "SOFTWARE\\\\Microsoft\\\\Windows NT\\\\CurrentVersion\\\\WinLogon";
        const string Cache = "SOFTWARE\\\\Wave Systems Corp.";

        public LoginPolicySupportTests()
        {
            Environment.SetEnvironmentVariable("SECURITY_STUBS_HOME", System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetRandomFileName()));
            Dispose();
        }

        public void Dispose()
        {
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Policies\Wave Systems Corp", false);
            Registry.LocalMachine.DeleteSubKeyTree(WinLogon, false);
            Registry.LocalMachine.DeleteSubKeyTree(Cache, false);
        }

        static object Value(string key, string name)
        {
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(key))
                return k == null ? null : k.GetValue(name);
        }

        [Fact]
        public void EnableSecureLogin_CreatesThePolicyWhenThePoliciesKeyIsMissing()
        {
            LoginPolicies lp = new LoginPolicies();
            Assert.False(lp.SecureLoginEnabled());

            lp.EnableSecureLogin();

            Assert.Equal(1, Value(@"SOFTWARE\Policies\Wave Systems Corp\Common", "SSO_Policy"));
            Assert.True(lp.SecureLoginEnabled());
        }

        [Fact]
        public void PreserveCAD_AfterEnableSecureLogin_DisablesCAD_AndRestoreCADPutsItBack()
        {
            Registry.LocalMachine.CreateSubKey(WinLogon).SetValue("DisableCAD", 0);
            Registry.LocalMachine.CreateSubKey(Cache).Close();
            LoginPolicies lp = new LoginPolicies();
            lp.EnableSecureLogin();

            lp.PreserveCAD();
            Assert.Equal(1, Value(WinLogon, "DisableCAD"));
            Assert.Equal("0", Value(Cache, "DisableCAD").ToString());

            lp.RestoreCAD();
            Assert.Equal(0, Value(WinLogon, "DisableCAD"));
            Assert.Null(Value(Cache, "DisableCAD"));
        }

        [Fact]
        public void PreserveCAD_WithoutSecureLogin_LeavesCADAlone()
        {
            Registry.LocalMachine.CreateSubKey(WinLogon).SetValue("DisableCAD", 0);
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Policies\Wave Systems Corp\Common").SetValue("SSO_Policy", 0);

            new LoginPolicies().PreserveCAD();

            Assert.Equal(0, Value(WinLogon, "DisableCAD"));
        }
    }
}
