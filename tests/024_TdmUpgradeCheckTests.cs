using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using Xunit;

namespace Security.Tests
{
    /// <summary>Starts a program of out/ under Mono as ./run does; returns its exit code and output.</summary>
    static class ProgramRun
    {
        /// <summary>out/ (the test assemblies themselves run from shadow copies).</summary>
        public static string OutDir => AppDomain.CurrentDomain.BaseDirectory;

        public static int Start(string name, string args, string workDir, out string output, string home = null)
        {
            string outDir = OutDir;
            var psi = new ProcessStartInfo("mono", "--debug \"" + Path.Combine(outDir, name + ".exe") + "\" " + args)
            {
                UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = workDir ?? outDir,
            };
            psi.EnvironmentVariables["SECURITY_STUBS_HOME"] = Environment.GetEnvironmentVariable("SECURITY_STUBS_HOME");
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            psi.EnvironmentVariables["SystemDrive"] = "C:";
            if (home != null)
            {
                psi.EnvironmentVariables["HOME"] = home;
                psi.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
                psi.EnvironmentVariables.Remove("XDG_DATA_HOME");
            }
            using (Process p = Process.Start(psi))
            {
                output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        public static string NewStubsHome()
        {
            string home = Path.Combine(Path.GetTempPath(), "stubs-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(home, "wmi"));
            Environment.SetEnvironmentVariable("SECURITY_STUBS_HOME", home);
            return home;
        }
    }

    public class TdmUpgradeCheckTests
    {
        static int Check(string disks, out string output)
        {
            string home = ProgramRun.NewStubsHome();
            if (disks != null)
                File.WriteAllText(Path.Combine(home, "wmi", "Wave_FDEDiskDrive.xml"), "<disks>" + disks + "</disks>");
            return ProgramRun.Start("TdmUpgradeCheck", "-v", null, out output);
        }

        static string Disk(string layout, bool initialized, string version) =>
            "<disk DeviceID='" + layout + "' DriveLayout='" + layout + "' Initialized='" + initialized.ToString().ToLower() + "'>" +
            "<attribute name='PrebootVersion'>" + version + "</attribute></disk>";

        [Fact]
        public void SystemDriveWithOlderPrebootBlocksTheUpgrade()
        {
            string output;
            Assert.Equal(1, Check(Disk("D:", true, "9.0.0.0") + Disk("C:", true, "4.0.0.511"), out output));
            Assert.Contains("DriveLayout: C:", output);
        }

        [Fact]
        public void VersionFieldsArePackedSixteenBitsEach()
        {
            string output;
            Assert.Equal(0, Check(Disk("C:", true, "4.0.1.0"), out output));
            Assert.Equal(1, Check(Disk("C:", true, "3.65535.65535.65535"), out output));
        }

        [Fact]
        public void VersionWithoutFourFieldsBlocks()
        {
            string output;
            Assert.Equal(1, Check(Disk("C:", true, "4.1.0"), out output));
        }

        [Fact]
        public void UninitialisedDiskOrMissingProviderAllowsTheUpgrade()
        {
            string output;
            Assert.Equal(0, Check(Disk("C:", false, "1.0.0.0"), out output));
            Assert.Equal(0, Check(null, out output));
            Assert.Contains("not installed", output);
        }

        [Fact]
        public void UnknownWmiClassRaisesInvalidClass()
        {
            var e = Assert.Throws<ManagementException>(() => new ManagementObjectSearcher("select * from Win32_NoSuchClass").Get());
            Assert.Equal(ManagementStatus.InvalidClass, e.ErrorCode);
        }
    }
}
