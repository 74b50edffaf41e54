using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using TPM_Based_Certificate_Viewer;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Seeds the current user's Mono store (the one the viewer reads) with stubs/seed/025-certificates.sh
    /// and removes the files it added afterwards.
    /// </summary>
    public class CertificateSeed : IDisposable
    {
        static readonly string MonoDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono");
        readonly string[] dirs = { Path.Combine(MonoDir, "certs", "My"), Path.Combine(MonoDir, "keypairs") };
        readonly List<string> added, made;
        public readonly Dictionary<string, string> Thumbprints = new Dictionary<string, string>();

        public CertificateSeed()
        {
            var before = dirs.SelectMany(Files).ToList();
            made = dirs.Where(d => !Directory.Exists(d)).ToList();
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "stubs", "seed", "025-certificates.sh");
            using (var sh = Process.Start(new ProcessStartInfo("sh", "\"" + script + "\"") { UseShellExecute = false }))
            {
                sh.WaitForExit();
                Assert.Equal(0, sh.ExitCode);
            }
            added = dirs.SelectMany(Files).Except(before).ToList();
            foreach (string cer in added.Where(f => f.EndsWith(".cer")))
            {
                var cert = new X509Certificate2(cer);
                Thumbprints[cert.GetNameInfo(X509NameType.SimpleName, false)] = cert.Thumbprint;
            }
        }

        static IEnumerable<string> Files(string dir) => Directory.Exists(dir) ? Directory.GetFiles(dir) : new string[0];

        public void Dispose()
        {
            added.ForEach(File.Delete);
            made.Where(d => !Directory.EnumerateFileSystemEntries(d).Any()).ToList().ForEach(Directory.Delete);
        }
    }

    public class TPMBasedCertificateViewerTests : IClassFixture<CertificateSeed>
    {
        readonly CertificateSeed seed;

        public TPMBasedCertificateViewerTests(CertificateSeed seed) { this.seed = seed; }

        List<CertShow> Scan()
        {
            MyStore.CertList.Clear();
            MyStore.GetMyStore();
            return MyStore.CertList.Cast<CertShow>().ToList();
        }

        [Fact]
        public void ViewerListsSeededCertificatesWithProviderAndFlags()
        {
            MyStore.CertList.Clear();
            using (var form = new MyListForm())
            {
                form.Show();
                var rows = form.Controls.OfType<ListView>().Single().Items.Cast<ListViewItem>()
                    .Select(i => i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray())
                    .Where(r => seed.Thumbprints.ContainsValue(r[8])).ToDictionary(r => r[1]);
                Assert.Equal(new[] { "025 Software Key", "025 TPM Key", "025 Unnamed Key", "025 Virtual Smart Card Key" }, rows.Keys.OrderBy(k => k));
                Assert.Equal(new[] { "Current User", "025 TPM Key", "", "Wave TPM Cryptographic Provider", "Yes", "No", "Yes" },
                    rows["025 TPM Key"].Take(7));
                Assert.Equal(new[] { "Microsoft Base Smart Card Crypto Provider", "No", "Yes", "No" },
                    rows["025 Virtual Smart Card Key"].Skip(3).Take(4));
                Assert.Equal(new[] { "Microsoft Enhanced Cryptographic Provider v1.0", "No", "No", "No" },
                    rows["025 Software Key"].Skip(3).Take(4));
                Assert.StartsWith("until ", rows["025 TPM Key"][7]);
                Assert.Equal(seed.Thumbprints["025 TPM Key"], rows["025 TPM Key"][8]);
            }
        }

        [Fact]
        public void AKeyWithNoProviderNamedIsInItsTypesDefaultProvider()
        {
            CertShow cert = Scan().Single(c => c.sha1Print == seed.Thumbprints["025 Unnamed Key"]);
            Assert.Equal("Microsoft Enhanced Cryptographic Provider v1.0", cert.cspName);
        }

        [Fact]
        public void ExpiredCertificateIsLeftOut()
        {
            var found = Scan().Select(c => c.sha1Print).ToList();
            Assert.Contains(seed.Thumbprints["025 Software Key"], found);
            Assert.DoesNotContain(seed.Thumbprints["025 Expired Key"], found);
        }

        [Fact]
        public void CertificateWithoutPrivateKeyIsLeftOut()
        {
            var found = Scan().Select(c => c.sha1Print).ToList();
            Assert.Contains(seed.Thumbprints["025 Software Key"], found);
            Assert.DoesNotContain(seed.Thumbprints["025 Without Key"], found);
        }
    }
}
