/*
 * A modal dialog that loads license text from an RTF file next to the executable. It reports the
 * user's choice through DialogResult: Yes for agree and No for cancel. Setting DialogResult on a
 * form shown with ShowDialog closes it, so either button ends the dialog. Most layout values come
 * from the form's resource file.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace Wave.SecurityCenter
{
	public class eula : System.Windows.Forms.Form
	{
		private System.Windows.Forms.RichTextBox EulaTextBox;
		private System.Windows.Forms.Button AgreeButton;
		private System.Windows.Forms.Button CancelButton;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public eula()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			string app_path = Application.ExecutablePath;
			string filename;
			string value;
			string countryCode;
			string basefilename = "ESCEULA";
			string filetype = ".rtf";
			string culturestring = System.Threading.Thread.CurrentThread.CurrentCulture.Name;
			countryCode = culturestring.Substring(0,2);			
                filename = basefilename+filetype;

			// "C:\App\EmbassySecurityCenter.exe" becomes "C:\App\ESCEULA.rtf". Replace is
			// case-sensitive, so under any other executable name the path is left unchanged and
			// LoadFile, which expects RTF, receives the executable itself.
			value = app_path.Replace("EmbassySecurityCenter.exe", filename);
			EulaTextBox.LoadFile(value);
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(eula));
			this.EulaTextBox = new System.Windows.Forms.RichTextBox();
			this.AgreeButton = new System.Windows.Forms.Button();
			this.CancelButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// EulaTextBox
			// 
			this.EulaTextBox.AccessibleDescription = resources.GetString("EulaTextBox.AccessibleDescription");
			this.EulaTextBox.AccessibleName = resources.GetString("EulaTextBox.AccessibleName");
			this.EulaTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("EulaTextBox.Anchor")));
			this.EulaTextBox.AutoSize = ((bool)(resources.GetObject("EulaTextBox.AutoSize")));
			this.EulaTextBox.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("EulaTextBox.BackgroundImage")));
			this.EulaTextBox.BulletIndent = ((int)(resources.GetObject("EulaTextBox.BulletIndent")));
			this.EulaTextBox.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("EulaTextBox.Dock")));
			this.EulaTextBox.Enabled = ((bool)(resources.GetObject("EulaTextBox.Enabled")));
			this.EulaTextBox.Font = ((System.Drawing.Font)(resources.GetObject("EulaTextBox.Font")));
			this.EulaTextBox.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("EulaTextBox.ImeMode")));
			this.EulaTextBox.Location = ((System.Drawing.Point)(resources.GetObject("EulaTextBox.Location")));
			this.EulaTextBox.MaxLength = ((int)(resources.GetObject("EulaTextBox.MaxLength")));
			this.EulaTextBox.Multiline = ((bool)(resources.GetObject("EulaTextBox.Multiline")));
			this.EulaTextBox.Name = "EulaTextBox";
			this.EulaTextBox.ReadOnly = true;
			this.EulaTextBox.RightMargin = ((int)(resources.GetObject("EulaTextBox.RightMargin")));
			this.EulaTextBox.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("EulaTextBox.RightToLeft")));
			this.EulaTextBox.ScrollBars = ((System.Windows.Forms.RichTextBoxScrollBars)(resources.GetObject("EulaTextBox.ScrollBars")));
			this.EulaTextBox.Size = ((System.Drawing.Size)(resources.GetObject("EulaTextBox.Size")));
			this.EulaTextBox.TabIndex = ((int)(resources.GetObject("EulaTextBox.TabIndex")));
			this.EulaTextBox.Text = resources.GetString("EulaTextBox.Text");
			this.EulaTextBox.Visible = ((bool)(resources.GetObject("EulaTextBox.Visible")));
			this.EulaTextBox.WordWrap = ((bool)(resources.GetObject("EulaTextBox.WordWrap")));
			this.EulaTextBox.ZoomFactor = ((float)(resources.GetObject("EulaTextBox.ZoomFactor")));
			// 
			// AgreeButton
			// 
			this.AgreeButton.AccessibleDescription = resources.GetString("AgreeButton.AccessibleDescription");
			this.AgreeButton.AccessibleName = resources.GetString("AgreeButton.AccessibleName");
			this.AgreeButton.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("AgreeButton.Anchor")));
			this.AgreeButton.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("AgreeButton.BackgroundImage")));
			this.AgreeButton.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("AgreeButton.Dock")));
			this.AgreeButton.Enabled = ((bool)(resources.GetObject("AgreeButton.Enabled")));
			this.AgreeButton.FlatStyle = ((System.Windows.Forms.FlatStyle)(resources.GetObject("AgreeButton.FlatStyle")));
			this.AgreeButton.Font = ((System.Drawing.Font)(resources.GetObject("AgreeButton.Font")));
			this.AgreeButton.Image = ((System.Drawing.Image)(resources.GetObject("AgreeButton.Image")));
			this.AgreeButton.ImageAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("AgreeButton.ImageAlign")));
			this.AgreeButton.ImageIndex = ((int)(resources.GetObject("AgreeButton.ImageIndex")));
			this.AgreeButton.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("AgreeButton.ImeMode")));
			this.AgreeButton.Location = ((System.Drawing.Point)(resources.GetObject("AgreeButton.Location")));
			this.AgreeButton.Name = "AgreeButton";
			this.AgreeButton.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("AgreeButton.RightToLeft")));
			this.AgreeButton.Size = ((System.Drawing.Size)(resources.GetObject("AgreeButton.Size")));
			this.AgreeButton.TabIndex = ((int)(resources.GetObject("AgreeButton.TabIndex")));
			this.AgreeButton.Text = resources.GetString("AgreeButton.Text");
			this.AgreeButton.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("AgreeButton.TextAlign")));
			this.AgreeButton.Visible = ((bool)(resources.GetObject("AgreeButton.Visible")));
			this.AgreeButton.Click += new System.EventHandler(this.AgreeButton_Click);
			// 
			// CancelButton
			// 
			this.CancelButton.AccessibleDescription = resources.GetString("CancelButton.AccessibleDescription");
			this.CancelButton.AccessibleName = resources.GetString("CancelButton.AccessibleName");
			this.CancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)(resources.GetObject("CancelButton.Anchor")));
			this.CancelButton.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("CancelButton.BackgroundImage")));
			this.CancelButton.Dock = ((System.Windows.Forms.DockStyle)(resources.GetObject("CancelButton.Dock")));
			this.CancelButton.Enabled = ((bool)(resources.GetObject("CancelButton.Enabled")));
			this.CancelButton.FlatStyle = ((System.Windows.Forms.FlatStyle)(resources.GetObject("CancelButton.FlatStyle")));
			this.CancelButton.Font = ((System.Drawing.Font)(resources.GetObject("CancelButton.Font")));
			this.CancelButton.Image = ((System.Drawing.Image)(resources.GetObject("CancelButton.Image")));
			this.CancelButton.ImageAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("CancelButton.ImageAlign")));
			this.CancelButton.ImageIndex = ((int)(resources.GetObject("CancelButton.ImageIndex")));
			this.CancelButton.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("CancelButton.ImeMode")));
			this.CancelButton.Location = ((System.Drawing.Point)(resources.GetObject("CancelButton.Location")));
			this.CancelButton.Name = "CancelButton";
			this.CancelButton.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("CancelButton.RightToLeft")));
			this.CancelButton.Size = ((System.Drawing.Size)(resources.GetObject("CancelButton.Size")));
			this.CancelButton.TabIndex = ((int)(resources.GetObject("CancelButton.TabIndex")));
			this.CancelButton.Text = resources.GetString("CancelButton.Text");
			this.CancelButton.TextAlign = ((System.Drawing.ContentAlignment)(resources.GetObject("CancelButton.TextAlign")));
			this.CancelButton.Visible = ((bool)(resources.GetObject("CancelButton.Visible")));
			this.CancelButton.Click += new System.EventHandler(this.CancelButton_Click);
			// 
			// eula
			// 
			this.AccessibleDescription = resources.GetString("$this.AccessibleDescription");
			this.AccessibleName = resources.GetString("$this.AccessibleName");
			this.AutoScaleBaseSize = ((System.Drawing.Size)(resources.GetObject("$this.AutoScaleBaseSize")));
			this.AutoScroll = ((bool)(resources.GetObject("$this.AutoScroll")));
			this.AutoScrollMargin = ((System.Drawing.Size)(resources.GetObject("$this.AutoScrollMargin")));
			this.AutoScrollMinSize = ((System.Drawing.Size)(resources.GetObject("$this.AutoScrollMinSize")));
			this.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("$this.BackgroundImage")));
			this.ClientSize = ((System.Drawing.Size)(resources.GetObject("$this.ClientSize")));
			this.Controls.Add(this.CancelButton);
			this.Controls.Add(this.AgreeButton);
			this.Controls.Add(this.EulaTextBox);
			this.Enabled = ((bool)(resources.GetObject("$this.Enabled")));
			this.Font = ((System.Drawing.Font)(resources.GetObject("$this.Font")));
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.ImeMode = ((System.Windows.Forms.ImeMode)(resources.GetObject("$this.ImeMode")));
			this.Location = ((System.Drawing.Point)(resources.GetObject("$this.Location")));
			this.MaximizeBox = false;
			this.MaximumSize = ((System.Drawing.Size)(resources.GetObject("$this.MaximumSize")));
			this.MinimizeBox = false;
			this.MinimumSize = ((System.Drawing.Size)(resources.GetObject("$this.MinimumSize")));
			this.Name = "eula";
			this.RightToLeft = ((System.Windows.Forms.RightToLeft)(resources.GetObject("$this.RightToLeft")));
			this.ShowInTaskbar = false;
			this.StartPosition = ((System.Windows.Forms.FormStartPosition)(resources.GetObject("$this.StartPosition")));
			this.Text = resources.GetString("$this.Text");
			this.TopMost = true;
			this.ResumeLayout(false);

		}
		#endregion

		private void CancelButton_Click(object sender, System.EventArgs e)
		{
			this.DialogResult = DialogResult.No;
		}

		private void AgreeButton_Click(object sender, System.EventArgs e)
		{
			this.DialogResult = DialogResult.Yes;
		}

	}
}
