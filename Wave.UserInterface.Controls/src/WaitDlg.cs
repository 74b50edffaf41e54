using System;
using System.Drawing;
using System.Windows.Forms;

namespace Wave.UserInterface.Controls
{
	/// <summary>
	/// A modeless "please wait" window with one line of text, shown while the caller's thread is
	/// busy. At most one is shown; closing when none is shown does nothing.
	/// </summary>
	public class WaitDlg : Form
	{
		private static WaitDlg _current;

		private WaitDlg(string text)
		{
			FormBorderStyle = FormBorderStyle.FixedDialog;
			ControlBox = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterScreen;
			ClientSize = new Size(340, 80);
			Text = "EMBASSY Security Center";
			Controls.Add(new Label { Text = text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
			Cursor = Cursors.WaitCursor;
		}

		/// <summary>Shows the window with the text (replacing one already shown) and paints it at once.</summary>
		public static void ShowCustomDlg(string text)
		{
			CloseDlg();
			_current = new WaitDlg(text);
			_current.Show();
			// The caller blocks next with no message loop running: paint now.
			Application.DoEvents();
			_current.Refresh();
		}

		/// <summary>Closes the window if one is shown.</summary>
		public static void CloseDlg()
		{
			WaitDlg dlg = _current;
			_current = null;
			if (dlg != null)
				dlg.Close();
		}
	}
}
