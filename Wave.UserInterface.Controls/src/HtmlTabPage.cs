using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Resources;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Wave.UserInterface.Controls
{
	/// <summary>
	/// A page showing a plugin's HTML page. Mono has no browser engine, so the page has its own
	/// simple viewer: text, headings, links and text fields, in reading order. A page's script talks
	/// to the window through <c>window.external.SendMessage('…')</c> in a link's href or a button's
	/// onclick; the viewer sends those messages on (<see cref="BrowserTabControl.PageSentMessage"/>).
	/// Editing a field of the page makes it dirty until the next navigation.
	/// </summary>
	[ComVisible(true)]
	public class HtmlTabPage : BrowserTabPage
	{
		/// <summary>The page was changed without being saved.</summary>
		public bool _dirty;

		private ResourceManager _resources;
		private FlowLayoutPanel _view = new FlowLayoutPanel();
		private string _shownUrl;

		private static readonly Regex Hidden = new Regex(@"<(script|style|head)\b.*?</\1\s*>|<!--.*?-->", RegexOptions.IgnoreCase | RegexOptions.Singleline);
		private static readonly Regex Tokens = new Regex(
			@"<a\b(?<attrs>[^>]*)>(?<inner>.*?)</a\s*>|<(?<input>input|button)\b(?<attrs>[^>]*)>(?:(?<inner>.*?)</button\s*>)?|<(?<close>/?)(?<block>p|div|br|h[1-6]|li|tr|table|ul|ol)\b[^>]*>|<[^>]*>|(?<text>[^<]+)",
			RegexOptions.IgnoreCase | RegexOptions.Singleline);
		private static readonly Regex Attr = new Regex(@"(?<name>[\w-]+)\s*=\s*(?:""(?<v>[^""]*)""|'(?<v>[^']*)'|(?<v>[^\s>]+))", RegexOptions.Singleline);
		private static readonly Regex Message = new Regex(@"external\.SendMessage\(\s*['""](?<m>[^'""]*)['""]\s*\)");

		public HtmlTabPage(Plugin plugin, ResourceManager resources) : base(plugin)
		{
			_resources = resources;
			_view.Dock = DockStyle.Fill;
			_view.AutoScroll = true;
			_view.BackColor = Color.White;
			_view.Padding = new Padding(8);
			Controls.Add(_view);
		}

		/// <summary>Shows the page at <paramref name="url"/>; the same page again only when <paramref name="refresh"/> is set.</summary>
		public void Navigate(string url, bool refresh)
		{
			if (url == _shownUrl && !refresh)
				return;
			_shownUrl = url;
			_dirty = false;
			_view.SuspendLayout();
			_view.Controls.Clear();
			if (File.Exists(url))
				Render(File.ReadAllText(url));
			_view.ResumeLayout();
		}

		/// <summary>Called by the page's script (window.external): hands the message to the window.</summary>
		public void SendMessage(string message)
		{
			if (Owner != null)
				Owner.RaisePageSentMessage(message);
		}

		protected internal override void OnSelected()
		{
			if (IsUnzipped && _shownUrl == null)
				Navigate(Url, false);
		}

		private void Render(string html)
		{
			bool heading = false;
			foreach (Match m in Tokens.Matches(Hidden.Replace(html, "")))
			{
				Control added = null;
				if (m.Groups["text"].Success)
				{
					string text = Regex.Replace(WebUtility.HtmlDecode(m.Value), @"\s+", " ").Trim();
					if (text.Length > 0)
						added = Words(text, heading);
				}
				else if (m.Groups["block"].Success)
				{
					heading = m.Groups["close"].Value == "" && m.Groups["block"].Value.StartsWith("h", StringComparison.OrdinalIgnoreCase)
						&& m.Groups["block"].Value.Length == 2;
					Break();
				}
				else if (m.Groups["input"].Success)
					added = Input(Attributes(m.Groups["attrs"].Value), m.Groups["inner"].Value);
				else if (m.Value.StartsWith("<a", StringComparison.OrdinalIgnoreCase))
					added = Link(Attributes(m.Groups["attrs"].Value), m.Groups["inner"].Value);
				if (added != null)
					_view.Controls.Add(added);
			}
		}

		private Control Words(string text, bool heading)
		{
			Label label = new Label();
			label.AutoSize = true;
			label.Text = text;
			label.MaximumSize = new Size(Math.Max(200, Width - 40), 0);
			if (heading)
				label.Font = new Font(Font.FontFamily, Font.Size * 1.4f, FontStyle.Bold);
			return label;
		}

		private Control Link(System.Collections.Generic.Dictionary<string, string> attrs, string inner)
		{
			string href;
			attrs.TryGetValue("href", out href);
			LinkLabel link = new LinkLabel();
			link.AutoSize = true;
			link.Text = Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(inner, "<[^>]*>", "")), @"\s+", " ").Trim();
			link.LinkClicked += delegate { Follow(href ?? ""); };
			return link;
		}

		private Control Input(System.Collections.Generic.Dictionary<string, string> attrs, string inner)
		{
			string type, value, onclick;
			attrs.TryGetValue("type", out type);
			attrs.TryGetValue("value", out value);
			attrs.TryGetValue("onclick", out onclick);
			type = (type ?? "text").ToLowerInvariant();
			if (type == "text" || type == "password")
			{
				TextBox box = new TextBox();
				box.Width = 200;
				box.Text = WebUtility.HtmlDecode(value ?? "");
				box.UseSystemPasswordChar = type == "password";
				box.TextChanged += delegate { _dirty = true; };
				return box;
			}
			if (type == "hidden")
				return null;
			Button button = new Button();
			button.AutoSize = true;
			button.Text = WebUtility.HtmlDecode(value ?? Regex.Replace(inner ?? "", "<[^>]*>", "")).Trim();
			button.Click += delegate { Follow(onclick ?? ""); };
			return button;
		}

		/// <summary>A script call sends its message; a link to another page of the plugin shows it.</summary>
		private void Follow(string target)
		{
			Match message = Message.Match(target);
			if (message.Success)
				SendMessage(message.Groups["m"].Value);
			else if (target.Length > 0 && !target.StartsWith("#") && !target.Contains(":") && _shownUrl != null)
				Navigate(Path.Combine(Path.GetDirectoryName(_shownUrl), target.Replace('\\', '/')), false);
		}

		private void Break()
		{
			if (_view.Controls.Count > 0)
				_view.SetFlowBreak(_view.Controls[_view.Controls.Count - 1], true);
		}

		private static System.Collections.Generic.Dictionary<string, string> Attributes(string attrs)
		{
			System.Collections.Generic.Dictionary<string, string> result = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			foreach (Match m in Attr.Matches(attrs))
				result[m.Groups["name"].Value] = m.Groups["v"].Value;
			return result;
		}
	}
}
