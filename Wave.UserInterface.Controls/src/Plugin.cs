using System;
using System.IO;
using System.Xml;
using Wave.Utilities.IO;

namespace Wave.UserInterface.Controls
{
	/// <summary>
	/// One plugin of the main window: the cabinet "&lt;plugins folder&gt;/&lt;name&gt;.cab" (name "X.scp")
	/// holds the folder "X.scp/" with the plugin's pages and its description "X.scp/plugin.xml":
	/// <code>&lt;plugin identifier="…" title="…" version="1.0.0.0" order="10" container="Web" page="main.htm" type="…"/&gt;</code>
	/// The description is read from the cabinet when the plugin is created, before anything is
	/// unpacked; the pages are unpacked later into <see cref="UnpackFolder"/>. Without a readable
	/// description the identifier stays null.
	/// </summary>
	public class Plugin
	{
		public enum ContainerType { Web, Control }

		private string _path;
		private string _name;
		private string _identifier;
		private string _title;
		private Version _version = new Version(0, 0);
		private int _order;
		private ContainerType _container = ContainerType.Web;
		private string _page = "";
		private string _typeName;
		private bool _excluded;
		private string _orderNumber = "";

		/// <param name="path">The cabinet's path without ".cab".</param>
		/// <param name="name">The cabinet's name without ".cab", also the plugin's folder once unpacked.</param>
		public Plugin(string path, string name)
		{
			_path = path;
			_name = name;
			byte[] description = Cabinet.ReadFile(path + ".cab", name + "/plugin.xml");
			if (description == null)
				return;
			XmlDocument doc = new XmlDocument();
			doc.Load(new MemoryStream(description));
			XmlElement e = doc.DocumentElement;
			_identifier = e.GetAttribute("identifier");
			_title = e.HasAttribute("title") ? e.GetAttribute("title") : _identifier;
			if (e.HasAttribute("version")) _version = new Version(e.GetAttribute("version"));
			if (e.HasAttribute("order")) _order = int.Parse(e.GetAttribute("order"));
			if (e.HasAttribute("container")) _container = (ContainerType)Enum.Parse(typeof(ContainerType), e.GetAttribute("container"), true);
			_page = e.GetAttribute("page");
			_typeName = e.GetAttribute("type");
		}

		/// <summary>Where the main program unpacks the plugins: %APPDATA%/Wave Systems Corp/EMBASSY Security Center/plugins.</summary>
		public static string UnpackFolder
		{
			get { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Wave Systems Corp", "EMBASSY Security Center", "plugins"); }
		}

		public string Path { get { return _path; } }
		public string Name { get { return _name; } }
		public string Identifier { get { return _identifier; } }
		public string Title { get { return _title; } }
		public Version Version { get { return _version; } }
		public int Order { get { return _order; } }
		public ContainerType Container { get { return _container; } }
		/// <summary>For a Control container: the control's type ("Namespace.Type") in the assembly named by the page.</summary>
		public string TypeName { get { return _typeName; } }
		public bool Excluded { get { return _excluded; } set { _excluded = value; } }
		public string OrderNumber { get { return _orderNumber; } set { _orderNumber = value; } }

		/// <summary>The unpacked page (or control assembly): &lt;unpack folder&gt;/X.scp/&lt;page&gt;.</summary>
		public string Url
		{
			get { return System.IO.Path.Combine(UnpackFolder, _name, _page); }
		}
	}
}
