using System;
using System.IO;
using Xunit;

namespace Security.Tests
{
    public class DataFilesUpdateTests
    {
        const string Vault = "Fabrikam Labs/Secure Storage Manager";

        /// <summary>
        /// Runs the program on its shipped list with two local users whose profiles sit side by side
        /// (as C:\Users\NAME), the current user's among them; returns the profiles folder.
        /// </summary>
        static string Run(params string[] currentUserFiles) => RunOn(null, currentUserFiles);

        static string RunOn(string windowsVersion, params string[] currentUserFiles)
        {
            string stubs = ProgramRun.NewStubsHome();
            if (windowsVersion != null)
                File.WriteAllText(Path.Combine(stubs, "winver.txt"), windowsVersion);
            string user = Environment.UserName;
            File.WriteAllText(Path.Combine(stubs, "passwd"), user + ":x:1000:1000::/:/bin/sh\nother:x:1001:1001::/:/bin/sh\n");
            string profiles = Path.Combine(stubs, "Users");
            foreach (string file in currentUserFiles)
            {
                Directory.CreateDirectory(Path.Combine(profiles, user, ".config", Vault));
                File.WriteAllText(Path.Combine(profiles, user, ".config", Vault, file), file);
            }
            Directory.CreateDirectory(Path.Combine(profiles, "other", ".config", Vault));
            File.WriteAllText(Path.Combine(profiles, "other", ".config", Vault, "o.dat"), "o");
            string part = Path.Combine(ProgramRun.OutDir, "..", "013_DataFilesUpdate");
            string output;
            Assert.Equal(0, ProgramRun.Start("DataFilesUpdate", "", part, out output, Path.Combine(profiles, user)));
            return profiles;
        }

        static bool Copied(string profiles, string user, string file) =>
            File.Exists(Path.Combine(profiles, user, ".local", "share", Vault, file));

        [Fact]
        public void CopiesTheListedFilesAndWritesItsLog()
        {
            string profiles = Run("Passwords.xml");
            Assert.True(Copied(profiles, Environment.UserName, "Passwords.xml"));
            string log = File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Fabrikam Labs", "DataFilesUpdate.txt"));
            Assert.Contains("OK! Passwords.xml copied to the target directory.", log);
        }

        [Fact]
        public void OnVistaOnlyTheVistaEntriesRun()
        {
            string profiles = RunOn("6.0.6002", "Passwords.xml", "a.dat");
            Assert.True(Copied(profiles, Environment.UserName, "Passwords.xml"));
            Assert.False(Copied(profiles, Environment.UserName, "a.dat"));
            Assert.False(Copied(profiles, "other", "o.dat"));
        }

        [Fact]
        public void WildcardExpandsInEveryLocalUsersProfile()
        {
            string profiles = Run("a.dat", "b.dat", "c.txt");
            Assert.True(Copied(profiles, Environment.UserName, "a.dat"));
            Assert.True(Copied(profiles, Environment.UserName, "b.dat"));
            Assert.False(Copied(profiles, Environment.UserName, "c.txt"));
            Assert.True(Copied(profiles, "other", "o.dat"));
        }
    }
}
