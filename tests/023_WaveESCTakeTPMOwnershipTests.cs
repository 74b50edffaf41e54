using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using SecurityStubs;
using Wave.UserInterface.Controls;
using Xunit;

namespace Security.Tests
{
    public class WaveESCTakeTPMOwnershipTests
    {
        static readonly Type Program = Type.GetType("Wave.ESC.TakeTPMOwnership.Program, WaveESCTakeTPMOwnership", true);

        /// <summary>
        /// Runs the program: the user types each pair into the password dialog in turn and presses
        /// OK, and closes each message box. Returns the dialog's title per OK, then the box's text.
        /// </summary>
        static List<string> Run(params string[][] entries)
        {
            var seen = new List<string>();
            int entry = 0;
            var timer = new Timer { Interval = 300 };
            timer.Tick += (s, e) =>
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (form is TPMPasswordDialog && entry < entries.Length)
                    {
                        List<TextBox> boxes = form.Controls.OfType<TextBox>().ToList();
                        boxes[0].Text = entries[entry][0];
                        boxes[1].Text = entries[entry++][1];
                        seen.Add(form.Text);
                        ((Button)form.AcceptButton).PerformClick();
                    }
                    else if (!(form is TPMPasswordDialog) && !(form is WaitDlg))
                    {
                        // Mono's message box keeps its text in a field, not in a control.
                        seen.Add((string)form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form));
                        form.Close();
                    }
                }
            };
            timer.Start();
            TestSupport.RunMain(Program);
            timer.Dispose();
            // A refusal calls Application.Exit(): its quit message would end the next test's dialog.
            Application.DoEvents();
            return seen;
        }

        [Fact]
        public void TakesOwnershipWithTheConfirmedPassword()
        {
            TestSupport.FreshStubsHome();

            List<string> seen = Run(new[] { "Owner-Pass1", "Owner-Pass2" }, new[] { "Owner-Pass1", "Owner-Pass1" });

            TpmState tpm = TpmState.Load();
            Assert.True(tpm.Owned);
            Assert.False(tpm.OwnedByOs);
            Assert.Equal(TpmState.AuthOf("Owner-Pass1"), tpm.OwnerAuth);
            Assert.False(tpm.AutoProvisioning);
            Assert.Equal(new[] { "Take Ownership of the Security Chip", "Take Ownership of the Security Chip", "You have taken ownership of the security chip." }, seen);
        }

        [Fact]
        public void ChangesTheOwnerPasswordWhenTheOsOwnsTheTpm()
        {
            TestSupport.FreshStubsHome();
            TpmState os = new TpmState();
            os.TakeOwnership(TpmState.AuthOf("os-generated"));
            os.OwnedByOs = true;
            os.Save();

            List<string> seen = Run(new[] { "Owner-Pass1", "Owner-Pass1" });

            TpmState tpm = TpmState.Load();
            Assert.True(tpm.Owned);
            Assert.False(tpm.OwnedByOs);
            Assert.Equal(TpmState.AuthOf("Owner-Pass1"), tpm.OwnerAuth);
            Assert.Equal("You have taken ownership of the security chip.", seen.Last());
        }

        [Fact]
        public void RefusesAnOwnedTpmAndLogsWhy()
        {
            TestSupport.FreshStubsHome();
            TpmState owned = new TpmState();
            owned.TakeOwnership(TpmState.AuthOf("user-owner"));
            owned.Save();

            List<string> seen = Run(new[] { "Owner-Pass1", "Owner-Pass1" });

            Assert.Empty(seen);
            Assert.Equal(TpmState.AuthOf("user-owner"), TpmState.Load().OwnerAuth);
            // the log folder is fixed when the logger is first used
            string log = ((ElviRio.ComponentLogger)typeof(ElviRio.WLogger).GetField("DSMLogger", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(ElviRio.WLogger.Instance)).GetLogFile();
            Assert.Contains("bIsTPMOwnedEx returned = True - exiting application", File.ReadAllText(log));
        }
    }
}
