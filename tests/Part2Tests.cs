extern alias TraceLog;
extern alias AutoEnrollLog;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Wave.ArchiveSupport;
using Xunit;

namespace Security.Tests
{
    public class ArchiveSupportTests
    {
        [Fact]
        public void FileToXmlAndBackGivesTheSameBytes()
        {
            string src = Path.GetTempFileName(), dst = Path.GetTempFileName();
            byte[] data = Enumerable.Range(0, 300).Select(i => (byte)(i * 7)).ToArray();
            File.WriteAllBytes(src, data);
            var formatter = new XMLFormatter();

            string xml = formatter.ConvertToXML(src);

            Assert.Contains("<CVMigrationPackage>", xml);
            Assert.True(formatter.SaveToBinaryFile(xml, dst));
            Assert.Equal(data, File.ReadAllBytes(dst));
            Assert.Equal(Convert.ToBase64String(data), formatter.GetTag(xml, "CVMigrationPackage"));
        }

        [Fact]
        public void ConvertToBinaryReportsTheSizeNeededWhenTheBufferIsTooSmall()
        {
            var formatter = new XMLFormatter();
            IntPtr buffer = Marshal.AllocHGlobal(16);
            try
            {
                string base64 = Convert.ToBase64String(new byte[40]);
                int size = 16;
                Assert.Equal(0, formatter.ConvertToBinary(base64, buffer, ref size));
                Assert.Equal(40, size);
                size = 16;
                Assert.Equal(3, formatter.ConvertToBinary(Convert.ToBase64String(new byte[] { 1, 2, 3 }), buffer, ref size));
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
    }

    public class EventLogWriterTests
    {
        static readonly Type Program = Type.GetType("wtael.Program, wtael");

        [Fact]
        public void WritesAnEntryWithTheGivenSourceTypeAndId()
        {
            string source = "wtael-test-" + Guid.NewGuid().ToString("N").Substring(0, 8);

            TestSupport.RunMain(Program, "-s" + source, "-mHello", "-tWarning", "-i7");

            EventLogEntry entry = new EventLog("Application").Entries.Cast<EventLogEntry>().Last(e => e.Source == source);
            Assert.Equal("Hello", entry.Message);
            Assert.Equal(EventLogEntryType.Warning, entry.EntryType);
            Assert.Equal(7, entry.InstanceId);
        }

        [Fact]
        public void TooFewArgumentsPrintTheUsageAndABadTypeIsRefused()
        {
            Assert.StartsWith("Usage: ", TestSupport.RunMain(Program, "-sApp", "-mHello"));
            Assert.Equal("Invalid type: Fatal", TestSupport.RunMain(Program, "-sApp", "-mHello", "-tFatal", "-i1").Trim());
            Assert.Equal("Invalid id: one", TestSupport.RunMain(Program, "-sApp", "-mHello", "-tError", "-ione").Trim());
        }
    }

    public class TraceLoggerTests
    {
        [Fact]
        public void WritesIndentedLevelFilteredLinesWithTheThreadId()
        {
            var writer = new StringWriter();
            TraceLog::MelteVio.Log.Init(TraceLog::MelteVio.TraceLevel.TL_Warn, writer);
            using (new TraceLog::MelteVio.EnterBlock("Outer"))
            {
                TraceLog::MelteVio.Log.Info("hidden");
                TraceLog::MelteVio.Log.Warn("shown {0}", 1);
            }
            TraceLog::MelteVio.Log.Init(TraceLog::MelteVio.TraceLevel.TL_Junk, Console.Out);

            string[] lines = writer.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Single(lines);
            string tid = TraceLog::MelteVio.PInvoke.GetCurrentThreadId().ToString();
            Assert.Matches(@"^\d\d:\d\d:\d\d\.\d\d\d \[" + tid + @"\]   shown 1$", lines[0]);
        }
    }

    public class AutoEnrollLogTests
    {
        [Fact]
        public void WritesLinesAtAndAboveTheLevelTheRegistryEnables()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Wave Systems Corp.\Common"))
                key.SetValue("CertAutoEnrollmentLogEnabled", (int)AutoEnrollLog::MelteVio.LogLevel.LOG_WARN);
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Wave Systems Corp", "CertAutoEnrollment", "WvAutoEnrollLog.txt");
            long start = File.Exists(file) ? new FileInfo(file).Length : 0;

            AutoEnrollLog::MelteVio.Log.WriteLogEntry(AutoEnrollLog::MelteVio.LogLevel.LOG_INFO, "below the level", 0);
            AutoEnrollLog::MelteVio.Log.WriteLogEntry(AutoEnrollLog::MelteVio.LogLevel.LOG_WARN, "at the level", 5);

            byte[] all = File.ReadAllBytes(file);
            string added = System.Text.Encoding.Unicode.GetString(all, (int)start, all.Length - (int)start);
            Assert.DoesNotContain("below the level", added);
            Assert.Matches(@" W P:\[" + Process.GetCurrentProcess().Id + @"\] T:\[\d+\] Description: at the level Code: 5", added);
        }
    }
}
