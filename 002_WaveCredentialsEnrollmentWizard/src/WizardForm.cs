using System;
using System.Drawing;
using System.Windows.Forms;

namespace Wave.CredentialsEnrollmentWizard
{
    /// <summary>
    /// The Credentials Enrollment Wizard: a welcome page (sensor check, the current user and what to do),
    /// a passphrase page and a result page. Every change of the sensor's store runs in a transaction
    /// that is committed only when the change was made and the new passphrase verifies.
    /// </summary>
    internal class WizardForm : Form
    {
        private enum Action { Enroll, Verify, Change, Delete }

        // Kept as given; no licence is checked here and the key unlocks nothing.
        private readonly string licenseKey;
        private readonly IEnroller enroller = new BralazoManager();
        private readonly string username = Environment.UserName;
        private readonly string domain = Environment.UserDomainName;

        private readonly Label titleLabel = new Label();
        private readonly Panel welcomePage = new Panel(), passphrasePage = new Panel(), finishPage = new Panel();
        private readonly Label stateLabel = new Label(), resultLabel = new Label();
        private readonly RadioButton enrollOption = new RadioButton(), verifyOption = new RadioButton(),
            changeOption = new RadioButton(), deleteOption = new RadioButton();
        private readonly Label currentLabel = new Label(), newLabel = new Label(), confirmLabel = new Label();
        private readonly TextBox currentBox = new TextBox(), newBox = new TextBox(), confirmBox = new TextBox();
        private readonly Button generateButton = new Button(), backButton = new Button(),
            nextButton = new Button(), cancelButton = new Button();
        private Panel page;

        public WizardForm(string licenseKey)
        {
            this.licenseKey = licenseKey;

            Text = "Credentials Enrollment Wizard";
            ClientSize = new Size(480, 320);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;

            titleLabel.SetBounds(16, 12, 448, 28);
            titleLabel.Font = new Font(Font.FontFamily, 12, FontStyle.Bold);
            Controls.Add(titleLabel);

            foreach (Panel p in new[] { welcomePage, passphrasePage, finishPage })
            {
                p.SetBounds(16, 48, 448, 216);
                p.Visible = false;
                Controls.Add(p);
            }

            stateLabel.SetBounds(0, 0, 448, 60);
            welcomePage.Controls.Add(stateLabel);
            int y = 70;
            foreach (RadioButton option in new[] { enrollOption, verifyOption, changeOption, deleteOption })
            {
                option.SetBounds(8, y, 400, 24);
                welcomePage.Controls.Add(option);
                y += 30;
            }
            enrollOption.Text = "Enroll me with a passphrase";
            verifyOption.Text = "Verify my passphrase";
            changeOption.Text = "Change my passphrase";
            deleteOption.Text = "Delete my enrollment";

            y = 0;
            foreach (Label label in new[] { currentLabel, newLabel, confirmLabel })
            {
                label.SetBounds(0, y + 3, 150, 20);
                passphrasePage.Controls.Add(label);
                y += 36;
            }
            currentLabel.Text = "Current passphrase:";
            newLabel.Text = "New passphrase:";
            confirmLabel.Text = "Confirm passphrase:";
            y = 0;
            foreach (TextBox box in new[] { currentBox, newBox, confirmBox })
            {
                box.SetBounds(156, y, 220, 24);
                box.UseSystemPasswordChar = true;
                passphrasePage.Controls.Add(box);
                y += 36;
            }
            generateButton.SetBounds(156, 110, 220, 28);
            generateButton.Text = "Generate a passphrase";
            generateButton.Click += delegate
            {
                newBox.Text = confirmBox.Text = Utils.GenPPhraseString();
                newBox.UseSystemPasswordChar = false;
            };
            passphrasePage.Controls.Add(generateButton);

            resultLabel.SetBounds(0, 0, 448, 120);
            finishPage.Controls.Add(resultLabel);

            backButton.SetBounds(216, 280, 80, 28);
            backButton.Text = "< Back";
            backButton.Click += delegate { ShowWelcome(); };
            nextButton.SetBounds(300, 280, 80, 28);
            nextButton.Click += delegate { Next(); };
            cancelButton.SetBounds(384, 280, 80, 28);
            cancelButton.Text = "Cancel";
            cancelButton.Click += delegate { Close(); };
            Controls.AddRange(new Control[] { backButton, nextButton, cancelButton });
            AcceptButton = nextButton;
            CancelButton = cancelButton;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            try
            {
                if (!enroller.IsSensorWorking())
                    throw new SensorNotFoundException();
                ShowWelcome();
            }
            catch (SensorNotFoundException ex)
            {
                Fail(ex);
            }
        }

        private void Fail(SensorNotFoundException ex)
        {
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            BeginInvoke(new MethodInvoker(Close));
        }

        private void ShowPage(Panel next, string title, string nextText)
        {
            if (page != null)
                page.Visible = false;
            page = next;
            page.Visible = true;
            titleLabel.Text = title;
            nextButton.Text = nextText;
            backButton.Enabled = page != welcomePage;
        }

        private void ShowWelcome()
        {
            bool enrolled = enroller.IsUserEnrolled(username, domain);
            stateLabel.Text = "Welcome. This wizard enrolls your Windows credentials in the fingerprint sensor.\n\n"
                + "User: " + domain + "\\" + username + (enrolled ? " (enrolled)" : " (not enrolled)");
            enrollOption.Enabled = !enrolled;
            verifyOption.Enabled = changeOption.Enabled = deleteOption.Enabled = enrolled;
            (enrolled ? verifyOption : enrollOption).Checked = true;
            ShowPage(welcomePage, "Welcome", "Next >");
        }

        private Action Chosen
        {
            get
            {
                return enrollOption.Checked ? Action.Enroll : verifyOption.Checked ? Action.Verify
                    : changeOption.Checked ? Action.Change : Action.Delete;
            }
        }

        private void ShowPassphrase()
        {
            Action action = Chosen;
            bool current = action != Action.Enroll, fresh = action == Action.Enroll || action == Action.Change;
            currentLabel.Visible = currentBox.Visible = current;
            newLabel.Visible = newBox.Visible = confirmLabel.Visible = confirmBox.Visible = generateButton.Visible = fresh;
            currentBox.Text = newBox.Text = confirmBox.Text = "";
            newBox.UseSystemPasswordChar = true;
            ShowPage(passphrasePage, action == Action.Enroll ? "Choose a passphrase"
                : "Enter your passphrase", action == Action.Verify ? "Verify" : action.ToString());
        }

        private void Next()
        {
            try
            {
                if (page == welcomePage)
                    ShowPassphrase();
                else if (page == passphrasePage)
                {
                    string result = Perform(Chosen);
                    if (result != null)
                    {
                        resultLabel.Text = result;
                        ShowPage(finishPage, "Completed", "Finish");
                    }
                }
                else
                    Close();
            }
            catch (SensorNotFoundException ex)
            {
                Fail(ex);
            }
        }

        /// <summary>
        /// Carries out the chosen action; returns the result to show, or null to stay on the page.
        /// </summary>
        private string Perform(Action action)
        {
            bool matchedFP;
            if (action != Action.Enroll && !enroller.VerifyPassphrase(username, domain, currentBox.Text, out matchedFP))
                return "The passphrase is not correct.";
            if (action == Action.Verify)
                return "The passphrase is correct.";

            string passphrase = newBox.Text;
            if (action != Action.Delete)
            {
                string problem = passphrase.Length == 0 ? "Please enter a passphrase."
                    : passphrase != confirmBox.Text ? "The passphrases do not match."
                    : !Utils.CheckNoNullVals(passphrase) ? "This passphrase cannot be used. Please choose another one." : null;
                if (problem != null)
                {
                    MessageBox.Show(this, problem, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return null;
                }
            }

            if (!enroller.BeginTransaction())
                return "The sensor could not begin a transaction.";
            bool done = false;
            try
            {
                if (action == Action.Enroll)
                    done = enroller.EnrollUser(username, domain, passphrase) && enroller.VerifyPassphrase(username, domain, passphrase);
                else if (action == Action.Change)
                    done = enroller.ChangePassphrase(username, domain, passphrase) && enroller.VerifyPassphrase(username, domain, passphrase);
                else
                    done = enroller.DeleteUser(username, domain);
            }
            finally
            {
                if (done)
                    done = enroller.CommitTransaction();
                else
                    enroller.AbortTransaction();
            }

            if (!done)
                return action + " failed; nothing was changed"
                    + (action == Action.Enroll ? " (sensor status: " + enroller.GetEnrollStatus() + ")." : ".");
            return action == Action.Enroll ? "You are enrolled. Your passphrase has been verified."
                : action == Action.Change ? "Your passphrase has been changed and verified."
                : "Your enrollment has been deleted.";
        }
    }
}
