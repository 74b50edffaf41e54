using System;
using System.Collections;
using System.Drawing;
using System.Resources;
using System.Windows.Forms;

namespace Wave.UserInterface.Controls
{
	/// <summary>
	/// A browser of plugin pages: a strip of tab buttons (left, right, top or bottom) beside the page
	/// area, where the selected page is shown. Pages pass the messages of their content on through
	/// <see cref="PageSentMessage"/>.
	/// </summary>
	public class BrowserTabControl : Panel
	{
		public enum Positions { Left, Right, Top, Bottom }

		public delegate void PageSentMessageHandler(BrowserTabControl sender, string message);

		/// <summary>A page's content sent a message (e.g. "PluginStartProcess", "pluginId=&lt;id&gt;").</summary>
		public event PageSentMessageHandler PageSentMessage;
		/// <summary>Another page was selected.</summary>
		public event EventHandler SelectionChanged;

		private const int StripWidth = 150;
		private const int ButtonHeight = 30;

		private ResourceManager _resources;
		private FlowLayoutPanel _strip = new FlowLayoutPanel();
		private Panel _pageArea = new Panel();
		private BrowserTabPageCollection _pages;
		private BrowserTabPage _selected;
		private Positions _orientation = Positions.Left;
		private Color _buttonActiveColor = Color.White, _buttonInactiveColor = Color.White;
		private Color _textColor = Color.Black, _textInactiveColor = Color.Gray;
		private bool _idePixelArea;

		public BrowserTabControl(ResourceManager resources)
		{
			_resources = resources;
			_pages = new BrowserTabPageCollection(this);
			_strip.WrapContents = false;
			_strip.AutoScroll = true;
			_pageArea.Dock = DockStyle.Fill;
			_pageArea.BackColor = Color.White;
			Controls.Add(_pageArea);
			Controls.Add(_strip);
			LayoutStrip();
		}

		public BrowserTabPageCollection TabPages { get { return _pages; } }
		public BrowserTabPage SelectedTab { get { return _selected; } }
		/// <summary>The resources the owner handed over (pages show its strings).</summary>
		public ResourceManager Resources { get { return _resources; } }

		public Positions Orientation
		{
			get { return _orientation; }
			set { _orientation = value; LayoutStrip(); }
		}
		public Color ButtonActiveColor { get { return _buttonActiveColor; } set { _buttonActiveColor = value; PaintButtons(); } }
		public Color ButtonInactiveColor { get { return _buttonInactiveColor; } set { _buttonInactiveColor = value; PaintButtons(); } }
		public Color TextColor { get { return _textColor; } set { _textColor = value; PaintButtons(); } }
		public Color TextInactiveColor { get { return _textInactiveColor; } set { _textInactiveColor = value; PaintButtons(); } }
		/// <summary>Draws a one-pixel frame around the page area.</summary>
		public bool IDEPixelArea
		{
			get { return _idePixelArea; }
			set { _idePixelArea = value; _pageArea.BorderStyle = value ? BorderStyle.FixedSingle : BorderStyle.None; }
		}

		/// <summary>Selects <paramref name="page"/>: its button becomes the active one and the page is shown.</summary>
		public void MovePageSelection(BrowserTabPage page)
		{
			if (page == null || !_pages.Contains(page))
				return;
			_selected = page;
			foreach (BrowserTabPage p in _pages)
				p.Visible = p == page;
			PaintButtons();
			page.OnSelected();
			if (SelectionChanged != null)
				SelectionChanged(this, EventArgs.Empty);
		}

		/// <summary>The page of the plugin with this identifier, or null.</summary>
		public BrowserTabPage FindPageByIdentifier(string identifier)
		{
			foreach (BrowserTabPage page in _pages)
				if (page._identifier == identifier)
					return page;
			return null;
		}

		internal void RaisePageSentMessage(string message)
		{
			if (PageSentMessage != null)
				PageSentMessage(this, message);
		}

		internal void PageAdded(BrowserTabPage page)
		{
			page.Owner = this;
			page.Dock = DockStyle.Fill;
			page.Visible = false;
			_pageArea.Controls.Add(page);
			Button button = new Button();
			button.FlatStyle = FlatStyle.Flat;
			button.Text = page.Text;
			button.Tag = page;
			button.TextAlign = ContentAlignment.MiddleLeft;
			button.Click += delegate { MovePageSelection(page); };
			page.Button = button;
			_strip.Controls.Add(button);
			LayoutStrip();
			if (_selected == null)
				MovePageSelection(page);
			else
				PaintButtons();
		}

		private void LayoutStrip()
		{
			bool vertical = _orientation == Positions.Left || _orientation == Positions.Right;
			_strip.Dock = _orientation == Positions.Left ? DockStyle.Left : _orientation == Positions.Right ? DockStyle.Right
				: _orientation == Positions.Top ? DockStyle.Top : DockStyle.Bottom;
			_strip.FlowDirection = vertical ? FlowDirection.TopDown : FlowDirection.LeftToRight;
			if (vertical) _strip.Width = StripWidth; else _strip.Height = ButtonHeight + 6;
			foreach (Control button in _strip.Controls)
				button.Size = new Size(vertical ? StripWidth - 6 : StripWidth * 2 / 3, ButtonHeight);
		}

		private void PaintButtons()
		{
			foreach (BrowserTabPage page in _pages)
			{
				bool active = page == _selected;
				page.Button.BackColor = active ? _buttonActiveColor : BackColor;
				page.Button.ForeColor = active ? _textColor : _textInactiveColor;
				page.Button.FlatAppearance.BorderColor = active ? _buttonActiveColor : _buttonInactiveColor;
			}
		}

		protected override void OnBackColorChanged(EventArgs e)
		{
			base.OnBackColorChanged(e);
			_strip.BackColor = BackColor;
			PaintButtons();
		}
	}

	/// <summary>The pages of a <see cref="BrowserTabControl"/>, in the order added.</summary>
	public class BrowserTabPageCollection : CollectionBase
	{
		private BrowserTabControl _owner;

		internal BrowserTabPageCollection(BrowserTabControl owner)
		{
			_owner = owner;
		}

		public BrowserTabPage this[int index] { get { return (BrowserTabPage)List[index]; } }

		public int Add(BrowserTabPage page)
		{
			int index = List.Add(page);
			_owner.PageAdded(page);
			return index;
		}

		public bool Contains(BrowserTabPage page)
		{
			return List.Contains(page);
		}
	}
}
