/*
 * Shows a fading splash form on its own STA background thread, with a progress bar paced by
 * timings saved from the previous launch. ShowSplashScreen starts the thread and blocks until the
 * form's window exists. Other threads then call SetStatus or SetReferencePoint, which record
 * status text and marshal a checkpoint onto the form's thread. Each checkpoint logs its elapsed
 * time and moves the bar's target to the fraction saved for the next checkpoint, while timer ticks
 * fade the form and advance the bar. CloseForm reverses the fade; at zero opacity the timings are
 * written back to the registry and the form closes.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Forms;
using System.Threading;
using System.Globalization;
using System.IO;

namespace Wave.SecurityCenter
{
	/// <summary>
	/// Splash screen shown while the application initializes.
	/// </summary>
	public class SplashScreen : System.Windows.Forms.Form
	{

		#region -- Constants --

		/// <summary>
		/// Tick length in milliseconds. The time-remaining estimate in timer1_Tick also uses this
		/// value.
		/// </summary>
		const int TIMER_INTERVAL			= 50;	// time-interval of System.Timer, in milliseconds

		const string REG_KEY_INITIALIZATION     = "Initialization";
		/// <summary>
		/// Value names in the per-user settings key: the bar's fraction per tick, and a
		/// space-separated list of checkpoint fractions.
		/// </summary>
		const string REGVALUE_PB_MILISECOND_INCREMENT  = "Increment";	// REG_SZ
		const string REGVALUE_PB_PERCENTS			    = "Percents";	// REG_SZ

		#endregion

		#region -- Private fields --

		/// <summary>
		/// These statics are shared between the calling thread and the splash thread.
		/// </summary>
		private static SplashScreen ms_frmSplash = null;
		private static Thread ms_oThread = null;
		/// <summary>
		/// Signaled by ShowForm once the form exists, releasing ShowSplashScreen.
		/// </summary>
		private static ManualResetEvent ms_evtFormCreated = null;
		private static string ms_sStatus;
		/// <summary>
		/// Opacity step per tick, whose sign selects fade-in or fade-out in timer1_Tick; 20 ticks
		/// of 0.05 at 50 ms fade in over about one second.
		/// </summary>
		private double m_dblOpacityIncrement = .05;
		private double m_dblOpacityDecrement = .08;
		/// <summary>
		/// Target fraction for the current checkpoint; m_dblLastCompletionFraction is the drawn
		/// fraction that trails it.
		/// </summary>
		private double m_dblCompletionFraction;
		private double m_dblPBIncrementPerTimerInterval = 0.015;
		private Rectangle m_rProgress;
		private double m_dblLastCompletionFraction;
		private Bitmap _mySplash;
		static private string m_sBrandedResourcePath = null;
		static private Form m_FormOwner = null;

		/// <summary>
		/// Set when no saved fractions exist; drawing and the remaining-time label are then
		/// suppressed.
		/// </summary>
		private bool m_bFirstLaunch;
		private DateTime m_dtStart;
		private bool	m_bDTSet;
		/// <summary>
		/// Counts ticks until CloseForm; StoreIncrements saves 1/ticks so the next run's bar fills
		/// in that many ticks.
		/// </summary>
		private int		m_iActualTicks;
		private ArrayList m_alActualTimes = new ArrayList();
		private ArrayList m_alPreviousCompletionFraction;
		/// <summary>
		/// Starts at 1, so the first checkpoint targets the second saved fraction.
		/// </summary>
		private int		m_iIndex = 1;

		#endregion

		#region -- Controls --

		// Controls
		private System.Windows.Forms.Label lblStatus;
		private System.Windows.Forms.Label lblTimeRemaining;
		private System.Windows.Forms.Timer timer1;
		private System.Windows.Forms.Panel pnlStatus;

		#endregion

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;

		public SplashScreen()
		{
			// Must run before InitializeComponent, which uses _mySplash over the embedded image
			// when one was loaded.
			LoadBrandedResources();

			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

            this.Opacity = 0;
			timer1.Interval = TIMER_INTERVAL;
			timer1.Start();
			// Overrides the designer size so the client area matches the background image.
			this.ClientSize = this.BackgroundImage.Size;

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
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(SplashScreen));
			this.lblStatus = new System.Windows.Forms.Label();
			this.pnlStatus = new System.Windows.Forms.Panel();
			this.lblTimeRemaining = new System.Windows.Forms.Label();
			this.timer1 = new System.Windows.Forms.Timer(this.components);
			this.SuspendLayout();
			// 
			// lblStatus
			// 
			this.lblStatus.BackColor = System.Drawing.Color.Transparent;
			this.lblStatus.Location = new System.Drawing.Point(112, 116);
			this.lblStatus.Name = "lblStatus";
			this.lblStatus.Size = new System.Drawing.Size(279, 14);
			this.lblStatus.TabIndex = 0;
			this.lblStatus.DoubleClick += new System.EventHandler(this.SplashScreen_DoubleClick);
			// 
			// pnlStatus
			// 
			this.pnlStatus.BackColor = System.Drawing.Color.Transparent;
			this.pnlStatus.Location = new System.Drawing.Point(124, 165);
			this.pnlStatus.Name = "pnlStatus";
			this.pnlStatus.Size = new System.Drawing.Size(279, 24);
			this.pnlStatus.TabIndex = 1;
			this.pnlStatus.Paint += new System.Windows.Forms.PaintEventHandler(this.pnlStatus_Paint);
			this.pnlStatus.DoubleClick += new System.EventHandler(this.SplashScreen_DoubleClick);
			// 
			// lblTimeRemaining
			// 
			this.lblTimeRemaining.BackColor = System.Drawing.Color.Transparent;
			this.lblTimeRemaining.Location = new System.Drawing.Point(112, 198);
			this.lblTimeRemaining.Name = "lblTimeRemaining";
			this.lblTimeRemaining.Size = new System.Drawing.Size(279, 16);
			this.lblTimeRemaining.TabIndex = 2;
			this.lblTimeRemaining.Text = "Time remaining";
			this.lblTimeRemaining.DoubleClick += new System.EventHandler(this.SplashScreen_DoubleClick);
			// 
			// timer1
			// 
			this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
			// 
			// SplashScreen
			// 
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.BackColor = System.Drawing.Color.LightGray;
			if (_mySplash == null)
			{
				this.BackgroundImage = (System.Drawing.Image)resources.GetObject("$this.BackgroundImage");
			}
			else
			{
				this.BackgroundImage = _mySplash;
			}
			this.ClientSize = new System.Drawing.Size(469, 155);
			this.Controls.Add(this.lblTimeRemaining);
			this.Controls.Add(this.pnlStatus);
			this.Controls.Add(this.lblStatus);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.Name = "EMBASSY Security Center";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "EMBASSY Security Center";
			this.DoubleClick += new System.EventHandler(this.SplashScreen_DoubleClick);
			this.ResumeLayout(false);

		}
		#endregion


		#region -- Public methods --

		/// <summary>
		/// Shows the Splash screen.
		/// </summary>
		public static void ShowSplashScreen()
		{
			// Make sure it's only launched once.
			if( ms_frmSplash != null )
				return;
			ms_evtFormCreated = new ManualResetEvent(false);
			ms_oThread = new Thread(new ThreadStart(SplashScreen.ShowForm));
			// A background thread does not keep the process alive, and Windows Forms requires an
			// STA thread.
			ms_oThread.IsBackground = true;
			ms_oThread.SetApartmentState(ApartmentState.STA);
			ms_oThread.Start();
			ms_evtFormCreated.WaitOne();
		}

		/// <summary>
		/// Returns the reference to the active Splash screen.
		/// </summary>
		public static SplashScreen SplashForm
		{
			get { return ms_frmSplash; }
		}

		/// <summary>
		/// Gets or sets resource path for branded components
		/// </summary>
		public static string BrandedResourcePath
		{
			get { return m_sBrandedResourcePath; }
			set { m_sBrandedResourcePath = value; }
		}

		/// <summary>
		/// Gets or sets the owner form for the SplashScreen
		/// </summary>
		public static Form FormOwner
		{
			get { return m_FormOwner; }
			set
			{
				m_FormOwner = value;
				if (ms_frmSplash != null)
					ms_frmSplash.Owner = value;
			}
		}

		/// <summary>
		/// A private entry point for the thread.
		/// </summary>
		private static void ShowForm()
		{
			SplashScreen frm = null;
			try
			{
				frm = new SplashScreen();
				if (m_FormOwner != null) frm.Owner = m_FormOwner;
				// Reading Handle forces window creation, so later BeginInvoke calls from
				// SetReferenceInternal have a target.
				IntPtr hWnd = frm.Handle;
				ms_frmSplash = frm;
			}
			finally
			{
				// Set in finally so ShowSplashScreen is released even if construction throws.
				ms_evtFormCreated.Set();
			}
			Application.Run(frm);
		}

		/// <summary>
		/// Closes the Splash screen.
		/// </summary>
		public static void CloseForm()
		{
			// The form is not closed here; the negated increment makes the ticks fade it out, and
			// timer1_Tick closes it at zero opacity.
			if (ms_frmSplash != null && ms_frmSplash.IsDisposed == false)
				// fade it out, DO store its data:
				ms_frmSplash.m_dblOpacityIncrement = -ms_frmSplash.m_dblOpacityDecrement;
			// release memory:
			ms_oThread = null;
			ms_frmSplash = null;
		}

		/// <summary>
		/// Sets initialization status for next tick.
		/// </summary>
		/// <param name="newStatus">new status (to be displayed at next tick).</param>
		public static void SetStatus(string newStatus)
		{
			SetStatus(newStatus, true);
		}

		/// <summary>
		/// Sets initialization status for next tick.
		/// </summary>
		/// <param name="newStatus">new status (to be displayed at next tick).</param>
		/// <param name="setReference">determines whether to store or not time as reference job to be done</param>
		public static void SetStatus(string newStatus, bool setReference)
		{
			// Stored even when no form exists; the next tick copies it into lblStatus.
			ms_sStatus = newStatus;
			if (ms_frmSplash == null) return;
			if (setReference)
				ms_frmSplash.SetReferenceInternal();
		}

		public static void SetReferencePoint()
		{
			if (ms_frmSplash == null) return;
			ms_frmSplash.SetReferenceInternal();
		}

		#endregion

		#region -- Private methods --

		private void SetReferenceInternal()
		{
			if (InvokeRequired)
			{
				// BeginInvoke returns without waiting, so the caller is not blocked by the splash
				// thread.
				BeginInvoke(new MethodInvoker(SetReferenceInternal));
				return;
			}
			// The first checkpoint starts the clock and loads the saved profile, so its own
			// elapsed time is about 0.
			if (!m_bDTSet)
			{
				m_bDTSet = true;
				m_dtStart = DateTime.Now;
				ReadIncrements();
			}
			double actual_time = ElapsedMilliSeconds();
			m_alActualTimes.Add(actual_time);

			// The drawn fraction jumps to the old target, then the target advances. With saved "0
			// 0.25 0.6 ", checkpoints target 0.25, 0.6, 1.0, then 1.
			m_dblLastCompletionFraction	= m_dblCompletionFraction;
			if (m_alPreviousCompletionFraction != null && m_iIndex < m_alPreviousCompletionFraction.Count)
				m_dblCompletionFraction	= (double) m_alPreviousCompletionFraction[m_iIndex++];
			else
				m_dblCompletionFraction	= m_iIndex > 0 ? 1 : 0;
		}

		double ElapsedMilliSeconds()
		{	return (DateTime.Now - m_dtStart).TotalMilliseconds;
		}

		private void ReadIncrements()
		{
			// A missing or unparseable value falls back to 0.0015 per tick.
			string iStr				= RegistryAccess.GetStringRegistryValue(REGVALUE_PB_MILISECOND_INCREMENT, "0.0015");
			double d_incr;
			if (Double.TryParse(iStr, NumberStyles.Float, NumberFormatInfo.InvariantInfo, out d_incr))
				m_dblPBIncrementPerTimerInterval = d_incr;
			else
				m_dblPBIncrementPerTimerInterval = 0.0015;

			string value	= RegistryAccess.GetStringRegistryValue(REGVALUE_PB_PERCENTS, "");
			if (value != "")
			{
				// Split() breaks on whitespace, so a trailing space yields an empty entry, which
				// becomes 1.0.
				string[] valueArr = value.Split();
				m_alPreviousCompletionFraction = new ArrayList();
				for (int i = 0; i < valueArr.Length; i++)
				{
					double d;
					if (Double.TryParse(valueArr[i], NumberStyles.Float, NumberFormatInfo.InvariantInfo, out d))
						m_alPreviousCompletionFraction.Add(d);
					else
						m_alPreviousCompletionFraction.Add(1.0);
				}
			}
			else
			{
				m_bFirstLaunch	= true;
				lblTimeRemaining.Text = "";
			}
		}
		/// <summary>
		/// Storing degree values of progress and time-interval
		/// </summary>
		private void StoreIncrements()
		{
			string sValue	= "";
			double elapsed_time = ElapsedMilliSeconds();
			for (int i = 0; i < m_alActualTimes.Count; i++)
				sValue += ((double) m_alActualTimes[i]/elapsed_time).ToString("0.####", NumberFormatInfo.InvariantInfo) + " ";
			RegistryAccess.SetStringRegistryValue(REGVALUE_PB_PERCENTS, sValue);

			// store optimal value of timer interval:
			m_dblPBIncrementPerTimerInterval		= 1.0/m_iActualTicks;
			// After 400 ticks this stores ".002500"; the "#" format drops the leading zero, and
			// TryParse still reads it.
			RegistryAccess.SetStringRegistryValue(REGVALUE_PB_MILISECOND_INCREMENT, m_dblPBIncrementPerTimerInterval.ToString("#.000000", NumberFormatInfo.InvariantInfo));
		}

		#endregion

		#region -- EVENT HANDLERS --

		private void timer1_Tick(object sender, System.EventArgs e)
		{
			this.lblStatus.Text = ms_sStatus;

			if (m_dblOpacityIncrement > 0)
			{
				   m_iActualTicks++;
                              if (this.Opacity < 1)
				      this.Opacity += m_dblOpacityIncrement;
			}
			else		//Opacity decrement > 0:
				if (this.Opacity > 0)
					this.Opacity += m_dblOpacityIncrement;
				else
				{
					// Saves the timings, then closes the form, which ends Application.Run on the
					// splash thread.
					StoreIncrements();
					this.Close();
				}

			// The bar advances one increment per tick and may pass the target by less than one
			// increment.
			if (!m_bFirstLaunch && m_dblLastCompletionFraction < m_dblCompletionFraction)
			{
				m_dblLastCompletionFraction+= m_dblPBIncrementPerTimerInterval;

				// A fraction of 0.5 on a 279-pixel panel gives a width of 139.
				int iWidth  = (int) Math.Floor(pnlStatus.ClientRectangle.Width * m_dblLastCompletionFraction);
				int iHeight = pnlStatus.ClientRectangle.Height;
				int X_pos	= pnlStatus.ClientRectangle.X;
				int Y_pos	= pnlStatus.ClientRectangle.Y;
				if (iWidth > 0 && iHeight > 0)
				{
					m_rProgress = new Rectangle(X_pos, Y_pos, iWidth, iHeight);
					// Repaints only the filled region; pnlStatus_Paint fills m_rProgress.
					pnlStatus.Invalidate(m_rProgress);

					// Remaining ticks times 50 ms, in whole seconds, plus 1. At fraction 0.4 and
					// increment 0.0025: 240 ticks, 12000 ms, 12 + 1 = 13 seconds.
					int seconds = 1 + (int) (TIMER_INTERVAL * ((1 - m_dblLastCompletionFraction) / m_dblPBIncrementPerTimerInterval))/1000;
					if (seconds == 1) lblTimeRemaining.Text = String.Format("1 second remaining");
					else lblTimeRemaining.Text   = String.Format("{0} seconds remaining", seconds);
				}
			}
		}

		private void pnlStatus_Paint(object sender, System.Windows.Forms.PaintEventArgs e)
		{
			if (!m_bFirstLaunch)
			{
				// Skips painting until more than one tick has passed and when the clip area is
				// empty.
				if (e.ClipRectangle.Width > 0 && m_iActualTicks > 1)
				{
					// The gradient spans m_rProgress, so its colors stretch across whatever width
					// is filled.
					System.Drawing.Drawing2D.LinearGradientBrush linGrBrush = new System.Drawing.Drawing2D.LinearGradientBrush(							m_rProgress, Color.FromArgb(58, 96, 151), Color.FromArgb(181, 237, 254), System.Drawing.Drawing2D.LinearGradientMode.Horizontal );
					e.Graphics.FillRectangle( linGrBrush, m_rProgress);
				}
			}
		}
		#endregion

		private void SplashScreen_DoubleClick(object sender, System.EventArgs e)
		{
			// Double-clicking the form or any control starts the fade-out.
			SplashScreen.CloseForm();
		}

		private void LoadBrandedResources()
		{
			string path=null;

			// Without a branded path the file is looked up relative to the current directory.
			if ((m_sBrandedResourcePath != null) &&
				(m_sBrandedResourcePath.Trim().Length>0))
				path = m_sBrandedResourcePath + @"\MySplash.jpg";
			else
				path = "MySplash.jpg";

			try
			{
				// If the file is missing, _mySplash stays null and the embedded image is used.
				if (File.Exists(path))
				{
					FileStream fStream = new FileStream(path, FileMode.Open, FileAccess.Read);
					_mySplash = new Bitmap(fStream);
				}
			}
			catch (Exception e)
			{
				// Load errors are shown in a message box, and the embedded image is used instead.
				MessageBox.Show(e.Source + "\n" + e.Message + "\n" + e.StackTrace, "EMBASSY Security Center");
			}
		}
	}
}
