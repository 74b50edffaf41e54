using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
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
        static string Run(params string[] currentUserFiles) => RunOn(null, null, currentUserFiles);

        /// <summary>A Unix socket's path: a file that exists but that no one can open to read.</summary>
        class SocketPath : EndPoint
        {
            readonly byte[] path;
            public SocketPath(string path) { this.path = Encoding.UTF8.GetBytes(path); }
            public override AddressFamily AddressFamily => AddressFamily.Unix;
            public override SocketAddress Serialize()
            {
                SocketAddress a = new SocketAddress(AddressFamily.Unix, path.Length + 3);
                for (int i = 0; i < path.Length; i++) a[2 + i] = path[i];
                return a;
            }
        }

        /// <summary>prepare gets the current user's profile before the program runs.</summary>
        static string RunOn(string windowsVersion, Action<string> prepare, params string[] currentUserFiles)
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
            prepare?.Invoke(Path.Combine(profiles, user));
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
        public void AFileThatCannotBeCopiedLeavesTheOldOneInPlace()
        {
            string old = null;
            RunOn(null, profile =>
            {
                string source = Path.Combine(profile, ".config", Vault, "Passwords.xml");
                File.Delete(source);
                string shortPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                using (Socket s = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified))
                    s.Bind(new SocketPath(shortPath));
                File.Move(shortPath, source);
                old = Path.Combine(profile, ".local", "share", Vault, "Passwords.xml");
                Directory.CreateDirectory(Path.GetDirectoryName(old));
                File.WriteAllText(old, "old");
            }, "Passwords.xml");
            Assert.Equal("old", File.ReadAllText(old));
        }

        [Fact]
        public void OnVistaOnlyTheVistaEntriesRun()
        {
            string profiles = RunOn("6.0.6002", null, "Passwords.xml", "a.dat");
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
