using System;
using System.Drawing;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32;

using Wave.CPMPlugin;
using Wave.ESC.Common;
using System.Reflection;
using System.Resources;
using System.Threading;
using TrustedPlatformManager;
using TrustedPlatformUtil;
using System.Windows.Forms;
using System.IO;

namespace Wave.SecurityCenter
{
	/// <summary>
	/// Status bar showing the state of the TPM security chip.
	/// </summary>
	public class StatusIndicator : System.Windows.Forms.StatusBar
	{
		#region DLL functions
		/// <summary>
		/// Native logging entry points. Strings are marshalled as ANSI using the cdecl calling
		/// convention.
		/// </summary>
		[DllImport("Wavx_ESC_Logging.dll", CharSet=CharSet.Ansi, CallingConvention=CallingConvention.Cdecl)]
		public static extern void _PrintError(string function, Int32 linenumber, string formatstring);
		[DllImport("Wavx_ESC_Logging.dll", CharSet=CharSet.Ansi, CallingConvention=CallingConvention.Cdecl)]
		public static extern void _PrintEnter(string function, string formatstring);
		[DllImport("Wavx_ESC_Logging.dll", CharSet=CharSet.Ansi, CallingConvention=CallingConvention.Cdecl)]
		public static extern void _PrintExit(string function, string formatstring);
		[DllImport("Wavx_ESC_Logging.dll", CharSet=CharSet.Ansi, CallingConvention=CallingConvention.Cdecl) ]
		public static extern void _Print(string function, string formatstring);
		#endregion

		#region Private members
		protected StatusBarPanel m_panelTitle;
		protected StatusBarPanel m_panelTitleIcon;

		protected StatusBarPanel m_panelEnabled;
		protected StatusBarPanel m_panelEnabledStatus;
		protected StatusBarPanel m_panelOwner;
		protected StatusBarPanel m_panelOwnerStatus;

		protected StatusBarPanel m_panelLocked;
		protected StatusBarPanel m_panelLockedStatus;

		/// <summary>
		/// Tri-state: 1 yes, 0 no, -1 unknown because the query failed, was skipped or has not run.
		/// </summary>
		protected int m_nEnabled = -1;
		protected int m_nOwned = -1;
		protected int m_nLocked = -1;
		
		private System.Windows.Forms.Timer timer1;
		private System.ComponentModel.IContainer components;

		private TPM m_TpmInterface;
		#endregion



		/// <summary>
		/// Constructor
		/// </summary>
		public StatusIndicator()
		{	
			// Load relevant resources
			ResourceManager RM = new ResourceManager("Wave.SecurityCenter.Resource1", 
													 this.GetType().Assembly);

			// Create the TPM interface object
			this.m_TpmInterface								= new TPM();
		

			// Check whether TPM info is to be hidden
			Wave.CPMPlugin.CCPMPlugin cpm = new CCPMPluginClass();
			// When this is true, no status text, tooltip or icon is set. GetTpmStatus then returns
			// without querying, so all three states stay at -1.
			bool bHideStatusbarInfo = cpm.HideTpmTabs();

			// Initialize the timer
			this.components = new System.ComponentModel.Container();
			this.timer1 = new System.Windows.Forms.Timer(this.components);
			this.timer1.Tick += new System.EventHandler(this.timer1_Tick);

			// Add event handler. The StatusBar control doesn't seem to respond to Click event.
			this.Click += new System.EventHandler(this.OnClick);
			
			// Set up the status bar's properties
			this.SizingGrip = false;

			// Set the StandardClick style so that the OnClick handler is picked up
			this.SetStyle(System.Windows.Forms.ControlStyles.StandardClick, true);
			this.UpdateStyles();
			
			// Create the status bar panels
			this.m_panelTitle = new System.Windows.Forms.StatusBarPanel();
			this.m_panelTitleIcon = new System.Windows.Forms.StatusBarPanel();	

			this.m_panelEnabled = new System.Windows.Forms.StatusBarPanel();
			this.m_panelEnabledStatus = new System.Windows.Forms.StatusBarPanel();
			this.m_panelOwner = new System.Windows.Forms.StatusBarPanel();
			this.m_panelOwnerStatus = new System.Windows.Forms.StatusBarPanel();

			this.m_panelLocked = new System.Windows.Forms.StatusBarPanel();
			this.m_panelLockedStatus = new System.Windows.Forms.StatusBarPanel();

			
			// Initialize the title panel

			// Set the border style and text
			this.m_panelTitle.BorderStyle = System.Windows.Forms.StatusBarPanelBorderStyle.None;
			this.m_panelTitle.Alignment = System.Windows.Forms.HorizontalAlignment.Right;
			this.m_panelTitle.AutoSize = System.Windows.Forms.StatusBarPanelAutoSize.Contents;
			
			if(!bHideStatusbarInfo)
				this.m_panelTitle.Text = RM.GetString("resstrTPMSecurityChipStatus");

			// Set the background icon for the title
			this.m_panelTitleIcon.BorderStyle = System.Windows.Forms.StatusBarPanelBorderStyle.None;
			this.m_panelTitleIcon.AutoSize = System.Windows.Forms.StatusBarPanelAutoSize.Contents;

			// Set the status image
			if(!bHideStatusbarInfo)
				this.m_panelTitleIcon.ToolTipText = RM.GetString("resstrTPMSecurityChipStatusToolTip");
			try 
			{	
				Assembly assembly = Assembly.GetExecutingAssembly();
				Stream stream = assembly.GetManifestResourceStream("Wave.SecurityCenter.blue.ico");

				Icon blue_icon = new System.Drawing.Icon(stream);
				if(!bHideStatusbarInfo)
					this.m_panelTitleIcon.Icon = blue_icon;		
			} 
			catch
			{
				// Couldn't load image - continue without it
			}
					

			// Load the status images
			Icon green_icon = null;
			Icon red_icon = null;
			// A failure here leaves the remaining icons null, and the panels show text without an
			// image.
			try 
			{	
				Assembly assembly = Assembly.GetExecutingAssembly();
				Stream stream = assembly.GetManifestResourceStream("Wave.SecurityCenter.green.ico");
				green_icon = new System.Drawing.Icon(stream);

				stream = assembly.GetManifestResourceStream("Wave.SecurityCenter.red.ico");
				red_icon = new System.Drawing.Icon(stream);

				stream = assembly.GetManifestResourceStream("Wave.SecurityCenter.yellow.ico");
				Icon yellow_icon = new System.Drawing.Icon(stream);
			} 
			catch
			{
				// Couldn't load image - continue without it
			}


			// Initialize the enabled panel

			// Set the border style and text
			this.m_panelEnabled.BorderStyle = System.Windows.Forms.StatusBarPanelBorderStyle.None;
			this.m_panelEnabled.Alignment = System.Windows.Forms.HorizontalAlignment.Right;
			this.m_panelEnabled.AutoSize = System.Windows.Forms.StatusBarPanelAutoSize.Contents;

			this.m_panelEnabledStatus.BorderStyle = System.Windows.Forms.StatusBarPanelBorderStyle.None;
			this.m_panelEnabledStatus.AutoSize = System.Windows.Forms.StatusBarPanelAutoSize.Contents;


			// Initialize the locked panel

			// Set the border style and text
			this.m_panelLocked.BorderStyle = System.Windows.Forms.StatusBarPanelBorderStyle.None;
			if(!bHideStatusbarInfo)
				this.m_panelLocked.Text = RM.GetString("resstrTPMLocked");
			this.m_panelLocked.Alignment = System.Windows.Forms.HorizontalAlignment.Right;
			this.m_panelLocked.AutoSize = System.Windows.Forms.StatusBarPanelAutoSize.Contents;

			// Set the status image
			this.m_panelLockedStatus.Icon = red_icon;
			this.m_panelLockedStatus.BorderStyle = System.Windows.Forms.StatusBarPanelBorderStyle.None;
			this.m_panelLockedStatus.AutoSize = System.Windows.Forms.StatusBarPanelAutoSize.Contents;

			
			// Initialize the owned panel

			// Set the border style and text
			this.m_panelOwner.BorderStyle = System.Windows.Forms.StatusBarPanelBorderStyle.None;
			if(!bHideStatusbarInfo)
				this.m_panelOwner.Text = RM.GetString("resstrTPMOwned");
			this.m_panelOwner.Alignment = System.Windows.Forms.HorizontalAlignment.Right;
			this.m_panelOwner.AutoSize = System.Windows.Forms.StatusBarPanelAutoSize.Contents;

			this.m_panelOwnerStatus.BorderStyle = System.Windows.Forms.StatusBarPanelBorderStyle.None;
			this.m_panelOwnerStatus.AutoSize = System.Windows.Forms.StatusBarPanelAutoSize.Contents;

			
			// Add the title panel and then began finding the rest of the panels
			this.Panels.Add(this.m_panelTitle);
			this.Panels.Add(this.m_panelTitleIcon);

			// Check the locked status first because we affect the
			// panels displayed based on whether or not the TPM is 
			// locked.

			// If no valid status was obtained, query again.
			this.GetTpmStatus();
	
			// Retries once when nothing at all was learned. A locked TPM needs no retry, because
			// enabled and owned are never queried in that case.
			if (m_nLocked != 1 && m_nOwned == -1 && m_nEnabled == -1)
				this.GetTpmStatus();


			// Add the locked panels if the TPM is locked
			if (m_nLocked == 1)
			{
				// A locked TPM shows only the locked panels, in place of the enabled and owned
				// panels.
				if(!bHideStatusbarInfo)
					this.m_panelTitleIcon.ToolTipText = RM.GetString("resstrTPMSecurityChipLockedToolTip");

				this.Panels.Add(this.m_panelLocked);
				this.Panels.Add(this.m_panelLockedStatus);
			}
			else
			{
				// Update the enabled status
				if(!bHideStatusbarInfo)
				{
					switch (m_nEnabled)
					{
						// An unknown state is shown the same as disabled.
						case -1:
							this.m_panelEnabledStatus.Icon = red_icon;
							this.m_panelEnabled.Text = RM.GetString("resstrTPMDisabled");
							break;

						case 0:
							this.m_panelEnabledStatus.Icon = red_icon;
							this.m_panelEnabled.Text = RM.GetString("resstrTPMDisabled");
							break;
						
						case 1:
							this.m_panelEnabledStatus.Icon = green_icon;
							this.m_panelEnabled.Text = RM.GetString("resstrTPMEnabled");
							break;
					}
				}

				// Update the ownership status
				if(!bHideStatusbarInfo)
				{
					switch (m_nOwned)
					{
						// Unknown ownership is shown as not owned.
						case -1:
							this.m_panelOwner.Text = RM.GetString("resstrTPMNotOwned");
							this.m_panelOwnerStatus.Icon = red_icon;
							break;

						case 0:
							this.m_panelOwner.Text = RM.GetString("resstrTPMNotOwned");
							this.m_panelOwnerStatus.Icon = red_icon;
							break;

						case 1:
							// An owned TPM that the operating system manages is shown as not
							// managed, with the red icon.
							if (this.m_TpmInterface.IsManagedByOperatingSystem() == true)
							{
								m_panelOwner.Text = RM.GetString("resstrTPMNotManaged");
								m_panelOwnerStatus.Icon = red_icon;
							}
							else
							{
								m_panelOwner.Text = RM.GetString("resstrTPMOwned");
								m_panelOwnerStatus.Icon = green_icon;
							}
							break;
					}
				}

				// Add the components' panels
				this.Panels.Add(this.m_panelEnabled);
				this.Panels.Add(this.m_panelEnabledStatus);
				this.Panels.Add(this.m_panelOwner);
				this.Panels.Add(this.m_panelOwnerStatus);
			}

			// Show the panels
			this.ShowPanels = true;
				
			// Read registry
			RegistryKey key = Registry.LocalMachine;
			// Optional machine-wide "Statusbar Refresh" value in milliseconds. Only a positive
			// DWORD (read as int) starts periodic refresh; any other type or value leaves the bar
			// static.
			key = key.OpenSubKey("SOFTWARE\\Wave Systems Corp.\\EMBASSY Security Center");
			if (key != null)
			{
				object kvalue = key.GetValue("Statusbar Refresh");
				if (kvalue is int)
				{
					int value = (int)kvalue;
					if (value > 0)
					{
						this.timer1.Interval = value;
						this.timer1.Start();
					}
				}
				key.Close();
			}
		}

		
		/// <summary>
		/// Requests information about the status of the TPM
		/// </summary>
		internal void GetTpmStatus()
		{
			Wave.CPMPlugin.CCPMPlugin cpm = new CCPMPluginClass();
			// Returns before the reset, so the earlier states are kept.
			if (cpm.HideTpmTabs())
				return;

			_PrintEnter("GetTpmStatus", "x");
			
			// Reset status variables
			this.m_nEnabled = -1;
			this.m_nOwned = -1;
			this.m_nLocked = -1;
		
			GetLockedState();
			// A locked TPM ends the query here, and enabled and owned stay at -1.
			if (m_nLocked == 1)
			{
				_PrintExit("GetTpmStatus", "x");
				return;
			}
				

			// Query the CPM to find out about the TPM's status
			IPlatformManager cpm_handle = null;
			try
			{
				cpm_handle = new CPlatformManagerClass();
				// Counts as enabled only when the chip is both enabled and activated.
				if (cpm_handle.Enabled == true && cpm_handle.Activated == true)
				{
					m_nEnabled = 1;
				}
				else
				{
					_Print("GetTpmStatus", "TPM is not enabled");
					m_nEnabled = 0;
				}

				if (cpm_handle.Owned == true)
				{
					m_nOwned = 1;
				}
				else
				{
					_Print("GetTpmStatus", "TPM is not owned");
					m_nOwned = 0;
				}
			}
			catch
			{
				_Print("GetTpmStatus", "Exception while getting TPM status");
				m_nEnabled = -1;
				m_nOwned = -1;
			}
			finally
			{
				// Released at once rather than left to the finalizer.
				if (cpm_handle != null)
					if (Marshal.IsComObject(cpm_handle)) Marshal.ReleaseComObject(cpm_handle);
			}

			_PrintExit("GetTpmStatus", "x");
		}

		/// <summary>
		/// Queries the TPM for status and then changes the status bar accordingly
		/// </summary>
		public void UpdateTpmStatus()
		{
			Wave.CPMPlugin.CCPMPlugin cpm = new CCPMPluginClass();
			// When TPM info is hidden, the panels are left as the constructor built them.
			if (cpm.HideTpmTabs())
				return;
			
			// Panels are rebuilt every time, so the set shown matches the current locked state.
			this.Panels.Clear();

			// Load the status images
			Icon green_icon = null;
			Icon red_icon = null;
			Icon yellow_icon = null;

			// Load relevant resources
			ResourceManager RM = new ResourceManager("Wave.SecurityCenter.Resource1", 
				this.GetType().Assembly);

			try 
			{	
				Assembly assembly = Assembly.GetExecutingAssembly();
				Stream stream = assembly.GetManifestResourceStream("Wave.SecurityCenter.green.ico");
				green_icon = new System.Drawing.Icon(stream);

				stream = assembly.GetManifestResourceStream("Wave.SecurityCenter.red.ico");
				red_icon = new System.Drawing.Icon(stream);
						
				stream = assembly.GetManifestResourceStream("Wave.SecurityCenter.Yellow.ico");
				yellow_icon = new System.Drawing.Icon(stream);
			} 
			catch
			{
				// Couldn't load image - continue without it
			}

			this.Panels.Add(this.m_panelTitle);
			this.Panels.Add(this.m_panelTitleIcon);

			GetTpmStatus();

			// Add the locked panels if the TPM is locked
			if (m_nLocked == 1)
			{
				this.Panels.Add(this.m_panelLocked);
				this.Panels.Add(this.m_panelLockedStatus);
			}
			else
			{
				// Update the enabled status
				switch (m_nEnabled)
				{
					case -1:
						this.m_panelEnabled.Text = RM.GetString("resstrTPMDisabled");
						this.m_panelEnabledStatus.Icon = red_icon;
						break;
					
					case 0:
						this.m_panelEnabled.Text = RM.GetString("resstrTPMDisabled");
						this.m_panelEnabledStatus.Icon = red_icon;
						break;
					
					case 1:
						this.m_panelEnabled.Text = RM.GetString("resstrTPMEnabled");
						this.m_panelEnabledStatus.Icon = green_icon;
						break;					
				}

				// Update the ownership status
				switch (m_nOwned)
				{
					case -1:
						this.m_panelOwner.Text = RM.GetString("resstrTPMNotOwned");
						this.m_panelOwnerStatus.Icon = red_icon;
						break;
					
					case 0:
						this.m_panelOwner.Text = RM.GetString("resstrTPMNotOwned");
						this.m_panelOwnerStatus.Icon = red_icon;
						break;
					
					case 1:
						if (this.m_TpmInterface.IsManagedByOperatingSystem() == true)
						{
							m_panelOwner.Text = RM.GetString("resstrTPMNotManaged");
							m_panelOwnerStatus.Icon = red_icon;
						}
						else
						{
							m_panelOwner.Text = RM.GetString("resstrTPMOwned");
							m_panelOwnerStatus.Icon = green_icon;
						}
						break;
				}
			

				// Add the component panels
				this.Panels.Add(this.m_panelEnabled);
				this.Panels.Add(this.m_panelEnabledStatus);
				this.Panels.Add(this.m_panelOwner);
				this.Panels.Add(this.m_panelOwnerStatus);
			}

			// Show the panels
			this.ShowPanels = true;
		}

		/// <summary>
		/// Requests information about whether or not the TPM is locked
		/// </summary>
		private void GetLockedState()
		{
			_PrintEnter("GetLockedState", "x");

			this.m_nLocked = -1;

			TrustedPlatformUtil.ITpmUtil tpm_util = null;
			try
			{
				tpm_util = new TpmUtilClass();
				if (tpm_util == null)
				{
					_Print("GetLockedState", "Cannot create TpmUtilClass object");
					_PrintExit("GetLockedState", "x");
					return;
				}

				// Starts as true, so the TPM counts as locked unless the call sets it to false.
				bool bLockedOut = true;
				tpm_util.IsAuthLockOut(ref bLockedOut);
				if (bLockedOut == true)
				{
					_Print("GetLockedState", "TPM is locked");
					this.m_nLocked = 1;
				}
				else
				{
					this.m_nLocked = 0;
				}
			}
			catch (System.Exception)
			{
				// A failure leaves the state unknown, not locked, so the enabled and owned query
				// still runs.
				_Print("GetLockedState", "Exception caught");
				this.m_nLocked = -1;
			}
			finally
			{
				if (tpm_util != null) 
					if (Marshal.IsComObject(tpm_util)) Marshal.ReleaseComObject(tpm_util); 
				_PrintExit("GetLockedState", "x");
			}
		}



		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		
		private void OnClick(object sender, System.EventArgs e)
		{
		}
		
		/// <summary>
		/// Runs on the UI thread at the interval read from the registry. Each tick queries the chip
		/// and rebuilds the panels.
		/// </summary>
		private void timer1_Tick(object sender, System.EventArgs e)
		{
			UpdateTpmStatus();
		}
	}
}
