using System;
using System.IO;
using Xunit;

namespace Security.Tests
{
    public class BralazoRepairTests : IDisposable
    {
        readonly string windir = Environment.GetEnvironmentVariable("windir"), programFiles = Environment.GetEnvironmentVariable("ProgramFiles");
        // routines_system reads windir and ProgramFiles once per process, so every test uses this one tree.
        static readonly string Root = Path.Combine(Path.GetTempPath(), "bralazo-" + Guid.NewGuid().ToString("N"));
        static string SystemDir => Path.Combine(Root, "Windows", "System32");
        static string BioApiDir => Path.Combine(Root, "Program Files", "Northwind Security", "Authentication Manager", "BioAPI");

        public BralazoRepairTests()
        {
            // Set here, not in a method that names MainApp: Mono may run its initializers when it compiles that method.
            Environment.SetEnvironmentVariable("windir", Path.Combine(Root, "Windows"));
            Environment.SetEnvironmentVariable("ProgramFiles", Path.Combine(Root, "Program Files"));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("windir", windir);
            Environment.SetEnvironmentVariable("ProgramFiles", programFiles);
        }

        /// <summary>A Windows folder with cmd.exe, the sensor software as the build lays it out, a fresh log.</summary>
        static string LayOut()
        {
            if (Directory.Exists(Root)) Directory.Delete(Root, true);
            Directory.CreateDirectory(SystemDir);
            Directory.CreateDirectory(Path.Combine(Root, "Windows", "System"));
            File.Copy(Path.Combine(AppContext.BaseDirectory, "cmd.exe"), Path.Combine(SystemDir, "cmd.exe"));
            string vendor = Path.Combine(AppContext.BaseDirectory, "Program Files", "Northwind Security", "Authentication Manager", "BioAPI");
            foreach (string file in Directory.GetFiles(vendor, "*", SearchOption.AllDirectories))
            {
                string to = Path.Combine(BioApiDir, file.Substring(vendor.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(file, to);
            }
            bralazo_repair.MainApp.logFilePath = Path.Combine(Root, "log", "repair.log");
            return bralazo_repair.MainApp.logFilePath;
        }

        [Fact]
        public void RepairBacksUpTheModulesAndReinstallsThem()
        {
            string log = LayOut();
            File.WriteAllText(Path.Combine(SystemDir, "bioapi100.dll"), "in use");
            File.WriteAllText(Path.Combine(SystemDir, "bioapi100.dll.bak"), "older");
            string cwd = Environment.CurrentDirectory;

            bralazo_repair.MainApp.Main(new string[0]);

            Assert.Equal("in use", File.ReadAllText(Path.Combine(SystemDir, "bioapi100.dll.bak")));
            Assert.True(File.Exists(Path.Combine(SystemDir, "bioapi100.dll")));
            Assert.True(File.Exists(Path.Combine(SystemDir, "bioapi_mds300.dll")));
            Assert.True(File.Exists(Path.Combine(Root, "Windows", "System", "tfmessbsp.dll")));
            string text = File.ReadAllText(log);
            Assert.Contains("Execution of mds_install.exe succeeded.", text);
            Assert.Contains("1st launch of mod_install.exe for bioapi100 succeeded.", text);
            Assert.Contains("1st launch of mod_install.exe for tfmessbsp succeeded.", text);
            Assert.Equal(cwd, Environment.CurrentDirectory);
        }

        [Fact]
        public void AFailingInstallerIsTriedThreeTimes()
        {
            string log = LayOut();
            Directory.Delete(Path.Combine(BioApiDir, "tfmessbsp"), true);

            bralazo_repair.MainApp.Main(new string[0]);

            string text = File.ReadAllText(log);
            Assert.Contains("1st launch of mod_install.exe for bioapi100 succeeded.", text);
            Assert.Contains("Module tfmessbsp installation failed", text);
            Assert.Contains("Process exit code: 1", text);
            Assert.Contains("1st launch of mod_install.exe for tfmessbsp failed.", text);
            Assert.Contains("2nd launch of mod_install.exe for tfmessbsp failed.", text);
            Assert.Contains("3rd launch of mod_install.exe for tfmessbsp failed.", text);
        }
    }
}
