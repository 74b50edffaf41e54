using System;
using System.IO;
using ToolkitCustomAction;
using Xunit;

namespace Security.Tests
{
    /// <summary>010's deferred steps as the installer's entry runs them.</summary>
    public class ToolkitCustomActionTests
    {
        static string EmptyFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void Install_WithoutTheLibrary_ReturnsMinusOneAndSetsLastError()
        {
            Global.LibPath = EmptyFolder();
            Global.NoUninstall = false;

            Assert.Equal(-1, PolicyConsoleInstaller.Install());
            Assert.StartsWith("error while installing PolicyConsole: [", PolicyConsoleInstaller.LastError);
        }

        [Fact]
        public void Commit_ReturnsZero()
        {
            Assert.Equal(0, PolicyConsoleInstaller.Commit());
        }

        [Fact]
        public void UninstallAndRollback_WithNoUninstall_ReturnZeroWithoutTheLibrary()
        {
            Global.LibPath = EmptyFolder();
            Global.NoUninstall = true;
            PolicyConsoleInstaller.LastError = "";

            Assert.Equal(0, PolicyConsoleInstaller.Uninstall());
            Assert.Equal(0, PolicyConsoleInstaller.Rollback());
            Assert.Equal("", PolicyConsoleInstaller.LastError);

            Global.NoUninstall = false;
            Assert.Equal(-1, PolicyConsoleInstaller.Uninstall());
            Assert.StartsWith("error while uninstalling PolicyConsole: [", PolicyConsoleInstaller.LastError);
        }
    }
}
