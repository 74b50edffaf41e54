using System;

namespace Wave.Configuration
{
	/// <summary>
	/// The common policy base class.
	/// </summary>
	/// <seealso cref="StringPolicy"/>
	/// <seealso cref="IntegerPolicy"/>
	/// <seealso cref="BooleanPolicy"/>
	abstract public class Policy
	{
		/// <summary>
		/// The type of object representation that is in the <see cref="Value"/> field.
		/// </summary>
		protected PolicyManager.TypeCode	_code;

		/// <summary>
		/// The object representation of the policy
		/// </summary>
		protected object	_value;

		/// <summary>
		/// The identifier for this policy.
		/// </summary>
		protected string	_key;

		/// <summary>
		/// The scope of this policy
		/// </summary>
		protected PolicyManager.Scope	_scope;

		/// <summary>
		/// A reference to the manager resonsible for this policy
		/// </summary>
		protected ISettingsManager		_manager;

		/// <summary>
		/// Is this policy readable/writable by the current security principal?
		/// </summary>
		protected bool					_mutable;

		/// <summary>
		/// The scope of this policy
		/// </summary>
		public PolicyManager.Scope	Scope
		{
			// Assumes the manager is a ComboSettingsManager; any other ISettingsManager makes this
			// cast throw.
			get { return ((ComboSettingsManager)_manager).Scope; }
		}

		/// <summary>
		/// The current value of the policy.
		/// </summary>
		public object				Value
		{
			get { return _value; }
		}

		/// <summary>
		/// The policy key is the name used to store the policy.
		/// </summary>
		public string				Key
		{
			get { return _key; }
		}

		/// <summary>
		/// The format of the current value
		/// </summary>
		public PolicyManager.TypeCode		Type
		{
			get { return _code; }
		}
		
		/// <summary>
		/// Initializes a new instance of the Policy class.
		/// </summary>
		/// <param name="manager">
		/// The <see cref="ISettingsManager">ISettingsManager</see> 
		/// that is resonsible for this policy. The manager is used when getting/setting
		/// the value of this policy.
		/// </param>
		/// <param name="content">The value of the policy.</param>
		/// <param name="caption">The name of the policy.</param>
		/// <param name="code">The type of policy.</param>
		public Policy(ISettingsManager manager, object content, string caption, PolicyManager.TypeCode code)
		{
			_manager	= manager;
			_code		= code;
			_value		= content;
			_key		= caption;
			// Derived constructors overwrite this with the manager's answer for the key.
			_mutable	= true;	// the creator of this object should set this correctly
		}

		public override string ToString()
		{
			return _key;
		}

		/// <summary>
		/// Is this policy readable/writable by the current security principal?
		/// </summary>
		public bool Mutable
		{
			get { return _mutable; }
		}

		/// <summary>
		/// Removes the policy from the underlying settings manager.
		/// </summary>
		public void Remove()
		{
			// Writes a null string value, leaving the manager to treat null as removal; the cached
			// _value is left unchanged.
			_manager.SetValue(_key, TypeCode.String, null);
		}
	}

	/// <summary>
	/// A policy with a <see cref="Boolean"/> value.
	/// </summary>
	/// <seealso cref="Policy"/>
	public class BooleanPolicy : Policy
	{
		/// <summary>
		/// Creates a new boolean policy.
		/// </summary>
		/// <seealso cref="Policy"/>
		/// <param name="m">The manager responsible for storing/retrieving this policy's value.</param>
		/// <param name="v">the value of the policy (oposite of what the Windows group policy refers to as the "state").</param>
		/// <param name="n">the name of the policy</param>
		public BooleanPolicy(ISettingsManager m, bool v, string n) : base(m, v, n, PolicyManager.TypeCode.BOOLEAN)
		{
			_mutable = m.IsMutable(_key, TypeCode.Boolean);
		}

		/// <summary>
		/// Creates a new boolean policy.
		/// </summary>
		/// <param name="m">The manager responsible for storing/retrieving this policy's value.</param>
		/// <seealso cref="Policy"/>
		/// <param name="n">the name of the policy</param>
		public BooleanPolicy(ISettingsManager m, string n) : base(m, null, n, PolicyManager.TypeCode.BOOLEAN)
		{
			// _value stays null here, so reading Value before setting it throws when unboxing null
			// to bool.
			_mutable = m.IsMutable(_key, TypeCode.Boolean);
		}

		/// <summary>
		/// The value (current state) of the policy.
		/// </summary>
		public bool Value
		{
			get { return (bool)_value; }
			set
			{
				_value = value;
				// Stored as "yes"/"no", the form the settings managers read back as Boolean.
				if (value == true)
					_manager.SetValue(_key, TypeCode.Boolean, "yes");
				else
					_manager.SetValue(_key, TypeCode.Boolean, "no");
			}
		}
	}

	/// <summary>
	/// The <see cref="String"/> value policy object.
	/// </summary>
	/// <seealso cref="Policy"/>
	public class StringPolicy : Policy
	{
		/// <summary>
		/// Creates a new string policy.
		/// </summary>
		/// <param name="m">The manager responsible for storing/retrieving this policy's value.</param>
		/// <seealso cref="Policy"/>
		/// <param name="v">the value of the policy</param>
		/// <param name="n">the name of the policy</param>
		public StringPolicy(ISettingsManager m, string v, string n) : base(m, v, n, PolicyManager.TypeCode.STRING)
		{
			_mutable = m.IsMutable(_key, TypeCode.String);
		}

		/// <summary>
		/// Creates a new string policy.
		/// </summary>
		/// <param name="m">The manager responsible for storing/retrieving this policy's value.</param>
		/// <seealso cref="Policy"/>
		/// <param name="n">the name of the policy</param>
		public StringPolicy(ISettingsManager m, string n) : base(m, null, n, PolicyManager.TypeCode.STRING)
		{
			// _value stays null here, so Value reads back null until it is set.
			_mutable = m.IsMutable(_key, TypeCode.String);
		}

		/// <summary>
		/// The value of the policy.
		/// </summary>
		public string Value
		{
			get { return (string)_value; }
			set
			{
				_value = value;
				_manager.SetValue(_key, TypeCode.String, value);
			}
		}
    }

	/// <summary>
	/// The <see cref="System.Int32"/> value policy object.
	/// </summary>
	/// <seealso cref="Policy"/>
	public class IntegerPolicy : Policy
	{
		/// <summary>
		/// Creates a new integer policy.
		/// </summary>
		/// <param name="m">The manager responsible for storing/retrieving this policy's value.</param>
		/// <seealso cref="Policy"/>
		/// <param name="v">the value of the policy</param>
		/// <param name="n">the name of the policy</param>
		public IntegerPolicy(ISettingsManager m, int v, string n) : base(m, v, n, PolicyManager.TypeCode.INTEGER)
		{
			_mutable = m.IsMutable(_key, TypeCode.Int32);
		}

		/// <summary>
		/// Creates a new integer policy.
		/// </summary>
		/// <param name="m">The manager responsible for storing/retrieving this policy's value.</param>
		/// <seealso cref="Policy"/>
		/// <param name="n">the name of the policy</param>
		public IntegerPolicy(ISettingsManager m, string n) : base(m, null, n, PolicyManager.TypeCode.INTEGER)
		{
			// _value stays null here, so reading Value before setting it throws when unboxing null
			// to int.
			_mutable = m.IsMutable(_key, TypeCode.Int32);
		}

		/// <summary>
		/// The value of the policy.
		/// </summary>
		public int Value
		{
			get { return (int)_value; }
			set
			{
				// The cached value is updated before the manager call, so it has already changed
				// even if the write throws.
				_value = value;
				_manager.SetValue(_key, TypeCode.Int32, value);
			}
		}
	}
}
