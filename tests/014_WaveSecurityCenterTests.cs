using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using SecurityStubs;
using Wave.SecurityCenter;
using Wave.UserInterface;
using Wave.UserInterface.Controls;
using Xunit;
using Timer = System.Windows.Forms.Timer;

namespace Security.Tests
{
    /// <summary>
    /// The main program: its start up to the licence gate, and the window behind the gate created
    /// directly, on plugin cabinets made here, the TPM stand-in and a fresh per-user folder.
    /// </summary>
    public class EmbassySecurityCenterTests : IDisposable
    {
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        const string TpmId = "EMBASSY Security Center", HomeId = "Home Pages Plugin";

        readonly string home, folder, userFolders = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

        public EmbassySecurityCenterTests()
        {
            home = TestSupport.FreshStubsHome();
            folder = Path.Combine(home, "esc");
            Directory.CreateDirectory(Path.Combine(folder, "plugins"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, "config"));
            typeof(EmbassySecurityCenter).GetField("m_AssemblyPath", Any).SetValue(null, folder);
        }

        public void Dispose() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", userFolders);

        /// <summary>Packs a plugin cabinet plugins/NAME.cab with its description and page.</summary>
        void Plugin(string name, string id, string version, int order, string page = "<p>page of {0}</p>")
        {
            string src = Path.Combine(home, "src");
            Directory.CreateDirectory(Path.Combine(src, name));
            File.WriteAllText(Path.Combine(src, name, "plugin.xml"), string.Format(
                "<plugin identifier=\"{0}\" title=\"{0}\" version=\"{1}\" order=\"{2}\" container=\"Web\" page=\"main.htm\"/>", id, version, order));
            File.WriteAllText(Path.Combine(src, name, "main.htm"), string.Format(page, id));
            Process gcab = Process.Start(new ProcessStartInfo("gcab", string.Format("-c -z \"{0}\" {1}/plugin.xml {1}/main.htm",
                Path.Combine(folder, "plugins", name + ".cab"), name)) { WorkingDirectory = src, UseShellExecute = false });
            gcab.WaitForExit();
        }

        void StandardPlugins()
        {
            Plugin("Home.scp", HomeId, "1.0", 1);
            Plugin("Tpm.scp", TpmId, "1.0", 2, "<a href=\"javascript:window.external.SendMessage('UpdateTPMState')\">refresh</a>");
        }

        static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, Any).GetValue(o);

        /// <summary>Creates the window, runs its message loop, runs the check once it is shown and closes it.</summary>
        static void Show(EmbassySecurityCenter esc, Action<EmbassySecurityCenter, BrowserTabControl> check)
        {
            Exception failure = null;
            Timer timer = new Timer { Interval = 400 };
            DateTime deadline = DateTime.Now.AddMinutes(1);
            timer.Tick += delegate
            {
                // a dialog of the start is still open (a minute at most)
                if (Application.OpenForms.Cast<Form>().Any(f => f != esc && f.Visible) && DateTime.Now < deadline) return;
                timer.Stop();
                try { check(esc, Field<BrowserTabControl>(esc, "browser")); }
                catch (Exception e) { failure = e; }
                esc.Close();
            };
            timer.Start();
            Application.Run(esc);
            timer.Dispose();
            if (failure != null) throw new Exception("check failed", failure);
        }

        static string Ids(BrowserTabControl browser) => string.Join(",", browser.TabPages.Cast<BrowserTabPage>().Select(p => p._identifier));

        static string StatusText(EmbassySecurityCenter esc) =>
            string.Join(" ", Field<StatusIndicator>(esc, "m_statusBar").Panels.Cast<StatusBarPanel>().Select(p => p.Text).Where(t => !string.IsNullOrEmpty(t)));

        [Fact]
        public void StartEndsAtTheLicenceRefusal()
        {
            File.WriteAllText(Path.Combine(home, "eula.txt"), "accepted");

            TestSupport.RunMain(typeof(EmbassySecurityCenter), new string[0]);

            string log = File.ReadAllText(Path.Combine(home, "Quarodor_ESC_Logging.log"));
            Assert.Contains("Main: Calling AuthSupportAccess - Failure", log);
            Assert.DoesNotContain("Before Calling EmbassySecurityCenter", log);
        }

        [Fact]
        public void StartWithoutAcceptedAgreementEndsSilentlyBeforeTheLicence()
        {
            TestSupport.RunMain(typeof(EmbassySecurityCenter), new string[0]);

            Assert.False(File.Exists(Path.Combine(home, "Quarodor_ESC_Logging.log")) &&
                File.ReadAllText(Path.Combine(home, "Quarodor_ESC_Logging.log")).Contains("AuthSupportAccess"));
        }

        [Fact]
        public void HelpShowsTheHelpFileBeforeEveryGate()
        {
            string viewer = Path.Combine(home, "viewer.sh"), shown = Path.Combine(home, "shown.txt");
            File.WriteAllText(viewer, "#!/bin/sh\necho \"$1\" > '" + shown + "'\n");
            Process.Start("chmod", "+x '" + viewer + "'").WaitForExit();
            Environment.SetEnvironmentVariable("MONO_HELP_VIEWER", viewer);
            try
            {
                TestSupport.RunMain(typeof(EmbassySecurityCenter), "/h");
                for (int i = 0; i < 50 && !File.Exists(shown); i++) Thread.Sleep(100);
                Assert.EndsWith("EmbassySecurityCenter.htm", File.ReadAllText(shown).Trim());
            }
            finally { Environment.SetEnvironmentVariable("MONO_HELP_VIEWER", null); }
        }

        [Fact]
        public void WindowHasOneTabPerPluginOpensHomeAndRemovesUnpackedPluginsOnExit()
        {
            StandardPlugins();
            TpmState.Update(s => { s.Owned = true; s.OwnerAuth = TpmState.AuthOf("pw"); });
            string unpacked = Path.Combine(home, "config", "Wave Systems Corp", "EMBASSY Security Center", "plugins");

            EmbassySecurityCenter esc = new EmbassySecurityCenter();
            Show(esc, (f, browser) =>
            {
                Assert.Equal(HomeId + "," + TpmId, Ids(browser));
                Assert.Equal(HomeId, browser.SelectedTab._identifier);
                Assert.True(File.Exists(Path.Combine(unpacked, "Home.scp", "main.htm")));
                Assert.Equal("Security Chip: Enabled Owned", StatusText(f));
            });
            for (int i = 0; i < 50 && !File.Exists(Path.Combine(unpacked, "Tpm.scp", "main.htm")); i++) Thread.Sleep(100);
            Assert.True(File.Exists(Path.Combine(unpacked, "Tpm.scp", "main.htm")));
            esc.RemovePlugins();
            Assert.False(Directory.Exists(unpacked));
        }

        [Fact]
        public void PluginIdSelectsItsTab()
        {
            StandardPlugins();
            Show(new EmbassySecurityCenter(TpmId), (f, browser) => Assert.Equal(TpmId, browser.SelectedTab._identifier));
        }

        [Fact]
        public void PlatformPageIsOpenedWhenTheTpmIsNotOwned()
        {
            Plugin("Tpm.scp", TpmId, "1.0", 2);
            Plugin("Other.scp", "Other", "1.0", 1);
            Show(new EmbassySecurityCenter(), (f, browser) =>
            {
                Assert.Equal(TpmId, browser.SelectedTab._identifier);
                Assert.Equal("Security Chip: Enabled Not owned", StatusText(f));
            });
        }

        [Fact]
        public void DuplicateIdentifierKeepsTheHighestVersion()
        {
            Plugin("Old.scp", "Same", "1.2", 1, "<p>old</p>");
            Plugin("New.scp", "Same", "1.10", 1, "<p>new</p>");
            Plugin("Last.scp", "Same", "1.9", 1, "<p>last</p>");
            Show(new EmbassySecurityCenter(), (f, browser) =>
            {
                Assert.Equal("Same", Ids(browser));
                Assert.Equal(new Version(1, 10), browser.TabPages[0].Plugin.Version);
            });
        }

        [Fact]
        public void ExcludedPluginsGetNoTab()
        {
            StandardPlugins();
            Plugin("Hidden.scp", "Hidden Plugin", "1.0", 3);
            Plugin("Refused.scp", "Refused Plugin", "1.0", 4);
            File.WriteAllText(Path.Combine(home, "pluginmanager.txt"), "Hidden Plugin=hidden\nRefused Plugin=refused\n");
            const string key = @"SOFTWARE\Wave Systems Corp.\EMBASSY Security Center\Plugins\Exclusions";
            Registry.LocalMachine.CreateSubKey(key + @"\home pages plugin").Close();
            try
            {
                Show(new EmbassySecurityCenter(), (f, browser) => Assert.Equal(TpmId, Ids(browser)));
            }
            finally { Registry.LocalMachine.DeleteSubKeyTree(key); }
        }

        [Fact]
        public void StatusBarFollowsTheTpmOnF5AndOnThePageMessage()
        {
            StandardPlugins();
            TpmState.Update(s => { s.Owned = true; s.OwnerAuth = TpmState.AuthOf("pw"); });
            Show(new EmbassySecurityCenter(), (f, browser) =>
            {
                Assert.Equal("Security Chip: Enabled Owned", StatusText(f));
                TpmState.Update(s => s.LockedOut = true);
                Message f5 = Message.Create(IntPtr.Zero, 0x100, (IntPtr)(int)Keys.F5, IntPtr.Zero);
                Assert.False(f.PreFilterMessage(ref f5));
                Assert.Equal("Security Chip: Locked", StatusText(f));

                TpmState.Update(s => { s.LockedOut = false; s.Activated = false; s.OwnedByOs = true; });
                ((HtmlTabPage)browser.FindPageByIdentifier(TpmId)).SendMessage("UpdateTPMState");
                Assert.Equal("Security Chip: Disabled Not managed", StatusText(f));
            });
        }

        [Fact]
        public void PageMessagesSetTheBusyStateAndSelectAPlugin()
        {
            StandardPlugins();
            Show(new EmbassySecurityCenter(), (f, browser) =>
            {
                HtmlTabPage page = (HtmlTabPage)browser.SelectedTab;
                page.SendMessage("PluginStartProcess");
                Assert.False(browser.Enabled);
                Assert.Equal(Cursors.WaitCursor, f.Cursor);
                page.SendMessage("PluginEndProcess");
                Assert.True(browser.Enabled);

                page.SendMessage("pluginId=" + TpmId);
                Assert.Equal(TpmId, browser.SelectedTab._identifier);
                page.SendMessage("pluginId=No such plugin");
                Assert.Equal(TpmId, browser.SelectedTab._identifier);
            });
        }

        [Fact]
        public void ClosingADirtyPageAsksAndNoKeepsTheWindow()
        {
            StandardPlugins();
            string asked = null;
            EmbassySecurityCenter esc = new EmbassySecurityCenter();
            Show(esc, (f, browser) =>
            {
                ((HtmlTabPage)browser.SelectedTab)._dirty = true;
                Timer answer = new Timer { Interval = 300 };
                answer.Tick += delegate
                {
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(b => b != f).ToList())
                    {
                        answer.Stop();
                        asked = box.Text;
                        box.DialogResult = DialogResult.No;
                    }
                };
                answer.Start();
                f.Close();
                answer.Dispose();
                Assert.False(f.IsDisposed);
                ((HtmlTabPage)browser.SelectedTab)._dirty = false;
            });
            Assert.Equal("EMBASSY Security Center", asked);
        }

        [Fact]
        public void BrandedTitleBarReplacesTheImage()
        {
            StandardPlugins();
            using (System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(40, 20))
                bmp.Save(Path.Combine(folder, "MyTitleBar.bmp"), System.Drawing.Imaging.ImageFormat.Bmp);
            Show(new EmbassySecurityCenter(), (f, browser) =>
                Assert.Equal(new System.Drawing.Size(40, 20), Field<PictureBox>(f, "pictureBox1").BackgroundImage.Size));
        }

        [Fact]
        public void SecondStartHandsOverToTheRunningWindow()
        {
            StandardPlugins();
            Assert.True(SingleApplication.Run());
            try
            {
                Show(new EmbassySecurityCenter(), (f, browser) =>
                {
                    bool handedOver = false;
                    Thread second = new Thread(() => handedOver = SingleApplication.Run("EMBASSY Security Center"));
                    second.Start();
                    while (second.IsAlive) Application.DoEvents();
                    Assert.True(handedOver);
                });
            }
            finally { SingleApplication.Exit(); }
        }
        [Fact]
        public void OwnershipIsTakenFromTheOsAtStart()
        {
            StandardPlugins();
            TpmState.Update(s => { s.TakeOwnership(TpmState.AuthOf("os-generated")); s.OwnedByOs = true; });
            string title = null;
            Timer answer = new Timer { Interval = 100 };
            answer.Tick += delegate
            {
                foreach (TPMPasswordDialog dialog in Application.OpenForms.OfType<TPMPasswordDialog>().ToList())
                {
                    title = dialog.Text;
                    foreach (TextBox box in dialog.Controls.OfType<TextBox>()) box.Text = "Owner-Pass1";
                    ((Button)dialog.AcceptButton).PerformClick();
                }
            };
            answer.Start();
            Show(new EmbassySecurityCenter(), (f, browser) => Assert.Equal("Security Chip: Enabled Owned", StatusText(f)));
            answer.Dispose();

            Assert.Equal("EMBASSY Security Center", title);
            TpmState tpm = TpmState.Load();
            Assert.False(tpm.OwnedByOs);
            Assert.Equal(TpmState.AuthOf("Owner-Pass1"), tpm.OwnerAuth);
        }

        [Fact]
        public void AgreementAcceptanceIsKeptPerUser()
        {
            Type settings = typeof(EmbassySecurityCenter).Assembly.GetType("Wave.SecurityCenter.SettingsManager");
            object accepted = Enum.ToObject(settings.GetNestedType("TYPECODE"), 0);
            MethodInfo get = settings.GetMethod("GetValue"), set = settings.GetMethod("SetValue");

            Assert.Equal(false, get.Invoke(Activator.CreateInstance(settings, true), new[] { accepted }));
            set.Invoke(Activator.CreateInstance(settings, true), new object[] { accepted, true, TypeCode.Boolean });

            Assert.Equal(true, get.Invoke(Activator.CreateInstance(settings, true), new[] { accepted }));
            Assert.True(File.Exists(Path.Combine(home, "config", "Northwind Labs", "Embassy Security Center", "EmbassySecurityCenter.exe.config")));
        }
    }
}
