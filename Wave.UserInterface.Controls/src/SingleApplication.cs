using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Wave.UserInterface
{
	/// <summary>
	/// One running instance of a program per user and session (display). The first instance holds a
	/// local socket named after the user, the display and the program (Mono has no named mutex shared between processes; an abstract
	/// socket is released when the process ends); a later start hands over to it by sending the
	/// title of the window to bring forward.
	/// </summary>
	public static class SingleApplication
	{
		private static Socket _listener;
		private static Form _mainForm;

		private static EndPoint Address
		{
			get
			{
				Assembly entry = Assembly.GetEntryAssembly();
				string program = entry == null ? "program" : Path.GetFileNameWithoutExtension(entry.Location);
				return new LocalEndPoint("Wave.SingleApplication." + Environment.UserName + "." +
					Environment.GetEnvironmentVariable("DISPLAY") + "." + program);
			}
		}

		/// <summary>True for the first instance of the program; false when another one runs.</summary>
		public static bool Run()
		{
			if (_listener != null)
				return true;
			Socket socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
			try
			{
				socket.Bind(Address);
				socket.Listen(4);
			}
			catch (SocketException)
			{
				socket.Close();
				return false;
			}
			_listener = socket;
			Thread thread = new Thread(Serve);
			thread.IsBackground = true;
			thread.Start();
			return true;
		}

		/// <summary>Asks the running instance to bring its window titled <paramref name="title"/> forward; true when it did.</summary>
		public static bool Run(string title)
		{
			using (Socket socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified))
			{
				socket.Connect(Address);
				socket.Send(Encoding.UTF8.GetBytes(title));
				socket.Shutdown(SocketShutdown.Send);
				byte[] answer = new byte[1];
				return socket.Receive(answer) == 1 && answer[0] == 1;
			}
		}

		/// <summary>Runs the message loop of the main window.</summary>
		public static void Run(Form mainForm)
		{
			_mainForm = mainForm;
			Application.Run(mainForm);
		}

		/// <summary>Lets a next start become the first instance.</summary>
		public static void Exit()
		{
			Socket listener = _listener;
			_listener = null;
			_mainForm = null;
			if (listener != null)
				listener.Close();
		}

		private static void Serve()
		{
			Socket listener = _listener;
			try
			{
				while (true)
				{
					using (Socket client = listener.Accept())
					{
						MemoryStream request = new MemoryStream();
						byte[] buffer = new byte[256];
						int n;
						while ((n = client.Receive(buffer)) > 0)
							request.Write(buffer, 0, n);
						Form form = FindForm(Encoding.UTF8.GetString(request.ToArray()));
						if (form != null)
							form.BeginInvoke(new MethodInvoker(delegate
							{
								if (form.WindowState == FormWindowState.Minimized)
									form.WindowState = FormWindowState.Normal;
								form.Show();
								form.BringToFront();
								form.Activate();
							}));
						client.Send(new byte[] { (byte)(form != null ? 1 : 0) });
					}
				}
			}
			catch (Exception)
			{
				// The listener was closed by Exit.
			}
		}

		private static Form FindForm(string title)
		{
			Form main = _mainForm;
			if (main != null && main.Text == title && main.IsHandleCreated)
				return main;
			foreach (Form form in Application.OpenForms)
				if (form.Text == title && form.IsHandleCreated)
					return form;
			return null;
		}

		/// <summary>A socket name in Linux's abstract namespace (no file; gone with the process).</summary>
		private class LocalEndPoint : EndPoint
		{
			private byte[] _name;

			public LocalEndPoint(string name)
			{
				_name = Encoding.UTF8.GetBytes(name);
			}

			public override AddressFamily AddressFamily { get { return AddressFamily.Unix; } }

			public override SocketAddress Serialize()
			{
				SocketAddress address = new SocketAddress(AddressFamily.Unix, 3 + _name.Length);
				address[2] = 0;
				for (int i = 0; i < _name.Length; i++)
					address[3 + i] = _name[i];
				return address;
			}

			public override EndPoint Create(SocketAddress address)
			{
				return this;
			}
		}
	}
}
