using System;
using Microsoft.Win32;
using System.Security;

namespace LoginPolicySupport
{
  //Class to access application'sPolicy/settings
  //An application can have 0 or more policies
	public class PolicyManager
	{
		//Where to look for Policies under the registry's Policy key
		//- Anything a user lists under this will be considered a policy
    //Typically, an application will have a branch named after itself
    //and this is where it will look for policies
    const string POLICY_KEY= @"SOFTWARE\Policies\Wave Systems Corp";

		public PolicyManager()
		{
		}

		//Obtain a collection of Policies for this application
		//Application refers to the keyname under registry POLICY_KEY
		//PolicyCollection.Length returns the # Policies under 
		//the application
		public PolicyCollection GetPolicyCollection(string application, Scope scope)
		{
			PolicyCollection c = new PolicyCollection();
			try
			{
				RegistryKey rk;
				bool isModifiable;
				if ( scope == Scope.USER )
				{
					try
					{
						// The outer OpenSubKey returns null when POLICY_KEY is absent; the
						// NullReferenceException lands in the outer catch and the whole result
						// becomes null, not an empty collection.
						rk = Registry.CurrentUser.OpenSubKey(POLICY_KEY, false).OpenSubKey(application, isModifiable = true);
					}
					catch(SecurityException)
					{
						// A SecurityException on the writable open falls back to read-only, and
						// isModifiable records which open succeeded.
						rk = Registry.CurrentUser.OpenSubKey(POLICY_KEY, false).OpenSubKey(application, isModifiable = false);
					}
					// If the application subkey is missing rk is null; GetPolicies swallows the
					// failure and returns the collection empty.
					GetPolicies(rk, c, scope,isModifiable);
				}
				else if ( scope == Scope.MACHINE )
				{
					try
					{
						rk = Registry.LocalMachine.OpenSubKey(POLICY_KEY, false).OpenSubKey(application, isModifiable=true);
					}
					catch(SecurityException)
					{
						rk = Registry.LocalMachine.OpenSubKey(POLICY_KEY, false).OpenSubKey(application, isModifiable=false);
					}
					GetPolicies(rk, c, scope, isModifiable);
				}
			}
			catch(Exception)
			{
				c = null;
			}
			return c;
		}

		private void GetPolicies(RegistryKey regKey, PolicyCollection pc, Scope scope, bool isModifiable)
		{
			try
			{
				TypeCode type;
				Microsoft.Win32.RegistryValueKind valueKind;
				object val;
				Policy p;
				// Every value under the key becomes a policy; subkeys are not walked.
				foreach ( string s in regKey.GetValueNames() )
				{
					
					valueKind=regKey.GetValueKind(s);
					switch(valueKind)
					{	
						case Microsoft.Win32.RegistryValueKind.String:
						case Microsoft.Win32.RegistryValueKind.ExpandString:
						case Microsoft.Win32.RegistryValueKind.MultiString:
                                                    // MultiString is tagged STRING although GetValue
                                                    // returns a string array for it.
                                                    type = TypeCode.STRING;
                                                    break;
						case Microsoft.Win32.RegistryValueKind.DWord:
						case Microsoft.Win32.RegistryValueKind.QWord:
                                                    // QWord values come back as long, so callers casting
                                                    // Value to int fail on them.
                                                    type = TypeCode.INTEGER;
                                                    break;
						default:
                                                    type = TypeCode.UNKNOWN;
                                                    break;
                                        }
					val = regKey.GetValue(s);
					p = new Policy(regKey, s, val, isModifiable, scope, type);
					pc.Add(p);
				}
			}
			catch
			{
				// This only clears the local parameter; the caller keeps whatever policies were
				// added before the failure.
				pc = null;
			}
		}

		//Create a new Policy
		//Takes name,value,scope, typecode
		//Returns: NULL if an error occurred
		//This metohd will trash any existing policy with the same name
		public Policy CreateNewPolicy(string AppName, string PolicyName, object value, Scope scope, TypeCode type)
		{
			RegistryKey rkPolicy = null;
			Policy p = null;
			try
			{
				if ( scope == Scope.USER )
				{
          // CreateSubKey creates both levels if missing and needs write access, so MACHINE scope
          // usually requires elevation.
          rkPolicy = Registry.CurrentUser.CreateSubKey(POLICY_KEY).CreateSubKey(AppName);
				}
				else
				{
					rkPolicy = Registry.LocalMachine.CreateSubKey(POLICY_KEY).CreateSubKey(AppName);
				}
				if ( rkPolicy != null )
				{
					// SetValue infers the registry kind from the runtime type (an int becomes
					// DWord); the type argument is only stored on the Policy.
					rkPolicy.SetValue(PolicyName, value);
					p = new Policy(rkPolicy,PolicyName, value, true, scope, type);
				}
			}
			catch(Exception)
			{
				p = null;
			}
			return p;
		}
		//Where the policy resides
		public enum Scope
		{
			USER,
			MACHINE
		}

		//Type of a policy's value
		public enum TypeCode
		{
			UNKNOWN,
			STRING,
			INTEGER
		}
	}
}
