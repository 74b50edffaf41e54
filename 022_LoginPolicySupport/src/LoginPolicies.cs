using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
using LoginPolicySupport;

namespace LoginPolicySupport
{
	//GUID is used to obtain the CLSID of this object
	[GuidAttribute("520068DD-3AE1-4a65-A083-D7491D7B0C89")]
	public class LoginPolicies:ILoginPolicies
	{
		bool bInitStatus;
		string wssBinDir ;
		const string sDisableCADPath = "SOFTWARE\\\\Microsoft\\\\Windows NT\\\\CurrentVersion\\\\WinLogon";
		const string sCADCache = "SOFTWARE\\\\Wave Systems Corp.";
		const string sSSO = "SOFTWARE\\Policies\\Wave Systems Corp\\Common";

		#region Logging
		[DllImport("Quarodor_ESC_Logging.dll")]
		//function _PrintError((char [],int,char [])
		//Write an error message.This function is made as a macro so that the LineNumber 
		//can be obtained easily
		//	
		public static extern void  _PrintError(Char [] function, Int32 linenumber, Char [] formatstring);
		//function _PrintEnter(char [], char [])
		//Write an enter function message
		//
		[DllImport("Quarodor_ESC_Logging.dll")]
		public static extern void  _PrintEnter(Char [] function, Char [] formatstring);
		//function _PrintExit(char [], char [])
		//Write an exit function message
		//
		[DllImport("Quarodor_ESC_Logging.dll")]
		public static extern void  _PrintExit(Char [] function, Char [] formatstring);
		//function _Print(char [], char [])
		//generic diagnostic message
		[DllImport("Quarodor_ESC_Logging.dll")]
		public static extern void  _Print(Char [] function, Char [] formatstring);
		#endregion

		//Constructor
		public LoginPolicies()
		{

		}
		/*************************************************************************************
 Function: PreserveCAD() 

 Description:  If SSO is enabled, caches the DisableCAD policy in HKLM
		and sets it to true
		
 *************************************************************************************/
		public void PreserveCAD()
		{
			bool ssoPolicy= false;

			RegistryKey hklm = Registry.LocalMachine;

						try
						{
							RegistryKey reg_key_SSO = hklm.OpenSubKey(sSSO, true);
							if (reg_key_SSO != null)
							{
								// A missing SSO_Policy value makes GetValue return null, so
								// ToString throws and the method returns without touching
								// DisableCAD.
								string ssoValue = reg_key_SSO.GetValue("SSO_Policy").ToString();
								if (ssoValue == "1")
								{
									ssoPolicy = true;
								}
								else
								{
									ssoPolicy = false;
								}
							}
						}
						catch
						{
							_Print("SSO_Policy".ToCharArray(),"Exception while accessing policies".ToCharArray());
							return;
						}

			// Caching the CAD policy only if SSO is enabled.
			if (ssoPolicy)
			{
					try
					{
						RegistryKey key = Registry.LocalMachine;
						RegistryKey reg_key_CAD = key.OpenSubKey(sDisableCADPath,true);
						if (reg_key_CAD != null)
						{

							// The current DisableCAD is normalised to 0 or 1 before caching; a
							// missing value throws and nothing is cached or changed.
							string cadValue = reg_key_CAD.GetValue("DisableCAD").ToString();
							UInt32 CadDwordValue;
							if (cadValue == "1")
							{
								CadDwordValue = 1;
							}
							else
							{
								CadDwordValue = 0;
							}
							// The cache key is not created here; if it is absent the old value is
							// not saved but CAD is still disabled below.
							RegistryKey reg_key_cad_cache = key.OpenSubKey(sCADCache,true);
							if (reg_key_cad_cache != null)
							{
								_Print("PreserveCAD".ToCharArray(),"Caching CAD policy!".ToCharArray());
								// Cached before overwriting, so RestoreCAD can put the prior value
								// back; this order must be kept.
								reg_key_cad_cache.SetValue("DisableCAD", CadDwordValue);
								reg_key_cad_cache.Close();
							}

							_Print("PreserveCAD".ToCharArray(),"Disabling CAD!".ToCharArray());
							reg_key_CAD.SetValue("DisableCAD", 1);
						}
						// Runs even when reg_key_CAD is null; the resulting exception is caught
						// and its stack trace logged.
						reg_key_CAD.Close();
					}
					catch (Exception ex)
					{
						_Print("PreserveCAD".ToCharArray(),ex.StackTrace.ToCharArray());
					}
				
			}
		}


		/*************************************************************************************
 Function: RestoreCAD() 

 Description:  Retrieves the cached DisableCAD policy from HKLM
		and sets it back.
		
 *************************************************************************************/
		public void RestoreCAD()
		{
			
			try
			{
					RegistryKey key = Registry.LocalMachine;

					RegistryKey reg_key_cad_cache = key.OpenSubKey(sCADCache,true);
					if (reg_key_cad_cache != null)
					{
							string cadCacheValue = reg_key_cad_cache.GetValue("DisableCAD").ToString();
							UInt64 CadDwordValue;
							// Anything other than "0", including a value written by hand, restores
							// CAD as disabled (1).
							if (cadCacheValue == "0")
							{
								CadDwordValue = 0;
							}
							else
							{
								CadDwordValue = 1;
							}

							// Deleting the cache value.
							reg_key_cad_cache.DeleteValue("DisableCAD");
							reg_key_cad_cache.Close();

							RegistryKey reg_key_CAD = key.OpenSubKey(sDisableCADPath,true);
							if (reg_key_CAD != null)
							{
								// Forced to DWord so the UInt64 is stored as a 32-bit value rather
								// than inferred as QWord.
								reg_key_CAD.SetValue("DisableCAD", CadDwordValue, RegistryValueKind.DWord);
								reg_key_CAD.Close();
							}
					}
				
			}
			catch
			{
				_Print("RestoreCAD".ToCharArray(),"Exception".ToCharArray());
			}
				
		}


		#region IDCOM Implementation
		public bool SecureLoginEnabled()
		{
			bool bStatus = false;
		PolicyManager pm = new PolicyManager();
			// A null collection (missing key or no access) makes the foreach throw, which the
			// catch turns into false.
			PolicyCollection AppPolicies = pm.GetPolicyCollection("Common", PolicyManager.Scope.MACHINE);
			int nvalue;
			try
			{
				
				foreach ( Policy p in AppPolicies )
				{
					
					if ( p.Key == "SSO_Policy" )
					{
						{
							_Print("SecureLoginEnabled".ToCharArray(),"Found SSO_Policy!".ToCharArray());
							// Throws for non-DWord values such as a string "1", ending in the
							// catch and returning false.
							nvalue = (int)p.Value;
					
							 if (nvalue == 1)
								{
								bStatus=true;
								}
								else if (nvalue == 0)
								{
								bStatus=false;
								}
						}
					}
				}
			}
			catch
			{
				_Print("SecureLoginEnabled".ToCharArray(),"Exception while accessing policies".ToCharArray());
				return false;
			}
			return bStatus;
		}
		//Enable secure login on the local machine.  If no policy
		//exists create one
		public void EnableSecureLogin()
		{
			bool bPolicyFound = false;
			
				PolicyManager pm = new PolicyManager();
				PolicyCollection AppPolicies = pm.GetPolicyCollection("Common", PolicyManager.Scope.MACHINE);
				try
				{
									
					foreach ( Policy p in AppPolicies ?? new PolicyCollection() )
					{
						if ( p.Key == "SSO_Policy" )
						{

					{
						_Print("EnableSecureLogin".ToCharArray(),"Found SSO_Policy !".ToCharArray());
						// The setter writes to the registry; a failed write is swallowed there and
						// only nulls the Value, so no error reaches this method.
						p.Value = 1;
						bPolicyFound = true;
						break;
					}		
					}
					}				

				// A null AppPolicies (no policies key yet) counts as empty, so the policy is
				// created.
				if ( bPolicyFound == false )
				{
				
					// The returned Policy is ignored; a null result (creation failed) goes
					// unreported.
					pm.CreateNewPolicy("Common", "SSO_Policy", 1, PolicyManager.Scope.MACHINE, PolicyManager.TypeCode.INTEGER);		

				}
				}
				catch 
				{
					_Print("SecureLoginEnabled".ToCharArray(),"Exception while accessing policies".ToCharArray());
				}
			
		}
		public void SetLogonAuthPolicy()
		{
			System.Windows.Forms.MessageBox.Show("Calling redundant method LoginPolicies.SetLogonAuthPolicy() in WSS");
			// E_NOTIMPL, so COM callers get a failing HRESULT after the message box is shown.
			uint COMRESULT = 0x80004001;
			throw new COMException(
				"The method or operation is not implemented", (int)COMRESULT);
		}


#endregion
	}
}
