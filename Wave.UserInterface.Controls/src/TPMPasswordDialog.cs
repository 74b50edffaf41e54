using System;
using System.Drawing;
using System.Windows.Forms;
using ElviRio;

namespace Wave.UserInterface.Controls
{
	/// <summary>
	/// Asks for a new TPM owner password and its confirmation. OK closes the dialog only when both
	/// are the same and the password passes <see cref="TrustedPlatformModule.CheckPasswordComplexity"/>;
	/// otherwise the dialog says why and stays open.
	/// </summary>
	public class TPMPasswordDialog : Form
	{
		private TextBox _newPassword = new TextBox();
		private TextBox _confirmPassword = new TextBox();
		private Label _message = new Label();
		private Button _ok = new Button();
		private Button _cancel = new Button();

		/// <summary>Both callers (the take-ownership program and Wave.ESC.Common) pass false; the code shows no other use of the flag.</summary>
		public TPMPasswordDialog(bool flag)
		{
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			ShowInTaskbar = true;
			StartPosition = FormStartPosition.CenterScreen;
			ClientSize = new Size(380, 170);

			Label newLabel = new Label { Text = "New owner password:", Location = new Point(12, 18), AutoSize = true };
			Label confirmLabel = new Label { Text = "Confirm password:", Location = new Point(12, 52), AutoSize = true };
			_newPassword.SetBounds(160, 15, 205, 20);
			_newPassword.UseSystemPasswordChar = true;
			_confirmPassword.SetBounds(160, 49, 205, 20);
			_confirmPassword.UseSystemPasswordChar = true;
			_message.SetBounds(12, 80, 356, 40);
			_message.ForeColor = Color.DarkRed;
			_ok.Text = "OK";
			_ok.SetBounds(208, 132, 75, 25);
			_ok.Click += new EventHandler(ok_Click);
			_cancel.Text = "Cancel";
			_cancel.SetBounds(290, 132, 75, 25);
			_cancel.DialogResult = DialogResult.Cancel;

			Controls.AddRange(new Control[] { newLabel, _newPassword, confirmLabel, _confirmPassword, _message, _ok, _cancel });
			AcceptButton = _ok;
			CancelButton = _cancel;
		}

		/// <summary>The dialog's caption.</summary>
		public string Title
		{
			set { Text = value; }
		}

		/// <summary>The password entered (and confirmed).</summary>
		public string NewPassword
		{
			get { return _newPassword.Text; }
		}

		private void ok_Click(object sender, EventArgs e)
		{
			if (_newPassword.Text != _confirmPassword.Text)
			{
				_message.Text = "The passwords do not match.";
			}
			else if (!TrustedPlatformModule.Instance.CheckPasswordComplexity(_newPassword.Text))
			{
				_message.Text = "The password does not meet the password requirements (at least "
					+ TrustedPlatformModule.Instance.MinTPMPasswordLength + " characters).";
			}
			else
			{
				DialogResult = DialogResult.OK;
				return;
			}
			_confirmPassword.Text = "";
			_newPassword.Focus();
			_newPassword.SelectAll();
		}
	}
}
