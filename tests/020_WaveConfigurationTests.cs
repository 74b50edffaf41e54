using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Wave.Configuration;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// 020 through its own entry points. The tests' application "Security Tests" gets its own
    /// MACHINE and USER definition files where PolicyAdministrator reads them; the user store is a
    /// temporary XDG_DATA_HOME, the machine store the application's file under CommonAppData.
    /// </summary>
    public class WaveConfigurationTests : IDisposable
    {
        const string App = "Security Tests";
        static readonly string Common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        static readonly string Policies = Path.Combine(Common, "Wave Systems Corp", "Common", "policies");
        static readonly string MachineFolder = Path.Combine(Common, "Wave Systems Corp", App);
        readonly string home = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public WaveConfigurationTests()
        {
            Directory.CreateDirectory(home);
            Environment.SetEnvironmentVariable("SECURITY_STUBS_HOME", home);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
            Directory.CreateDirectory(Policies);
            WriteDefinitions("MACHINE", "Flag", "Count");
            WriteDefinitions("USER", "Flag", "Count", "UserOnly");
        }

        public void Dispose()
        {
            File.Delete(Path.Combine(Policies, "SecurityTests.MACHINE.xml"));
            File.Delete(Path.Combine(Policies, "SecurityTests.USER.xml"));
            if (Directory.Exists(MachineFolder)) Directory.Delete(MachineFolder, true);
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\Policies\Wave Systems Corp\" + App, false);
        }

        static void WriteDefinitions(string cls, params string[] keys)
        {
            string policies = string.Concat(keys.Select(k => string.Format(
                "<POLICY NAME=\"{0}\" WAVETYPE=\"{1}\"><VALUENAME><TYPE>{0}</TYPE></VALUENAME></POLICY>",
                k, k == "Count" ? "INTEGER" : "BOOLEAN")));
            File.WriteAllText(Path.Combine(Policies, "SecurityTests." + cls + ".xml"), string.Format(
                "<DomainRoot><CLASS>{0}</CLASS><CATEGORY NAME=\"Wave Systems Corp\"><CATEGORY NAME=\"{1}\">" +
                "<EXENAME>SecurityTests</EXENAME>{2}</CATEGORY></CATEGORY></DomainRoot>", cls, App, policies));
        }

        static void SetMachine(string key, string value)
        {
            new ComboSettingsManager("Wave Systems Corp", App, "SecurityTests", PolicyManager.Scope.MACHINE)
                .SetValue(key, TypeCode.String, value);
        }

        string UserFile
        {
            get { return Path.Combine(home, "data", "Wave Systems Corp", App, "SecurityTests.exe.config"); }
        }

        [Fact]
        public void SetValue_WritesTheUserFileAsYesNo_AndGetValueReadsItBack()
        {
            new SimplePolicyManager().SetValue(App, "Flag", true);

            Assert.Contains("<add key=\"Flag\" value=\"yes\" />", File.ReadAllText(UserFile));
            Assert.Equal(true, new SimplePolicyManager().GetValue(App, "Flag"));
        }

        [Fact]
        public void MachineValue_WinsOverUserValue_AndIsOverridden()
        {
            SimplePolicyManager spm = new SimplePolicyManager();
            spm.SetValue(App, "Flag", true);
            Assert.False(spm.IsOverridden(App, "Flag"));

            SetMachine("Flag", "no");
            spm = new SimplePolicyManager();

            Assert.Equal(false, spm.GetValue(App, "Flag"));
            Assert.True(spm.IsOverridden(App, "Flag"));
        }

        [Fact]
        public void UserOnlyKey_IsReadThroughTheMergedCollection()
        {
            new SimplePolicyManager().SetValue(App, "UserOnly", true);

            Assert.Equal(true, new SimplePolicyManager().GetValue(App, "UserOnly"));
        }

        [Fact]
        public void UnknownKey_Throws()
        {
            Exception e = Assert.ThrowsAny<Exception>(() => new SimplePolicyManager().GetValue(App, "NoSuchKey"));
            Assert.Equal("Invalid index", e.Message);
        }

        [Fact]
        public void PolicyCollection_ListsValueTypeScopeAndMutability_AndRemoveClearsTheValue()
        {
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(@"Software\Policies\Wave Systems Corp\" + App))
                k.SetValue("Count", 7);
            new SimplePolicyManager().SetValue(App, "Flag", false);

            PolicyCollection both = new PolicyManager().GetPolicyCollection(App, PolicyManager.Scope.BOTH);
            Policy count = both["Count"], flag = both["Flag"];
            Assert.Equal(3, both.Count);
            Assert.Equal(7, count.Value);
            Assert.Equal(PolicyManager.TypeCode.INTEGER, count.Type);
            Assert.Equal(PolicyManager.Scope.MACHINE, count.Scope);
            Assert.False(count.Mutable);
            Assert.Equal(false, flag.Value);
            Assert.Equal(PolicyManager.Scope.USER, flag.Scope);
            Assert.True(flag.Mutable);

            flag.Remove();
            Assert.Null(new SimplePolicyManager().GetValue(App, "Flag"));
        }

        [Fact]
        public void ComboSettingsManager_KeepsUserValuesInTheUsersLocalAppData()
        {
            ComboSettingsManager m = new ComboSettingsManager("Wave Systems Corp", App, "SecurityTests", PolicyManager.Scope.USER);
            m.SetValue("Server", TypeCode.String, "127.0.0.1");

            Wave.Configuration.Type source;
            Assert.Equal("127.0.0.1", m.GetValue("Server", TypeCode.String, out source));
            Assert.Equal(Wave.Configuration.Type.AppDataConfigFile, source);
            Assert.True(m.IsMutable("Server", TypeCode.String));
            Assert.True(File.Exists(UserFile));
        }

        [Fact]
        public void XmlSettingsManager_KeepsCommaListsAndBooleans()
        {
            string file = Path.Combine(home, "x", "app.config");
            XmlSettingsManager m = new XmlSettingsManager(file, true);
            m.AddValues("Hosts", new object[] { "a", "b", "c" });
            m.Replace("Hosts", "b", "B");
            m.RemoveValue("Hosts", "a");
            m.SetValue("Cache", "yes");
            m.SetValue("Odd", "maybe");
            m.AddValue("Hosts", "d,e");
            m.AddValue("Hosts", "d,e");
            m.Save();
            m.AbandonChanges();
            m.SetValue("Cache", "no");

            m = new XmlSettingsManager(file, false);
            Assert.Equal(new object[] { "B", "c", "d,e" }, m.GetValues("Hosts", typeof(string)));
            Assert.Equal(false, m.GetValue("Cache", TypeCode.Boolean));
            Assert.Null(m.GetValue("Odd", TypeCode.Boolean));
            Assert.Throws<ApplicationException>(() => m.Replace("Hosts", "zzz", "y"));
        }

        [Fact]
        public void AppSettingsManager_ReadsTheRunningProgramsMachineFile()
        {
            string file = Path.Combine(Common, "Wave Systems Corp", "Config",
                Path.GetFileName(System.Windows.Forms.Application.ExecutablePath) + ".config");
            Assert.False(File.Exists(file));
            Assert.Null(AppSettingsManager.GetManager());
            try
            {
                File.WriteAllText(file, "<configuration><appSettings><add key=\"Port\" value=\"8443\" /></appSettings></configuration>");
                AppSettingsManager m = AppSettingsManager.GetManager();
                Assert.Equal(8443, m.GetValue("Port", TypeCode.Int32));
                m.AddValue("Cache", true);
                object cache = m.GetValue("Cache", TypeCode.Boolean);
                m.AbandonChanges();
                Assert.Equal(true, cache);
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
