using System;
using System.Drawing;
using System.Windows.Forms;

namespace Wave.KTM
{
	/// <summary>
	/// A small window showing the progress of an archive or restore run over its keys.
	/// </summary>
	public class ProgressBarFormWrapper : IDisposable
	{
		public enum OperationType
		{
			Restoring,
			Archiving
		}

		private Form form;
		private ProgressBar bar;

		public ProgressBarFormWrapper(OperationType type, string uri, int count)
		{
			form = new Form();
			form.Text = type == OperationType.Archiving ? "Archiving keys" : "Restoring keys";
			form.FormBorderStyle = FormBorderStyle.FixedDialog;
			form.ControlBox = false;
			form.StartPosition = FormStartPosition.CenterScreen;
			form.ClientSize = new Size(360, 70);
			Label label = new Label();
			label.Text = uri;
			label.AutoEllipsis = true;
			label.SetBounds(10, 10, 340, 20);
			bar = new ProgressBar();
			bar.SetBounds(10, 38, 340, 20);
			bar.Maximum = Math.Max(count, 1);
			form.Controls.Add(label);
			form.Controls.Add(bar);
		}

		public void Open()
		{
			form.Show();
			Application.DoEvents();
		}

		public void NextKey()
		{
			if (bar.Value == bar.Maximum)
				bar.Maximum++;
			bar.Value++;
			Application.DoEvents();
		}

		public void Close()
		{
			form.Close();
		}

		public void Dispose()
		{
			form.Dispose();
		}
	}
}
