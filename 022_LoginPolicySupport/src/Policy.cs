using System;
using Microsoft.Win32;

namespace LoginPolicySupport
{
	//Class that represents an application Policy
	public class Policy
	{
		private bool _IsModifiable;
		private PolicyManager.Scope _Scope;
		private PolicyManager.TypeCode _Type;
		protected object _Value;
		protected string _Key;
		protected RegistryKey _regKey;
		
		/// <summary>
		/// regKey is kept open for the lifetime of the Policy so the Value setter can write through
		/// it.
		/// </summary>
		public Policy(RegistryKey regKey, string key, object value, bool modifiable, PolicyManager.Scope scope, PolicyManager.TypeCode type)
		{
			_regKey = regKey;
			_IsModifiable = modifiable;
			_Scope = scope;
			_Type = type;
			_Value = value;
			_Key = key;
		}

    protected RegistryKey _Regkey
    {
        get { return _regKey; }
    }

    /// Name of the policy as it appears in the registry
    /// 
    public string Key
    {
        get { return _Key; }
    }

		/// Whether the registry key was opened for writing
		public bool IsModifiable
		{
			get { return _IsModifiable; }
		}

		/// Whether USER or MACHINE
		public PolicyManager.Scope Scope
		{
			get { return _Scope; }
		}

		/// Type of policy - STRING or INTEGER or UNKNOWN
		public PolicyManager.TypeCode Type
		{
			get { return _Type; }
		}

		/// Value of the policy 
		/// Setting it writes the value to the registry;
		/// if that fails the value becomes null
		public object Value
		{
			get { return _Value; }
			// The new value is assigned before the write, then replaced by null if SetValue
			// throws, so Value never keeps a value that was not stored.
			set 
			{ 
				try
				{
					_Value = value;
          // A key opened read-only throws here, which ends in the null path.
          _regKey.SetValue(_Key, _Value);
                                }
				catch
				{
					_Value = null;
				}
			}
		}
	}
}
