/*
 * Runs a setup wizard window that collects plug-in pages, asks a shared wizard manager which of
 * them apply, and shows the ones that remain as tabs. Main allows a launch only for a single
 * instance, on a non-temporary user profile, after the EULA check passes and after a license
 * access check succeeds. It then builds this form and runs it, and deletes the extracted plug-in
 * folder when the form closes. The constructor reads the command-line argument to pick a wizard
 * mode or a plug-in path, then calls DiscoverPlugins. DiscoverPlugins fills m_plugins, removes
 * duplicates and sorts the list, registers with the static wizardManager, drops excluded entries,
 * numbers the step titles and adds the tabs. The order of these calls matters: the registration
 * passes set Plugin.Excluded, FilterExcludedPlugins reads that flag, and numbering comes last so
 * step numbers have no gaps.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;
using System.Collections;
using System.Reflection;
using System.Resources;
using System.Runtime.InteropServices;
using Wave.UserInterface2;

using System.Diagnostics;
using System.Text;
using System.IO;

using Wave.EmbassySecuritySetup;
using Wave.UserInterface2.Controls;

namespace Wave.SecurityCenter
{
	/// <summary>
	/// Serves as the main window and also as an application message filter, which ESCForm_Load
	/// registers once the form loads.
	/// </summary>
	public class EmbassySecurityCenter : Form, IMessageFilter
	{
		[DllImport("user32.dll")]
		public static extern bool PostMessage(IntPtr hWnd,int Msg,int wParam,int lParam);

		[DllImport("AuthSptBridge.dll")]
		public static extern int AuthSupportUnZipPlugin(char[] p_szInputFileLocation, char[] p_szOutputFileLocation);
		[DllImport("WxEtsEula.dll")]
		public static extern bool ETSWasEulaAccepted();

		[DllImport("AuthSptBridge.dll")]
		public static extern int AuthSupportAccess(char[] lpApName, char[] lpPackageName);


		[DllImport("..\\Common\\WxAuthSpt.dll")]
		public static extern bool UnzipPlugins(char [] inputLocation, char[] outputLocation);

		[DllImport("Userenv.dll")]
		public static extern int GetProfileType(ref int pdwFlags);


		/// <summary>
		/// Main picks one of these two feature names for the license access check.
		/// </summary>
		const string ESCFeatureName = "ESC7";

		// lite setup feature set
		const string ESCLiteFeatureName = "ESCLite7";

		const string regPath = @"Software\Fabrikam Inc.\Common\License";
		const string GTLURL = "http://activate.example:8080/gtlws/soap/Fulfill";

		/// <summary>
		/// Return codes from the wizard manager. Any result other than WMGR_OK, including
		/// WMGR_OK_HIDE, marks the plug-in as Excluded.
		/// </summary>
		const int WMGR_OK     = 0;		// no error
		const int WMGR_ERROR = -1;
		const int WMGR_OK_HIDE = 1;


		const int WM_KEYDOWN = 0x0100;
		const int WM_KEYUP   = 0x0101;

		/// <summary>
		/// Compared with the flags that GetProfileType fills in; a temporary profile stops the
		/// launch after a warning.
		/// </summary>
		const int PT_TEMPORARY = 1;

		/// <summary>
		/// The output folder sits under the user's roaming application data. It is deleted at the
		/// start of discovery and again by RemovePlugins. The input folder is either the
		/// command-line path or the plugins folder next to the executable.
		/// </summary>
		private string ESS_PLUGIN_OUTPUT_FOLDER;
		private string ESS_PLUGIN_INPUT_FOLDER ;

		private System.Windows.Forms.Panel titlePanel;
		private System.ComponentModel.Container components;


		private Wave.UserInterface2.Controls.BrowserTabControl browser;

		/// <summary>
		/// Holds Plugin objects. The filter steps rebuild it, and after filtering its order sets
		/// both the tab order and the step numbers.
		/// </summary>
		private ArrayList  m_plugins;

		private ResourceManager LocRM = null;

		// management interface, and parent object
		private static Wave.EmbassySecuritySetup.SetupWizardManager wizardManager;
		/// <summary>
		/// RegisterPlugins and ExcludePlugins set this to the static wizardManager. InstallPlugins
		/// hands it to web-based tab pages, so it must be set before tabs are created.
		/// </summary>
		private object					 managerObject;

		// True if this is the first ESS first run after installation
	    private bool bFirstRun;

		// Branded Title Bitmap
		private Bitmap m_bmpMyTitleBar;
		/// <summary>
		/// Set only when the command-line argument is not one of the mode switches; DiscoverPlugins
		/// then treats it as the path of a .cab plug-in file.
		/// </summary>
		private string m_path;

		//runtime mode
		private int m_nWizardMode;

		//ess plugins shipped as cabs
		private System.IO.FileInfo[] system_plugins_zipped;
		private System.Windows.Forms.PictureBox pictureBox1;

		/// <summary>
		/// Chains to the string constructor with null, so the wizard runs in normal mode and loads
		/// plug-ins from the folder next to the executable.
		/// </summary>
		public EmbassySecurityCenter()
			: this(null)

		{
			LocRM = new ResourceManager("Wave.SecurityCenter.Resource1",this.GetType().Assembly);
		}

		public EmbassySecurityCenter( string cmdLineArg )
		{
			try{
			Trace.WriteLine("Starting ESS");

			// The match ignores case, so "/PLATFORM" selects the thin-client admin mode. Any other
			// non-null argument becomes m_path and leaves m_nWizardMode at its default of 0.
			if(cmdLineArg == null){
				m_nWizardMode = (int)WIZARDMODE.WIZARDMODE_NORMAL;
			}else if(cmdLineArg.ToLower().Equals("/platform")){
				m_nWizardMode = (int)WIZARDMODE.WIZARDMODE_THIN_CLIENT_ADMIN;
			}else if(cmdLineArg.ToLower().Equals("/user")){
				m_nWizardMode = (int)WIZARDMODE.WIZARDMODE_THIN_CLIENT_USER;
			}else{
				m_path = cmdLineArg;
			}

			LocRM = new ResourceManager("Wave.SecurityCenter.Resource1",this.GetType().Assembly);

			m_plugins = new ArrayList();

			// Branding is loaded before InitializeComponent, and the bitmap is applied after it.
			// InitializeComponent sets the designer image, so applying the branded image later
			// makes it win.
			LoadBrandedResources();

			InitializeComponent();

			if (m_bmpMyTitleBar != null)
			{
				pictureBox1.BackgroundImage = m_bmpMyTitleBar;
			}
			// The form stays hidden, with a wait cursor, while plug-ins are discovered and tabs
			// are built, and is shown only after that.
			Hide();

			Cursor = Cursors.WaitCursor;
			DiscoverPlugins();
			Cursor = Cursors.Default;

			this.Show();

			}catch(Exception ex){
				// The exception is traced and thrown again; Main's catch then shows the launch
				// error message.
				Trace.WriteLine("Exception ESS - " + ex.Message);
				throw ex;
			}
			Trace.WriteLine("Exiting ESS");
		}

		public void DiscoverPlugins()
		{
			Trace.WriteLine("DiscoverPlugins() - enter");

			// Deleting the old folder recursively first means no plug-ins extracted on an earlier
			// run remain.
			ESS_PLUGIN_OUTPUT_FOLDER = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			ESS_PLUGIN_OUTPUT_FOLDER += "\\Fabrikam Inc\\EMBASSY Security Setup\\plugins";
	
			if(Directory.Exists(ESS_PLUGIN_OUTPUT_FOLDER)){
				Directory.Delete(ESS_PLUGIN_OUTPUT_FOLDER, true);
			}	

			// Example: m_path "C:\x\foo.swp.cab" gives the name "foo.swp". Because that name ends
			// with ".swp", a Plugin for "C:\x\foo.swp" is added, and a second Plugin for the full
			// .cab path is added in every case. FilterPlugins later collapses entries that share
			// an Identifier. The path must contain ".cab"; otherwise LastIndexOf returns -1,
			// Remove throws, and the exception leaves the constructor.
			if(m_path!=null)
			{
				FileInfo file_pethandler = new FileInfo(m_path);
				Trace.WriteLine("1");
				string name = file_pethandler.Name.Remove(file_pethandler.Name.LastIndexOf(".cab"));
	
				if ( name.EndsWith(".swp") ) {

					Trace.WriteLine("DiscoverPlugins() - add : " + name);
		
					string path=file_pethandler.FullName.Remove(file_pethandler.FullName.LastIndexOf(".cab"));
					Plugin plugin = new Plugin(path,name);
					m_plugins.Add(plugin);
				}

				ESS_PLUGIN_INPUT_FOLDER = m_path;

				Plugin plugin_pethandler = new Plugin(m_path,name);
				m_plugins.Add(plugin_pethandler);
			}else
			{
				try{
					// Example: an executable at "C:\App\EmbassySecurityWizard.exe" gives the input
					// folder "C:\App\plugins".
					ESS_PLUGIN_INPUT_FOLDER = Assembly.GetExecutingAssembly().Location;
					ESS_PLUGIN_INPUT_FOLDER = ESS_PLUGIN_INPUT_FOLDER.Remove(ESS_PLUGIN_INPUT_FOLDER.LastIndexOf("\\"));
					ESS_PLUGIN_INPUT_FOLDER += "\\plugins";
					FindPlugins();
				}
				catch(Exception ex)
				{
					string message = ex.Message;
					string stackTrace = ex.InnerException != null ? ex.InnerException.StackTrace : ex.StackTrace;
					// The error text is shown only when bFirstRun is set. Otherwise it is ignored,
					// and discovery continues with whatever plug-ins were added before the
					// failure.
					if (bFirstRun)
						MessageBox.Show(message + "\n" + stackTrace, "Embassy Security Setup");
				}
			}

			// FilterPlugins must run before registration so each identifier is registered once.
			// FilterExcludedPlugins must follow both registration passes, and NumberPlugins must
			// follow the final filter.
			FilterPlugins();
			RegisterWizardMode(m_nWizardMode);
			RegisterPlugins();
			ExcludePlugins();
			FilterExcludedPlugins();
			NumberPlugins();

			InstallPlugins();

			Trace.WriteLine("DiscoverPlugins() - exit");
		}

		/// <summary>
		/// Main calls this after the form's message loop returns. Failures, such as a folder that
		/// is already gone, are only traced.
		/// </summary>
		public void RemovePlugins()
		{
			try{
				if (ESS_PLUGIN_OUTPUT_FOLDER != null) {
					Directory.Delete(ESS_PLUGIN_OUTPUT_FOLDER, true);
					Trace.WriteLine("Removed Plugins Folder");
				}
			}catch(Exception ex){
				Trace.WriteLine("RemovePlugins Error: " + ex.Message);
			}
		}
		//event handler
		private void DocumentCompleteHandler(object sender, AxSHDocVw.DWebBrowserEvents2_DocumentCompleteEvent e)
		{
			// After a browser document finishes loading, the title panel's border is removed and
			// its background is set to white.
			titlePanel.BorderStyle = BorderStyle.None;
			titlePanel.BackColor = Color.White;
		}

		private void InstallPlugins()
		{
			Trace.WriteLine("InstallPlugins - start");

			// Create tabs for each plug-in page
			BrowserTabPage browserTabPage;
			foreach(Plugin plugin in m_plugins)
			{				
				// Web plug-ins get an HTML page that receives the wizard manager object; all other
				// plug-ins get a control page. Tabs are added in m_plugins order.
				if (plugin.Container==Plugin.ContainerType.Web)
					browserTabPage = new HtmlTabPage(plugin, managerObject); 
				else
					browserTabPage = new ControlTabPage(plugin);

				browser.TabPages.Add(browserTabPage);	
			}

			Trace.WriteLine("InstallPlugins - exit");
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
			Trace.WriteLine("InitializeComponent - start");

			ResourceManager LocRM = new ResourceManager(typeof(EmbassySecurityCenter));
			this.titlePanel = new System.Windows.Forms.Panel();
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			this.browser = new Wave.UserInterface2.Controls.BrowserTabControl();
			this.titlePanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// titlePanel
			// 
			this.titlePanel.Anchor = (AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);
			this.titlePanel.Controls.Add(this.pictureBox1);
			this.titlePanel.Location = new System.Drawing.Point(6, 4);
			this.titlePanel.Name = "titlePanel";
			this.titlePanel.Size = new System.Drawing.Size(648, 62);
			this.titlePanel.TabIndex = 1;
			// 
			// pictureBox1
			// 
			this.pictureBox1.Anchor = (AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);
			this.pictureBox1.BackColor = System.Drawing.Color.LightGray;
			this.pictureBox1.BackgroundImage = ((System.Drawing.Image)(LocRM.GetObject("pictureBox1.BackgroundImage")));
			this.pictureBox1.Location = new System.Drawing.Point(0, 0);
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.Size = new System.Drawing.Size(648, 62);
			this.pictureBox1.TabIndex = 0;
			this.pictureBox1.TabStop = false;
			// 
			// browser
			// 
			this.browser.Anchor = (AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);
			this.browser.AutoScroll = true;
			this.browser.BackColor = System.Drawing.Color.White;
			this.browser.ButtonActiveColor = System.Drawing.Color.White;
			this.browser.ButtonInactiveColor = System.Drawing.Color.White;
			this.browser.Font = new System.Drawing.Font("Arial", 8F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((Byte)(0)));
			this.browser.ForeColor = System.Drawing.Color.Black;
			this.browser.IDEPixelArea = false;
			this.browser.Location = new System.Drawing.Point(6, 66);
			this.browser.Name = "browser";
			this.browser.Orientation = Wave.UserInterface2.Controls.BrowserTabControl.Positions.Top;
			this.browser.Size = new System.Drawing.Size(648, 468);
			this.browser.TabIndex = 0;
			this.browser.TextColor = System.Drawing.Color.Black;
			this.browser.TextInactiveColor = System.Drawing.Color.Gray;
			// 
			// EmbassySecurityCenter
			// 
			this.AutoScaleMode = AutoScaleMode.None;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.BackColor = SystemColors.Desktop;
			this.ClientSize = new System.Drawing.Size(656, 538);
			this.Controls.Add(this.browser);
			this.Controls.Add(this.titlePanel);
			this.FormBorderStyle = FormBorderStyle.FixedSingle;
			this.Icon = ((System.Drawing.Icon)(LocRM.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.Name = "EmbassySecurityCenter";
			this.Text = "Embassy Security Setup Wizard";
			this.Load += new System.EventHandler(this.ESCForm_Load);
			this.titlePanel.ResumeLayout(false);
			this.ResumeLayout(false);

			Trace.WriteLine("InitializeComponent - end");
		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			Assembly asm = Assembly.GetExecutingAssembly();
			ResourceManager LocRM = new ResourceManager("Wave.SecurityCenter.Resource1",asm);

			string cmdLineArg = "";
			// Only the first argument is used; an empty string means no argument was given.
			if ( args.Length>0 ) cmdLineArg = args[0];

			// When SingleApplication.Run() returns false, the else branch calls the overload that
			// takes the window title and ignores any failure.
			if (SingleApplication.Run() == true)
			{
				// With an argument, the manager is created this early to check the TPM. Because
				// wizardManager is static, the same instance is used later for mode and step
				// registration.
				if (!cmdLineArg.Equals(""))
				{
					//initialize wizard manager for console thin client support
					if (wizardManager == null) {
						wizardManager = new Wave.EmbassySecuritySetup.SetupWizardManagerClass();
					}

					// The launch stops without a message when the user was already warned that the
					// TPM is disabled and the TPM is still not enabled.
					if ( wizardManager.IsUserWarnedTpmDisabled() && !wizardManager.IsTpmEnabled() ) {
						return;
					}
				}

				//Unsupported ESM USB setup - Host is in Temp Profile
				try
				{
					int flags = 0 ;
					// GetProfileType returns nonzero on success, and only then are the flags
					// checked against PT_TEMPORARY.
					if ( GetProfileType(ref flags) != 0 && 
						 flags == PT_TEMPORARY )
					{

						MessageBox.Show(LocRM.GetString("resstrTempProfileMsg"),"Embassy Security Setup Wizard",
							System.Windows.Forms.MessageBoxButtons.OK,
							MessageBoxIcon.Warning);
						return;
					}

					//Make sure ETS flagged its EULA Acceptance
					//This is needed to support layered EULA.
					if (!ETSWasEulaAccepted())
					{
						// If the EULA flag is not set, the launch ends without a message.
						return;
					}
				}
				catch (Exception e)
				{
					Trace.WriteLine("Exception - " + e.Message);
					// Any exception from these native calls, for example a DLL that fails to load,
					// also ends the launch.
					return;
				}


				//ensure license exists
				try
				{
					string licenseName = "";
					licenseName = RegistryAccess.GetPackageName();

					string escProduct;
					// Example: when IsLite is false and the license check returns 0, the lite
					// feature name is used. Any nonzero result, or an exception that leaves err at
					// -1, selects the full feature name.
					if(RegistryAccess.IsLite()){
						escProduct = ESCLiteFeatureName;
					}else{
						long err = -1;
						try{
							FlexLMNET.FlexLMNETWrapper flexLmObj = new FlexLMNET.FlexLMNETWrapper();
							err = flexLmObj.LM_LicenseIsExistAndValid(ESCLiteFeatureName,"SOFTWARE\\Fabrikam Inc.\\Common\\License");
						}catch(Exception ex){
							Trace.WriteLine("Exception - " + ex.Message  + ex.StackTrace);
						}
						if(err==0){
							escProduct = ESCLiteFeatureName;
						}else{
							escProduct = ESCFeatureName;
						}
					}

					char [] InputString = new char [255];
					char [] lpPackageName = new char [255];

					InputString = escProduct.ToCharArray(0,escProduct.Length);
					lpPackageName = licenseName.ToCharArray(0,licenseName.Length);

					// A result of -1 from the access check ends the launch without a message.
					if ( AuthSupportAccess(InputString, lpPackageName) == -1 )
						return;
				}
				catch (Exception ex)
				{
					string error = LocRM.GetString("resstrLicenseError") + "  " +
						LocRM.GetString("resstrError") + "  " + ex.Message;
					return;
				}


				//start the application
				try
				{
					// The form is built inside this try, so any failure during construction or
					// while running it shows the localized launch error. That message is owned by
					// the splash form when one exists.
					EmbassySecurityCenter escForm = null;
					if ( !cmdLineArg.Equals("") )
						escForm = new EmbassySecurityCenter(cmdLineArg);
					else
						escForm = new EmbassySecurityCenter();

					SingleApplication.Run(escForm);
					// Runs after the form's message loop ends, so the extracted plug-ins are
					// removed when the window closes.
					escForm.RemovePlugins();
				}
				catch
				{
					if (SplashScreen.SplashForm == null)
					{
						MessageBox.Show(LocRM.GetString("resstrAppLaunchError"), "Embassy Security Setup Wizard",
							System.Windows.Forms.MessageBoxButtons.OK,
							MessageBoxIcon.Error);
					}
					else
					{
						MessageBox.Show(SplashScreen.SplashForm, LocRM.GetString("resstrAppLaunchError"), "Embassy Security Setup Wizard",
							System.Windows.Forms.MessageBoxButtons.OK,
							MessageBoxIcon.Error);
					}
				}
			}
			else
			{
				try
				{
					SingleApplication.Run("Embassy Security Setup Wizard");
				}
				catch
				{
				}
			}

		}

		//Implement the IMessageFilter interface
		public bool PreFilterMessage(ref System.Windows.Forms.Message m)
		{
			int wParam = (int)m.WParam;
			// Returns false, so no message is consumed and every message goes on to its normal
			// handler.
			return false; 
		}


		private void ESCForm_Load(object sender, System.EventArgs e) {
			// The filter is added on Load, so it is active only once the form has loaded.
			Application.AddMessageFilter(this);
		}

		/// <summary>
		/// Removes duplicate plug-ins by Identifier and keeps the one with the strictly higher
		/// Version; on a tie the first one seen stays. Example: A v1, A v2, B v1 becomes A v2 and B
		/// v1. Hashtable values come back in no set order, so the sort by Order sets the final
		/// sequence, and entries with equal Order have no guaranteed order.
		/// </summary>
		private void FilterPlugins()
		{
			Trace.WriteLine("FilterPlugins - start");

			Hashtable table = new Hashtable();
			foreach(Plugin plugin in m_plugins)
			{
				if (!table.ContainsKey(plugin.Identifier))
				{
					table.Add(plugin.Identifier,plugin);
				}
				else
				{
					Plugin prevPlugin = table[plugin.Identifier] as Plugin;
					if (plugin.Version>prevPlugin.Version)
					{
						table[plugin.Identifier] = plugin;
					}
				}
			}

			m_plugins.Clear();

			System.Collections.ICollection c = table.Values;
			foreach(Plugin pn in c)
			{
				m_plugins.Add(pn);
			}

			PluginSorter sorter = new PluginSorter();
			m_plugins.Sort(0, m_plugins.Count, sorter);

			Trace.WriteLine("FilterPlugins - exit");
		}

		private void FindPlugins()
		{
			Trace.WriteLine("FindPlugins - start");

			// If the input folder does not exist, nothing is added and system_plugins_zipped is
			// left as it was.
			DirectoryInfo p = new DirectoryInfo(ESS_PLUGIN_INPUT_FOLDER);
			if(p.Exists){
				system_plugins_zipped = p.GetFiles("*.cab");

				if (system_plugins_zipped.Length > 0 ) {
					Trace.WriteLine("FindPlugins - unzip - start");

					// One native call extracts the whole input folder into the output folder. The
					// strings are null-terminated for the native side.
					UnzipPlugins((ESS_PLUGIN_INPUT_FOLDER + "\0").ToCharArray(), (ESS_PLUGIN_OUTPUT_FOLDER + "\0").ToCharArray());

					Trace.WriteLine("FindPlugins - unzip - exit");
				}

			 

				foreach(FileInfo file in system_plugins_zipped)
				{
					try {
						
						// Example: "foo.swp.cab" becomes "foo.swp". The plug-in path is the .cab's
						// full path with ".cab" removed, so it points into the input folder.
						string name = file.Name.Remove(file.Name.LastIndexOf(".cab"));
						Trace.WriteLine("FindPlugins - " + name);
					
						//for now only load .swp from plugins folder
						if ( name.EndsWith(".swp") ) {
							string path=file.FullName.Remove(file.FullName.LastIndexOf(".cab"));;
							Plugin plugin = new Plugin(path,name);

							Trace.WriteLine("FindPlugins - add: " + path);
							m_plugins.Add(plugin);
						}
					}catch(Exception ex){
						// A failure on one file is shown in a message box, and the loop moves on
						// to the next file.
						MessageBox.Show(ex.Message);
					}
				}
			}	
		
			Trace.WriteLine("FindPlugins - exit");
		}

		/// <summary>
		/// Works like FilterPlugins but skips plug-ins marked Excluded, then sorts again by Order.
		/// </summary>
		private void FilterExcludedPlugins()
		{
			Trace.WriteLine("FilterExcludedPlugins - start");

			Hashtable table = new Hashtable();
			foreach(Plugin plugin in m_plugins)
			{
				if (!plugin.Excluded)
				{
					if (!table.ContainsKey(plugin.Identifier))
					{
						table.Add(plugin.Identifier,plugin);
					}
					else
					{
						Plugin prevPlugin = table[plugin.Identifier] as Plugin;
						if (plugin.Version>prevPlugin.Version)
						{
							table[plugin.Identifier] = plugin;
						}
					}
				}
			}

			m_plugins.Clear();

			System.Collections.ICollection c = table.Values;
			foreach(Plugin pn in c)
			{
				m_plugins.Add(pn);
			}

			PluginSorter sorter = new PluginSorter();
			m_plugins.Sort(0, m_plugins.Count, sorter);

			Trace.WriteLine("FilterExcludedPlugins - exit");
		}

		private void LoadBrandedResources()
		{
			try
			{
				Trace.WriteLine("Load Branded Resources - start");

				Assembly assembly = Assembly.GetExecutingAssembly();
				string filename = assembly.Location;
				// Works only when the executable has this exact file name. If not, the file name
				// is not removed, the built path does not exist, and no branding is applied.
				string pathName = filename.Replace("EmbassySecurityWizard.exe", "");

				string filePath;

				filePath = pathName + "titlebar_ess.bmp";
				if (File.Exists(filePath))
				{
					// The stream is not closed because the Bitmap reads from it for as long as the
					// Bitmap exists.
					FileStream statuspanel = new FileStream(filePath, FileMode.Open, FileAccess.Read);
					m_bmpMyTitleBar = new Bitmap(statuspanel);
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine("Load Branded Resources - exception - " + ex.Message);
				throw ex;
			}

			Trace.WriteLine("Load Branded Resources - exit");
		}

		/// <summary>
		/// Creates the shared manager if it is missing and registers the mode. DiscoverPlugins
		/// calls this before RegisterPlugins, so the mode is known when steps register.
		/// </summary>
		private void RegisterWizardMode(int nWizardMode)
		{
			try
			{
				//initialize wizard manager for console thin client support
				if (wizardManager == null)
				{
					wizardManager = new Wave.EmbassySecuritySetup.SetupWizardManagerClass();
				}
                wizardManager.RegisterWizardMode(nWizardMode);
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}

		//called each plugin to register
		private void RegisterPlugins()
		{
			Trace.WriteLine("RegisterPlugins - start");
			try
			{
				//initialize wizard manager for console thin client support
				if (wizardManager == null)
				{
					wizardManager = new Wave.EmbassySecuritySetup.SetupWizardManagerClass();
				}

				managerObject = wizardManager;

				for (int i = 0; i < m_plugins.Count; i++)
				{
					Wave.UserInterface2.Controls.PluginInfo pi = new Wave.UserInterface2.Controls.PluginInfo((Wave.UserInterface2.Controls.Plugin)m_plugins[i]);
					object piInput = pi;

					int hr = wizardManager.RegisterStep(ref piInput);

					//check if plugin should be excluded
					if(hr!=WMGR_OK)
					{
						((Plugin) m_plugins[i]).Excluded = true;
					}
				}
			}
			catch (Exception ex)
			{
				Trace.WriteLine("RegisterPlugins - exception - " + ex.Message);
				throw ex;
			}
			Trace.WriteLine("RegisterPlugins - exit");
		}

		/// <summary>
		/// Runs a second pass through IsStepToBeExcluded. Flags are only ever set to true, so a
		/// plug-in excluded by either pass stays excluded.
		/// </summary>
		private void ExcludePlugins()
		{
			Trace.WriteLine("ExcludePlugins - start");
			try
			{
				//initialize wizard manager for console thin client support
				if (wizardManager == null)
				{
					wizardManager = new Wave.EmbassySecuritySetup.SetupWizardManagerClass();
				}

				managerObject = wizardManager;

				for (int i = 0; i < m_plugins.Count; i++)
				{
					Wave.UserInterface2.Controls.PluginInfo pi = new Wave.UserInterface2.Controls.PluginInfo((Wave.UserInterface2.Controls.Plugin)m_plugins[i]);
					object piInput = pi;

					//check if plugin should be excluded
					int hr = wizardManager.IsStepToBeExcluded(ref piInput);

					if(hr!=WMGR_OK)
					{
						((Plugin) m_plugins[i]).Excluded = true;
					}
				}
			}
			catch (Exception ex)
			{
				Trace.WriteLine("ExcludePlugins - exception - " + ex.Message);
				throw ex;
			}
			Trace.WriteLine("ExcludePlugins - exit");
		}

		/// <summary>
		/// Example: types step, page, step with titles A, B, C become "  1. A", "  B" and "  2. C".
		/// Titles are changed in place, so each call adds another prefix.
		/// </summary>
		public void NumberPlugins()
		{
			Trace.WriteLine("NumberPlugins - start");

			int nCount = 1;

			for (int i = 0; i < m_plugins.Count; i++)
			{
				Plugin p = (Plugin) m_plugins[i];

				if(p.Type == "step")
				{
					string title = "  ";
					title += nCount.ToString();
					title += ". ";
					title += p.Title;
					p.Title = title;
					nCount++;
				}
				else	//"page"
				{
					string title = "  ";
					title += p.Title;
					p.Title = title;
				}
			}

			Trace.WriteLine("NumberPlugins - exit");
		}

	}
}
