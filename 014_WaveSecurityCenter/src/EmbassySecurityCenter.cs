/*
 * Runs a desktop window that hosts plugins packaged as ".scp" cab files, one tab per plugin, next
 * to a TPM status bar. Main passes a chain of gates before the window is built: help switch,
 * single instance, temporary profile, EULA and license feature. When the form is first shown,
 * DiscoverPlugins runs a fixed pipeline over the shared m_plugins list: find, deduplicate,
 * register, mark exclusions, filter, then create tabs and pick a starting page. The shared cab and
 * the starting plugin's cab are unpacked at once into a per-user application data folder, and the
 * rest on a background thread. Messages sent by pages drive the status bar, a static busy counter
 * that is checked on close, and tab switching.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Runtime.InteropServices;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;
using System.Resources;
using System.Reflection;
using System.Globalization;
using Microsoft.Win32;
using AxSHDocVw;
using Wave.ESC.Common;

using Wave.UserInterface;
using Wave.UserInterface.Controls;
using System.Threading;

namespace Wave.SecurityCenter
{
	/// <summary>
	/// Summary description for Form1.
	/// </summary>
	public class EmbassySecurityCenter : System.Windows.Forms.Form, IMessageFilter
	{
        [DllImport("user32.dll")]
        public static extern bool PostMessage(IntPtr hWnd, int Msg, int wParam, int lParam);

		#region eula DLLImports
		// *******************************
		// Eula APIs
		[DllImport("WxEtsEula.dll")]
		public static extern bool ETSWasEulaAccepted() ;
		// *******************************
		#endregion

		#region DLL Imports for Logging
        [DllImport("Userenv.dll")]
        public static extern int GetProfileType(ref int pdwFlags);

        /// <summary>
        /// These logging entry points use Cdecl and ANSI strings, and callers in this class always
        /// pass finished text as the format string argument: an exception message, a count or the
        /// placeholder "x".
        /// </summary>
        [DllImport("Wavx_ESC_Logging.dll", SetLastError = false, CharSet = CharSet.Ansi, ExactSpelling = false, PreserveSig = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void _PrintError(string function, int linenumber, string formatstring);
        [DllImport("Wavx_ESC_Logging.dll", SetLastError = false, CharSet = CharSet.Ansi, ExactSpelling = false, PreserveSig = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void _PrintEnter(string function, string formatstring);
        [DllImport("Wavx_ESC_Logging.dll", SetLastError = false, CharSet = CharSet.Ansi, ExactSpelling = false, PreserveSig = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void _PrintExit(string function, string formatstring);
        [DllImport("Wavx_ESC_Logging.dll", SetLastError = false, CharSet = CharSet.Ansi, ExactSpelling = false, PreserveSig = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void _Print(string function, string formatstring);

		#endregion
        /// <summary>
        /// Main compares the profile flags for equality with this value, so only a flags value of
        /// exactly 1 makes it warn and exit.
        /// </summary>
        private const int PT_TEMPORARY = 0x00000001;
        
		#region Constants
		private const string APPNAME="EMBASSY Security Center";
		/// <summary>
		/// Main picks ESCLiteFeatureName when the registry reports the lite variant, or when the
		/// lite license check returns 0; otherwise it picks ESCFeatureName.
		/// </summary>
		private const string ESCFeatureName = "ESC7";
		private const string ESCLiteFeatureName = "ESCLite7";
		private const string regFeatureName = "ESC7";
		private const string regPath = @"Software\Wave Systems Corp.\Common\License";
		private const string GTLURL="http://activate.vendor.example:8080/gtlws/soap/Fulfill";
		/// <summary>
		/// PreFilterMessage reacts only to messages whose Msg equals WM_KEYDOWN.
		/// </summary>
		const int	WM_KEYDOWN	      = 0x100;
        const int WM_KEYUP = 0x101;        
		#endregion

		#region Member Variables
		/// <summary>
		/// FindPlugins sets this to a plugins folder under the user's application data and deletes
		/// its old contents; cabs are unpacked here, and RemovePlugins deletes it at exit, skipping
		/// the delete while the field is still null.
		/// </summary>
		private string ESC_PLUGIN_OUTPUT_FOLDER;
		/// <summary>
		/// FindPlugins sets this to the "plugins" folder beside the executable, where cab files are
		/// read, even when that folder does not exist.
		/// </summary>
		private string ESC_PLUGIN_INPUT_FOLDER;

        /// <summary>
        /// Holds the "*.cab" files found in the input folder, and stays null when that folder is
        /// missing, so no plugins are found.
        /// </summary>
        FileInfo[] system_plugins_zipped;
		private System.Windows.Forms.Panel titlePanel;
		private System.ComponentModel.Container components = null;

		private Wave.UserInterface.Controls.BrowserTabControl browser;

		/// <summary>
		/// List of Plugin objects that each filter step rebuilds in place; its order after sorting
		/// is the order in which InstallPlugins adds tabs.
		/// </summary>
		private ArrayList m_plugins;
        private ResourceManager LocRM;

        private Bitmap _myTitleBar = null;
        private StatusIndicator m_statusBar; 
        /// <summary>
        /// Identifier of the plugin to select at start-up, taken from the command line; it keeps
        /// its empty default when the constructor receives null.
        /// </summary>
        private string m_strPluginId = "" ;

		private Wave.EmbassySecurityCenter.PluginManager m_PluginManager;
        private int m_SelectedPluginIndex = -1;

		private readonly Color m_WaveCorporateBlue = Color.FromArgb(0x00, 0x3D, 0x78);
		/// <summary>
		/// Static directory of the executable, set lazily by whichever runs first: Main or a
		/// constructor. Every later reader sees the same value.
		/// </summary>
		internal static string m_AssemblyPath = null;
		/// <summary>
		/// Static count of plugin processes reported as running, raised on "PluginStartProcess" and
		/// lowered on "PluginEndProcess"; a positive value makes closing ask for confirmation.
		/// </summary>
		private static int nPluginActiveCount = 0;      
        
        /// <summary>
        /// Equals APPNAME, which InstallPlugins also treats as the platform manager identifier, so
        /// the same tab both triggers TPM refresh on selection and drives the take-ownership check.
        /// </summary>
        private string TPMPluginID = APPNAME ;

        /// <summary>
        /// Used by ESCForm_Shown to unpack the shared cab and the starting plugin's cab.
        /// </summary>
        LoadECCdlls m_objECCDlls = new LoadECCdlls();

		#endregion
		private System.Windows.Forms.PictureBox pictureBox1;
        
        /// <summary>
        /// Chains to the string constructor with null, which already sets m_AssemblyPath and LocRM,
        /// so by the time this body runs both checks find values and only the logging calls have
        /// any effect.
        /// </summary>
        public EmbassySecurityCenter():this(null)
        {            
            EmbassySecurityCenter._PrintEnter("EmbassySecurityCenter", "x");
            if (m_AssemblyPath == null)
            {
                m_AssemblyPath = Assembly.GetExecutingAssembly().Location;
                // This strips the file name, so C:\App\esc.exe becomes C:\App.
                m_AssemblyPath = Path.GetDirectoryName(m_AssemblyPath);
            }
            if (this.LocRM == null) { this.LocRM = new ResourceManager("Wave.SecurityCenter.Resource1", this.GetType().Assembly); }
            EmbassySecurityCenter._PrintExit("EmbassySecurityCenter", "x");
        }

		/// <summary>
		/// Builds the controls and the status bar but loads no plugins; plugins are added later
		/// from the Shown handler that ESCForm_Load registers. LocRM must be set before
		/// InitializeComponent because the browser control is constructed with it.
		/// </summary>
		public EmbassySecurityCenter(string pluginid)
		{
            EmbassySecurityCenter._PrintEnter("EmbassySecurityCenter", "x");
			if ( m_AssemblyPath == null )
			{
				m_AssemblyPath = Assembly.GetExecutingAssembly().Location;
				m_AssemblyPath = Path.GetDirectoryName(m_AssemblyPath);
			}
			if ( this.LocRM == null ) { this.LocRM = new ResourceManager("Wave.SecurityCenter.Resource1", this.GetType().Assembly); }
			if ( pluginid != null )
			{
				m_strPluginId = pluginid;
			}
			m_plugins = new ArrayList();

			//Update navigation area colors
			m_WaveCorporateBlue = Color.FromArgb(0x00, 0x3D, 0x78);

			// The resource manager instance is needed by InitializeComponent().
			// Required for Windows Form Designer support
			InitializeComponent();
            

            // A bitmap file beside the executable, if present, replaces the title image that
            // InitializeComponent took from the form's resources; if it is absent or fails to
            // load, the resource image stays.
            LoadBrandedResources(m_AssemblyPath);
            if (this._myTitleBar != null)
                pictureBox1.BackgroundImage = this._myTitleBar;

            this.Hide();
			this.Cursor = Cursors.WaitCursor;

			// The status bar is created after InitializeComponent and added on top of the designer
			// controls; the TPM refresh paths call it, so it must exist before any page or key
			// event arrives.
			m_statusBar = new StatusIndicator();

			this.Controls.Add(m_statusBar);
			// Text messages raised by hosted pages are routed to HandlePageSentMessage, which
			// handles TPM refresh, busy state and tab switching.
			browser.PageSentMessage += new Wave.UserInterface.Controls.BrowserTabControl.PageSentMessageHandler(this.HandlePageSentMessage);
			//to detect page change from browserTabControl and browser_SelectionChanged is executed on change of the page
			browser.SelectionChanged += new EventHandler(this.browser_SelectionChanged);

            this.Cursor = Cursors.Default;
            EmbassySecurityCenter._Print("EmbassySecurityCenter", "Calling this.show()");
			this.Show();
            EmbassySecurityCenter._PrintExit("EmbassySecurityCenter", pluginid);
		}

       /// <summary>
       /// Re-reads and redraws the TPM status only when the newly selected tab's identifier equals
       /// TPMPluginID; other tab changes do nothing here.
       /// </summary>
       private void browser_SelectionChanged(object sender, EventArgs e)
        {
            //if user selects TPM page then enable refresh 
            if (this.browser.SelectedTab._identifier == TPMPluginID)
            {
                m_statusBar.GetTpmStatus();
                m_statusBar.UpdateTpmStatus();
            }
        }
		
		/// <summary>
		/// Each step works on m_plugins as the previous step left it. RegisterPlugins and
		/// ExcludePlugins only set Excluded flags, and FilterExcludedPlugins removes those entries,
		/// so InstallPlugins sees only kept, unique plugins. ESCForm_Shown calls this before any
		/// cab is unpacked.
		/// </summary>
		public void DiscoverPlugins()
		{
            EmbassySecurityCenter._PrintEnter("DiscoverPlugins", "x");
			FindPlugins();
			FilterPlugins();
			RegisterPlugins();
			ExcludePlugins();
			FilterExcludedPlugins();
			InstallPlugins(m_strPluginId);
			this.Cursor = Cursors.Default;
			this.Show();
            EmbassySecurityCenter._PrintExit("DiscoverPlugins", "x");
		}

		/// <summary>
		/// Recursively deletes the unpacked plugin folder; any error is logged and swallowed, so
		/// exit continues. Main calls this after the message loop returns.
		/// </summary>
		public void RemovePlugins()
		{
			try
			{
				if ( ESC_PLUGIN_OUTPUT_FOLDER != null )
				{
					Directory.Delete(ESC_PLUGIN_OUTPUT_FOLDER, true);
                    EmbassySecurityCenter._Print("RemovePlugins", "Removed Plugins Folder");
				}
			}
			catch (Exception ex)
			{
                EmbassySecurityCenter._PrintError("RemovePlugins", 0, ex.Message);
			}
		}

		/// <summary>
		/// Once a page finishes loading, the title panel loses its border and turns white.
		/// </summary>
		private void DocumentCompleteHandler(System.Object sender, AxSHDocVw.DWebBrowserEvents2_DocumentCompleteEvent e)
		{
			titlePanel.BorderStyle = BorderStyle.None;
			titlePanel.BackColor = Color.White;
		}

		/// <summary>
		/// Assigns 1-based order strings by list position, so three plugins get "1", "2" and "3" in
		/// their current sorted order.
		/// </summary>
		public void NumberPlugins()
		{
			int nStart = 1;
			for ( int i = 0; i < m_plugins.Count; i++)
			{
				Plugin plugin = (Plugin) m_plugins[i];
				string order = nStart.ToString();
				plugin.OrderNumber = order;
				nStart ++;
			}
		}

		/// <summary>
		/// Adds one tab per plugin: an HtmlTabPage for Web containers and a ControlTabPage
		/// otherwise. The starting page is chosen in this priority: the requested identifier, then
		/// "Home Pages Plugin", then the platform manager page, but only when the TPM is not owned.
		/// If none applies, no explicit selection is made.
		/// </summary>
		private void InstallPlugins(string defaultid)
		{
			BrowserTabPage platformMgrTab = null;
			BrowserTabPage homePagesTab = null;
			BrowserTabPage defaultPluginPage = null;

            BrowserTabPage currentTabPage;

			foreach ( Plugin fPlugin in m_plugins)
			{
				if ( fPlugin.Container == Plugin.ContainerType.Web )
				{
					currentTabPage = new HtmlTabPage(fPlugin, this.LocRM);
				}
				else
				{
					currentTabPage = new ControlTabPage(fPlugin);
				}

				browser.TabPages.Add(currentTabPage);

				// The earlier filters leave identifiers unique, so at most one tab matches here,
				// and the same holds for the two checks below.
				if ( defaultid == fPlugin.Identifier )
				{
					defaultPluginPage = currentTabPage;
				}

				if ( APPNAME == fPlugin.Identifier )
				{
					platformMgrTab = currentTabPage;
				}
				else if ( "Home Pages Plugin" == fPlugin.Identifier )
				{
					homePagesTab = currentTabPage;
				}
			}

			// Example: start-up with no identifier, no home pages plugin and an owned TPM reaches
			// SelectPlatformManagerPluginIfNeeded, which then leaves the selection untouched.
			if ( defaultPluginPage != null )
			{
				browser.MovePageSelection(defaultPluginPage);
			}
			else if ( homePagesTab != null )
			{
				browser.MovePageSelection(homePagesTab);
			}
			else if ( platformMgrTab != null )
			{
				SelectPlatformManagerPluginIfNeeded(platformMgrTab);
			}


            // Close the splash window in case the 'take ownership' popup will be displayed
			
			// For the ownership case, we always need to bring the dialog to the front
            if (platformMgrTab != null)
            {
                // Only when the take-ownership dialog reports success are the TPM status read
                // again and the status bar redrawn; on failure the status bar keeps its earlier
                // state.
                if (TPM.ShouldDisplayTakeOwnershipFromOSDialog())
                {
                    SplashScreen.CloseForm();
                    bool bTakeOwnershipSuccesful = TPM.ShowTakeOwnershipFromOSDialog();
                    System.Diagnostics.Trace.WriteLine("TPM.ShowTakeOwnershipFromOSDialog() returned = " + bTakeOwnershipSuccesful);

                    if (bTakeOwnershipSuccesful)
                    {
                        System.Diagnostics.Trace.WriteLine("refreshing TPM status bar");
                        m_statusBar.GetTpmStatus();
                        m_statusBar.UpdateTpmStatus();
                    }
                }
            }
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if ( components != null )
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor
		/// </summary>
		private void InitializeComponent()
		{
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(EmbassySecurityCenter));
			this.titlePanel = new System.Windows.Forms.Panel();
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			this.browser = new Wave.UserInterface.Controls.BrowserTabControl(this.LocRM);
			this.titlePanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// titlePanel
			// 
			this.titlePanel.Anchor = ((System.Windows.Forms.AnchorStyles)
				(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
					| System.Windows.Forms.AnchorStyles.Left)
					| System.Windows.Forms.AnchorStyles.Right));
			this.titlePanel.Controls.Add(this.pictureBox1);
			this.titlePanel.Location = new System.Drawing.Point(6, 4);
			this.titlePanel.Name = "titlePanel";
			this.titlePanel.Size = new System.Drawing.Size(648, 62);
			this.titlePanel.TabIndex = 1;
			// 
			// pictureBox1
			// 
			this.pictureBox1.Anchor = ((System.Windows.Forms.AnchorStyles)
				(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
					| System.Windows.Forms.AnchorStyles.Left)
					| System.Windows.Forms.AnchorStyles.Right));
			this.pictureBox1.BackColor = System.Drawing.Color.LightGray;
			this.pictureBox1.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("pictureBox1.BackgroundImage")));
			this.pictureBox1.Location = new System.Drawing.Point(0, 0);
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.Size = new System.Drawing.Size(648, 62);
			this.pictureBox1.TabIndex = 0;
			this.pictureBox1.TabStop = false;
			// 
			// browser
			// 
			this.browser.Anchor = ((System.Windows.Forms.AnchorStyles)
				(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
					| System.Windows.Forms.AnchorStyles.Left)
					| System.Windows.Forms.AnchorStyles.Right));
			this.browser.AutoScroll = true;
			this.browser.BackColor = this.m_WaveCorporateBlue;
			this.browser.ButtonActiveColor = System.Drawing.Color.White;
			this.browser.ButtonInactiveColor = System.Drawing.Color.White;
			this.browser.Font = new System.Drawing.Font("Tahoma", 10F, System.Drawing.GraphicsUnit.Pixel);
			this.browser.ForeColor = System.Drawing.Color.Blue;
			this.browser.IDEPixelArea = false;
			this.browser.Location = new System.Drawing.Point(6, 72);
			this.browser.Name = "browser";
			this.browser.Orientation = GetBrowserOrientation();
			this.browser.Size = new System.Drawing.Size(648, 462);
			this.browser.TabIndex = 0;
			this.browser.TextColor = System.Drawing.Color.Black;
			this.browser.TextInactiveColor = System.Drawing.Color.White;
			// 
			// ESCForm
			// 
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.BackColor = this.m_WaveCorporateBlue;
			this.ClientSize = new System.Drawing.Size(656, 558);
			this.Controls.Add(this.browser);
			this.Controls.Add(this.titlePanel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.Name = "EmbassySecurityCenter";
			this.Text = EmbassySecurityCenter.APPNAME;
			this.Load += new System.EventHandler(this.ESCForm_Load);
			this.Closing += new System.ComponentModel.CancelEventHandler(this.ESCForm_Cancel);
			this.titlePanel.ResumeLayout(false);
			this.ResumeLayout(false);
            this.StartPosition = FormStartPosition.CenterScreen;
		}
		#region Entry Point

        /// <summary>
        /// Stops Windows from replacing a window that stops responding with a ghost copy; Main
        /// calls this before any window exists.
        /// </summary>
        [DllImport("user32.dll")]
        static extern void DisableProcessWindowsGhosting();

		/// <summary>
		/// Gates run in a fixed order, and each one can end the process early: help switch, single
		/// instance, temporary profile, EULA, license. Only after all of them pass are the splash
		/// screen and the main form created. STAThread is required for Windows Forms and the COM
		/// objects used here.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
            DisableProcessWindowsGhosting();

            Application.EnableVisualStyles();

            Assembly myAssem = Assembly.GetExecutingAssembly();
            ResourceManager LocRM = new ResourceManager("Wave.SecurityCenter.Resource1", myAssem);

            string arg0 = "";
            if (args.Length > 0)
            {
                arg0 = args[0];
            }

            // Only an exact, case-sensitive "/h" as the first argument shows help; Main then
            // returns before the single-instance check, so help opens even while another instance
            // runs.
            if (String.Compare(arg0, "/h") == 0)
            {
                // this request is for Help; Common.GetHelpFile will display the help file.
                Common.GetHelpFile(LocRM);
                return;
            }
            // When the parameterless Run returns false, the call with APPNAME is attempted and any
            // exception from it is ignored; either way this process exits without creating a
            // window.
            if (!SingleApplication.Run())
            {
                try
                {
                    SingleApplication.Run(APPNAME);
                }
                catch
                {
                }
                return;
            }

            bool launchedFromCommandLine = false;

            // Any first argument starting with "/p" marks a command-line launch, and the second
            // argument later becomes the plugin identifier to select.
            if (arg0.StartsWith("/p"))
            {
                launchedFromCommandLine = true;
            }

            //This code will timeout the timer. This is to avoid an exception
            //during SystemEvents initialization, which seems to shutdown the SplashScreen
            IntPtr timerID = SystemEvents.CreateTimer(Int32.MaxValue);
            SystemEvents.KillTimer(timerID);

            // check profile and Eula
            try
            {
                int dwFlags = 0;
                // The flags are compared only when GetProfileType returns nonzero. Example:
                // dwFlags 1 warns and exits, while dwFlags 3 passes, because the test is equality
                // rather than a bit mask.
                int nResult = GetProfileType(ref dwFlags);
                if ((nResult != 0) && (dwFlags == PT_TEMPORARY))
                {
                    System.Windows.Forms.MessageBox.Show((string)LocRM.GetString("resstrTempProfileMsg"),
                        EmbassySecurityCenter.APPNAME,
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Warning);
                    return;
                }

                // An unaccepted EULA ends the process silently, with no message.
                bool bEulaAccepted = ETSWasEulaAccepted();
                if (bEulaAccepted == false)
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                // Any exception from the profile or EULA checks, including a failure to load
                // either native library, shows an error and ends the process.
                System.Windows.Forms.MessageBox.Show((string)(LocRM.GetString("resstrError")) + " " + ex.Message, APPNAME);
                return;
            }

            // check license
            try
            {
                string packageName = "";
                string moduleType = "ETS";
                Assembly executingAssembly = Assembly.GetExecutingAssembly();
                AssemblyName executingAssemblyName = executingAssembly.GetName();
                Version version = executingAssemblyName.Version;
                String ESCAppVersion = version.Major.ToString() + "." + version.Minor.ToString();
                if (moduleType == "ETS")
                {
                    packageName = RegistryAccess.GetPackageName();
                }
                if ((moduleType != "ETS") || (packageName == ""))
                {
                    packageName = "EMBASSY Security Center " + ESCAppVersion;
                }

                string FeatureNameBeingChecked;

                if (RegistryAccess.IsLite())
                {
                    FeatureNameBeingChecked = ESCLiteFeatureName;
                }
                else
                {
                    // licExists starts at -1, so an exception during the lite license check leaves
                    // the full feature chosen; only a return value of 0 selects the lite feature.
                    long licExists = -1;
                    try
                    {
                        FlexLMNET.FlexLMNETWrapper flexLmlicensing = new FlexLMNET.FlexLMNETWrapper();
                        licExists = flexLmlicensing.LM_LicenseIsExistAndValid(ESCLiteFeatureName, @"SOFTWARE\Wave Systems Corp.\Common\License");
                    }

                    catch (Exception exp)
                    {
                        Trace.WriteLine("Exception - " + exp.Message + exp.StackTrace);
                    }

                    if (licExists == 0)
                    {
                        FeatureNameBeingChecked = ESCLiteFeatureName;
                    }
                    else
                    {
                        FeatureNameBeingChecked = ESCFeatureName;
                    }
                }
                
                EmbassySecurityCenter._Print("Main", "Calling AuthSupportAccess");
                LoadECCdlls objECCDlls = new LoadECCdlls();
                // A result of -1 ends the process silently; any other value lets start-up
                // continue.
                if (objECCDlls.AuthSupportAccess(FeatureNameBeingChecked, packageName) == -1)
                {
                    EmbassySecurityCenter._Print("Main", "Calling AuthSupportAccess - Failure");
                    
                    return;
                }
                else
                {
			        EmbassySecurityCenter._Print("Main", "Calling AuthSupportAccess - Success");
                }
            }
            catch (Exception ex)
            {
                String msg = LocRM.GetString("resstrLicenseError") + "  " + LocRM.GetString("resstrError") + "  " + ex.Message;
                System.Windows.Forms.MessageBox.Show((string)msg, APPNAME, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                EmbassySecurityCenter._PrintError("Main", 0, ex.Message);
                return;
            }

            // Start embassy security center.
            // After this all errors will cause a prompt and exit of the app.
            try
            {
                // The path is set here so that the splash screen can read branded resources before
                // the form constructor runs.
                if (m_AssemblyPath == null)
                {
                    m_AssemblyPath = myAssem.Location;
                    m_AssemblyPath = Path.GetDirectoryName(m_AssemblyPath);
                }

                // This switch is process-wide, so it also covers the browser control that the
                // background unpacking thread receives.
                Control.CheckForIllegalCrossThreadCalls = false;  // Disabled to prevent exceptions being thrown and error message being displayed 
                SplashScreen.BrandedResourcePath = m_AssemblyPath;
                SplashScreen.ShowSplashScreen();
                System.Windows.Forms.Application.DoEvents();

                EmbassySecurityCenter esc = null;

                EmbassySecurityCenter._Print("Main", "Before Calling EmbassySecurityCenter");
                if (launchedFromCommandLine)
                {
                    // args[1] is read only on the "/p" path, and it becomes m_strPluginId for
                    // InstallPlugins.
                    esc = new EmbassySecurityCenter(args[1]);
                }
                else
                {
                    esc = new EmbassySecurityCenter();
                }
                EmbassySecurityCenter._Print("Main", "After Calling EmbassySecurityCenter");
                // The form is made the splash screen's owner before the message loop starts.
                SplashScreen.FormOwner = esc;
                Thread.Sleep(500);
                esc.BringToFront();
                // The message loop runs here and returns after the form closes; only then are the
                // unpacked plugins deleted and the single-instance state released. An exception
                // skips both steps.
                SingleApplication.Run(esc);

                esc.RemovePlugins();
                SingleApplication.Exit();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                EmbassySecurityCenter._PrintError("Main", 1, ex.Message);
                // The exception message is always shown first. Without a splash form, the full
                // source and stack trace follow; with one, the launch error is shown owned by the
                // splash form so it stays in front.
                if (SplashScreen.SplashForm == null)
                {
                    MessageBox.Show(ex.Source + "\n" + ex.Message + "\n" + ex.StackTrace, APPNAME);
                    MessageBox.Show(LocRM.GetString("resstrAppLaunchError"), APPNAME, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    MessageBox.Show(SplashScreen.SplashForm, LocRM.GetString("resstrAppLaunchError"), APPNAME, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }



		#endregion
        #region Help capability via Function Key F1/Function Key F5

        /// <summary>
        /// ESCForm_Load registers this filter for the UI thread, so it sees every queued message
        /// before dispatch. F1 opens help and consumes the key only when a help file name comes
        /// back. F5 refreshes the TPM status but returns false, so the key still reaches the
        /// focused control.
        /// </summary>
        public bool PreFilterMessage(ref Message m)
        {
            //Note: On 64-bit m.WParam is 64-bit - it is cast to Int64 before masking with 0xFFFF.
            //This effectively is the same as casting and masking on 32 bit.
            try
            {
                // Only the low 16 bits of WParam are kept as the key code; messages that are not
                // key-downs are masked too but fail the Msg test below.
                Keys keyPressed = (Keys)((((Int64)m.WParam) & 0xFFFF));

                if ((m.Msg == WM_KEYDOWN && keyPressed == Keys.F1) || (m.Msg == WM_KEYDOWN && (int)m.LParam == 112))
                {
                    string helpName = Wave.ESC.Common.Common.GetHelpFile(this.LocRM);
                    if ("" != helpName)
                        return true;
                }

                if ((m.Msg == WM_KEYDOWN && keyPressed == Keys.F5) || (m.Msg == WM_KEYDOWN && (int)m.LParam == 116))
                {
                    m_statusBar.GetTpmStatus();
                    m_statusBar.UpdateTpmStatus();
                }
            }
            catch (Exception exception)
            {
                // Errors are traced and logged, and the message still passes on because the method
                // falls through to return false.
                Trace.WriteLine(exception.Message + exception.StackTrace);
                _PrintError("PreFilterMessage", 0, exception.Message + exception.StackTrace);
            }
            return false;
        }



        #endregion 

        /// <summary>
        /// The filter and the Shown handler are registered only at Load, so plugin discovery runs
        /// once, after the window first appears.
        /// </summary>
        private void ESCForm_Load(object sender, EventArgs e)
        {
            Application.AddMessageFilter(this);
            this.Shown += new EventHandler(this.ESCForm_Shown);
        }

        /// <summary>
        /// Plugins are discovered first, then the shared cab is unpacked, then the selected page's
        /// cab is unpacked and navigated to. The remaining cabs go to a background thread. Any
        /// exception is logged and shown, but the window stays open.
        /// </summary>
        protected virtual void ESCForm_Shown(object sender, System.EventArgs e)
		{
            try
            {
                EmbassySecurityCenter._PrintEnter("ESCForm_Shown", "x");
                DiscoverPlugins();

                #region Unzip appstart.cab

                // The shared "common.cab" is unpacked only when it exists in the input folder; a
                // missing file is skipped without error.
                string appstartcab = this.ESC_PLUGIN_INPUT_FOLDER + "\\common.cab";
                if (File.Exists(appstartcab))
                {
                    m_objECCDlls.AuthSupportUnZipPlugin(appstartcab, ESC_PLUGIN_OUTPUT_FOLDER);
                }

                #endregion
                // With no selected tab, for example when no plugins were found, the starting cab
                // is not unpacked and no navigation happens.
                HtmlTabPage defaultPluginPage = (HtmlTabPage) this.browser.SelectedTab;
                if (defaultPluginPage != null)
                {
                    #region Unzip default plugin cab

                    // The URL is cut just after ".scp". Example: "C:\App\plugins\x.scp\index.htm"
                    // gives "C:\App\plugins\x.scp", so the cab opened is "x.scp.cab" in the input
                    // folder.
                    string pluginPath = defaultPluginPage.Url.Substring(0, defaultPluginPage.Url.IndexOf(".scp") + 4);
                    appstartcab = Path.Combine(this.ESC_PLUGIN_INPUT_FOLDER, Path.GetFileName(pluginPath) + ".cab");
                    m_objECCDlls.AuthSupportUnZipPlugin(appstartcab, ESC_PLUGIN_OUTPUT_FOLDER);
                    defaultPluginPage.IsUnzipped = true; //Plugin is already unzipped

                    #endregion
                    // Navigation comes after unpacking so that the page's files are already in the
                    // output folder.
                    defaultPluginPage.Navigate(defaultPluginPage.Url, true);
                }

                #region Start thread for unzipping the remaining system plugins 
                // The thread gets both folders and the browser control. As a background thread it
                // does not keep the process alive once the message loop ends, and it runs in an
                // STA apartment.
                UnzipPlugin objUnzipPlugin = new UnzipPlugin(this.ESC_PLUGIN_INPUT_FOLDER, this.ESC_PLUGIN_OUTPUT_FOLDER, this.browser);
                Thread threadUnzipPlugins = new Thread(new ThreadStart(objUnzipPlugin.ExtractFiles));
                threadUnzipPlugins.IsBackground = true;
                threadUnzipPlugins.SetApartmentState(ApartmentState.STA);
                threadUnzipPlugins.Start();

                #endregion
            }
            catch (Exception ex)
            {
                EmbassySecurityCenter._PrintError("ESCForm_Shown", 0, ex.StackTrace);
                MessageBox.Show(ex.Message + "\n" + ex.StackTrace, EmbassySecurityCenter.APPNAME);
            }
            EmbassySecurityCenter._PrintExit("ESCForm_Shown", "x");
		}

        /// <summary>
        /// Two independent questions, both with No as the default button. Unsaved pages prompt
        /// first, then active plugin processes prompt. A No to either sets Cancel, and the second
        /// question is still asked after a No to the first.
        /// </summary>
        protected void ESCForm_Cancel(System.Object sender, System.ComponentModel.CancelEventArgs e)
        {
            DialogResult dr;
            if (ChangedWithoutSaving())
            {
                dr = MessageBox.Show(LocRM.GetString("resstrPageDirtyWarning"), APPNAME, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                if (dr == DialogResult.No)
                {
                    e.Cancel = true;
                }
            }
            object thisLock = new object();
            lock (thisLock)
            {
                if (nPluginActiveCount > 0)
                {
                    dr = MessageBox.Show(LocRM.GetString("resstrPluginIsActive"), APPNAME, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                    if (dr == DialogResult.No)
                    {
                        e.Cancel = true;
                    }
                }
            }
        }


		#region Helpers

		/// <summary>
		/// Skips plugins with a null identifier or ones PluginExcluder rejects, then keeps one
		/// plugin per identifier: the one with the strictly higher version, so ties keep the first
		/// seen. Example: A v1, A v2, A v2 keeps the first A v2. Hashtable values come back in no
		/// set order, so the final sort fixes the tab order.
		/// </summary>
		private void FilterPlugins()
		{
            Hashtable unique = new Hashtable();
			PluginExcluder excluder = new PluginExcluder();

            foreach ( Plugin plugin in m_plugins )
			{
				if ( plugin.Identifier == null || excluder.IsExcluded(plugin.Identifier))
				{
					continue;
				}

                if ( ! unique.ContainsKey(plugin.Identifier) )
				{
                    unique.Add(plugin.Identifier, plugin);
				}
				else
				{
                    Plugin oldPlugin = unique[plugin.Identifier] as Plugin;
					if ( plugin.Version > oldPlugin.Version )
					{
                        unique[plugin.Identifier] = plugin;
					}
				}
			}

			m_plugins.Clear();

            System.Collections.ICollection myUniquePlugins = unique.Values;
            foreach (Plugin plugin in myUniquePlugins)
			{
				m_plugins.Add(plugin);
			}

            PluginSorter pluginSorter = new PluginSorter();
            m_plugins.Sort(0, m_plugins.Count, pluginSorter);
		}


        /// <summary>
        /// Looks only at "*.cab" files in the plugins folder beside the executable, and only names
        /// that end in ".scp" once ".cab" is removed. Example: "foo.scp.cab" gives identifier
        /// "foo.scp" and path "&lt;folder&gt;\foo.scp", while "bar.cab" is ignored. Each start also
        /// deletes the previous unpacked folder.
        /// </summary>
        private void FindPlugins()
		{
            string user_plugin_start_path = m_AssemblyPath + "\\plugins";
            DirectoryInfo diApp = new DirectoryInfo(user_plugin_start_path);
            if (diApp.Exists == true)
            {
                system_plugins_zipped = diApp.GetFiles("*.cab");
            }

            ESC_PLUGIN_INPUT_FOLDER = user_plugin_start_path;


            string app_path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			app_path += "\\Wave Systems Corp\\EMBASSY Security Center\\plugins";
            if (Directory.Exists(app_path))
            {
                try
                {
                    // A failed delete is only logged, so start-up continues with whatever files
                    // remain in the output folder.
                    Directory.Delete(app_path, true);
                }
                catch (Exception ex)
                {
                    EmbassySecurityCenter._PrintError(System.Reflection.MethodBase.GetCurrentMethod().Name, 0, ex.Message);
                }
            }

            ESC_PLUGIN_OUTPUT_FOLDER = app_path;

			// Find Original In Application folder
            if (this.system_plugins_zipped != null)
            {
                foreach (FileInfo cabFile in this.system_plugins_zipped)
                {
                    try
                    {
                        string pluginIdentifierX = cabFile.Name.Remove(cabFile.Name.LastIndexOf(".cab"));

                        if (pluginIdentifierX.EndsWith(".scp"))
                        {
                            string relativePath = cabFile.FullName.Remove(cabFile.FullName.LastIndexOf(".cab"));
                            Plugin pluginX = new Plugin(relativePath, pluginIdentifierX);
                            m_plugins.Add(pluginX);
                        }
                    }
                    catch (Exception x)
                    {
                        // A bad file name shows its message and the loop moves on to the next cab.
                        MessageBox.Show(x.Message);
                    }
                }
            }
		}

		/// <summary>
		/// Moves to the platform manager page only when the TPM is not owned. Any exception is
		/// swallowed, leaving the selection as it was.
		/// </summary>
		private void SelectPlatformManagerPluginIfNeeded(BrowserTabPage thePlatformManagerPage)
		{
			try
			{
                if ( ! IsTpmOwned() )
				{
					browser.MovePageSelection(thePlatformManagerPage);
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Reads ownership from a newly created COM platform manager. Any failure, including
		/// failure to create it, reports not owned. The finally block releases the COM wrapper
		/// whether or not the read succeeded.
		/// </summary>
		private bool IsTpmOwned()
		{
            _PrintEnter("IsTpmOwned", "x");
			bool owned = false;

			TrustedPlatformManager.IPlatformManager iplatMgr = null;

			try
			{
				iplatMgr = new TrustedPlatformManager.CPlatformManagerClass();
				owned = iplatMgr.Owned;
			}
			catch
			{
				owned = false;
			}
			finally
			{
				if ( iplatMgr != null )
				{
					if (Marshal.IsComObject(iplatMgr)) Marshal.ReleaseComObject(iplatMgr);
				}
			}
            _PrintExit("IsTpmOwned", "x");
			return owned;
		}

	   /// <summary>
	   /// When the bitmap file is present it is loaded into _myTitleBar. The stream stays open
	   /// because a Bitmap built from a stream needs that stream for its whole lifetime. A load
	   /// error shows a message, and construction continues with the resource image.
	   /// </summary>
	   private void LoadBrandedResources(string path)
		{
			// this function loads up the correct branded resource pools
			// if they are there, else it ignores them
		 
			// so we check for the files
			try
			{
				
				// now check for the images
				if ( File.Exists(path + "\\MyTitleBar.bmp"))
				{
					FileStream fsTitle = new FileStream(path + "\\MyTitleBar.bmp", FileMode.Open, FileAccess.Read);
					_myTitleBar= new Bitmap(fsTitle);
				}
				
			}
			catch(Exception ex)
			{
				MessageBox.Show(ex.Source + "\n" + ex.Message + "\n" + ex.StackTrace, APPNAME);
			}
			
		}
        /// <summary>
        /// Returns true as soon as any tab page has its _dirty flag set; ESCForm_Cancel uses this
        /// to decide whether to warn.
        /// </summary>
        private bool ChangedWithoutSaving()
        {
            foreach (HtmlTabPage page in browser.TabPages)
            {
                if (page._dirty)
                    return true;
            }
            return false;
        }

		/// <summary>
		/// Compares exact message strings. "PluginStartProcess" raises the busy count, shows a wait
		/// cursor and disables the tabs; "PluginEndProcess" lowers the count and re-enables them. A
		/// message containing "pluginId=" switches tabs only when it splits on "=" into exactly two
		/// parts: "open pluginId=foo" selects "foo", while "pluginId=a=b" is ignored.
		/// </summary>
		private void HandlePageSentMessage(BrowserTabControl sender, String message)
		{
            _PrintEnter("HandlePageSentMessage", "x");
			if ( message.Equals("UpdateTPMState") )
			{
                _Print("HandlePageSentMessage", "UpdateTPMState - start");
                m_statusBar.UpdateTpmStatus();
                _Print("HandlePageSentMessage", "UpdateTPMState - finish");
			}
			
			if ( message.Equals("PluginStartProcess") )
			{
                _Print("HandlePageSentMessage", "PluginStartProcess - start");
				object thisLock = new object();
				lock (thisLock)
				{
					EmbassySecurityCenter.nPluginActiveCount++;
					this.browser.Cursor = Cursors.WaitCursor;

					try
					{
						// Failures while setting the cursor or disabling the tabs are only logged;
						// the count has already been raised.
						Form TopLevelControl = this.TopLevelControl.FindForm();
						TopLevelControl.Cursor = Cursors.WaitCursor;
						this.browser.Enabled = false;
					}
					catch
					{
                        _Print(System.Reflection.MethodBase.GetCurrentMethod().Name, "Exception caught while setting Wait Cursor");
					}

				}
                _Print("nPluginActiveCount = ", EmbassySecurityCenter.nPluginActiveCount.ToString());
                _Print("HandlePageSentMessage", "PluginStartProcess - finish");
			}

			if ( message.Equals("PluginEndProcess") )
			{
                _Print("HandlePageSentMessage", "PluginEndProcess - start");
				object thisLock = new object();
				lock (thisLock)
				{
					EmbassySecurityCenter.nPluginActiveCount--;
					try
					{
						Form TopLevelControl = this.TopLevelControl.FindForm();
						TopLevelControl.Cursor = Cursors.Default;
						this.browser.Enabled = true;
						this.browser.Cursor = Cursors.Default;
					}
					catch
					{
                        _Print(System.Reflection.MethodBase.GetCurrentMethod().Name, "Exception caught while setting Default Cursor");
					}

				}
                _Print("nPluginActiveCount = ", EmbassySecurityCenter.nPluginActiveCount.ToString());
                _Print("HandlePageSentMessage", "PluginEndProcess - finish");
			}
			else if ( message.Contains("pluginId=") )
			{
				char[] delimiter = "=".ToCharArray();
				string[] parsedMessage = message.Split( delimiter);
				if ( parsedMessage.Length == 2 )
				{
					BrowserTabPage defaultPluginPage = browser.FindPageByIdentifier(parsedMessage[1]);
					if ( defaultPluginPage != null )
					{
						browser.MovePageSelection(defaultPluginPage);
					}
				}
			}
            _PrintExit("HandlePageSentMessage", "x");
		}

		/// <summary>
		/// Registers each plugin with a lazily created manager that ExcludePlugins also uses. A
		/// return of -1 marks the plugin Excluded, and any other value leaves it in place.
		/// Exceptions propagate through DiscoverPlugins to ESCForm_Shown, which shows them.
		/// </summary>
		private void RegisterPlugins()
		{
			try
			{
				if ( m_PluginManager == null )
				{
					m_PluginManager = new Wave.EmbassySecurityCenter.PluginManagerClass();
				}
				for (int i = 0; i < m_plugins.Count; i++)
				{
					// The properties are passed by reference as a plain object, so each call gets
					// its own wrapper around the plugin.
					PluginProperties props = new PluginProperties( (Plugin) m_plugins[i] );
					Object pProps = props;
					int nReturn = m_PluginManager.RegisterPlugin(ref pProps);
					if ( nReturn == -1 )
					{
						// Started but active, so exclude this plugin
						( (Plugin) m_plugins[i] ).Excluded = true;
					}
				}
			}
			catch(Exception e)
			{
				throw e;
			}
		}

		/// <summary>
		/// Asks the same manager about each plugin, and any nonzero answer marks it Excluded.
		/// Plugins already excluded during registration stay excluded, because this step only ever
		/// sets the flag.
		/// </summary>
		private void ExcludePlugins()
		{
			try
			{
				if ( m_PluginManager == null )
				{
					m_PluginManager = new Wave.EmbassySecurityCenter.PluginManagerClass();
				}
				for (int i = 0; i < m_plugins.Count; i++)
				{
					PluginProperties props = new PluginProperties( (Plugin) m_plugins[i] );
					Object pProps = props;
					int nReturn = m_PluginManager.IsPluginToBeExcluded(ref pProps);
					if ( nReturn != 0)
					{
						( (Plugin) m_plugins[i] ).Excluded = true;
					}
				}
			}
			catch(Exception e)
			{
				throw e;
			}
		}

		/// <summary>
		/// Drops plugins flagged Excluded and deduplicates by identifier with the same
		/// higher-version rule as FilterPlugins. Because identifiers are already unique by this
		/// point, its main effect is removing excluded entries and sorting again.
		/// </summary>
		private void FilterExcludedPlugins()
		{
			Hashtable unique = new Hashtable();
			foreach ( Plugin plugin in m_plugins )
			{
				if ( plugin.Excluded )
				{
					continue;
				}

				if ( ! unique.ContainsKey(plugin.Identifier) )
				{
					unique.Add(plugin.Identifier, plugin);
				}
				else
				{
					Plugin oldPlugin = unique[plugin.Identifier] as Plugin;
					if ( plugin.Version > oldPlugin.Version )
					{
						unique[plugin.Identifier] = plugin;
					}
				}
			}

			m_plugins.Clear();
			System.Collections.ICollection myUniquePlugins = unique.Values;
			foreach (Plugin plugin in myUniquePlugins)
			{
				m_plugins.Add(plugin);
			}

			PluginSorter pluginSorter = new PluginSorter();
			m_plugins.Sort(0, m_plugins.Count, pluginSorter);
		}

		/// <summary>
		/// Returns the first non-excluded plugin whose Identifier equals strId, or null when none
		/// matches.
		/// </summary>
		private Plugin FindPluginByTitle(String strId)
		{
			foreach ( Plugin plugin in m_plugins )
			{
				if ( plugin.Excluded == false && plugin.Identifier == strId )
				{
					return plugin;
				}
			}
			return null;
		}

		/// <summary>
		/// Places the tabs on the right for a right-to-left UI culture and on the left otherwise.
		/// InitializeComponent calls this, so the culture at construction time decides the layout.
		/// </summary>
		private BrowserTabControl.Positions GetBrowserOrientation()
		{
			BrowserTabControl.Positions ntabPosition = BrowserTabControl.Positions.Left;

			if ( Common.IsRTLCulture(CultureInfo.CurrentUICulture) )
			{
				ntabPosition = BrowserTabControl.Positions.Right;
			}

			return ntabPosition;
		}


		#endregion
	}
}
