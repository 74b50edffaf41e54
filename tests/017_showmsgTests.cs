using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Security.Tests
{
    public class ShowMsgTests
    {
        const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>Runs show_msg with its own stand-in state and log; returns the log's text.</summary>
        static string Run(string accounts, params string[] args)
        {
            string home = Path.Combine(Path.GetTempPath(), "showmsg-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            Environment.SetEnvironmentVariable("SECURITY_STUBS_HOME", home);
            if (accounts != null) File.WriteAllText(Path.Combine(home, "accounts.txt"), accounts + "\n");
            show_msg.MainApp.logFilePath = Path.Combine(home, "log", "install_msg_upgrade.log");
            show_msg.MainApp.runArg = "";
            show_msg.MainApp.Main(args);
            return File.ReadAllText(show_msg.MainApp.logFilePath);
        }

        [Fact]
        public void DeleteRemovesTheRunEntry()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(RunKey))
            {
                key.SetValue("WaveInfraUpgradeMsg", "show_msg.exe -SHOW");
                key.SetValue("ShowMsgTestOther", "x");
            }

            string log = Run(null, "-delete");

            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RunKey, true))
            {
                Assert.Null(key.GetValue("WaveInfraUpgradeMsg"));
                Assert.Equal("x", key.GetValue("ShowMsgTestOther"));
                key.DeleteValue("ShowMsgTestOther");
            }
            Assert.Contains("Run registry entry is deleted for the install_msg utility.", log);
        }

        [Fact]
        public void ShowTellsAUserOutsideTheAdministratorsGroup()
        {
            string caption = null;
            var timer = new Timer { Interval = 300 };
            timer.Tick += (s, e) =>
            {
                foreach (Form form in Application.OpenForms) { caption = form.Text; form.Close(); }
            };
            timer.Start();

            string log = Run(null, "-SHOW");

            timer.Dispose();
            Assert.Equal("Embassy Trust Suite", caption);
            Assert.Contains("An administrator must log on to complete the upgrade.", log);
            Assert.DoesNotContain("is an Administrator", log);
        }

        [Fact]
        public void ShowOnlyLogsForAnAdministrator()
        {
            // The Administrators group (by its SID) is named after a group this user is in.
            var id = Process.Start(new ProcessStartInfo("id", "-gn") { UseShellExecute = false, RedirectStandardOutput = true });
            string group = id.StandardOutput.ReadToEnd().Trim();
            id.WaitForExit();

            string log = Run("S-1-5-32-544 BUILTIN\\" + group, "-SHOW");

            Assert.Contains("The logged on user is an Administrator.", log);
            Assert.DoesNotContain("An administrator must log on", log);
        }

        [Fact]
        public void AnotherArgumentOnlyLogsStartAndEnd()
        {
            string log = Run(null, "-show-delete");

            Assert.Equal(4, log.Split('\n').Length - 1);
            Assert.Contains("*** Logging starts ***", log);
            Assert.Contains("*** Logging ends ***", log);
        }
    }
}
